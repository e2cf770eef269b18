/*
 * Extends the base edit control with the transition duration. HasChanged and GetProperties compare
 * and copy TransitionDuration between the control's Props and a caller-supplied MOTransition, on
 * top of the base fields. Props_PropertyChanged turns a TransitionDuration edit into a Changed
 * action event unless notifications are being held.
 */
using BBLogLibraryCore;
using System.ComponentModel;
using System.Reflection;
using System.Windows;

namespace FBProEditorUI.MovieObjects
{
    //MovieObjectTransition Control
    public class MOTransitionControl : MOBaseControl
    {
        public MOTransition PropsTransition
        {
            get { return Props as MOTransition; }
        }

        public MOTransitionControl(MovieObject obj) : base(obj)
        {
        }

        public override void SetProperties(MOBase props)
        {
            BBLog.InfoD(MethodInfo.GetCurrentMethod(), "Enter");
            base.SetProperties(props);
            BBLog.InfoD(MethodInfo.GetCurrentMethod(), "Exit");
        }

        public override bool HasChanged(MOBase props, out bool visualChanged)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            bool result = base.HasChanged(props, out visualChanged);
            MOTransition a = props as MOTransition;
            // Only the duration is compared here; visualChanged stays as the base set it.
            result |= (
                a.TransitionDuration != PropsTransition.TransitionDuration
            );
            BBLog.Info(MethodInfo.GetCurrentMethod(), $"Exit with {result}, visualChanged {visualChanged}");
            return result;
        }

        public override bool GetProperties(MOBase props, out bool visualChanged)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            bool result = base.GetProperties(props, out visualChanged);
            (props as MOTransition).TransitionDuration = PropsTransition.TransitionDuration;
            BBLog.Info(MethodInfo.GetCurrentMethod(), $"Exit with {result}, visualChanged {visualChanged}");
            return result;
        }

        protected override void Props_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.Props_PropertyChanged(sender, e);
            // Checked after the base handler, so the base still receives every notification even
            // while this class skips its own reaction.
            if (holdPropertyChanged) return;
            switch (e.PropertyName)
            {
                // Only TransitionDuration raises an event here; all other property names are left
                // to the base handler.
                case "TransitionDuration":
                    RaiseActionEvent(MOBaseControlActionKind.Changed, MovieObject, false, false, true);
                    break;
            }
        }
    }
}
