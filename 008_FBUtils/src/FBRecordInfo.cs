/*
 * Describes one recording in the library and manages the files derived from it: a thumbnail JPEG,
 * a waveform .dat and an .srt. Each of these lives in a shared folder supplied by FBRecordsList,
 * under a GUID held in ThumbId, WaveId or SrtId. CreateCache opens the media once to fill in
 * Duration and, for video, frame rate, size and the thumbnail. CreateWaveDataFromFile folds the
 * numbered .wf files beside the media into a 10000-byte waveform. Renames move files on disk
 * before updating Path or ProjectPath. Cache changes raise ChangedAfterCacheUpdate, which
 * FBRecordsList.Save clears after writing, and StopCacheGeneration shares the instance lock with
 * CreateCache.
 */
using PrideVex;
using BBLogLibraryCore;
using FBEditorWrappersAndHelpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;

namespace FBUtils
{
    [Serializable]
    public class FBRecordInfo : ICloneable
    {
        private static int MaxTitleLength = 256;

        /// <summary>
        /// Item2 is the number of waveform samples per second of recording: CreateWaveDataFromFile
        /// multiplies Duration by it, so a 12.5 s recording maps to 500 samples.
        /// </summary>
        public static Tuple<int, int> WaveFormFileRatio = new Tuple<int, int>(1, 40);

        private string _Title;

        /// <summary>
        /// Both times stay DateTime.MinValue with the parameterless constructor and are set to now
        /// by the path constructor; FBRecordsList.Load raises LastAccessTime to CreationTime when
        /// it is earlier.
        /// </summary>
        public DateTime CreationTime;
        public DateTime LastAccessTime;
        public string Id;
        /// <summary>
        /// Starts equal to Id; FBRecordsList.Copy gives a copy one new GUID for both.
        /// </summary>
        public string SequenceId;
        public int TrimLength;
        public string Path;
        public double FPS;
        public double Duration;
        public double SelectionStart;
        public double SelectionEnd;
        public bool AspectRatioFromVideo;
        public double AspectRatio;
        public int Width;
        public int Height;
        /// <summary>
        /// Cache file names without folder or extension; FBRecordsList.Load deletes any file in the
        /// cache folders that no record names through these fields.
        /// </summary>
        public string ThumbId;
        public string WaveId;
        public string SrtId;

        // Shortcut user-selected srt language
        public string SrtLang;

        /// <summary>
        /// A non-empty value makes IsEdited true; edited copies made by FBRecordsList.Copy keep
        /// their project file here and have Path set to null.
        /// </summary>
        public string ProjectPath;
        public bool New;
        public bool LimitedSDMode;
        public bool LimitedTimeMode;
        public FBRecordStatus Status;
        public HashSet<FBRecordSource> Sources;

        public Dictionary<string, string> SubtitleInfo;

        public string Title
        {
            get { return _Title; }
            // Keeps at most MaxTitleLength characters, so a 300-character title is stored as its
            // first 256; the value must be non-null because its Length is read first.
            set
            {
                if (value.Length > MaxTitleLength)
                {
                    _Title = value.Substring(0, MaxTitleLength);
                }
                else
                {
                    _Title = value;
                }
            }
        }

        [Newtonsoft.Json.JsonIgnoreAttribute()]
        public bool IsEdited
        {
            get { return !string.IsNullOrEmpty(ProjectPath); }
        }

        [Newtonsoft.Json.JsonIgnoreAttribute()]
        public bool IsFB5Video
        {
            // The extension is lowered before comparing, so "clip.FBR" counts as well; CreateCache
            // uses the same test to choose the FBR import branch.
            get { return System.IO.Path.GetExtension(Path).ToLower() == ".fbr"; }
        }

        [Newtonsoft.Json.JsonIgnoreAttribute()]
        public bool IsAudioOnly
        {
            // True when at least one audio source is present and none of the four visual sources
            // is; an empty Sources set gives false. CreateCache uses this to skip audio records
            // whose Duration is already known, since its audio branch writes no thumbnail.
            get { return (Sources.Contains(FBRecordSource.Microphone) || Sources.Contains(FBRecordSource.PCAudio) || Sources.Contains(FBRecordSource.ProjectAudio)) && !(Sources.Contains(FBRecordSource.Screen) || Sources.Contains(FBRecordSource.Webcam) || Sources.Contains(FBRecordSource.ProjectVideo) || Sources.Contains(FBRecordSource.ProjectVisual)); }
        }

