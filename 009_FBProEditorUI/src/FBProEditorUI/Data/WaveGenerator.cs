/*
 * Produces waveform data for one media track in two ways. A low-priority background thread writes
 * a waveform file through moCore.CreateWaveForms at whatever frequency GenerateWave last
 * requested. GetWave returns per-range amplitude buffers for a timeline segment, reusing pieces
 * kept in an in-memory cache. The worker sleeps on an AutoResetEvent: GenerateWave sets the
 * restart flag and signals it, the progress callback ends a pass once restart or terminate is set,
 * and WaveUpdated fires only after a pass that ran to the end. GetWave locks the instance, drops
 * the cache on a frequency change, fills gaps from the segment, and evicts least-recently-used
 * entries past waveMaxSize.
 */
using BBLogLibraryCore;
using FBEditorCore;
using FBEditorWrappersAndHelpers;
using FBProEditorUI.MovieObjects;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace FBProEditorUI.Data
{
    public class WaveGenerator : MediaGenerator
    {
        /// <summary>
        /// Frequency last requested by GenerateWave and read by the worker thread. It starts at 0,
        /// so a first GenerateWave(0) only raises WaveUpdated and starts no pass.
        /// </summary>
        private double lastGenWaveFreq;

        private AutoResetEvent genWaveEvent = new AutoResetEvent(false);
        private volatile bool genWaveTerminate;
        private volatile bool genWaveRestart;
        private Thread waveThread;
        /// <summary>
        /// Holds the same arrays as waveDict in use order; the front entry is the one evicted first
        /// when the cache exceeds waveMaxSize.
        /// </summary>
        private List<Tuple<long, sbyte[]>> waveList = new List<Tuple<long, sbyte[]>>(); //LRU - last item have highest priority
        /// <summary>
        /// Keys are element positions computed in GetWave as media time divided by freq, not raw
        /// samples. Because the dictionary is sorted, GetWave sees overlapping entries in ascending
        /// order and fills its buffer left to right.
        /// </summary>
        private SortedDictionary<long, sbyte[]> waveDict = new SortedDictionary<long, sbyte[]>(); //key - sample, value - waveforms
        /// <summary>
        /// Frequency the cached arrays were built for; any GetWave with a different freq empties
        /// the cache first.
        /// </summary>
        private double waveFreq;
        private long waveTotalSize;
        /// <summary>
        /// The cap is checked only at the end of each GetWave, so the total can exceed it until
        /// that call trims it.
        /// </summary>
        private const long waveMaxSize = 128 * 1000; //maximum amount of elements waveTotalSize

        public delegate void WaveUpdatedHandler();
        public event WaveUpdatedHandler WaveUpdated;

        public WaveGenerator(MOManager moManager, string mediaName, int mediaTrackId) :
            base(moManager, mediaName, mediaTrackId)
        {
            // The worker starts here but stays blocked until the first GenerateWave signals the
            // event.
            StartGenerateWave();
        }
        public override void CloseCache()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (waveThread != null)
            {
                // The flag is set before signalling so that the woken thread exits instead of
                // starting a pass. Join then waits until a running CreateWaveForms sees the flag
                // through its callback and returns.
                genWaveTerminate = true;
                genWaveEvent.Set();
                waveThread.Join();
                waveThread = null;
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        public override void StopGenerateCache()
        {
        }
        public override IEnumerable<string> GetCacheFiles()
        {
            // The single waveform file, named from MediaUniqueName by the project settings.
            return new[] { GetWaveFile() };
        }
        private string GetWaveFile()
        {
            return EditorCore.fbProjectSettings.GetWaveFile(MediaUniqueName);
        }
        private string GetWavePath()
        {
            return EditorCore.fbProjectSettings.GetCacheFilePath(GetWaveFile());
        }
        private void StartGenerateWave()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, media: {0}", MediaUniqueName);

            waveThread = new Thread(() =>
            {
                while (!genWaveTerminate)
                {
                    // A Set made while a pass was running keeps the event signalled, so a
                    // frequency change requested mid-pass starts the next pass at once.
                    genWaveEvent.WaitOne();
                    if (genWaveTerminate) break;

                    // Cleared before the pass starts, so only a GenerateWave that arrives after
                    // this point can cancel it.
                    genWaveRestart = false;

                    if (!genWaveTerminate)
                    {
                        BBLog.Info(MethodBase.GetCurrentMethod(), "Media: {0}", MediaUniqueName);
                        BBLog.Info(MethodBase.GetCurrentMethod(), "Generate wave with frequency: {0}, frequency in samples: {1}", lastGenWaveFreq, EditorCore.GetSampleByTime(lastGenWaveFreq));
                        moCore.CreateWaveForms(lastGenWaveFreq, GetWavePath(),
                            (long i64Current, long i64Total) =>
                            {
                                // The progress callback tells the wave generator whether to keep
                                // going; it turns false as soon as termination or a new frequency
                                // is requested.
                                return !genWaveTerminate && !genWaveRestart;
                            }
                        );
                        // Listeners are notified only when the pass was neither terminated nor
                        // superseded, so they never see a half-written file as finished.
                        if (!genWaveTerminate && !genWaveRestart)
                        {
                            try { WaveUpdated?.Invoke(); }
                            catch (Exception ex) { BBLog.Error(MethodBase.GetCurrentMethod(), "WaveUpdated failed: {0}", ex.Message); }
                        }
                        else
                        {
                            BBLog.Info(MethodBase.GetCurrentMethod(), "Generate wave cancelled, genThumbTerminate: {0}, genThumbRestart: {1}", genWaveTerminate, genWaveRestart);
                        }
                    }
                }
            });
            waveThread.Priority = ThreadPriority.Lowest;
            // A background thread does not keep the process alive if CloseCache is never called.
            waveThread.IsBackground = true;
            waveThread.Start();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        public void GenerateWave(double freq)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, media: {0}", MediaUniqueName);

            // Exact double comparison: repeating the same frequency re-notifies listeners without
            // regenerating the file.
            if (lastGenWaveFreq == freq)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Freq is identical, invoke WaveUpdated");
                try { WaveUpdated?.Invoke(); }
                catch (Exception ex) { BBLog.Error(MethodBase.GetCurrentMethod(), "WaveUpdated failed: {0}", ex.Message); }

                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
                return;
            }

            lastGenWaveFreq = freq;

            // The restart flag stops a pass that is already running, and the Set wakes the worker
            // to start a new one with lastGenWaveFreq.
            genWaveRestart = true;
            genWaveEvent.Set();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        private void GetMediaLimits(TSegment segment, out long sample, out long sampleLength)
        {
            sample = sampleLength = 0;
            // With a null segment, both outputs stay 0.
            segment?.GetMediaLimits(ref sample, ref sampleLength, true);
        }
        /// <summary>
        /// Returns false, leaving num and den at 1, when the segment is null, has no ratio, has a
        /// zero in either part, or throws while reading SpeedRatio.
        /// </summary>
        private static bool TryGetSpeedRatio(TSegment segment, out long num, out long den)
        {
            num = den = 1;
            if (segment == null)
            {
                return false;
            }

            try
            {
                var speedRatio = segment.SpeedRatio;
                if (speedRatio == null || speedRatio.Item1 == 0 || speedRatio.Item2 == 0)
                {
                    return false;
                }
                num = speedRatio.Item1;
                den = speedRatio.Item2;
                return true;
            }
            catch (Exception ex)
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "SpeedRatio failed: {0}", ex.Message);
                return false;
            }
        }
        private long SampleToMediaPosition(TSegment segment, long sample)
        {
            GetMediaLimits(segment, out var mediaSample, out _);

            if (!TryGetSpeedRatio(segment, out var num, out var den))
            {
                return sample - mediaSample;
            }

            // Offset from the media start, scaled from timeline to media samples. Example:
            // mediaSample 1000, sample 3000, ratio 2/1 gives 2000 * 1 / 2 = 1000. With no valid
            // ratio it is the plain difference.
            return (sample - mediaSample) * den / num;
        }
        /// <summary>
        /// Fills size elements of buf, starting at bufPos, from the segment's wave data at element
        /// position pos. It always advances both pos and bufPos by size, so a failed or short fetch
        /// leaves zeros in the buffer rather than shifting later data.
        /// </summary>
        private void GetWaveToBuffer(TSegment segment, double freq, long sample, long mediaSample, double size, ref double pos, sbyte[] buf, ref int bufPos)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, size: {0}", (long)size);

            if (!TryGetSpeedRatio(segment, out var num, out var den))
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, invalid segment SpeedRatio");
                bufPos += (int)size;
                pos += size;
                return;
            }

            // Maps element position pos back to a timeline sample: pos * freq is a media time, its
            // sample distance from the request's media start is scaled by num/den, and the result
            // is added to the requested timeline sample.
            var start = sample + (moManager.EditorCore.GetSampleByTime(pos * freq) - mediaSample) * num / den;
            var length = moManager.EditorCore.GetSampleByTime(size * freq) * num / den;
            var items = GetWaveForms(segment, start, length, freq);
            if (items != null && items.Length > 0)
            {
                // Only size elements go into buf, although the whole fetched array is cached
                // below.
                for (int i = 0; i < items.Length && i < (long)size; i++)
                {
                    buf[bufPos++] = items[i];
                }

                //try to store wave
                if (!waveDict.ContainsKey((long)pos))
                {
                    waveList.Add(new Tuple<long, sbyte[]>((long)pos, items));
                    waveDict.Add((long)pos, items);
                    waveTotalSize += items.Length;
                }
            }
            else
            {
                bufPos += (int)size;
            }

            pos += size;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        private sbyte[] GetSegmentWaveForms(TSegment segment, long i64StartSceneAudioSample, long i64LengthSceneAudioSample, ref Tuple<long, long> rFrequencyCoreSecs, ref byte ui8MaxAbsValueOfAllValues)
        {
            return segment.GetWaveForms(i64StartSceneAudioSample, i64LengthSceneAudioSample, ref rFrequencyCoreSecs, ref ui8MaxAbsValueOfAllValues);
        }
        /// <summary>
        /// Resamples src into dst by averaging absolute values over windows of src.Length /
        /// dst.Length elements, scaled by convertFactor. Example: 10 source elements into 4 gives
        /// factor 2.5; dst[0] averages src[0..2] and dst[1] averages src[2..4], so neighbouring
        /// windows can share an element. When dst is longer than src, each target reads one or two
        /// source elements.
        /// </summary>
        private void CopyArray(sbyte[] dst, sbyte[] src, double convertFactor = 1)
        {
            var factor = (double)src.Length / dst.Length;
            var pos = 0.0;
            for (int i = 0; i < dst.Length; i++)
            {
                long sum = 0;
                var n = 0;
                for (int j = (int)pos; j < Math.Ceiling(pos + factor) && j < src.Length; j++)
                {
                    var val = src[j];
                    sum += (long)Math.Abs(val * convertFactor);
                    n++;
                }
                pos += factor;

                // Max(n, 1) gives 0 instead of a divide-by-zero when a window holds no source
                // elements.
                dst[i] = (sbyte)(sum / Math.Max(n, 1));
            }
        }
        private sbyte[] GetWaveForms(TSegment segment, long sample, long sampleLength, double freq)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter sample: {0}, sampleLength: {1}, freq: {2}", sample, sampleLength, freq);

            Tuple<long, long> rFrequencyCoreSecs = null;
            // Passed by ref, so the call can replace 255 with the peak of the returned values.
            byte ui8MaxAbsValueOfAllValues = 255;
            var items = GetSegmentWaveForms(segment, sample, sampleLength, ref rFrequencyCoreSecs, ref ui8MaxAbsValueOfAllValues);

            if (items != null)
            {
                if (!TryGetSpeedRatio(segment, out var num, out var den))
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Exit with null, invalid segment SpeedRatio");
                    return null;
                }

                // A floor of 1 keeps the 127 / peak scale from dividing by zero.
                ui8MaxAbsValueOfAllValues = Math.Max(ui8MaxAbsValueOfAllValues, (byte)1);
                var freq2 = (double)rFrequencyCoreSecs.Item1 / rFrequencyCoreSecs.Item2;
                // Converts the array from the core's rate to freq and from media to timeline
                // speed. Example: 100 items, freq2 0.01, freq 0.02, ratio 2/1 gives 100 * 0.01 /
                // 0.02 * 1 / 2 = 25 elements.
                var items2 = new sbyte[(int)(items.Length * freq2 / freq * den / num)];
                // Rescales so that the reported peak maps to 127; the output is non-negative
                // because CopyArray averages absolute values.
                CopyArray(items2, items, 127.0 / ui8MaxAbsValueOfAllValues);
                items = items2;
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with items.Length: {0}", items?.Length);
            return items;
        }
        /// <summary>
        /// Returns about GetSampleTime(sampleLength) / freq amplitude elements for a timeline
        /// range. Cached arrays are used where they overlap, and gaps are fetched from the segment.
        /// Returns null for a null segment, a non-positive length, an invalid speed ratio, or any
        /// exception.
        /// </summary>
        public sbyte[] GetWave(TSegment segment, long sample, long sampleLength, double freq)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter sample: {0}, sampleLength: {1}, freq: {2}, media: {3}", sample, sampleLength, freq, MediaUniqueName);

            if (segment == null)
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "Exit with null, segment == null");
                return null;
            }
            if (sampleLength <= 0)
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "Exit with null, sampleLength <= 0");
                return null;
            }
            if (!TryGetSpeedRatio(segment, out var num, out var den))
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "Exit with null, invalid segment SpeedRatio");
                return null;
            }

            sbyte[] res;
            try
            {
                // Serializes access to waveList, waveDict and waveTotalSize between callers.
                lock (this)
                {
                    //clear wave cache after freq changed
                    if (freq != waveFreq)
                    {
                        waveList.Clear();
                        waveDict.Clear();
                        waveFreq = freq;
                        waveTotalSize = 0;
                    }

                    //convert the current position
                    var mediaSample = SampleToMediaPosition(segment, sample);
                    // Element position of the request start in media time, the same units as
                    // waveDict keys.
                    var pos = moManager.EditorCore.GetSampleTime(mediaSample) / freq;

                    //convert length time
                    var length = sampleLength * den / num;
                    var size = moManager.EditorCore.GetSampleTime(length) / freq;
                    var resPos = 0;

                    //allocate the result
                    res = new sbyte[(long)size];

                    //get existing items
                    var items = waveDict.Where(x => Math.Max(pos, x.Key) < Math.Min(pos + size, x.Key + x.Value.Length)).ToArray();
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Got {0} existing buffers", items.Length);
                    foreach (var item in items)
                    {
                        //skip absent data
                        if (item.Key > pos)
                        {
                            // Fetches the gap before this cached entry, which advances pos up to
                            // item.Key.
                            GetWaveToBuffer(segment, freq, sample, mediaSample, item.Key - pos, ref pos, res, ref resPos);
                        }
                        if (resPos >= res.Length) break;

                        //fetch item
                        var pair = waveList.FirstOrDefault(x => x.Item1 == item.Key);
                        if (pair != null)
                        {
                            // Moving the pair to the end marks it most recently used.
                            waveList.Remove(pair);
                            waveList.Add(pair);
                        }

                        //copy item
                        var start = Math.Max((long)(pos - item.Key), 0);
                        var count = Math.Min(res.Length - resPos, item.Value.Length - start);
                        for (long i = 0; i < count; i++)
                        {
                            res[resPos++] = item.Value[i + start];
                        }
                        pos += count;
                    }

                    //skip the absent trail
                    if (resPos < res.Length)
                    {
                        // Fetches whatever follows the last cached entry, or the whole range when
                        // nothing was cached.
                        GetWaveToBuffer(segment, freq, sample, mediaSample, res.Length - resPos, ref pos, res, ref resPos);
                    }

                    //limit cached data
                    while (waveTotalSize > waveMaxSize)
                    {
                        var pair = waveList[0];
                        waveList.RemoveAt(0);
                        waveDict.Remove(pair.Item1);
                        waveTotalSize -= pair.Item2.Length;
                    }

                    //fit rounding errors
                    long expectedSize = (long)(moManager.EditorCore.GetSampleTime(sampleLength) / freq);
                    if (res.Length != expectedSize)
                    {
                        var resized = new sbyte[expectedSize];
                        CopyArray(resized, res);
                        res = resized;
                    }
                }
            }
            catch (Exception ex)
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "Exit with null, exception: {0}", ex.Message);
                return null;
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
            return res;
        }
        protected override void UpdateCore(TFBMovieObjectCore mo)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, media: {0}", MediaUniqueName);

            // Points the movie object at the waveform file path; a null object is ignored.
            mo?.SetWaveFormsFile(GetWavePath());

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
    }
}
