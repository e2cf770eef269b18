/*
 * Pairs one audio codec choice with its matching enumerated encoder, or null when none was found,
 * for a selection list. IsAvailable reports whether there is a match, and ToString gives the
 * display label.
 */
using FBTypesCore;

namespace FBProCommon.Data {
    public class ExportParamsAudioEncoderItem {
        public TAudioEncoderInfoCore InfoCore { get; set; }
        public ExportParamsAudioEncoder Encoder { get; set; }

        public bool IsAvailable => InfoCore != null;

        public override string ToString() {
            switch (Encoder) {
                case ExportParamsAudioEncoder.MP3:
                    return "MP3";
                case ExportParamsAudioEncoder.AAC:
                    return "AAC";
                case ExportParamsAudioEncoder.Vorbis:
                    return "Vorbis";
                default:
                    return "Undefined";
            }
        }
    }
}
