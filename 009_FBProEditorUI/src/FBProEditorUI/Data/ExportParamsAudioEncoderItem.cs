/*
 * Pairs an audio encoder choice with its core info record. The item counts as available only when
 * that record is set, and its display text comes from the encoder value alone.
 */
using FBTypesCore;
using System.Text;

namespace FBProEditorUI.Data
{
    public class ExportParamsAudioEncoderItem
    {
        public TAudioEncoderInfoCore InfoCore { get; set; }
        public ExportParamsAudioEncoder Encoder { get; set; }
        public bool IsAvailable
        {
            get { return InfoCore != null; }
        }

        public override string ToString()
        {
            switch (Encoder)
            {
                case ExportParamsAudioEncoder.MP3: return "MP3";
                case ExportParamsAudioEncoder.AAC: return "AAC";
                case ExportParamsAudioEncoder.Vorbis: return "Vorbis";
                // Any encoder value other than the three listed shows as Undefined, whether or not
                // InfoCore is set.
                default: return "Undefined";
            }
        }
    }
}
