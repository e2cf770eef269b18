/*
 * Implements audio fade-in and fade-out objects as two mirrored effect classes that differ only in
 * UI subtype, fixed-length alignment and which fade field they write. CreateNew builds a generic
 * audio effect through the base factory, tags its base record as a fade with a fixed length taken
 * from the sample count, sets the effect type, saves the record and wraps the same segment in the
 * typed object. Whenever the length changes, through a successful move or resize or through
 * SetLength, the object's Duration is copied into the fade parameters and pushed back with
 * UpdateAudioEffectParameters. This copy happens only for the ObjectPropFadeInOut effect type.
 */
using BBLogLibraryCore;
using FBEditorCore;
using FBEditorWrappersAndHelpers;
using FBProEditorUI;
using FBProEditorUI.MovieObjects;
using System.Reflection;

namespace FBProEditorUI.MovieObjects
{
    public class MovieObjectAudioFadeIn : MovieObjectAudioEffect
    {
        /// <summary>
        /// The fade parameters are refreshed only when the base move or resize reports success, so
        /// a rejected drag leaves them unchanged.
        /// </summary>
        protected override bool MoveResize(ResizeMode mode, bool searchForPlace, double pos, MovieObject selfObject, bool noSiblingInvalidate = false)
        {
            bool Res = base.MoveResize(mode, searchForPlace, pos, selfObject, noSiblingInvalidate);
            if (Res)
            {
                SetLengthToProps();
            }
            return Res;
        }

        /// <summary>
        /// Other effect types are left untouched; for ObjectPropFadeInOut a 1.5 s object sets
        /// FadeInSecs to 1.5 and then pushes the whole parameter set.
        /// </summary>
        private void SetLengthToProps()
        {
            if (this.MOAudioEffect.EffectType == MOAudioEffectType.ObjectPropFadeInOut)
            {
                AudioFadeEffectParameters.FadeInSecs = this.Duration;
                UpdateAudioEffectParameters();
            }
        }

        public override void SetLength(double duration)
        {
            // The base call runs first so that Duration already holds the new length when it is
            // copied into the fade parameters.
            base.SetLength(duration);
            SetLengthToProps();
        }

        /// <summary>
        /// Returns null when the base audio effect cannot be created; otherwise returns a new
        /// object built on the created segment with no track attached.
        /// </summary>
        public static MovieObjectAudioFadeIn CreateNew(MOManager moManager, MOAudioEffectType effectType, long startSample, long samplesCount)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            var MO = MovieObjectAudioEffect.CreateNew(moManager, MovieObjectAudioEffect.GetEffectKind(effectType), startSample, samplesCount);
            if (MO == null)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", false);
                return null;
            }

            MO.MOBase.SubType = MovieObjectUISubType.FadeIn;
            // The fixed length is the requested sample count converted to time by the editor core,
            // and the Left alignment anchors it at the object's start.
            MO.MOBase.FixedLength = moManager.EditorCore.GetSampleTime(samplesCount);
            MO.MOBase.FixedLengthAlignment = MovieObjectFixedLengthAlignment.Left;

            MO.MOAudioEffect.EffectType = effectType;
            // The base record is saved only after subtype, fixed length, alignment and effect type
            // are all set, and before the typed wrapper is built on the same segment.
            MO.SaveMOBase();

            var NewObj = new MovieObjectAudioFadeIn(moManager, null, MO.segment);
            // Brings the fade-in parameter in line with the initial duration right after
            // construction.
            NewObj?.SetLengthToProps();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", NewObj != null);
            return NewObj;
        }

        public MovieObjectAudioFadeIn(MOManager moManager, MovieObjectTrack moTrack, TSegment segment) : base(moManager, moTrack, segment)
        {
        }
    }

    /// <summary>
    /// Mirrors the fade-in class, but writes FadeOutSecs and anchors its fixed length at the right
    /// edge.
    /// </summary>
    public class MovieObjectAudioFadeOut : MovieObjectAudioEffect
    {
        protected override bool MoveResize(ResizeMode mode, bool searchForPlace, double pos, MovieObject selfObject, bool noSiblingInvalidate = false)
        {
            bool Res = base.MoveResize(mode, searchForPlace, pos, selfObject, noSiblingInvalidate);
            if (Res)
            {
                SetLengthToProps();
            }
            return Res;
        }

        private void SetLengthToProps()
        {
            if (this.MOAudioEffect.EffectType == MOAudioEffectType.ObjectPropFadeInOut)
            {
                AudioFadeEffectParameters.FadeOutSecs = this.Duration;
                UpdateAudioEffectParameters();
            }
        }

        public override void SetLength(double duration)
        {
            base.SetLength(duration);
            SetLengthToProps();
        }

        public static MovieObjectAudioFadeOut CreateNew(MOManager moManager, MOAudioEffectType effectType, long startSample, long samplesCount)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            var MO = MovieObjectAudioEffect.CreateNew(moManager, MovieObjectAudioEffect.GetEffectKind(effectType), startSample, samplesCount);
            if (MO == null)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", false);
                return null;
            }

            MO.MOBase.SubType = MovieObjectUISubType.FadeOut;
            MO.MOBase.FixedLength = moManager.EditorCore.GetSampleTime(samplesCount);
            // Right alignment anchors the fixed length at the object's end, which is the opposite
            // of the fade-in's Left alignment.
            MO.MOBase.FixedLengthAlignment = MovieObjectFixedLengthAlignment.Right;

            MO.MOAudioEffect.EffectType = effectType;
            MO.SaveMOBase();

            var NewObj = new MovieObjectAudioFadeOut(moManager, null, MO.segment);
            NewObj?.SetLengthToProps();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", NewObj != null);
            return NewObj;
        }

        public MovieObjectAudioFadeOut(MOManager moManager, MovieObjectTrack moTrack, TSegment segment) : base(moManager, moTrack, segment)
        {
        }
    }

}
