/*
 * Generates video thumbnails for one media track on a low-priority background thread and serves
 * them to the UI as frozen bitmaps. The constructor opens the thumbnail data file for reading and
 * starts the worker. GenerateThumbnails hands the worker a new batch of ranges through volatile
 * fields and an AutoResetEvent, and the worker passes each range to moCore.CreateThumbnails,
 * raising ThumbUpdated as thumbnails are written. GetThumb maps a scene sample to a media position
 * through the segment's loop and speed settings and checks a least-recently-used cache. On a miss
 * it reads the encoded bytes at the file offset the segment reports. CloseCache stops the worker
 * before it closes the stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using PrideVex;
using BBLogLibraryCore;
using FBEditorCore;
using FBEditorWrappersAndHelpers;
using FBProEditorUI.MovieObjects;
using System.Windows;
using System.Windows.Media.Imaging;

namespace FBProEditorUI.Data
{
    public class ThumbGenerator : MediaGenerator
    {
        public delegate void ThumbUpdatedHandler(long sample);
        /// <summary>
        /// Raised from the worker thread, with the scene audio sample of each thumbnail reported
        /// with a non-zero size, so handlers run on that thread.
        /// </summary>
        public event ThumbUpdatedHandler ThumbUpdated;
        /// <summary>
        /// Wakes the worker after nextGenThumbs or genThumbTerminate changes. Because it
        /// auto-resets, several Set calls before the worker wakes give a single wake-up, and only
        /// the latest batch is seen.
        /// </summary>
        private AutoResetEvent genThumbEvent = new AutoResetEvent(false);
        /// <summary>
        /// The latest batch handed to the worker. The worker takes it and resets it to null, so a
        /// batch replaced before the worker wakes is never processed.
        /// </summary>
        private volatile GenThumbItem[] nextGenThumbs = null;
        private volatile bool genThumbTerminate = false;
        /// <summary>
        /// Set by GenerateThumbnails and cleared by the worker when it takes the batch. While it is
        /// set, the progress callback returns false to stop the running generation, and
        /// StopGenerateCache polls it to learn that the worker has taken the request.
        /// </summary>
        private volatile bool genThumbRestart = false;

        /// <summary>
        /// Opened read-only with FileShare.ReadWrite, so the same file can still be written while
        /// GetThumb reads from it.
        /// </summary>
        private FileStream thumbsStream;
        private Thread thumbsThread;

        /// <summary>
        /// thumbsList holds entries with the least recently used first, for eviction, and
        /// thumbsDict gives lookup. Both are keyed by media position and are only touched inside
        /// GetThumb's lock.
        /// </summary>
        private List<Tuple<long, BitmapSource>> thumbsList = new List<Tuple<long, BitmapSource>>();
        private Dictionary<long, BitmapSource> thumbsDict = new Dictionary<long, BitmapSource>();
        private int _ThumbsCacheLimit = 0;
        protected double _AspectRatio = -1;

        /// <summary>
        /// Number of cached thumbnails that span twice the desktop width, computed on first use.
        /// For example, a 1920-wide desktop with ThumbWidth 80 gives 48. A result of 0 is
        /// recomputed on every call.
        /// </summary>
        private int ThumbsCacheLimit
        {
            get
            {
                if (_ThumbsCacheLimit == 0)
                    _ThumbsCacheLimit = (int)(BBUtils.GetDesktopRect().Width * 2 / ThumbWidth);
                return _ThumbsCacheLimit;
            }
        }


        /// <summary>
        /// The source width-to-height ratio, computed once. It falls back to 1.0 while the core is
        /// null or reports a zero dimension, and that 1.0 is kept as well, because any positive
        /// value stops recomputation.
        /// </summary>
        protected double AspectRatio
        {
            get {
                if (_AspectRatio <= 0)
                {
                    TFBMovieObjectCore core = moCore;
                    _AspectRatio = (core != null && core.SourceWidth != 0 && core.SourceHeight != 0) ?
                        (double)core.SourceWidth / core.SourceHeight : 1.0;
                }
                return _AspectRatio;
            }
        }

        private const double MinThumbWidth = 40.0;

        /// <summary>
        /// Derived from ThumbHeight, so the minimum-width stretch applied there carries over to the
        /// width.
        /// </summary>
        public double ThumbWidth
        {
            get
            {
                return ThumbHeight * AspectRatio;
            }
        }
        /// <summary>
        /// Starts from the track height and enlarges it until the width reaches MinThumbWidth. For
        /// example, track height 30 with ratio 0.5 gives width 15 &lt; 40, so the height becomes 30
        /// * 40 / 15 = 80 and the width 40.
        /// </summary>
        public double ThumbHeight
        {
            get
            {
                double th = MovieObjectVideo.TrackHeight;
                double tw = th * AspectRatio;
                if (tw < MinThumbWidth)
                    th *= MinThumbWidth / tw;
                return th;
            }
        }

        /// <summary>
        /// One generation request: a start sample, a sample length and a frequency, all passed
        /// unchanged to CreateThumbnails.
        /// </summary>
        public class GenThumbItem
        {
            public long startSample, sampleLength;
            public double freq;
            public GenThumbItem(long startSample, long sampleLength, double freq)
            {
                this.startSample = startSample;
                this.sampleLength = sampleLength;
                this.freq = freq;
            }
        }

        /// <summary>
        /// The stream is opened before the worker starts so that GetThumb can read it at once.
        /// </summary>
        public ThumbGenerator(MOManager moManager, string mediaName, int mediaTrackId) : base(moManager, mediaName, mediaTrackId)
        {
            thumbsStream = new FileStream(GetThumbsPath(), FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite);
            StartGenerateThumbnails();
        }

        /// <summary>
        /// The order matters. Terminate is set before signalling so the worker sees it on waking.
        /// Join then waits for any running CreateThumbnails call to stop at its next progress
        /// callback, and the stream is disposed only afterwards.
        /// </summary>
        public override void CloseCache()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (thumbsThread != null)
            {
                genThumbTerminate = true;
                genThumbEvent.Set();
                thumbsThread.Join();
                thumbsThread = null;
            }
            if (thumbsStream != null)
            {
                thumbsStream.Dispose();
                thumbsStream = null;
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Sends a null batch, which cancels the running generation without starting new work. It
        /// then waits until the worker has cleared genThumbRestart, meaning it has taken the
        /// request.
        /// </summary>
        public override void StopGenerateCache()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            GenerateThumbnails(null);
            while (genThumbRestart)
                Task.Delay(10).Wait();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public override IEnumerable<string> GetCacheFiles()
        {
            return new string[] { GetThumbsFile(), GetThumbsIndexFile() };
        }

        private string GetThumbsFile()
        {
            return EditorCore.fbProjectSettings.GetThumbsFile(MediaUniqueName);
        }
        private string GetThumbsPath()
        {
            return EditorCore.fbProjectSettings.GetCacheFilePath(GetThumbsFile());
        }
        private string GetThumbsIndexFile()
        {
            return EditorCore.fbProjectSettings.GetThumbsIndexFile(MediaUniqueName);
        }
        private string GetThumbsIndexPath()
        {
            return EditorCore.fbProjectSettings.GetCacheFilePath(GetThumbsIndexFile());
        }

        private void StartGenerateThumbnails()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, media: {0}", MediaUniqueName);
            // Each wake takes the latest batch and generates its ranges in order. It stops early
            // on termination or when a newer request arrives.
            thumbsThread = new Thread(() =>
            {
                while (!genThumbTerminate)
                {
                    genThumbEvent.WaitOne();
                    if (genThumbTerminate)
                        break;
                    GenThumbItem[] genItems = nextGenThumbs;
                    // Restart is cleared before generating, so that a GenerateThumbnails call made
                    // during generation sets it again and cancels this batch.
                    nextGenThumbs = null;
                    genThumbRestart = false;
                    if (!genThumbTerminate && genItems != null && genItems.Length > 0)
                    {
                        foreach (GenThumbItem genItem in genItems)
                        {
                            BBLog.Info(MethodBase.GetCurrentMethod(), "Media: {0}", MediaUniqueName);
                            BBLog.Info(MethodBase.GetCurrentMethod(), "Generate thumbnails with frequency: {0}, frequency in samples: {1}, sample: {2}, length: {3}",
                                        genItem.freq, EditorCore.GetSampleByTime(genItem.freq), genItem.startSample, genItem.sampleLength);
                            // Thumbnails are requested at twice the ThumbWidth and ThumbHeight
                            // display size, and written to the data and index files at the cache
                            // paths.
                            moCore.CreateThumbnails(genItem.startSample, genItem.sampleLength,
                                (int)(ThumbWidth * 2), (int)(ThumbHeight * 2), genItem.freq, TGenerationAlgorithmCore.GENERATIONALGORITHM_CORE_AVERAGE,
                                GetThumbsPath(), GetThumbsIndexPath(),
                                delegate (long i64Current, long i64Total, long i64ThumbnailTimestampSceneAudioSample, long i64ThumbnailPosition, int i32ThumbnailSize)
                                {
                                    if (i32ThumbnailSize != 0 && ThumbUpdated != null)
                                        ThumbUpdated(i64ThumbnailTimestampSceneAudioSample);
                                    // Returning false tells CreateThumbnails to stop, which
                                    // happens on termination or on a newer request.
                                    return !genThumbTerminate && !genThumbRestart;
                                }
                            );
                            // Skips the rest of this batch. On a restart the event is already set,
                            // so the next WaitOne returns at once with the new batch.
                            if (genThumbTerminate || genThumbRestart)
                            {
                                BBLog.Info(MethodBase.GetCurrentMethod(), "Generate thumbnails cancelled, genThumbTerminate: {0}, genThumbRestart: {1}", genThumbTerminate, genThumbRestart);
                                break;
                            }
                        }
                    }
                }
            });
            // Runs as a background thread, so it does not keep the process alive.
            thumbsThread.Priority = ThreadPriority.Lowest;
            thumbsThread.IsBackground = true;
            thumbsThread.Start();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Replaces any pending batch; a null or empty batch only stops current work. The items are
        /// stored before the flag and the Set call, so the woken worker reads the new batch.
        /// </summary>
        public void GenerateThumbnails(GenThumbItem[] items)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, media: {0}", MediaUniqueName);
            nextGenThumbs = items;
            genThumbRestart = true;
            genThumbEvent.Set();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Appends the entry as the most recent and evicts from the front until the limit holds.
        /// Callers add only after a cache miss, so a position does not get two list entries.
        /// </summary>
        private void AddBitmapToThumbsCache(long sample, BitmapSource bitmap)
        {
            thumbsList.Add(new Tuple<long, BitmapSource>(sample, bitmap));
            thumbsDict[sample] = bitmap;
            while (thumbsList.Count > ThumbsCacheLimit)
            {
                Tuple<long, BitmapSource> tup = thumbsList[0];
                thumbsList.RemoveAt(0);
                thumbsDict.Remove(tup.Item1);
            }
        }

        /// <summary>
        /// A hit is moved to the end of thumbsList, which leaves the least recently used entry at
        /// the front for eviction. The lookup in the list is a linear scan.
        /// </summary>
        private BitmapSource GetThumbFromCache(long mediaSample)
        {
            if (thumbsDict.ContainsKey(mediaSample))
            {
                // implementation of LRU
                Tuple<long, BitmapSource> tup = thumbsList.FirstOrDefault(x => x.Item1 == mediaSample);
                if (tup != null)
                {
                    thumbsList.Remove(tup);
                    thumbsList.Add(tup);
                }
                return thumbsDict[mediaSample];
            }
            return null;
        }

        /// <summary>
        /// Both outputs stay 0 when segment is null.
        /// </summary>
        private void GetMediaLimits(TSegment segment, out long sample, out long sampleLength)
        {
            sample = sampleLength = 0;
            segment?.GetMediaLimits(ref sample, ref sampleLength, true);
        }

        /// <summary>
        /// For looping segments, the sample is wrapped into a period of media start + media length
        /// − FromSceneAudioSample, counted from FromSceneAudioSample. For example, media start
        /// 2000, length 500 and From 1000 give a period of 1500, so sample 4000 becomes 1000 + 3000
        /// % 1500 = 1000. With adjustToMediaPosition, the media start is then subtracted.
        /// </summary>
        private long AdjustSample(TSegment segment, long sample, bool adjustToMediaPosition)
        {
            long mediaSample, mediaSampleLength;
            GetMediaLimits(segment, out mediaSample, out mediaSampleLength);
            if (segment.Loop)
            {
                long loopLength = mediaSample + mediaSampleLength - segment.FromSceneAudioSample;
                sample = segment.FromSceneAudioSample + (sample - segment.FromSceneAudioSample) % loopLength;
            }
            if (adjustToMediaPosition)
                sample -= mediaSample;
            return sample;
        }

        /// <summary>
        /// Only applies the loop wrap, so the segment is asked in scene samples, not media
        /// positions.
        /// </summary>
        private TThumbnailDescriptionCore GetSegmentThumbnail(TSegment segment, long i64SceneAudioSample, long i64DistanceSceneAudioSamples)
        {
            i64SceneAudioSample = AdjustSample(segment, i64SceneAudioSample, false);
            return segment.GetThumbnail(i64SceneAudioSample, i64DistanceSceneAudioSamples);
        }

        /// <summary>
        /// Scales the media-relative position by Item2 / Item1 with integer division. For example,
        /// ratio (2, 1) turns 600 into 300.
        /// </summary>
        private long SampleToMediaPosition(TSegment segment, long sample)
        {
            long mediaPosition = AdjustSample(segment, sample, true);
            if (segment.SpeedRatio != null)
                mediaPosition = (mediaPosition * segment.SpeedRatio.Item2) / segment.SpeedRatio.Item1;
            return mediaPosition;
        }

        /// <summary>
        /// Returns the cached bitmap, or else decodes one from the thumbnail file and caches it, or
        /// null on any failure. sample − prevSample is passed as the search distance to the
        /// segment. The lock serialises callers, because the cache and stream position are shared.
        /// </summary>
        public BitmapSource GetThumb(TSegment segment, long sample, long prevSample)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "sample: {0}, prevSample: {1}, media: {2}", sample, prevSample, MediaUniqueName);
            lock (this)
            {
                long mediaPosition = SampleToMediaPosition(segment, sample);
                BitmapSource bitmap = GetThumbFromCache(mediaPosition);
                if (bitmap != null)
                    return bitmap;
                FBEditorCore.TThumbnailDescriptionCore thumb = GetSegmentThumbnail(segment, sample, sample - prevSample);
                if (thumb != null && thumb.i32Size > 0)
                {
                    // Rejects an entry whose bytes would extend past the current end of the file.
                    if (thumb.i64Position + thumb.i32Size <= thumbsStream.Length)
                    {
                        thumbsStream.Position = thumb.i64Position;
                        byte[] buffer = new byte[thumb.i32Size];
                        thumbsStream.Read(buffer, 0, buffer.Length);
                        using (MemoryStream ms = new MemoryStream(thumb.i32Size))
                        {
                            ms.Write(buffer, 0, buffer.Length);
                            ms.Position = 0;
                            try
                            {
                                BitmapImage img = new BitmapImage();
                                img.BeginInit();
                                img.StreamSource = ms;
                                // OnLoad decodes the image completely during EndInit, so the
                                // MemoryStream can be disposed when the using block ends. Freeze
                                // then makes the bitmap usable from other threads.
                                img.CacheOption = BitmapCacheOption.OnLoad;
                                img.EndInit();
                                img.Freeze();
                                AddBitmapToThumbsCache(mediaPosition, img);
                                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with new image");
                                return img;
                            }
                            catch (Exception e)
                            {
                                BBLog.Exception(MethodBase.GetCurrentMethod(), e);
                            }
                        }
                    }
                    else
                        BBLog.Warning(MethodBase.GetCurrentMethod(), "thumb.i64Position ({0}) + thumb.i32Size ({1}) > thumbsStream.Length ({2})", thumb.i64Position, thumb.i32Size, thumbsStream.Length);
                }
                else
                    BBLog.Warning(MethodBase.GetCurrentMethod(), "GetThumbnail returned null");
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with null");
            return null;
        }

        /// <summary>
        /// Points the movie object core at this generator's thumbnail data and index files; a null
        /// core is ignored.
        /// </summary>
        protected override void UpdateCore(TFBMovieObjectCore mo)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, media: {0}", MediaUniqueName);
            if (mo != null)
            {
                mo.SetThumbnailsFiles(GetThumbsPath(), GetThumbsIndexPath());
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
    }

}
