/*
 * Wraps one scene movie object core and turns its sample-based segments into time-based positions
 * and durations through the manager's editor core. The typed object behind it is built lazily from
 * JSON in moCore.CustomData, or created with defaults when that fails, and cached.
 * UpdateCustomProps writes the cached object back as JSON. Segment lookups treat out-of-range
 * indexes as empty segments with start -1 and length 0, so time and sample queries return "not
 * visible" instead of throwing.
 */
using BBLogLibraryCore;
using FBEditorCore;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.IO;
using static BBLogLibraryCore.BBLog;

namespace FBEditorControls.MovieObjects
{
    public class MovieObject
    {
        #region Properties

        /// <summary>
        /// Supplies the editor core used for sample/time conversion and the scene core used by
        /// Delete.
        /// </summary>
        MOManager moManager;

        public FBEditorCore.TFBMovieObjectCore moCore;

        /// <summary>
        /// Cache behind moBase; it stays null until a load or default creation succeeds, so each
        /// later get tries again.
        /// </summary>
        MOBase _moBase;

        #region Time Line Handling
        public int TimelineLevel { get; set; } 
        #endregion

        public int Id
        {
            get
            {
                // -1 marks a wrapper without a core.
                return (moCore != null ? moCore.Id : -1);
                
            }
        }

        /// <summary>
        /// Get/Create movie object using FBData that stored in moCore.CustomData
        /// </summary>
        public MOBase moBase
        {
            get
            {
                // The first get deserializes the JSON in CustomData into the concrete class chosen
                // by ObjectType; any failure is logged and leaves the cache null.
                if (_moBase == null)
                {
                    // Common way for all MovieObjects.
                    //  - try to deserialize objdata using object type attribute
                    //  - if data absent or error or other difficulty just keep value null

                    try
                    {
                        // Disposing the reader also disposes CustomData; UpdateCustomProps puts a
                        // fresh MemoryStream in its place.
                        using (StreamReader reader = new StreamReader(moCore.CustomData, Encoding.UTF8, false))
                        {
                            string jsonText = reader.ReadToEnd();
                            // The "as" cast yields null if the JSON produces something that is not
                            // an MOBase, which sends control to the default creation below.
                            _moBase = JsonConvert.DeserializeObject(jsonText, ObjectType) as MOBase;
                        }
                        if (_moBase != null)
                        {
                            // Owner links the data object back to this wrapper.
                            _moBase.Owner = this;
                        }
                    }
                    catch(Exception e)
                    {
                        BBLog.Error(MethodBase.GetCurrentMethod(), "Failed loading object from storage");
                        BBLog.Exception(MethodBase.GetCurrentMethod(), e);
                    }
                }

                // Reached after a read error or when there is no stored data yet; a default
                // instance needs a public parameterless constructor on ObjectType.
                if (_moBase == null)
                {
                    // moBase could be not set becouse of read error or initial saving to file 
                    // Now create it by default

                    if (ObjectType != null)
                    {
                        try
                        {
                            _moBase = Activator.CreateInstance(ObjectType) as MOBase;
                            _moBase.Owner = this;
                            _moBase.SetDefault();
                        }
                        catch(Exception e)
                        {
                            BBLog.Error(MethodBase.GetCurrentMethod(), "Failed creating new default object");
                            BBLog.Exception(MethodBase.GetCurrentMethod(), e);
                        }
                    }
                }
                
                // Still null when ObjectType is null or both loading and creation failed, so
                // callers must check.
                return _moBase;
            }
        }
        public MOVisualBase moVisualBase
        {
            get
            {
                // Only Subtitle and Visual objects expose a visual base; it is also null if moBase
                // is not an MOVisualBase.
                return (IsVisual ? moBase as MOVisualBase : null);
            }
        }
        
        /// <summary>
        /// Writes only an already cached object, as UTF-8 JSON that the moBase getter can read
        /// back; if moBase was never read, CustomData is left as it is.
        /// </summary>
        public void UpdateCustomProps()
        {
            if (_moBase != null)
            {
                string jsonText = JsonConvert.SerializeObject(_moBase);
                byte[] jsonTextData = Encoding.UTF8.GetBytes(jsonText);
                moCore.CustomData = new MemoryStream(jsonTextData);
            }
        }

        public FBEditorCore.TFBMovieObjectType MOType
        {
            get
            {
                return moCore.Type;
            }
        }
        public Type ObjectType
        {
            get
            {
                // MOBase maps the core's movie object type to the class used for deserialization
                // and default creation.
                return MOBase.GetTypeFromMOType(MOType);
            }
        }

        public int SegmentCount
        {
            get
            {
                return moCore.Segments.Count;
            }
        }

