/*
 * Stores the list of recordings as RecordsList.json through the FBSettings base and manages the
 * shared thumbnail directory. Load reads the list, deletes thumbnail files that no record's
 * ThumbId refers to, and stamps the running application version. Remove drops records by Id or
 * SequenceId, and Copy duplicates a ready recording's file into a chosen folder and adds a cloned
 * record. Changes made by Remove and Copy stay in memory until Save writes the list.
 */
using FBEditorCore;
using FBTypes;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using BBLogLibraryCore;
using PrideVex;

namespace FBUtils
{
    [Serializable]
    public class FBRecordsList : FBSettings
    {
        /// <summary>
        /// Overwritten with the running application's version on every Load.
        /// </summary>
        public string Version;
        public List<FBRecordInfo> Files;

        #region Private methods

        /// <summary>
        /// Creates the thumbs directory if needed, then deletes every file in it whose full path is
        /// not some record's ThumbId plus .jpg. Matching is by exact string against the paths
        /// EnumerateFiles returns. An I/O error stops the pass and is logged, leaving the remaining
        /// files in place.
        /// </summary>
        private void UpdateCache()
        {
            try
            {
                string thumbsPath = GetThumbsPath();
                BBUtils.TryCreateDirectory(thumbsPath);
                List<string> cacheFiles = new List<string>(
                    Directory.EnumerateFiles(thumbsPath));


                foreach (FBRecordInfo record in Files)
                {
                    // Each record removes one entry; records that share a ThumbId, such as clones
                    // made by Copy, find the entry already gone, and the file is still kept.
                    cacheFiles.Remove(Path.Combine(thumbsPath, record.ThumbId + ".jpg"));
                }

                foreach (string s in cacheFiles)
                {
                    File.Delete(s);
                }
            }
            catch (Exception ex)
            {
                BBLog.ExceptionD(MethodBase.GetCurrentMethod(), ex);
            }
        }

        #endregion

        /// <summary>
        /// Files starts as an empty list.
        /// </summary>
        public FBRecordsList()
        {
            this.Files = new List<FBRecordInfo>();
        }

        /// <summary>
        /// Assigns a new list instead of clearing the old one, so any reference to the previous
        /// list keeps its contents.
        /// </summary>
        public void Reset()
        {
            // Just clear the list
            this.Files = new List<FBRecordInfo>();
        }

        /// <summary>
        /// checkLoad is passed to FBSettings.Save unchanged; the file name matches the one Load
        /// reads.
        /// </summary>
        public void Save([MarshalAs(UnmanagedType.U1)] bool checkLoad)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            FBSettings.Save("RecordsList.json", this, null, checkLoad);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        // Return number of removed recordings with such id
        public int Remove(string id)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, id = {0}", id);

            int numRemoved = 0;

            for (int i = 0; i < this.Files.Count; ++i)
            {
                // Matching SequenceId as well as Id means the id of a multipart sequence removes
                // all of its segments. For example, three parts sharing SequenceId S are all
                // removed by Remove(S), which returns 3.
                if (this.Files[i].Id.CompareTo(id) == 0 || this.Files[i].SequenceId.CompareTo(id) == 0)
                {
                    // Found matching recording, remove it
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Record Id: {0}, File path: {1}",
                        this.Files[i].Id, this.Files[i].Path);

                    // No need removing related files since they maybe used
                    // by new generated records as a result of trim operation

                    this.Files.RemoveAt(i);
                    // Stepping back keeps the index on the element that moved into slot i after
                    // RemoveAt, so adjacent matches are not skipped.
                    --i;
                    ++numRemoved;
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with result: {0}", numRemoved);

            return numRemoved;
        }

