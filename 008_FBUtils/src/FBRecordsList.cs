/*
 * Keeps the recordings list, saved as RecordsList.json through FBSettings. Load and Save both hold
 * the same named system-wide mutex, so processes using the list take turns. Load reads the list,
 * deletes thumbnail, waveform and subtitle files that no record names, then repairs access times.
 * Add, Remove and Copy change only the in-memory Files list; Save writes it and clears every
 * record's ChangedAfterCacheUpdate flag. The three static folder getters also give FBRecordInfo
 * its cache paths.
 */
using PrideVex;
using BBLogLibraryCore;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;

namespace FBUtils
{
    [Serializable]
    public class FBRecordsList : FBSettings
    {
        /// <summary>
        /// Add keeps Ids unique by replacing, but the list is public and can still hold duplicates,
        /// which Remove handles.
        /// </summary>
        public List<FBRecordInfo> Files;

        /// <summary>
        /// A file survives only when its full path string exactly matches one built from some
        /// record's ThumbId, WaveId or SrtId, so a removed record's cache files go at the next
        /// Load. An exception stops the sweep and is logged; files already deleted stay deleted.
        /// </summary>
        private void UpdateCache()
        {
            try
            {
                string folder = GetThumbsPath();
                // Folders are created first so enumeration does not fail when one does not exist
                // yet.
                BBUtils.TryCreateDirectory(folder);

                List<string> thumbs = new List<string>(Directory.EnumerateFiles(folder));

                string wavesPath = GetWavesPath();
                BBUtils.TryCreateDirectory(wavesPath);
                List<string> wavesFiles = new List<string>(
                    Directory.EnumerateFiles(wavesPath));

                string srtPath = GetSRTsPath();
                BBUtils.TryCreateDirectory(srtPath);
                List<string> subsFiles = new List<string>(
                    Directory.EnumerateFiles(srtPath));

                foreach (FBRecordInfo record in Files)
                {
                    thumbs.Remove(Path.Combine(folder, record.ThumbId + ".jpg"));
                    wavesFiles.Remove(Path.Combine(wavesPath, record.WaveId + ".dat"));
                    subsFiles.Remove(Path.Combine(srtPath, record.SrtId + ".srt"));
                }

                foreach (var t in thumbs)
                    File.Delete(t);

                foreach (string s in wavesFiles)
                {
                    File.Delete(s);
                }

                foreach (string s in subsFiles)
                {
                    File.Delete(s);
                }
            }
            catch(Exception e)
            {
                BBLog.ExceptionD(MethodInfo.GetCurrentMethod(), e);
            }
        }

        public FBRecordsList() : base()
        {
            Files = new List<FBRecordInfo>();
        }

        /// <summary>
        /// Drops all records in memory only; cache files and the saved JSON are untouched until
        /// Load or Save.
        /// </summary>
        public void Reset()
        {
            Files = new List<FBRecordInfo>();
        }

        /// <summary>
        /// The list is written at once; callers only ask for an immediate save (delayedSave false).
        /// </summary>
        public void Save(bool checkLoad = true, bool delayedSave = false)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // The same mutex name is used in Load, so reads and writes of RecordsList.json across
            // processes do not overlap; it is released only if WaitOne returned.
            Mutex mutex = new Mutex(false, "FBProRecordsList");
            bool acquired = false;
            try
            {
                mutex.WaitOne();
                acquired = true;
                Save("RecordsList.json", this, null, checkLoad);
            }
            finally
            {
                if (acquired)
                    mutex.ReleaseMutex();
            }