        /// <summary>
        /// Chains to the parameterless constructor for all defaults, then stamps both times with
        /// the same current local time.
        /// </summary>
        public FBRecordInfo(string path) : this()
        {
            Path = path;
            DateTime now = DateTime.Now;
            CreationTime = now;
            LastAccessTime = CreationTime;
        }

        public FBRecordInfo()
        {
            Path = "";
            Title = "";
            Duration = 0;
            SelectionStart = -1;
            SelectionEnd = -1;
            AspectRatioFromVideo = true;
            AspectRatio = 0;
            Id = Guid.NewGuid().ToString();
            SequenceId = Id;
            TrimLength = 0;
            ThumbId = "";
            this.WaveId = "";
            this.SrtId = "";
            this.SrtLang = "en";
            CreationTime = DateTime.MinValue;
            LastAccessTime = DateTime.MinValue;
            New = false;
            LimitedSDMode = false;
            LimitedTimeMode = false;
            Sources = new HashSet<FBRecordSource>();

            this.SubtitleInfo = new Dictionary<string, string>();
        }

        public string GetThumbPath()
        {
            return System.IO.Path.Combine(FBRecordsList.GetThumbsPath(), ThumbId + ".jpg");
        }

        public string GetWavePath()
        {
            return System.IO.Path.Combine(
                FBRecordsList.GetWavesPath(),
                this.WaveId + ".dat");
        }

        public string GetSRTPath()
        {
            return System.IO.Path.Combine(FBRecordsList.GetSRTsPath(), this.SrtId + ".srt");
        }

        /// <summary>
        /// Returns null both when no waveform file exists and when reading it fails; ReadWaveData
        /// logs the failure.
        /// </summary>
        public byte[] GetWaveData()
        {
            if (File.Exists(this.GetWavePath()))
            {
                return this.ReadWaveData();
            }
            return null;
        }

        byte[] ReadWaveData()
        {
            try
            {
                return File.ReadAllBytes(GetWavePath());
            }
            catch (Exception ex)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
            }

            return null;
        }

        /// <summary>
        /// If no thumbnail exists, runs CreateCache synchronously under the instance lock and
        /// checks once more. Returns null for audio-only records, failed extraction, or after
        /// StopCacheGeneration.
        /// </summary>
        public string GetThumbImageSource()
        {
            if (File.Exists(GetThumbPath()))
                return GetThumbPath();

            CreateCache();

            if (File.Exists(GetThumbPath()))
                return GetThumbPath();

            return null;
        }

