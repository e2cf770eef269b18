using FBEditorCore;
using FBEditorWrappersAndHelpers;
using FBProEditorUI.Data;
using System;
using System.Reflection;

namespace FBProEditorUI.MovieObjects
{
    /// <summary>
    /// Wraps an audio-effect segment from the core editor as a movie object. CreateNew builds the
    /// parameters, makes sure the project is long enough, inserts the segment through
    /// SegmentsManager, and wraps the result with Create. The effect parameters are read from the
    /// segment on first access and cached. UpdateProperties pushes the cached parameters back into
    /// the segment. A length change goes through MOAudioEffect.EffectDuration, is saved, and then
    /// the parent realigns its fixed-length siblings.
    /// </summary>
    public class MovieObjectAudioEffect : MovieObject
    {
        protected TAudioEffectParametersCore _AudioEffectParameters;

        /// <summary>
        /// Returns atFade whatever type is passed.
        /// </summary>
        public static TAudioEffectTypeCore GetEffectKind(MOAudioEffectType type)
        {
            return TAudioEffectTypeCore.atFade;
        }

        #region Init

        public MovieObjectAudioEffect(MOManager moManager, MovieObjectTrack moTrack, TSegment segment) : base(moManager, moTrack, segment)
        {
        }

        /// <summary>
        /// Null when the stored properties are not a MOAudioEffect.
        /// </summary>
        public MOAudioEffect MOAudioEffect { get { return MOBase as MOAudioEffect; } }

        protected override Type GetObjectType()
        {
            return typeof(MOAudioEffect);
        }

        public override int GetDepthOrder()
        {
            // The highest possible depth order for every audio effect.
            return int.MaxValue;
        }

        #endregion

        #region Data

        /// <summary>
        /// Null when the wrapped segment is not a TEffectSegment.
        /// </summary>
        protected TEffectSegment effectSegment { get { return segment as TEffectSegment; } }

        public TAudioEffectTypeCore EffectType { get { return effectSegment.GetAudioEffectType(); } }

        public TAudioEffectParametersCore AudioEffectParameters
        {
            get
            {
                if (_AudioEffectParameters == null)
                {
                    // A fade effect gets the fade-specific parameter type, so the segment can fill
                    // in its fade fields as well. After this first read the object is cached, and
                    // later reads return the same instance.
                    if (EffectType == TAudioEffectTypeCore.atFade)
                        _AudioEffectParameters = new TAudioFadeEffectParametersCore();
                    else
                        _AudioEffectParameters = new TAudioEffectParametersCore();
                    effectSegment.GetAudioEffectParameters(_AudioEffectParameters);
                }
                return _AudioEffectParameters;
            }
        }

        /// <summary>
        /// Null unless the effect is a fade.
        /// </summary>
        public TAudioFadeEffectParametersCore AudioFadeEffectParameters { get { return AudioEffectParameters as TAudioFadeEffectParametersCore; } }

        public override void UpdateProperties()
        {
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            base.UpdateProperties();
            UpdateAudioEffectParameters();
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void UpdateAudioEffectParameters()
        {
            // Parameters that were never read have not been changed here, so nothing is written
            // back.
            if (_AudioEffectParameters != null)
                effectSegment.UpdateAudioEffectParameters(_AudioEffectParameters);
        }

        public virtual void SetLength(double duration)
        {
            // Order matters: the duration is stored and saved before the parent realigns, so the
            // realignment sees the new length.
            MOAudioEffect.EffectDuration = duration;
            SaveMOBase();
            UpdateLength();
        }

        public virtual void UpdateLength()
        {
            // Has no effect when there is no parent.
            Parent?.AlignSiblingWithFixedLength(this);
        }

        #endregion

        #region Create

        protected static MovieObjectAudioEffect CreateNew(MOManager moManager, TAudioEffectTypeCore effectType, long startSample, long samplesCount)
        {
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            TAudioEffectParametersCore aep;
            // New effects start with the "in" direction. A fade starts with zero fade-in and
            // fade-out seconds and no inversion.
            if (effectType == TAudioEffectTypeCore.atFade)
                aep = new TAudioFadeEffectParametersCore
                {
                    PositionSceneAudioSampleIndex = startSample,
                    SceneAudioSamplesLength = samplesCount,
                    AudioEffectDirection = TAudioEffectDirectionCore.aedIn,
                    FadeInSecs = 0,
                    FadeOutSecs = 0,
                    InverseFade = false,
                };
            else
                aep = new TAudioEffectParametersCore
                {
                    PositionSceneAudioSampleIndex = startSample,
                    SceneAudioSamplesLength = samplesCount,
                    AudioEffectDirection = TAudioEffectDirectionCore.aedIn,
                };
            // The end time is the time of the first sample after the effect. It lets
            // CheckProjectDuration handle an effect that would end past the project.
            var endTime = moManager.EditorCore.GetSampleTime(startSample + samplesCount);
            moManager.CheckProjectDuration(endTime);
            TEffectSegment newEffectSegment = null;
            if (!moManager.SegmentsManager.InsertAudioEffect(aep, ref newEffectSegment))
            {
                BBLogLibraryCore.BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, failed InsertAudioEffect");
                return null;
            }
            // Passes no track, so Create gets only the manager and the new segment.
            var moae = Create(moManager, null, newEffectSegment) as MovieObjectAudioEffect;
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with success");
            return moae;
        }

        #endregion
    }
}
