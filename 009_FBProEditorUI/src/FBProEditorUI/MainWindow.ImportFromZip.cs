/*
 * Imports a project packed in a zip archive into a new, uniquely named folder under the projects
 * folder, doing the work inside an indeterminate progress dialog with no cancel button. An archive
 * is accepted only if it contains a file with the project extension and every entry lies under
 * that file's folder; that folder prefix is stripped so the project lands directly in the new
 * folder. Success returns the path of the extracted project file and records a usage statistic;
 * any failure deletes the folder and returns Failed, with an error message set only when the disk
 * was full.
 */
using PrideVex;
using BBCustomControlsNew;
using BBLogLibraryCore;
using FBProEditorUI.Data;
using FBProEditorUI.MovieObjects;
using FBProEditorUI.Properties;
using FBUtils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.IO.Compression;
using System.Windows.Threading;

namespace FBProEditorUI
{
    public partial class MainWindow
    {
        /// <summary>
        /// Unpack zip file to ProjectsFolder
        /// </summary>
        /// <param name="path"></param>
        /// <param name="projectPath"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        CommandResult ImportFromZip(string path, out string projectPath, out string error)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // res stays Failed until every entry has been handled, so any exception or rejected
            // archive leaves it Failed.
            CommandResult res = CommandResult.Failed;
            string exceptionMessage = null;
            BBProgressDialog prg = BBProgressDialog.Create(new BBProgressDialogOptions()
            {
                Caption = Title,
                Text = Properties.Resources.Importing_project_from_zip_file,
                InfiniteProgress = true,
                HideCancel = true
            });
            string prjPath = null;
            prg.ShowWithAsyncTask((dlg, prm) =>
            {
                string unzipPath = null;
                try
                {
                    using (ZipArchive zip = ZipFile.OpenRead(path))
                    {
                        // If several entries have the project extension, the first one decides the
                        // root folder.
                        var prject = zip.Entries.FirstOrDefault(x => Path.GetExtension(x.Name) == FBProjectSettings.ProjectExtension);
                        if (prject != null)
                        {
                            // Zip entry names use '/', while Path.GetDirectoryName returns '\' on
                            // Windows, so the separators are converted back, e.g. "Proj/a.ext"
                            // gives "Proj".
                            string rootFolder = Path.GetDirectoryName(prject.FullName).Replace('\\', '/');
                            // This is a plain string-prefix test; a project file at the archive
                            // root gives an empty root, and every entry passes.
                            if (zip.Entries.All(x => x.FullName.StartsWith(rootFolder)))
                            {
                                unzipPath = Path.Combine(app.editorSettings.ProjectsFolder, Path.GetFileNameWithoutExtension(path));
                                unzipPath = BBUtils.GetUniqueDirectoryPath(unzipPath);
                                foreach (var entry in zip.Entries)
                                {
                                    string fileName = entry.FullName;
                                    if (!string.IsNullOrEmpty(rootFolder))
                                    {
                                        // The root folder and the following '/' are removed, e.g.
                                        // "Proj/media/a.mp4" becomes "media/a.mp4".
                                        fileName = fileName.Remove(0, rootFolder.Length + 1);
                                    }
                                    fileName = Path.Combine(unzipPath, fileName);
                                    // Entries with an empty Name are folder entries; they are
                                    // skipped, because folders are created as files need them.
                                    if (!string.IsNullOrEmpty(entry.Name))
                                    {
                                        // The resolved path must lie inside unzipPath followed by
                                        // a separator, compared case-insensitively; an entry
                                        // outside it is logged and skipped while extraction of the
                                        // rest continues.
                                        if (!Path.GetFullPath(fileName).StartsWith(Path.GetFullPath(unzipPath) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                                        {
                                            BBLog.Error(MethodBase.GetCurrentMethod(), "Entry outside of project folder: {0}", entry.FullName);
                                            continue;
                                        }
                                        string dir = Path.GetDirectoryName(fileName);
                                        if (!Directory.Exists(dir))
                                        {
                                            BBUtils.TryCreateDirectory(dir);
                                        }
                                        entry.ExtractToFile(fileName, true);
                                    }
                                }
                                prjPath = Path.Combine(unzipPath, prject.Name);
                                res = CommandResult.Success;
                            }
                            else
                            {
                                BBLog.Error(MethodBase.GetCurrentMethod(), "Not all files are in the same directory");
                            }
                        }
                        else
                        {
                            BBLog.Error(MethodBase.GetCurrentMethod(), "No {0} file", FBProjectSettings.ProjectExtension);
                        }
                    }
                }
                catch (IOException ex) when (ex.HResult == -2147024784)
                {
                    // ERROR_DISK_FULL 0x70 - {Disk Full}
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Not enough space on disk");
                    BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
                    exceptionMessage = Properties.Resources.Not_enough_space_on_disk;
                }
                catch (Exception ex)
                {
                    BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
                }

                // On any failure the partly filled folder is removed; unzipPath may still be null
                // here if the failure happened before a folder was chosen.
                if (res != CommandResult.Success)
                {
                    // Failed, delete unpacked folder
                    BBUtils.TryDeleteDirectory(unzipPath);
                }
                // The task always reports true, so the result is passed back through res and the
                // other captured variables.
                return true;
            });

            // The out values come from the captured variables once the dialog call returns:
            // prjPath is null on failure, and error is null unless the disk was full.
            projectPath = prjPath;
            if (res == CommandResult.Success)
            {
                app.fbStats.AddUsageStat(UsageStatAction.EditorImportFromZipUsed, "", 1);
            }
            error = exceptionMessage;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", res);
            return res;
        }
    }
}
