/*
 * A WinForms panel that stays at the last size assigned through its own Size property, undoing any
 * other resize, and skips background painting.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace FBProEditorUI.Controls
{
    class TVideoPanel : Control
    {
        /// <summary>
        /// Holds the size set through Size; it is Size.Empty until then, so any earlier resize
        /// snaps the panel back to 0x0.
        /// </summary>
        Size _Size;

        public new Size Size
        {
            get { return base.Size; }
            set
            {
                _Size = value;
                base.Size = _Size;
            }
        }
        protected override void OnSizeChanged(EventArgs e)
        {
            // Size changes made another way are undone here. The reassignment raises this event
            // again with matching sizes, and only then does base.OnSizeChanged run.
            if (Size != this._Size)
            {
                this.Size = _Size;
                return;
            }

            base.OnSizeChanged(e);
        }
        /// <summary>
        /// 背景を描画しないようにする
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs pevent)
        {
            //背景を描画しない
        }
    }
}
