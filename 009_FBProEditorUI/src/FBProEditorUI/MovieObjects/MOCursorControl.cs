/*
 * Editor-side control for a cursor movie object. It adds the five MOCursor settings to the base
 * change check and the base property copy. Any property change on the edited MOCursor is turned
 * into a Changed action event unless holdPropertyChanged is set.
 */
using System.Reflection;
using System.Windows;
using BBLogLibraryCore;

namespace FBProEditorUI.MovieObjects
{
    public class MOCursorControl : MOBaseControl
    {

        public MOCursorControl(MovieObject obj) : base(obj)
        {
        }

        public MOCursor PropsCursor { get { return Props as MOCursor; } }

        // set properties function:
        public override void SetProperties(MOBase props)
        {
            // Adds only logging around the base call; no cursor-specific fields are applied here.
            BBLog.InfoD(MethodBase.GetCurrentMethod(), "Enter");
            base.SetProperties(props);
            BBLog.InfoD(MethodBase.GetCurrentMethod(), "Exit");
        }

        // has changed function:
        public override bool HasChanged(MOBase props, out bool visualChanged)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            bool changed = base.HasChanged(props, out visualChanged);
            MOCursor p = props as MOCursor;
            // The colours are compared by their stored strings, not by BBColor instances.
            // visualChanged is left exactly as the base call set it. props must be an MOCursor,
            // because p is used without a null check.
            changed |= (p.ShowHighlight != PropsCursor.ShowHighlight) ||
                       (p.Size != PropsCursor.Size) ||
                       (p.HighlightColorStored != PropsCursor.HighlightColorStored) ||
                       (p.HightlightClicks != PropsCursor.HightlightClicks) ||
                       (p.ClicksColorStored != PropsCursor.ClicksColorStored);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}, visualChanged {1}", changed, visualChanged);
            return changed;
        }

        // get properties function:
        public override bool GetProperties(MOBase props, out bool visualChanged)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            bool changed = base.GetProperties(props, out visualChanged);
            MOCursor p = props as MOCursor;
            // Copies from this control's Props into props, which is the opposite direction to the
            // HasChanged comparison. The return value still reflects only the base result.
            p.ShowHighlight = PropsCursor.ShowHighlight;
            p.Size = PropsCursor.Size;
            p.HighlightColorStored = PropsCursor.HighlightColorStored;
            p.HightlightClicks = PropsCursor.HightlightClicks;
            p.ClicksColorStored = PropsCursor.ClicksColorStored;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}, visualChanged {1}", changed, visualChanged);
            return changed;
        }


        protected override void Props_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.Props_PropertyChanged(sender, e);
            // The base handler runs first. The Changed event is then skipped while
            // holdPropertyChanged is set, for example during bulk updates.
            if (holdPropertyChanged)
                return;
            RaiseActionEvent(MOBaseControlActionKind.Changed, this.MovieObject, false, false, false);
        }
    }
}
