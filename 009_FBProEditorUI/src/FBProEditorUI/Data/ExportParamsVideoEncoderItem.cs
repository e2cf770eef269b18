/*
 * Pairs a video encoder choice with its core info record for display in a selection list.
 * Availability means only that the record is set. The label is fixed per encoder value rather than
 * read from the record.
 */
using FBTypesCore;
using System.Text;

namespace FBProEditorUI.Data
{
    public class ExportParamsVideoEncoderItem
    {
        public TVideoEncoderInfoCore InfoCore { get; set; }
        public ExportParamsVideoEncoder Encoder { get; set; }
        /// <summary>
        /// False when no info record was supplied for this encoder, even though the label still
        /// shows.
        /// </summary>
        public bool IsAvailable
        {
            get { return InfoCore != null; }
        }

        public override string ToString()
        {
            switch (Encoder)
            {
                case ExportParamsVideoEncoder.H264: return "H.264";
                case ExportParamsVideoEncoder.H265: return "HEVC / H.265";
                case ExportParamsVideoEncoder.VP8: return "VP8";
                case ExportParamsVideoEncoder.VP9: return "VP9";
                // Any value outside the four listed encoders shows as Undefined.
                default: return "Undefined";
            }
        }
    }
}