        // Return newly created duplicated recording id
        public string Copy(string id, string saveFolderPath, string newTitle)
        {
            // Returns null when the id is unknown, when the record's Status is not fbrecYes, or
            // when the file could not be linked or copied.
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            bool bIsHardLink = false;

            FBRecordInfo srcRecord = null;

            for (int i = 0; i < this.Files.Count; ++i)
            {
                // Only Id is matched here, unlike Remove, which also accepts a SequenceId.
                if (this.Files[i].Id.CompareTo(id) == 0)
                {
                    srcRecord = this.Files[i];
                    break;
                }
            }

            FBRecordInfo resultRecord = null;

            if (srcRecord != null)
            {
                // Only duplicate ready
                if (srcRecord.Status == FBRecordStatus.fbrecYes)
                {
                    // ok, it's ready, let's find file extention
                    string fileExt = Path.GetExtension(srcRecord.Path);

                    // The target is the source file name plus " Copy" inside saveFolderPath. For
                    // clip.mp4 the candidates are clip Copy.mp4, then clip Copy1.mp4, clip
                    // Copy2.mp4 and so on, taking the first free one.
                    string hostPath =
                        Path.Combine(saveFolderPath, Path.GetFileNameWithoutExtension(srcRecord.Path) + " Copy");

                    // check if this path is already used.
                    if (File.Exists(hostPath + fileExt))
                    {
                        int copyCount = 1;

                        if (File.Exists(hostPath + 1 + fileExt))
                        {
                            do
                            {
                                ++copyCount;
                            }
                            while (File.Exists(hostPath + copyCount + fileExt));
                        }

                        hostPath = hostPath + copyCount;
                    }

                    hostPath = hostPath + fileExt;

                    // now copy/hardlink the file!
                    try
                    {
                        // The new record is built and added only when the link or copy reports
                        // success.
                        if (BBUtils.CreateHardLinkOrCopyFile(srcRecord.Path, hostPath, ref bIsHardLink))
                        {
                            // The clone carries the source's ThumbId. When that thumbnail exists,
                            // the CreateCache call below returns at once, and both records share
                            // one file, which UpdateCache keeps while either refers to it.
                            resultRecord = (FBRecordInfo)srcRecord.Clone();

                            // Update record info
                            resultRecord.Id = resultRecord.SequenceId = Guid.NewGuid().ToString();
                            // Id and SequenceId were both set to one new GUID just above, so the
                            // copy forms its own sequence and removing it by id leaves the source
                            // untouched.
                            resultRecord.CreationTime = DateTime.Now;
                            resultRecord.Path = hostPath;
                            resultRecord.Title = newTitle;

                            // If there are WF and SRT files are copy with its differnt ids.
                            resultRecord.CreateCache();

                            this.Files.Add(resultRecord);
                        }
                        else
                        {
                            BBLog.Error(MethodBase.GetCurrentMethod(), "Failed copy file to: {0}", hostPath);
                        }
                    }
                    catch (Exception ex)
                    {
                        BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
                    }
                }
                else
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(),
                        "Recording is not ready, current state: {0}", srcRecord.Status);
                }
            }
            else
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "Unable to find recording with Id: {0}", id);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with result {0}",
                resultRecord == null ? null : resultRecord.Id);

            return resultRecord == null ? null : resultRecord.Id;
        }

        /// <summary>
        /// Unreferenced thumbnails are pruned each time the list is loaded, before Version is
        /// overwritten.
        /// </summary>
        public static FBRecordsList Load()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            FBRecordsList ret = (FBRecordsList)FBSettings.Load("RecordsList.json",
                typeof(FBRecordsList), null);

            ret.UpdateCache();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Files count {0}", ret.Files.Count);

            ret.Version = BBUtils.GetApplicationVersion();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");

            return ret;
        }

        /// <summary>
        /// Builds a path under the per-user roaming application data folder with fixed subfolders;
        /// GetThumbPath and UpdateCache both use it.
        /// </summary>
        public static string GetThumbsPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Maple Labs", "FlashbackExpress6", "RecordThumbs");
        }

    }
}
