/*
 * Converts WebSocket messages to and from JSON through Newtonsoft.Json. The factory reads each
 * incoming text first as the common base record. It accepts the text only if the embedded marker
 * GUID matches, then chooses the concrete record type from the Type field. When serializing, the
 * marker is stamped onto the object first, so the other side's check passes. The remaining classes
 * are the message payloads: rectangles, blur targets, recording start, and status flags.
 */
using PrideVex;
using BBLogLibraryCore;
using Newtonsoft.Json;
using System;
using System.Reflection;

namespace FBProRecorderUI
{
    public class FBWSDataFactory : WebSocketDataFactory
    {
        /// <summary>
        /// Any parse failure is logged and gives null, so callers see null for bad JSON, a wrong
        /// marker, or an unhandled type.
        /// </summary>
        public override object Deserialize(string data)
        {
            try
            {
                FBWSDataBase dataBase = JsonConvert.DeserializeObject<FBWSDataBase>(data);
                if (dataBase.IsValid)
                {
                    // Status, Close and StopRecording come back as the base object, carrying only
                    // DataId and Type. Any other Type value falls out of the switch and returns
                    // null.
                    switch (dataBase.Type)
                    {
                        case FBWSDataType.Status:
                        case FBWSDataType.Close:
                        case FBWSDataType.StopRecording:
                            return dataBase;
                        case FBWSDataType.StartRecording:
                            // The whole string is parsed a second time as the derived type, so its
                            // extra fields are filled.
                            return JsonConvert.DeserializeObject<FBWSDataStartRecording>(data);
                        case FBWSDataType.BlurElement:
                            return JsonConvert.DeserializeObject<FBWSDataBlurElements>(data);
                    }
                }
            }
            catch (Exception e)
            {
                BBLog.Exception(MethodInfo.GetCurrentMethod(), e);
            }
            return null;
        }
        public override string Serialize(object obj)
        {
            try
            {
                // Objects that do not derive from FBWSDataBase are not serialized and give null.
                // Validate writes the marker GUID into DataId before the JSON is produced.
                if (obj is FBWSDataBase)
                {
                    (obj as FBWSDataBase).Validate();
                    return JsonConvert.SerializeObject(obj);
                }
            }
            catch (Exception e)
            {
                BBLog.Exception(MethodInfo.GetCurrentMethod(), e);
            }
            return null;
        }
    }

    public class FBWSDataBase
    {
        public static object JsonConverter { get; private set; }

        /// <summary>
        /// This is a fixed marker that both ends compare. Only messages carrying it in DataId pass
        /// IsValid.
        /// </summary>
        internal readonly Guid dataGuid = new Guid("3872FE9B-82D5-49FE-9075-016BFA9549E8");
        /// <summary>
        /// IsValid is computed from DataId, so it is kept out of the JSON.
        /// </summary>
        [JsonIgnore]
        public bool IsValid { get { return DataId == dataGuid; } }
        public void Validate() { DataId = dataGuid; }

        public Guid DataId { get; set; }
        public FBWSDataType Type { get; set; }

        public FBWSDataBase(FBWSDataType type)
        {
            Type = type;
        }

    }

    public class FBWSDataRect
    {
        public double x { get; set; }
        public double y { get; set; }
        public double width { get; set; }
        public double height { get; set; }

        /// <summary>
        /// A size of zero or less counts as empty. For example, width 10 with height 0 is empty,
        /// whatever x and y are.
        /// </summary>
        public bool IsEmpty { get { return width <= 0 || height <= 0; } }
        public FBWSDataRect(double x, double y, double width, double height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    /// <summary>
    /// Pairs an element's XPath with its rectangle. An array of these is sent in a BlurElement
    /// message.
    /// </summary>
    public class FBWSDataBlurElement
    {
        public string XPath { get; set; }
        public FBWSDataRect Rect { get; set; }
    }
    public class FBWSDataBlurElements : FBWSDataBase
    {
        public FBWSDataBlurElement[] Items { get; set; }

        public FBWSDataBlurElements() : base(FBWSDataType.BlurElement)
        {

        }
    }

    public class FBWSDataStartRecording : FBWSDataBase
    {
        public FBWSDataRect Rect { get; set; }
        public FBWSDataStartRecording(FBWSDataRect rect):base(FBWSDataType.StartRecording)
        {
            Rect = rect;
        }
    }

    public class FBWSDataStatus : FBWSDataBase
    {
        /// <summary>
        /// These flags are set only through the constructor here. Incoming Status messages are
        /// returned by the factory as the base type, so these fields are not read from them.
        /// </summary>
        public bool IsMaintain { get; set; }
        public bool IsRecording { get; set; }
        public bool IsPaused { get; set; }

        public FBWSDataStatus(bool isRecording, bool isPaused, bool isMaintain) : base(FBWSDataType.Status)
        {
            IsRecording = isRecording;
            IsPaused = isPaused;
            IsMaintain = isMaintain;
        }
    }

}
