/*
 * Builds fade, cross-fade and push transitions on timeline movie objects, routes the editor's
 * keyboard shortcuts, and creates project records and reads imported media information for the
 * main window. Each transition method checks moManager and the object, snapshots the timeline
 * selection, and runs the moManager call through ExecuteCommand or ExecuteCommandAsync. On success
 * it refreshes the object and the effect objects, redraws, and then restores the selection. The
 * MP4 fades, cross-video fade and push run asynchronously and finish the refresh on the UI thread
 * through the Dispatcher, while the color and opacity fades run synchronously and return their
 * CommandResult. The project creation methods share CreateNextProjectInfo, which names a temporary
 * record from the current time and makes its title unique against the app's record list.
 */
using PrideVex;
using BBCustomControlsNew;
using BBLogLibraryCore;
using FBEditorCore;
using FBMediaInfoCore;
using FBProEditorUI.Controls;
using FBProEditorUI.Data;
using FBProEditorUI.MovieObjects;
using FBThirdPartyToolkit;
using FBThirdPartyToolkit.MahApps;
using FBUtils;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using Window = System.Windows.Window;
namespace FBProEditorUI
{
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// Queues a cross fade that uses the media file at mediaPath and returns at once, so the
        /// caller gets no result. The timeline is refreshed later, and only if moManager reports
        /// success. Only the file name of mediaPath goes into the log text.
        /// </summary>
        public void CreateCrossMP4Fade(MovieObject obj, string mediaPath, double duration, MOTransitionCurve transitionCurve, bool keepAspectRatio, string templateId)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (moManager == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit with false, no moManager");
                return;
            }
            if (obj == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit with false, no obj");
                return;
            }
            // Selection is captured before the command runs so the same objects can be reselected
            // once the timeline has been rebuilt for obj.
            var selectedObjs = timeline.GetSelectedObjects(false);
            string methodInfo = BBLog.CreateMethodInfo(MethodBase.GetCurrentMethod(), obj, Path.GetFileName(mediaPath), duration, transitionCurve, keepAspectRatio, templateId);
            ExecuteCommandAsync(() =>
            {
                // moManager's bool result is turned into a CommandResult so ExecuteCommandAsync
                // and the continuation can test for Success.
                return moManager.CreateCrossMP4Fade(obj, mediaPath, duration, transitionCurve, keepAspectRatio, templateId) ?
                    CommandResult.Success :
                    CommandResult.Failed;
            },
            methodInfo, true, updateRefreshContext: true).ContinueWith(res =>
            {
                // The continuation may run off the UI thread, so the timeline calls are marshalled
                // through Dispatcher.Invoke; a Failed result leaves the timeline untouched.
                Dispatcher.Invoke(() =>
                {
                    if (res.Result == CommandResult.Success)
                    {
                        // The changed object and the effect objects are refreshed before Redraw,
                        // and the selection is restored last so it applies to the redrawn items.
                        timeline.UpdateMovieObject(obj);
                        timeline.UpdateEffectObjects();
                        timeline.Redraw();
                        timeline.SetSelectedMovieObjects(selectedObjs, false);
                    }
                });
            });
            // Logged right after queuing, so this Exit can appear before the fade has been
            // created.
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        /// <summary>
        /// Same asynchronous flow as CreateCrossMP4Fade but with no media file: the fade is built
        /// from obj, the duration and the curve alone.
        /// </summary>
        public void CreateCrossVideoFade(MovieObject obj, double duration, MOTransitionCurve transitionCurve, string templateId)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (moManager == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit with false, no moManager");
                return;
            }
            if (obj == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit with false, no obj");
                return;
            }
            var selectedObjs = timeline.GetSelectedObjects(false);
            string methodInfo = BBLog.CreateMethodInfo(MethodBase.GetCurrentMethod(), obj, duration, transitionCurve, templateId);
            ExecuteCommandAsync(() =>
            {
                return moManager.CreateCrossVideoFade(obj, duration, transitionCurve, templateId) ?
                    CommandResult.Success :
                    CommandResult.Failed;
            },
            methodInfo, true, updateRefreshContext: true).ContinueWith(res =>
            {
                Dispatcher.Invoke(() =>
                {
                    if (res.Result == CommandResult.Success)
                    {
                        timeline.UpdateMovieObject(obj);
                        timeline.UpdateEffectObjects();
                        timeline.Redraw();
                        timeline.SetSelectedMovieObjects(selectedObjs, false);
                    }
                });
            });
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        /// <summary>
        /// Same asynchronous flow as the cross fades, with pushDirection passed through to
        /// moManager alongside the duration and curve.
        /// </summary>
        public void CreateCrossVideoPush(MovieObject obj, TPushTransitionDirectionCore pushDirection, double duration, MOTransitionCurve transitionCurve, string templateId)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (moManager == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit with false, no moManager");
                return;
            }
            if (obj == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit with false, no obj");
                return;
            }
            var selectedObjs = timeline.GetSelectedObjects(false);
            string methodInfo = BBLog.CreateMethodInfo(MethodBase.GetCurrentMethod(), obj, pushDirection, duration, transitionCurve, templateId);
            ExecuteCommandAsync(() =>
            {
                return moManager.CreateCrossVideoPush(obj, pushDirection, duration, transitionCurve, templateId) ?
                    CommandResult.Success :
                    CommandResult.Failed;
            },
            methodInfo, true, updateRefreshContext: true).ContinueWith(res =>
            {
                Dispatcher.Invoke(() =>
                {
                    if (res.Result == CommandResult.Success)
                    {
                        timeline.UpdateMovieObject(obj);
                        timeline.UpdateEffectObjects();
                        timeline.Redraw();
                        timeline.SetSelectedMovieObjects(selectedObjs, false);
                    }
                });
            });
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        /// <summary>
        /// Runs synchronously and returns the CommandResult, so a caller can act on it. A null
        /// moManager or obj returns Failed without touching the timeline. Unlike the opacity fade,
        /// it passes updateRefreshContext false.
        /// </summary>
        public CommandResult CreateColorFade(MovieObject obj, bool isFadeIn, BBColor color, double duration, MOTransitionCurve transitionCurve, string templateId)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (moManager == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit with false, no moManager");
                return CommandResult.Failed;
            }
            if (obj == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit with false, no obj");
                return CommandResult.Failed;
            }
            var selectedObjs = timeline.GetSelectedObjects(false);
            string methodInfo = BBLog.CreateMethodInfo(MethodBase.GetCurrentMethod(), obj, isFadeIn, color, duration, transitionCurve, templateId);
            CommandResult result = ExecuteCommand(() =>
            {
                return moManager.CreateColorFade(obj, isFadeIn, color, duration, transitionCurve, templateId) ?
                    CommandResult.Success :
                    CommandResult.Failed;
            },
            methodInfo, true, updateRefreshContext: false);
            // The refresh runs inline on the calling thread because ExecuteCommand has already
            // finished by this point.
            if (result == CommandResult.Success)
            {
                timeline.UpdateMovieObject(obj);
                timeline.UpdateEffectObjects();
                timeline.Redraw();
                timeline.SetSelectedMovieObjects(selectedObjs, false);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", result);
            return result;
        }
        /// <summary>
        /// Asynchronous like the cross fades; isFadeIn chooses between a fade in and a fade out
        /// that use the media at mediaPath.
        /// </summary>
        public void CreateMP4Fade(MovieObject obj, bool isFadeIn, string mediaPath, double duration, MOTransitionCurve transitionCurve, bool keepAspectRatio, string templateId)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (moManager == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit with false, no moManager");
                return;
            }
            if (obj == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit with false, no obj");
                return;
            }
            var selectedObjs = timeline.GetSelectedObjects(false);
            string methodInfo = BBLog.CreateMethodInfo(MethodBase.GetCurrentMethod(), obj, isFadeIn, Path.GetFileName(mediaPath), duration, transitionCurve, keepAspectRatio, templateId);
            ExecuteCommandAsync(() =>
            {
                return moManager.CreateMP4Fade(obj, isFadeIn, mediaPath, duration, transitionCurve, keepAspectRatio, templateId) ?
                    CommandResult.Success :
                    CommandResult.Failed;
            },
            methodInfo, true, updateRefreshContext: true).ContinueWith(res =>
            {
                Dispatcher.Invoke(() =>
                {
                    if (res.Result == CommandResult.Success)
                    {
                        timeline.UpdateMovieObject(obj);
                        timeline.UpdateEffectObjects();
                        timeline.Redraw();
                        timeline.SetSelectedMovieObjects(selectedObjs, false);
                    }
                });
            });
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        /// <summary>
        /// Synchronous counterpart of CreateColorFade that takes no color and passes
        /// updateRefreshContext true. It returns Failed on a missing moManager or obj.
        /// </summary>
        public CommandResult CreateOpacityFade(MovieObject obj, bool isFadeIn, double duration, MOTransitionCurve transitionCurve, string templateId)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (moManager == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit with false, no moManager");
                return CommandResult.Failed;
            }
            if (obj == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit with false, no obj");
                return CommandResult.Failed;
            }
            var selectedObjs = timeline.GetSelectedObjects(false);
            string methodInfo = BBLog.CreateMethodInfo(MethodBase.GetCurrentMethod(), obj, isFadeIn, duration, transitionCurve, templateId);
            CommandResult result = ExecuteCommand(() =>
            {
                return moManager.CreateOpacityFade(obj, isFadeIn, duration, transitionCurve, templateId) ?
                    CommandResult.Success :
                    CommandResult.Failed;
            },
            methodInfo, true, updateRefreshContext: true);
            if (result == CommandResult.Success)
            {
                timeline.UpdateMovieObject(obj);
                timeline.UpdateEffectObjects();
                timeline.Redraw();
                timeline.SetSelectedMovieObjects(selectedObjs, false);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", result);
            return result;
        }
        /// <summary>
        /// Binds VideoScaleX and VideoScaleY of every visual edit control to the same properties on
        /// videoPlayer, so the controls rescale whenever the player does. Non-visual controls are
        /// skipped, and calling this again replaces the earlier bindings.
        /// </summary>
        private void UpdateVisualControlScale()
        {
            foreach (var element in moManager.EditElements)
            {
                if (element.Control is MOVisualBaseControl)
                {
                    (element.Control as MOVisualBaseControl).SetBinding(MOVisualBaseControl.VideoScaleXProperty,
                        new Binding() { Source = videoPlayer, Path = new PropertyPath("VideoScaleX") });
                    (element.Control as MOVisualBaseControl).SetBinding(MOVisualBaseControl.VideoScaleYProperty,
                        new Binding() { Source = videoPlayer, Path = new PropertyPath("VideoScaleY") });
                }
            }
        }
        /// <summary>
        /// Returns true when the key was handled. Space toggles playback before any editing check,
        /// so it works even when editing is off. Every other shortcut needs both IsEditing and
        /// IsEditingEnabled.
        /// </summary>
        public bool HandleKeyDownEvent(KeyEventArgs e)
        {
            bool isCtrl = BBUtils.IsCtrl, isCtrlShift = BBUtils.IsCtrlShift;
            if (e.Key == Key.Space)
            {
                SwitchPlayback();
                return true;
            }
            if (!IsEditing || !IsEditingEnabled)
            {
                return false;
            }
            // Escape first leaves fullscreen; only when not in fullscreen does it save all movie
            // objects and clear the selection.
            if (e.Key == Key.Escape)
            {
                if (FullscreenMode)
                {
                    FullscreenMode = !FullscreenMode;
                }
                else
                {
                    SaveAllMovieObjects(false, true);
                    timeline.SetSelectedMovieObject(null, false);
                }
                return true;
            }
            // The editing shortcuts below are ignored in fullscreen, and the key then falls
            // through to false.
            if (!FullscreenMode)
            {
                if (e.Key == Key.Delete || e.Key == Key.Back)
                {
                    var objs = timeline.GetSelectedObjects(false);
                    // With nothing selected, Delete and Backspace fall back to every current edit
                    // element. For example, a single element being edited is deleted even though
                    // the timeline has no selection.
                    if (objs.Length == 0)
                    {
                        objs = moManager.EditElements.Select(x => x.Object).ToArray();
                    }
                    // DeleteMovieObjects receives the chosen array; when there are no edit
                    // elements either, it gets an empty array.
                    DeleteMovieObjects(objs);
                    return true;
                }
                else if (e.Key == Key.S && btnSplit.IsEnabled)
                {
                    // S triggers split only while the split button is enabled. isCtrl is not
                    // checked here, so the modifier state does not matter.
                    btnSplit_Click(null, null);
                    return true;
                }
                else if (isCtrl && e.Key == Key.C)
                {
                    // Copy and clone pass true to GetSelectedObjects, unlike the false used for
                    // delete and for saving the selection in the fade methods.
                    CopyMovieObjectsToClipboard(timeline.GetSelectedObjects(true));
                    return true;
                }
                else if (isCtrl && e.Key == Key.V && FBProEditorUI.MainWindow.HasPasteObject)
                {
                    // Paste needs the static HasPasteObject flag. Without it, Ctrl+V falls through
                    // the remaining checks and the method returns false.
                    PasteMovieObjectsFromClipboard();
                    return true;
                }
                else if (isCtrl && e.Key == Key.D)// clone
                {
                    CloneMovieObject(timeline.GetSelectedObjects(true));
                    return true;
                }
                // Depth shortcuts act only when exactly one element is being edited. With zero or
                // several, the branch does not return and the method ends with false.
                var singleElement = moManager.EditElements.Count == 1 ? moManager.EditElements[0] : null;
                if (isCtrl && e.Key == Key.Up)
                {
                    if (singleElement?.Object != null)
                    {
                        AdjustMovieObjectDepth(singleElement.Object, MOManager.MovieObjectDepthAdjustType.BringForward);
                        return true;
                    }
                }
                else if (isCtrl && e.Key == Key.F)
                {
                    if (singleElement?.Object != null)
                    {
                        AdjustMovieObjectDepth(singleElement.Object, MOManager.MovieObjectDepthAdjustType.BringToFront);
                        return true;
                    }
                }
                else if (isCtrl && e.Key == Key.Down)
                {
                    if (singleElement?.Object != null)
                    {
                        AdjustMovieObjectDepth(singleElement.Object, MOManager.MovieObjectDepthAdjustType.SendBackward);
                        return true;
                    }
                }
                else if (isCtrl && e.Key == Key.B)
                {
                    if (singleElement?.Object != null)
                    {
                        AdjustMovieObjectDepth(singleElement.Object, MOManager.MovieObjectDepthAdjustType.SendToBack);
                        return true;
                    }
                }
                else if (isCtrl && e.Key == Key.Z)
                {
                    // Ctrl+Z is reported as handled even when undo is disabled.
                    if (btnUndo.IsEnabled)
                    {
                        btnUndo_Click(null, null);
                    }
                    return true;
                }
                else if (isCtrlShift && e.Key == Key.Z)
                {
                    // Redo likewise reports handled whether or not the redo button is enabled.
                    if (btnRedo.IsEnabled)
                    {
                        btnRedo_Click(null, null);
                    }
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Nudges the edited objects with the arrow keys. This happens only outside fullscreen,
        /// while an edit control has focus and moManager reports the edit elements as visual only.
        /// </summary>
        public bool HandleMovieObjectsKeyDownEvent(KeyEventArgs e)
        {
            if (!IsEditing || !IsEditingEnabled)
            {
                return false;
            }
            if (!FullscreenMode && moManager != null)
            {
                // An element whose Control is null counts as unfocused.
                bool controlFocused = moManager.EditElements.Any(x => x.Control?.IsFocused ?? false);
                if (controlFocused && moManager.IsEditElementsVisualOnly)
                {
                    if (e.Key == Key.Left || e.Key == Key.Right || e.Key == Key.Up || e.Key == Key.Down)
                    {
                        // Stays false if there are no visual controls, and the arrow key is then
                        // reported as not handled.
                        bool handled = false;
                        foreach (var control in moManager.EditElementsAsVisualControls)
                        {
                            // A fresh zero Point per control holds a one-unit offset. For example,
                            // Key.Left gives (-1, 0) and Key.Down gives (0, 1), so every control
                            // moves by the same step.
                            Point p = new Point();
                            switch (e.Key)
                            {
                                case Key.Left: p.X--; break;
                                case Key.Right: p.X++; break;
                                case Key.Up: p.Y--; break;
                                case Key.Down: p.Y++; break;
                            }
                            control.Move(p);
                            handled = true;
                        }
                        if (handled)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Creates a new temporary project from an existing record's video and returns the new
        /// record. It returns null when the video file is missing or CreateProject fails. The new
        /// record keeps its own generated title and project path.
        /// </summary>
        private async Task<FBRecordInfo> EditVideo(FBRecordInfo info)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (File.Exists(info.Path))
            {
                bool createProject = true;
                FBRecordInfo newInfo = CreateNextProjectInfo();
                bool res = createProject && await CreateProject(newInfo.ProjectPath, info.Path);
                if (res)
                {
                    // The source thumbnail is copied only when it exists. A new ThumbId is set
                    // first, and newInfo.GetThumbPath then gives the destination for the copy.
                    if (createProject && File.Exists(info.GetThumbPath()))
                    {
                        newInfo.ThumbId = Guid.NewGuid().ToString();
                        BBUtils.CopyFile(info.GetThumbPath(), newInfo.GetThumbPath());
                    }
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with true");
                    return newInfo;
                }
                else
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Failed creating project");
                }
            }
            else
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "File doesn't exist {0}", info.Path);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with null");
            return null;
        }
        /// <summary>
        /// Unlike EditVideo, the returned record's Path is the imported file itself. Returns null
        /// if the file is missing or project creation fails.
        /// </summary>
        private async Task<FBRecordInfo> ImportVideo(string videoPath)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (File.Exists(videoPath))
            {
                FBRecordInfo info = CreateNextProjectInfo();
                info.Path = videoPath;
                bool res = await CreateProject(info.ProjectPath, videoPath);
                if (res)
                {
                    return info;
                }
                else
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Failed creating project");
                }
            }
            else
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "File doesn't exist {0}", videoPath);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with null");
            return null;
        }
        /// <summary>
        /// Calls CreateProject with a null media path and returns the new record, or null when
        /// creation fails.
        /// </summary>
        private async Task<FBRecordInfo> CreateEmptyProject()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            FBRecordInfo info = CreateNextProjectInfo();
            if (await CreateProject(info.ProjectPath, null))
            {
                return info;
            }
            else
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "Failed creating project");
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with null");
            return null;
        }
        /// <summary>
        /// Finds the record whose ProjectPath matches projectPath by BBUtils.PathsEqual. If none
        /// matches, it returns a new temporary record pointing at projectPath and sets created to
        /// true. That record is not added to app.recordsList here, so the caller decides whether to
        /// add it.
        /// </summary>
        private FBRecordInfo GetRecordInfoForProject(string projectPath, out bool created)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            created = false;
            FBRecordInfo info = app.recordsList.Files.FirstOrDefault(x => BBUtils.PathsEqual(x.ProjectPath, projectPath));
            if (info == null)
            {
                created = true;
                info = CreateNextProjectInfo();
                info.ProjectPath = projectPath;
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
            return info;
        }
        /// <summary>
        /// Returns the time-based name unchanged when no record uses it as a title. Otherwise it
        /// appends " #n", where n is one above the highest existing suffix, starting at 1.
        /// </summary>
        private string GetNextProjectTitle()
        {
            string title = GetNextProjectName();
            var records = app.recordsList.Files;
            if (!records.Any(x => x.Title == title))
            {
                return title;
            }
            int nextIndex = 1;
            // The anchored pattern matches only titles of the exact form title + " #" + digits, so
            // each record title yields at most one match.
            Regex root = new Regex(string.Format("^{0}(?<index>\\d+)$", title + " #"), RegexOptions.Compiled);
            foreach (var item in records)
            {
                foreach (Match match in root.Matches(item.Title))
                {
                    if (int.TryParse(match.Groups["index"].Value, out int index))
                    {
                        // Example: if the records include the base title plus "base #1" and "base
                        // #3", nextIndex becomes max(1, 2, 4) = 4 and the result is "base #4".
                        // With only the base title present, it stays 1.
                        nextIndex = System.Math.Max(nextIndex, index + 1);
                    }
                }
            }
            return title + " #" + nextIndex;
        }
        private string GetNextProjectName()
        {
            DateTime now = DateTime.Now;
            // Fills the Default_Project_Title resource with the current date and the culture's
            // long time. Each ':' is replaced by '-' because this name also becomes the project
            // path name, and Windows file names cannot contain colons.
            return string.Format(Properties.Resources.Default_Project_Title, now.ToString("MMM d, yyyy ") + now.ToString("T").Replace(':', '-'));
        }
        private string GetDefaultProjectPath()
        {
            // Template path under the projects folder: a subfolder named by the Project resource,
            // holding a file named by its lower-case form plus FBProjectSettings.ProjectExtension.
            // CreateNextProjectInfo then renames it.
            return Path.Combine(app.editorSettings.ProjectsFolder, Properties.Resources.Project, Properties.Resources.Project.ToLower() + FBProjectSettings.ProjectExtension);
        }
        private FBRecordInfo CreateNextProjectInfo(string name = null)
        {
            // Builds a temporary record stamped with the current time for both creation and last
            // access.
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            DateTime now = DateTime.Now;
            FBRecordInfo info = new FBRecordInfo()
            {
                CreationTime = now,
                LastAccessTime = now,
                Status = FBRecordStatus.Temp,
                ProjectPath = GetDefaultProjectPath(),
                Title = string.IsNullOrEmpty(name) ? GetNextProjectTitle() : name,
            };
            // Without a name, the title comes from GetNextProjectTitle and may carry a " #n"
            // suffix, while the path is renamed to the plain time-based name. With a name, both
            // the title and the path use it.
            info.ProjectPath = FBRecordInfo.GetProjectPathWithNewName(info.ProjectPath, string.IsNullOrEmpty(name) ? GetNextProjectName() : info.Title);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
            return info;
        }
        /// <summary>
        /// Reads track information for mediaPath behind a progress dialog. Returns null when the
        /// file is missing, reading throws, or the user cancels.
        /// </summary>
        private TFBMediaInformationCore ReadMediaInfo(string mediaPath)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (!File.Exists(mediaPath))
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with false, file doesn't exist: {0}", mediaPath);
                return null;
            }
            // The dialog shows an indeterminate bar and appears only if reading takes longer than
            // one second.
            var options = new BBProgressDialogOptions()
            {
                Caption = Properties.Resources.Import_media,
                Text = Properties.Resources.Importing_media_please_wait_d,
                Maximum = 100,
                VisibilityDelay = TimeSpan.FromSeconds(1),
                InfiniteProgress = true,
            };
            var dlg = BBProgressDialog.Create(options);
            TFBMediaInformationCore res = null;
            dlg.ShowWithAsyncTask((d, prm) =>
            {
                try
                {
                    // The progress callback returns false once cancellation is requested, which
                    // lets the reader stop early; its track and sample counts are not used.
                    res = TFBMediaInformationCore.ReadMediaInformation(mediaPath, EditorCore.MediaReaderProvider, (i32CurrentTrack, i32TotalTracks, i64SamplesRead, i64SamplesTotal) => { return !dlg.CancelToken.IsCancellationRequested; });
                    if (res != null)
                    {
                        // A file with no audio and one video track is reclassified as an image
                        // when its frame rate is NaN or zero, or when it has at most one sample,
                        // such as a picture reported with 1 sample.
                        if (res.AudioTracks.Length == 0 && res.VideoTracks.Length == 1)
                        {
                            var fpms = res.VideoTracks[0].Video;
                            if (double.IsNaN(fpms.dFPS) || fpms.dFPS == 0.0 || res.VideoTracks[0].i64SamplesNumber <= 1)
                            {
                                res.VideoTracks[0].mttType = TMediaTrackTypeCore.mttImage;
                            }
                        }
                    }
                    BBLog.Info(MethodBase.GetCurrentMethod(), "After TFBMediaInformationCore.ReadMediaInformation");
                }
                catch (Exception ex)
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "TFBEditorCore.ReadMediaInformation in catch block");
                    BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
                    // Returning false reports failure to the dialog; res stays null unless
                    // ReadMediaInformation had already assigned it before the exception.
                    return false;
                }
                BBLog.Info(MethodBase.GetCurrentMethod(), "After TFBMediaInformationCore.ReadMediaInformation and catch");
                return true;
            },
            null);
            BBLog.Info(MethodBase.GetCurrentMethod(), "After dlg.ShowWithAsyncTask(() =>");
            // A cancellation request discards the result, even if reading had already completed.
            if (dlg.CancelToken.IsCancellationRequested)
            {
                res = null;
                BBLog.Info(MethodBase.GetCurrentMethod(), "Cancelled");
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", res != null);
            return res;
        }
    }
}
