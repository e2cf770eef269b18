/*
 * Editor control for a cursor zoom object, built on the shared MOBaseControl flow. It extends the
 * change detection and copy-back with EnlargeBy and the two zoom times. Each property change on
 * the edited props is raised as a Changed action unless holdPropertyChanged is active.
 */
using System.Reflection;
using System.Windows;
using BBLogLibraryCore;

namespace FBProEditorUI.MovieObjects
{
    public class MOCursorZoomControl : MOBaseControl
    {

        public MOCursorZoomControl(MovieObject obj) : base(obj)
        {
        }

        public MOCursorZoom PropsCursorZoom { get { return Props as MOCursorZoom; } }

        // set properties function:
        public override void SetProperties(MOBase props)
        {
            // Delegates entirely to the base, adding only entry and exit logging.
            BBLog.InfoD(MethodBase.GetCurrentMethod(), "Enter");
            base.SetProperties(props);
            BBLog.InfoD(MethodBase.GetCurrentMethod(), "Exit");
        }

        // has changed function:
        public override bool HasChanged(MOBase props, out bool visualChanged)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            bool changed = base.HasChanged(props, out visualChanged);
            MOCursorZoom p = props as MOCursorZoom;
            // Compares the three zoom fields against the control's own MOCursorZoom. visualChanged
            // is whatever the base reported, so these fields never set it here.
            changed |= (p.EnlargeBy != PropsCursorZoom.EnlargeBy) ||
                       (p.ZoomInDuration != PropsCursorZoom.ZoomInDuration) ||
                       (p.ZoomOutDuration != PropsCursorZoom.ZoomOutDuration);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}, visualChanged {1}", changed, visualChanged);
            return changed;
        }

        // get properties function:
        public override bool GetProperties(MOBase props, out bool visualChanged)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            bool changed = base.GetProperties(props, out visualChanged);
            MOCursorZoom p = props as MOCursorZoom;
            // The duration setters on p clamp again using p's own owner, so a value copied from
            // PropsCursorZoom can come out smaller.
            p.EnlargeBy = PropsCursorZoom.EnlargeBy;
            p.ZoomInDuration = PropsCursorZoom.ZoomInDuration;
            p.ZoomOutDuration = PropsCursorZoom.ZoomOutDuration;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}, visualChanged {1}", changed, visualChanged);
            return changed;
        }


        protected override void Props_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.Props_PropertyChanged(sender, e);
            // Same gating as the other controls: the base handler always runs, and the event is
            // dropped while properties are held.
            if (holdPropertyChanged)
                return;
            RaiseActionEvent(MOBaseControlActionKind.Changed, this.MovieObject, false, false, false);
        }
    }
}