        /// <summary>
        /// Taking the lock makes this wait until a running CreateCache finishes. After the flag is
        /// set, every later CreateCache call returns at once, and nothing in this class clears the
        /// flag.
        /// </summary>
        public void StopCacheGeneration()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            lock (this)
            {
                stopCacheGeneration = true;
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
            }
        }


        /// <summary>
        /// Volatile because CreateCache reads it before taking the lock.
        /// </summary>
        private volatile bool stopCacheGeneration;

        /// <summary>
        /// Set when cache generation or UpdateThumbnailFromImage changes saved fields such as
        /// Duration or ThumbId. FBRecordsList.HasChangedAfterCache reports it, and
        /// FBRecordsList.Save resets it after writing.
        /// </summary>
        [Newtonsoft.Json.JsonIgnoreAttribute()]
        internal bool ChangedAfterCacheUpdate;

        public void CreateCache()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // Checked outside the lock so a stopped record returns without waiting for another
            // thread's generation to end.
            if (stopCacheGeneration)
            {
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit, cache generation stopped");
                return;
            }

            lock (this)
            {
                // An existing thumbnail ends the work, so video metadata is not read again once a
                // thumbnail is on disk.
                if (File.Exists(GetThumbPath()))
                {
                    BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit, no need updating cache");
                    return;
                }

                if (IsAudioOnly)
                {
                    if (Duration != 0)
                    {
                        BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit, no need updating audio duration");
                        return;
                    }
                }

                // Nothing changes when the media file is missing. ThumbId is replaced before
                // extraction, so the new thumbnail gets a new file name even if extraction then
                // fails.
                if (File.Exists(Path))
                {
                    ThumbId = Guid.NewGuid().ToString();

                    if(System.IO.Path.GetExtension(Path).ToLower() == ".fbr")
                    {
                        BBLog.Info(MethodInfo.GetCurrentMethod(), "Process FBR file");

                        // FBR containers go through the import helper. Its first frame is exported
                        // to a temporary BMP and scaled into the thumbnail; this branch does not
                        // update Duration, FPS or size.
                        using(TFBRImportHelper pFBRImportHelper = new TFBRImportHelper(Path, false))
                        {
                            if (pFBRImportHelper.CanUse())
                            {
                                Guid g = Guid.NewGuid();
                                var tmp = BBUtils.GetTempFile(g.ToString() + ".bmp");

                                if (pFBRImportHelper.FBRContainerCore.ExportFirstFrameAsBitmap(tmp))
                                {
                                    var ft = new BitmapImage();
                                    using (FileStream f = File.OpenRead(tmp))
                                    {
                                        ft.BeginInit();
                                        // OnLoad decodes the whole image during EndInit, so the
                                        // stream can be closed and the temporary file deleted
                                        // while the bitmap stays usable.
                                        ft.CacheOption = BitmapCacheOption.OnLoad;
                                        ft.StreamSource = f;
                                        ft.EndInit();
                                    }

                                    UpdateThumbnailFromImage(ft);
                                    BBUtils.TryDeleteFile(tmp);

                                    ChangedAfterCacheUpdate = true;
                                }
                                else
                                    BBLog.Error(MethodInfo.GetCurrentMethod(), "ExportFirstFrameAsBitmap failed");
                            }
                            else
                                BBLog.Error(MethodInfo.GetCurrentMethod(), "pFBRImportHelper.CanUse() returned false");

                        }
                    }
                    else
                    {
                        BBLog.Info(MethodInfo.GetCurrentMethod(), "Process common media file");

                        // Other files are probed with FBMediaFileInfo. Video fills Duration, FPS,
                        // Width and Height and writes the thumbnail with 640 and 640. Audio fills
                        // only Duration. Any other type is logged and leaves all fields untouched.
                        FBMediaFileInfo fbMediaFileInfo = new FBMediaFileInfo(Path);
                        if (fbMediaFileInfo.Type == FBMediaFileType.Video)
                        {
                            Duration = fbMediaFileInfo.Duration;
                            FPS = fbMediaFileInfo.FPS;
                            Width = fbMediaFileInfo.Width;
                            Height = fbMediaFileInfo.Height;

                            fbMediaFileInfo.CreateThumbnail(GetThumbPath(), 640, 640);
                            ChangedAfterCacheUpdate = true;
                        }
                        else if (fbMediaFileInfo.Type == FBMediaFileType.Audio)
                        {
                            Duration = fbMediaFileInfo.Duration;
                            ChangedAfterCacheUpdate = true;
                        }
                        else
                        {
                            BBLog.Error(MethodInfo.GetCurrentMethod(), "Not a video or audio");
                        }
                    }
                }

                BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
            }
        }

        /// <summary>
        /// A new ThumbId is assigned only when none is set, so a record that already has one
        /// overwrites its own thumbnail file. The result is whatever
        /// FBMediaFileInfo.CreateThumbnail returns.
        /// </summary>
        public bool UpdateThumbnailFromImage(BitmapSource bmp)
        {
            if (string.IsNullOrEmpty(ThumbId))
            {
                ThumbId = Guid.NewGuid().ToString();
                ChangedAfterCacheUpdate = true;
            }

            return FBMediaFileInfo.CreateThumbnail(bmp, GetThumbPath(), 640, 640);
        }

        /// <summary>
        /// Builds a path in the same folder from the sanitized name and the original extension,
        /// adding _1, _2 and so on while a file exists. If the safe name stays "My clip",
        /// C:\v\old.mp4 tries C:\v\My clip.mp4, then C:\v\My clip_1.mp4. Passing the current name
        /// also yields a _1 path, because the current file exists.
        /// </summary>
        public static string GetFilePathWithNewName(string filePath, string newName)
        {
            string name = BBUtils.GetSafeFileName(newName, false);

            int iteration = 0;
            string newPath;
            do
            {
                if (iteration > 0)
                {
                    newPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(filePath), $"{name}_{iteration}{System.IO.Path.GetExtension(filePath)}");
                }
                else
                {
                    newPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(filePath), name + System.IO.Path.GetExtension(filePath));
                }
                iteration++;
            }
            while (File.Exists(newPath));

            return newPath;
        }

        /// <summary>
        /// Works one level up: the project folder gets a sibling folder named after the new name,
        /// with _n added while one exists. The returned path is that folder plus a file of the same
        /// name and the old extension, so C:\P\Old\Old.x renamed to New gives C:\P\New\New.x. No
        /// folder is created here.
        /// </summary>
        public static string GetProjectPathWithNewName(string filePath, string newName)
        {
            string name = BBUtils.GetSafeFileName(newName, false);
            string projectDir = System.IO.Path.GetDirectoryName(filePath);

            int iteration = 0;
            string newDir;
            do
            {
                if (iteration > 0)
                {
                    newDir = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(projectDir), $"{name}_{iteration}");
                }
                else
                {
                    newDir = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(projectDir), $"{name}");
                }
                iteration++;
            }
            while (Directory.Exists(newDir));

            return System.IO.Path.Combine(newDir, name + System.IO.Path.GetExtension(filePath));
        }

        /// <summary>
        /// Path changes only after File.Move succeeds; any failure is logged and returns false with
        /// Path unchanged.
        /// </summary>
        public bool RenameFile(string newName)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            bool ret = false;
            try
            {
                var newPath = GetFilePathWithNewName(Path, newName);
                File.Move(Path, newPath);
                Path = newPath;
                ret = true;
            }
            catch (Exception e)
            {
                BBLog.ExceptionD(MethodInfo.GetCurrentMethod(), e);
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", ret);

            return ret;
        }

        public bool RenameProject(string newName)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            bool ret = false;
            try
            {
                var newPath = GetProjectPathWithNewName(ProjectPath, newName);

                // The whole project folder is moved first, then the project file inside it is
                // renamed to match, so Old\Old.x becomes New\New.x. ProjectPath changes only when
                // both moves succeed.
                Directory.Move(System.IO.Path.GetDirectoryName(ProjectPath), System.IO.Path.GetDirectoryName(newPath));
                File.Move(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(newPath), System.IO.Path.GetFileName(ProjectPath)), newPath);

                ProjectPath = newPath;

                ret = true;
            }
            catch (Exception e)
            {
                BBLog.ExceptionD(MethodInfo.GetCurrentMethod(), e);
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", ret);

            return ret;
        }

        /// <summary>
        /// U1 marshals the bool result and argument as a single byte for native callers.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool CreateWaveDataFromFile([MarshalAs(UnmanagedType.U1)] bool deleteWaveFiles)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            bool ret = false;

            List<string> waveFormFiles = new List<string>();

            int wavIdx = 0;
            string wfPath;

            // Gathers name_0.wf, name_1.wf and so on beside the media, stopping at the first
            // missing index, so files after a gap are not used.
            wfPath = GetWaveFormFilePath(wavIdx, Path);
            if (File.Exists(wfPath))
            {
                do
                {
                    waveFormFiles.Add(wfPath);
                    ++wavIdx;
                    wfPath = GetWaveFormFilePath(wavIdx, Path);
                }
                while (File.Exists(wfPath));
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Files count {0}", waveFormFiles.Count);

            if (waveFormFiles.Count > 0)
            {
                string waveFilePath = String.Empty;
                byte[] samples = null;
                byte[] data = null;

                // Total recoring length in sec * wav files creation frequency
                int recLenSecsRate = (int)(this.Duration * WaveFormFileRatio.Item2);

                Exception ex = null;

                // Per-slot sums of each file's averages; the output always has 10000 slots,
                // whatever the recording length.
                uint[] cummulOfSampleFiles = new uint[10000];

                try
                {
                    foreach (string filePath in waveFormFiles)
                    {
                        waveFilePath = filePath;

                        samples = File.ReadAllBytes(waveFilePath);

                        if (samples.Length == 0)
                        {
                            BBLog.Warning(MethodBase.GetCurrentMethod(), "Files length is zero: {0}", waveFilePath);
                        }
                        else
                        {
                            // Exact number of samples which correspond to the the real recording seconds played
                            int slotsSamplesCount = Math.Min(recLenSecsRate, samples.Length);
                            // exact number of samples each slot
                            double eachSlotLen = slotsSamplesCount / 10000.0;

                            // The window is the last slotsSamplesCount bytes of the file. For a
                            // 300 s recording (12000 samples) in a 15000-byte file, it starts at
                            // byte 3000 with slots 1.2 bytes wide.
                            double indecatorF = samples.Length - slotsSamplesCount;

                            for (int i = 0; i < 10000; ++i)
                            {
                                uint val = 0;
                                int numAdds = 0;
                                // Each slot averages bytes from floor(start) up to but not
                                // including ceil(start + width), so neighbours can share a byte.
                                // Slot 0 reads 3000 and 3001; slot 1 starts at 3001.2 and reads
                                // 3001 and 3002. A width under 1 gives one byte per slot.
                                for (
                                    int j = (int)(indecatorF);
                                    j < (int)Math.Ceiling(indecatorF + eachSlotLen) && j < samples.Length;
                                    ++j)
                                {
                                    // double the amplitude since only the lower and upper positive half carry info
                                    val += (uint)(Math.Abs((sbyte)samples[j]) * 2);
                                    numAdds += 1;
                                }

                                indecatorF += eachSlotLen;

                                // calculate medium
                                cummulOfSampleFiles[i] += val / (uint)numAdds;
                            }
                        }
                    }

                    // Normalize to a maximum of 255 value
                    data = new byte[10000];
                    byte max = 0;
                    int dataLen = data.Length;
                    // Divides by the count of all .wf files, including ones skipped as empty, and
                    // tracks the peak for scaling.
                    for (int i = 0; i < dataLen; ++i)
                    {
                        data[i] = (byte)(cummulOfSampleFiles[i] / (uint)waveFormFiles.Count);
                        max = Math.Max(data[i], max);
                    }

                    // Stretches values so the peak becomes 255: with a peak of 100, a slot of 50
                    // becomes 127. An all-zero result is written unchanged.
                    if (max > 0)
                    {
                        for (int i = 0; i < dataLen; ++i)
                        {
                            data[i] = (byte)((uint)((double)data[i] / (double)max * 255.0) & 0xFF);
                        }
                    }

                    // Each run writes under a new WaveId. The previous .dat is not removed here;
                    // FBRecordsList.Load deletes it once no record names it.
                    this.WaveId = Guid.NewGuid().ToString();
                    File.WriteAllBytes(this.GetWavePath(), data);
                    ret = true;
                }
                catch (Exception inner)
                {
                    ex = inner;
                    ret = false;
                    BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
                }

                // The .wf files are deleted whether or not the waveform was built; each failed
                // delete is logged and the remaining files are still tried.
                if (deleteWaveFiles)
                {
                    Exception wex = null;
                    foreach (string filePath in waveFormFiles)
                    {
                        try
                        {
                            File.Delete(filePath);
                        }
                        catch (Exception inner)
                        {
                            wex = inner;
                            BBLog.Exception(MethodBase.GetCurrentMethod(), wex);
                        }
                    }
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", ret);

            return ret;
        }

        /// <summary>
        /// For C:\rec\a.mp4 and index 2 this returns C:\rec\a_2.wf.
        /// </summary>
        public static string GetWaveFormFilePath(int index, string filePath)
        {
            int iA = index;

            return System.IO.Path.Combine(
                 System.IO.Path.GetDirectoryName(filePath),
                 System.IO.Path.GetFileNameWithoutExtension(filePath) + "_" + iA + ".wf");
        }

        /// <summary>
        /// The parameter Id becomes SrtId and is not the record's Id. The file under the current
        /// SrtId is deleted first. A null or empty srt then leaves the new SrtId set with no file
        /// behind it.
        /// </summary>
        public void UpdateSRT(string Id, string srt)
        {
            if (File.Exists(GetSRTPath()))
            {
                File.Delete(GetSRTPath());
            }

            SrtId = Id;
            if (!String.IsNullOrEmpty(srt))
            {
                File.WriteAllText(GetSRTPath(), srt, System.Text.Encoding.UTF8);
            }
        }

        /// <summary>
        /// MemberwiseClone is shallow: the copy shares the Sources set and the SubtitleInfo
        /// dictionary with the original.
        /// </summary>
        public virtual object Clone()
        {
            return MemberwiseClone();
        }
    }
}