        /// <summary>
        /// Out-of-range indexes, including -1 from a failed lookup, count as empty.
        /// </summary>
        public bool GetSegmentEmpty(int index)
        {
            return (index < 0 || index >= moCore.Segments.Count ||
                moCore.Segments[index].Empty);
        }
        public long GetSegmentStart(int index)
        {
            if (index >= 0 && index < moCore.Segments.Count)
            {
                return moCore.Segments[index].FromSceneAudioSample;
            }

            return -1;
        }
        public long GetSegmentLength(int index)
        {
            if (index >= 0 && index < moCore.Segments.Count)
            {
                return moCore.Segments[index].LengthSceneAudioSamples;
            }

            return 0;
        }
        public bool SetSegmentEmpty(int index, bool value)
        {
            if (index >= 0 && index < moCore.Segments.Count)
            {
                moCore.Segments[index].Empty = value;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Out-of-range indexes are ignored silently.
        /// </summary>
        void SetSegmentStartAndLength(int index, long start, long length, bool changeMediaPosition)
        {
            if (index >= 0 && index < moCore.Segments.Count)
            {
                moCore.Segments[index].SetStartAndLength(start, length);
            }
        }

        public double GetSegmentPosition(int index)
        {
            return moManager.EditorCore.GetSampleTime(GetSegmentStart(index));
        }
        public int GetSegmentIndexById(int id)
        {
            return moCore.Segments.GetIndexById(id);
        }
        public int GetSegmentIdByIndex(int index)
        {
            if (index >= 0 && index < moCore.Segments.Count)
                return moCore.Segments[index].Id;

            return -1;
        }
        /// <summary>
        /// Example: start 100 and length 50 give last sample 149; the result is the time of 149
        /// (asked with the true flag) minus the time of 100, clamped at 0. Zero length or a bad
        /// index gives 0.
        /// </summary>
        public double GetSegmentDuration(int index)
        {
            long fromSample = GetSegmentStart(index);
            long sampleCount = GetSegmentLength(index);
            if (sampleCount == 0)
                return 0;

            long toSample = fromSample + sampleCount - 1;

            double posFrom = moManager.EditorCore.GetSampleTime(fromSample);
            double posTo = moManager.EditorCore.GetSampleTime(toSample, true);
            return Math.Max(0, posTo - posFrom);
        }

        /// <summary>
        /// Example: VideoDuration 10, pos 8, dur 5 clamps dur to 2. A duration of 0 or less stores
        /// length 0; otherwise the length is at least one sample.
        /// </summary>
        public void SetSegmentPositionAndDuration(int index, double pos, double dur, bool changeMediaStart)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter index = {0}, position = {1}, duration = {2}, changeMediaStart = {3}", 
                 index, pos, dur, changeMediaStart);

            // Do not allow to get duration greater then rest of movie     
            dur = Math.Min(dur, moManager.EditorCore.VideoDuration - pos);

            long fromSample = moManager.EditorCore.GetSampleByTime(pos);
            long sampleCount = 0;
                
            if (dur > 0)
            {
                // Define end time of the last sample
                double timeSampleLast = moManager.EditorCore.GetSampleTime(moManager.EditorCore.SamplesCount - 1);
                // Past the last sample's time the segment runs to the end of the movie:
                // SamplesCount 1000 and fromSample 900 give 100 samples.
                if (pos + dur > timeSampleLast)
                {
                    // It is end of movie
                    sampleCount = Math.Max(1, moManager.EditorCore.SamplesCount - fromSample);
                }
                else
                {
                    long toSample = moManager.EditorCore.GetSampleByTime(pos + dur);
                    // Example: fromSample 100 and toSample 150 give 50 samples, so the sample at
                    // pos + dur is not included.
                    sampleCount = Math.Max(1, toSample - fromSample);
                }
            }

            SetSegmentStartAndLength(index, fromSample, sampleCount, changeMediaStart);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Cut object. Splited part will be move at part for right of screen
        /// </summary>
        /// <param name="pos"></param>
        /// <returns></returns>
        public bool Split(double pos)
        {
            // The split is done by the core at the sample under pos.
            long moment = moManager.EditorCore.GetSampleByTime(pos);
            return moCore.Split(moment, false);
        }
        public int GetSegmentByTime(double time)
        {
            long sample = moManager.EditorCore.GetSampleByTime(time);
            return GetSegmentBySample(sample);
        }
        /// <summary>
        /// Binary search that relies on segments being sorted by start and not overlapping; each
        /// covers [start, start + length). Example: segments (0, 100) and (100, 50), sample 120:
        /// middle 0 misses, so first becomes 1; middle 1 matches. Samples in gaps or outside all
        /// segments give -1.
        /// </summary>
        public int GetSegmentBySample(long sample)
        {
            int first = 0;
            int last = SegmentCount - 1;

            while (first <= last)
            {
                int idxMiddle = (first + last) / 2;

                long start = GetSegmentStart(idxMiddle);
                long length = GetSegmentLength(idxMiddle);

                if (sample >= start && sample < start + length)
                    return idxMiddle;

                if (sample < start)
                    last = idxMiddle - 1;
                else
                    first = idxMiddle + 1;
            }

            return -1;
        }
        public bool IsVisual
        {
            get
            {
                // A null core yields false rather than an exception.
                return (moCore?.Type == TFBMovieObjectType.Subtitle ||
                        moCore?.Type == TFBMovieObjectType.Visual);
            }
        }
        /// <summary>
        /// A sample outside every segment gives index -1, which counts as empty, so the object is
        /// reported not visible.
        /// </summary>
        public bool IsVisibleAtSample(long sample)
        {
            return !GetSegmentEmpty(GetSegmentBySample(sample));
        }
        public bool IsVisibleAtTime(double time)
        {
            return !GetSegmentEmpty(GetSegmentByTime(time));
        }
        #endregion

        #region Methods

        /// <summary>
        /// Returns the scene core's result; this wrapper itself is not changed here.
        /// </summary>
        public bool Delete()
        {
            return moManager.FBSceneCore.RemoveMovieObject(moCore);
        }
        #endregion

        #region Init
        public MovieObject(MOManager moManager, FBEditorCore.TFBMovieObjectCore moCore)
        {
            this.moManager = moManager;
            this.moCore = moCore;
        }
        #endregion

        #region Media in use
        public List<string> GetMediaInUse()
        {
            List<string> list = new List<string>();

            // Folders are dropped before Distinct, so files with the same name in different
            // folders appear once.
            list.AddRange(moCore.FilenamesRelative.Select(x => Path.GetFileName(x)).Distinct());

            return list;
        }
        #endregion
    }
}