            // Flags are cleared only after the write succeeded; if Save throws, they stay set.
            for (int i = 0; i < Files.Count; i++)
                Files[i].ChangedAfterCacheUpdate = false;

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Upserts by Id: a new Id is appended, and a known Id replaces the first match in place,
        /// keeping its position. A null info is logged and ignored.
        /// </summary>
        public void Add(FBRecordInfo info)
        {
            if (info == null)
            {
                BBLog.Error(MethodInfo.GetCurrentMethod(), "Exit, info is null");
                return;
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter id: {0}, path: {1}, project: {2}", info.Id, info.Path, info.ProjectPath);

            int i = 0;
            for (; i < Files.Count; i++)
            {
                if (Files[i].Id.CompareTo(info.Id) == 0)
                    break;
            }

            if (i == Files.Count)
                Files.Add(info);
            else
            {
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Found existing item with the same id, update it");
                Files[i] = info;
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Removes every entry with the given Id and returns how many were removed; the record's
        /// cache files remain until the next Load sweeps them.
        /// </summary>
        public int Remove(string id)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter, id = {0}", id);

            int result = 0;
            for (int i = 0; i < Files.Count; i++)
            {
                if (Files[i].Id.CompareTo(id) == 0)
                {
                    BBLog.Info(MethodInfo.GetCurrentMethod(), "Record Id: {0}, File path: {1}", Files[i].Id, Files[i].Path);

                    Files.RemoveAt(i);
                    // Stepping back after RemoveAt makes the element shifted into slot i get
                    // tested too.
                    i--;
                    result++;
                }
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with result: {0}", result);
            return result;
        }

        /// <summary>
        /// Duplicates a Ready recording into saveFolderPath, adds the copy to Files and returns its
        /// new Id. Returns null when the Id is unknown, the record is not Ready, or copying fails.
        /// Only memory changes; Save must run to keep the copy. progressCallback gets 0 of 100 at
        /// the start and 100 of 100 at the end, and the folder copy also reports through it.
        /// </summary>
        public string Copy(string id, string saveFolderPath, string newTitle, Func<int, int, bool> progressCallback)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            FBRecordInfo record = null;
            int i = 0;
            for (; i < Files.Count; i++)
            {
                if (Files[i].Id.CompareTo(id) == 0)
                    break;
            }

            if (i < Files.Count)
                record = Files[i];

            FBRecordInfo resultRecord = null;

            if (record != null)
            {
                if (record.Status == FBRecordStatus.Ready)
                {
                    progressCallback?.Invoke(0, 100);
                    BBUtils.CreateHardLinkOrCopyFolderResult copyRes = BBUtils.CreateHardLinkOrCopyFolderResult.CreationFailed;

                    int c = 0;
                    string destPath;

                    // Edited records copy their whole project folder. The new folder name is the
                    // GetFileNameForCopy result plus " Copy"; when that is taken, c is raised
                    // before each test, so with c at 0 the candidates are " (1)", " (2)" and so
                    // on.
                    if (record.IsEdited == true)
                    {
                        string recordingFolder = Path.GetDirectoryName(record.ProjectPath);
                        string recordingFolderName = Path.GetFileName(recordingFolder);
                        string f = BBUtils.GetFileNameForCopy(recordingFolderName, ref c); // File name for copy
                        f = Path.Combine(saveFolderPath, f + " Copy");
                        string toSaveFolderPath = f;

                        if (Directory.Exists(toSaveFolderPath))
                        {
                            do
                            {
                                c++;
                            }
                            while (Directory.Exists(toSaveFolderPath + $" ({c})"));
                            toSaveFolderPath += $" ({c})";
                        }

                        // The copied project file keeps its original file name inside the new
                        // folder.
                        destPath = Path.Combine(toSaveFolderPath, Path.GetFileName(record.ProjectPath));

                        try
                        {
                            copyRes = BBUtils.CreateHardLinkOrCopyFolder(recordingFolder, toSaveFolderPath, true, false, "media\\", progressCallback);

                            if (copyRes == BBUtils.CreateHardLinkOrCopyFolderResult.CreationFailed)
                                BBLog.Error(MethodInfo.GetCurrentMethod(), "Failed copy project to: {0}", toSaveFolderPath);
                        }
                        catch (Exception e)
                        {
                            BBLog.Exception(MethodInfo.GetCurrentMethod(), e);
                        }

                    }
                    else
                    {
                        // Unedited records copy the single media file with the same naming, the
                        // suffix going before the extension, as in "<name> Copy (1).mp4".
                        string ext = Path.GetExtension(record.Path);

                        string f = BBUtils.GetFileNameForCopy(Path.GetFileNameWithoutExtension(record.Path), ref c); // File name for copy
                        f = Path.Combine(saveFolderPath, f + " Copy");
                        string toSaveFileName = f;

                        if (File.Exists(toSaveFileName + ext))
                        {
                            do
                            {
                                c++;
                            }
                            while (File.Exists(toSaveFileName + $" ({c})" + ext));
                            toSaveFileName += $" ({c})";
                        }

                        destPath = toSaveFileName + ext;
                        bool copiedViaFFmpeg = false;

                        try
                        {
                            if (BBUtils.CreateHardLinkOrCopyFile(record.Path, destPath, ref copiedViaFFmpeg))
                                copyRes = BBUtils.CreateHardLinkOrCopyFolderResult.CreationSucceeded;
                            else
                                BBLog.Error(MethodInfo.GetCurrentMethod(), "Failed copy file to: {0}", destPath);
                        }
                        catch (Exception e)
                        {
                            BBLog.Exception(MethodInfo.GetCurrentMethod(), e);
                        }
                    }

                    if (copyRes == BBUtils.CreateHardLinkOrCopyFolderResult.CreationSucceeded)
                    {
                        try
                        {
                            // The clone gets one new GUID for both Id and SequenceId and current
                            // times. Existing thumbnail, waveform and subtitle files are copied
                            // under fresh ids, so each copied file belongs to one record. Sources
                            // and SubtitleInfo are still shared with the original (see
                            // FBRecordInfo.Clone).
                            resultRecord = (FBRecordInfo)record.Clone();
                            resultRecord.New = false;
                            resultRecord.SequenceId = Guid.NewGuid().ToString();
                            resultRecord.Id = resultRecord.SequenceId;
                            resultRecord.LastAccessTime = DateTime.Now;
                            resultRecord.CreationTime = resultRecord.LastAccessTime;

                            if (File.Exists(record.GetThumbPath()))
                            {
                                resultRecord.ThumbId = Guid.NewGuid().ToString();
                                BBUtils.CopyFile(record.GetThumbPath(), resultRecord.GetThumbPath());
                            }
                            else
                                resultRecord.ThumbId = "";
                            if (File.Exists(record.GetWavePath()))
                            {
                                resultRecord.WaveId = Guid.NewGuid().ToString();
                                File.Copy(record.GetWavePath(), resultRecord.GetWavePath());
                            }
                            if (File.Exists(record.GetSRTPath()))
                            {
                                resultRecord.SrtId = Guid.NewGuid().ToString();
                                File.Copy(record.GetSRTPath(), resultRecord.GetSRTPath());
                            }

                            // An edited copy points at its project file with Path null.
                            // CreateCache runs only for unedited copies and returns at once when
                            // the thumbnail was copied.
                            if (record.IsEdited == true)
                            {
                                resultRecord.ProjectPath = destPath;
                                resultRecord.Path = null;
                            }
                            else
                            {
                                resultRecord.Path = destPath;
                            }

                            resultRecord.Title = newTitle;
                            if (record.IsEdited == false)
                                resultRecord.CreateCache();

                            Files.Add(resultRecord);
                        }
                        catch (Exception e)
                        {
                            BBLog.Exception(MethodInfo.GetCurrentMethod(), e);
                        }
                    }

                    progressCallback?.Invoke(100, 100);
                }
                else
                    BBLog.Error(MethodInfo.GetCurrentMethod(), "Recording is not ready, current state: {0}", record.Status);
            }
            else
                BBLog.Error(MethodInfo.GetCurrentMethod(), "Unable to find recording with Id: {0}", id);


            var res = resultRecord?.Id;
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with result {0}", res);
            return res;
        }

        /// <summary>
        /// True when any record changed during cache generation since the last Save.
        /// </summary>
        public bool HasChangedAfterCache()
        {
            for (int i = 0; i < Files.Count; i++)
            {
                if (Files[i].ChangedAfterCacheUpdate)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Reads under the same mutex as Save, deletes orphaned cache files, then raises any
        /// LastAccessTime earlier than CreationTime to match it.
        /// </summary>
        public static FBRecordsList Load()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            FBRecordsList records = null;
            Mutex mutex = new Mutex(false, "FBProRecordsList");
            bool acquired = false;
            try
            {
                mutex.WaitOne();
                acquired = true;
                records = (FBRecordsList)FBSettings.Load("RecordsList.json", typeof(FBRecordsList), null);
            }
            finally
            {
                if (acquired)
                    mutex.ReleaseMutex();
            }

            records.UpdateCache();

            foreach (FBRecordInfo r in records.Files)
            {
                if (r.LastAccessTime < r.CreationTime)
                    r.LastAccessTime = r.CreationTime;
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit, files count {0}", records.Files.Count);

            return records;
        }

        /// <summary>
        /// All three cache folders sit under the user's roaming ApplicationData folder, inside the
        /// company and application subfolders.
        /// </summary>
        public static string GetThumbsPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), FBConst.CompanyName, FBConst.AppNameLongNS, "RecordThumbs");
        }

        public static string GetWavesPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                FBConst.CompanyName, FBConst.AppNameLongNS, "RecordWaves");
        }

        public static string GetSRTsPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                FBConst.CompanyName, FBConst.AppNameLongNS, "RecordSubs");
        }
    }
}
