/*
 * Holds the settings of an audio object: volume, mute and optional fade-in and fade-out durations,
 * plus the speed it inherits from MOBase. Each setter goes through SetProperty, so bound views see
 * every change. When the parent properties belong to a MOVideo, the audio copies the video's speed
 * so both play at the same rate.
 */
using PrideVex;
using FBProEditorUI.Data;
using System.Reflection;
using Newtonsoft.Json;
using System.Windows;

namespace FBProEditorUI.MovieObjects
{
    public class MOAudio : MOBase
    {
        #region Properties

        private double _Volume;
        public double Volume { get { return _Volume; } set { SetProperty(ref _Volume, value); } }

        private bool _Muted;
        public bool Muted { get { return _Muted; } set { SetProperty(ref _Muted, value); } }

        /// <summary>
        /// Created on first read and cached. Its lambda captures this instance, which is why Clone
        /// clears the cached field.
        /// </summary>
        private BBRelayCommand _SwitchMuteCommand;
        public BBRelayCommand SwitchMuteCommand
        {
            get
            {
                if (_SwitchMuteCommand == null)
                {
                    _SwitchMuteCommand = new BBRelayCommand((x) =>
                    {
                        Muted = !Muted;
                    });
                }
                return _SwitchMuteCommand;
            }
        }

		private bool _UseFadeIn;
		public bool UseFadeIn { get { return _UseFadeIn; } set { SetProperty(ref _UseFadeIn, value); } }

		private double _FadeInDuration;
		public double FadeInDuration { get { return _FadeInDuration; } set { SetProperty(ref _FadeInDuration, value); } }

		/// <summary>
		/// FadeMin through FadeLargeChange are fixed range and step values for fade-duration
		/// controls. JsonIgnore keeps them out of saved data.
		/// </summary>
		[JsonIgnore]
		public double FadeMin { get { return 0; } }
		[JsonIgnore]
		public double FadeMax { get { return 5; } }
		[JsonIgnore]
		public double FadeSmallChange { get { return 0.1; } }
		[JsonIgnore]
		public double FadeLargeChange { get { return 0.2; } }

		private bool _UseFadeOut;
		public bool UseFadeOut { get { return _UseFadeOut; } set { SetProperty(ref _UseFadeOut, value); } }

		private double _FadeOutDuration;
		public double FadeOutDuration { get { return _FadeOutDuration; } set { SetProperty(ref _FadeOutDuration, value); } }

		#endregion

		#region Create

		public override object Clone()
        {
            var clone = base.Clone() as MOAudio;
            // MemberwiseClone copies the cached command, whose lambda would still toggle the
            // original object. Clearing it makes the clone build its own.
            clone._SwitchMuteCommand = null;
            return clone;
        }

		public override void SetDefault()
		{
			base.SetDefault();
			// Volume 1 and fades off with 2 as the ready duration. Speed and GroupId come from
			// base.SetDefault above.
			Volume = 1;
			Muted = false;
			UseFadeIn = false;
			FadeInDuration = 2;
			UseFadeOut = false;
			FadeOutDuration = 2;
		}

		#endregion

		#region Update

		/// <summary>
		/// Only a MOVideo parent changes anything here; the base call does nothing in MOBase. For
		/// example, a parent video at speed 2 sets this audio's Speed from 1 to 2.
		/// </summary>
		public override void UpdateParentPropertiesChanged(MOBase parentProps)
        {
            base.UpdateParentPropertiesChanged(parentProps);
            if (parentProps is MOVideo)
            {
                BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Change speed for MOVideo, old: {0}, new: {1}", Speed, (parentProps as MOVideo).Speed);
                Speed = (parentProps as MOVideo).Speed;
                BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Change speed for MOVideo, done");
            }
        }

		#endregion
	}
}
