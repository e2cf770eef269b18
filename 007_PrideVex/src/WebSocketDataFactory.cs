/*
 * Abstract base for turning web socket payloads into objects and back; subclasses implement both
 * directions.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace PrideVex
{
    public abstract class WebSocketDataFactory
    {
        public abstract object Deserialize(string data);

        public abstract string Serialize(object obj);
    }
    
}
