/*
 * Adds the audio fields to its base class's edit-control cycle. HasChanged compares seven audio
 * settings of a candidate MOAudio with the control's own Props. GetProperties copies the same
 * seven into a caller-supplied MOAudio after the base has copied its fields. Both methods cast
 * props to MOAudio with no null check, so they expect an MOAudio. SetProperties only delegates to
 * the base and logs entry and exit.
 */
using BBLogLibraryCore;
using FBEditorCore;
using System.Reflection;

namespace FBProEditorUI.MovieObjects
{
    //MovieObjectAudio Control
    public class MOAudioControl : MOBaseControl
    {
        /// <summary>
        /// Typed view of the base Props; yields null when Props is not an MOAudio.
        /// </summary>
        public MOAudio PropsAudio
        {
            get { return Props as MOAudio; }
        }

        public MOAudioControl(MovieObject obj) : base(obj)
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
            // Base fields are compared first and alone decide visualChanged. The audio comparison
            // below only affects the returned flag: if only Volume differs, result becomes true
            // while visualChanged keeps the value the base set.
            bool result = base.HasChanged(props, out visualChanged);
            MOAudio a = props as MOAudio;
            result |= (
                a.Volume != PropsAudio.Volume ||
                a.Muted != PropsAudio.Muted ||
                a.UseFadeIn != PropsAudio.UseFadeIn ||
                a.FadeInDuration != PropsAudio.FadeInDuration ||
                a.UseFadeOut != PropsAudio.UseFadeOut ||
                a.FadeOutDuration != PropsAudio.FadeOutDuration ||
				a.Speed != PropsAudio.Speed
			);
            BBLog.Info(MethodInfo.GetCurrentMethod(), $"Exit with {result}, visualChanged {visualChanged}");
            return result;
        }

        public override bool GetProperties(MOBase props, out bool visualChanged)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            // Copies from Props into props. The returned flag and visualChanged come from the base
            // and are not changed by the seven audio assignments below.
            bool result = base.GetProperties(props, out visualChanged);
            (props as MOAudio).Volume = PropsAudio.Volume;
            (props as MOAudio).Muted = PropsAudio.Muted;
            (props as MOAudio).UseFadeIn = PropsAudio.UseFadeIn;
            (props as MOAudio).FadeInDuration = PropsAudio.FadeInDuration;
            (props as MOAudio).UseFadeOut = PropsAudio.UseFadeOut;
            (props as MOAudio).FadeOutDuration = PropsAudio.FadeOutDuration;
            (props as MOAudio).Speed = PropsAudio.Speed;
			BBLog.Info(MethodInfo.GetCurrentMethod(), $"Exit with {result}, visualChanged {visualChanged}");
            return result;
        }
    }
}
