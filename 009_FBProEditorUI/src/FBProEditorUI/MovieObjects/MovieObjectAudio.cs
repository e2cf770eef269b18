/*
 * Wraps an audio segment as a timeline object whose waveform and cache work go through a
 * WaveGenerator. The constructor obtains the generator from the manager. Waveform requests,
 * stopping cache generation and listing cache files all go through that generator, and CloseCache
 * hands it back after the base cache is closed. UpdateProperties copies the audio model's mute and
 * volume onto the segment before the base update runs. Only audio objects may be dropped onto it,
 * and speed changes are allowed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using FBProEditorUI.Data;

namespace FBProEditorUI.MovieObjects
{
    public class MovieObjectAudio : MovieObject
    {

        /// <summary>
        /// Set in the constructor and never reassigned. StopGenerateCache, GetCacheFiles and
        /// GetWave use it without a null check, so they depend on the constructor having set it.
        /// </summary>
        protected WaveGenerator waveGenerator;

        public static readonly bool VisibleAtTimeline = true;
        public override bool GetVisibleAtTimeline()
        {
            return VisibleAtTimeline;
        }

        /// <summary>
        /// A drop is accepted only when the incoming object type is Audio. The optional subtype is
        /// not consulted.
        /// </summary>
        public override bool IsCustomDropObjectAllowed(FBEditorCore.TFBMovieObjectType moType, MovieObjectUISubType? moSubType = null)
        {
            if (moType == FBEditorCore.TFBMovieObjectType.Audio)
                return true;
            return false;
        }

        public override bool IsSpeedAllowed()
        {
            return true;
        }

        public override string GetTimelineHeaderText()
        {
            return Title;
        }

        public WaveGenerator WaveGenerator { get { return waveGenerator; } }

        public override void CloseCache()
        {
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            base.CloseCache();
            // Returns the generator obtained in the constructor to the manager, after the base
            // cache has been closed.
            moManager.ReleaseGenerator<WaveGenerator>(this);
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }
        public override void StopGenerateCache()
        {
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            base.StopGenerateCache();
            waveGenerator.StopGenerateCache();
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }
        public override IEnumerable<string> GetCacheFiles()
        {
            // A file named by both the base list and the generator appears only once.
            return base.GetCacheFiles().Union(waveGenerator.GetCacheFiles()).Distinct();
        }


        public sbyte[] GetWave(long sample, long sampleLength, double freq)
        {
            // Returns null for a deleted object or one without a segment. Otherwise the generator
            // reads the requested sample range at the given frequency from this object's segment.
            if (IsDeleted || segment == null) return null;
            return waveGenerator.GetWave(segment, sample, sampleLength, freq);
        }

        protected override Type GetObjectType()
        {
            return typeof(MOAudio);
        }
        public override void UpdateProperties()
        {
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

            if (segment != null)
            {
                // Muting writes 0.0 to the segment but leaves MOAudio.Volume as it is, so unmuting
                // brings back the stored level. This write happens before base.UpdateProperties
                // runs.
                segment.Volume_0_2 = MOAudio.Muted ? 0.0 : MOAudio.Volume;
            }
            base.UpdateProperties();
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }


        public MovieObjectAudio(MOManager moManager, MovieObjectTrack moTrack, FBEditorWrappersAndHelpers.TSegment segment) : base(moManager, moTrack, segment)
        {

            waveGenerator = moManager.GetGenerator<WaveGenerator>(this);

        }

    }
}
