/*
 * Pairs one video codec choice with its matching enumerated encoder, or null when none was found,
 * for a selection list. IsAvailable reports whether there is a match, and ToString gives the
 * display label, with "Undefined" for any other codec value.
 */
using FBTypesCore;

namespace FBProCommon.Data {
    public class ExportParamsVideoEncoderItem {
        public TVideoEncoderInfoCore InfoCore { get; set; }
        public ExportParamsVideoEncoder Encoder { get; set; }

        public bool IsAvailable => InfoCore != null;

        public override string ToString() {
            switch (Encoder) {
                case ExportParamsVideoEncoder.H264:
                    return "H.264";
                case ExportParamsVideoEncoder.H265:
                    return "HEVC / H.265";
                case ExportParamsVideoEncoder.VP8:
                    return "VP8";
                case ExportParamsVideoEncoder.VP9:
                    return "VP9";
                default:
                    return "Undefined";
            }
        }
    }
}
