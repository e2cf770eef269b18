/*
 * Wraps a video encoder info record and uses the record's name as display text, so InfoCore must
 * be set before the item is shown.
 */
using FBTypesCore;

namespace FBProEditorUI.Data
{
    public class ExportParamsVideoEncoder2Item
    {
        public TVideoEncoderInfoCore InfoCore { get;  set; }

        public override string ToString()
        {
            return InfoCore.sName;
        }
    }
}
