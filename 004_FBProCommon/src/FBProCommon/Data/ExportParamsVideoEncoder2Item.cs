/*
 * Wraps one enumerated video encoder for a list, using its encoder name as the label.
 */
using FBTypesCore;

namespace FBProCommon.Data {
    public class ExportParamsVideoEncoder2Item {
        public TVideoEncoderInfoCore InfoCore { get; set; }
        public override string ToString() {
            return InfoCore.sName;
        }
    }
}
