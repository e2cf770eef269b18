/*
 * Holds descriptive values for a file being uploaded and turns them into an XML string, which
 * FTSClient.StartUploadFile passes to the web service.
 */
using System.Xml.Serialization;
using System.IO;
using System;
using System.Web;

namespace FTS
{
    /// <summary>
    /// The root element is named Metadata rather than the class name, and each public settable
    /// property becomes a child element.
    /// </summary>
    [XmlRoot("Metadata")]
    public class FTSClientMetadata
    {
        public string Type { get; set; }
        public string SubType { get; set; }
        public string Guid { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int Duration { get; set; }
        public FBCPublicity Shared { get; set; }
        public int ApplyEffects { get; set; }
        public int FPS { get; set; }
        public string RecMode { get; set; }

        // File name of the file that is being uploaded
        public string OriginalFileName { get; set; }

        // This is used for xml backwards compatibility and is obsolete.
        public string ReplaceMovieGuid { get; set; }

        public string FolderPath { get; set; }

        public string ToXml()
        {
            // The XML declaration states utf-16 because StringWriter reports that encoding.
            XmlSerializer serializer = new XmlSerializer(typeof(FTSClientMetadata));
            using (StringWriter textWriter = new StringWriter())
            {
                serializer.Serialize(textWriter, this);
                return textWriter.ToString();
            }
        }
    }
}
