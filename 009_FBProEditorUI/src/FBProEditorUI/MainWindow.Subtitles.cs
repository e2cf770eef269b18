/*
 * Runs the main window's subtitle editing, auto-translation, blur, background and custom-item
 * commands against the editor's shared state. Every method first returns early when moManager is
 * null, and most wrap their change in ExecuteCommand or ExecuteCommandAsync, labelled with a log
 * string from BBLog.CreateMethodInfo. They refresh the UI only when the command returns Success:
 * timeline rebuilds, scrolling the subtitle list, usage stats or dialogs. Several methods read or
 * set SubtitlesData.Language, so the current subtitle language carries from one command to the
 * next. The async commands create a progress dialog first and close it in a continuation that runs
 * on the UI thread.
 */
using BBCustomControlsNew;
using BBLogLibraryCore;
using FBProEditorUI.Data;
using FBProEditorUI.Dialogs;
using FBProEditorUI.MovieObjects;
using FBThirdPartyToolkit;
using FBThirdPartyToolkit.MahApps;
using FBUtils;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace FBProEditorUI
{
    /// <summary>
    /// Main window for the FB Pro editor
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// Translates the subtitles of the current language into translateLangCode. It collects the
        /// items, derives a duration for the credits check, asks for confirmation when credits are
        /// low, sends the joined text for translation, maps the outcome to a CommandResult and, on
        /// success, builds translated subtitles and switches the current language to the target.
        /// </summary>
        private void AutoTranslateSubtitles(string translateLangCode)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (moManager == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no moManager");
                return;
            }
            if (SubtitlesData.Language == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no current language defined");
                return;
            }

            // The items are turned into an array once, so the same snapshot feeds the duration,
            // the joined text and CreateTranslatedSubtitles later on.
            SubtitleItem[] subs = SubtitlesData.GetSubtitleItems(SubtitlesData.Language?.WindowsCode, true).ToArray();
            if (!subs.Any())
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no subtitles");
                return;
            }
            // Both codes are shortened before they are used. The short target code is also what
            // becomes the new current language after a successful run.
            string sourceLang = FBLanguages.GetShortWindowsCode(SubtitlesData.Language.WindowsCode);
            string targetLang = FBLanguages.GetShortWindowsCode(translateLangCode);

            // The info dialog appears only on a limited license and at most once, because the
            // setting is cleared right after it is shown.
            if (app.editorSettings.ShowCreditsInfoMessage && FBCommon.IsLicenseLimited)
            {
                CreditsDialog.Show(this, CreditsDialogKind.Translate, CreditsDialogMode.Info, 0, 0);
                app.editorSettings.ShowCreditsInfoMessage = false;
            }

            // The duration runs from the earliest start to the latest end, gaps included. For
            // example, items at 2–5 and 8–12 give 12 − 2 = 10. This value drives both the credits
            // check and the translation request.
            double audioDuration = subs.Max(x => x.EndTime) - subs.Min(x => x.StartTime);
            // All item texts are joined into one request, one item per line.
            string subsText = string.Join(Environment.NewLine, subs.Select(x => x.Text));

            // The dialog is created here but shown only after the credits step, so the low-credits
            // prompt can appear before any progress UI.
            var progressDlg = BBProgressDialog.Create(new BBProgressDialogOptions()
            {
                Owner = this,
                InfiniteProgress = true,
                Text = Properties.Resources.Translating,
            });

            string cmdInfo = BBLog.CreateMethodInfo(MethodBase.GetCurrentMethod(), new object[] { translateLangCode });
            ExecuteCommandAsync(async () =>
            {
                // The credits are checked inside the command, and the result is mapped onto the
                // same TranslateError values used for the translation itself.
                var check = await SubtitlesData.CheckEnoughCredits(CreditsMode.Translation, audioDuration);
                var error = SubtitlesData.CheckCreditsResultToTranslateError(check);

                // With low credits, the user's answer decides. Confirming turns the error into
                // Success. Declining leaves LowCredits, which is later treated as a cancel rather
                // than a failure.
                if (error == SubtitlesData.TranslateError.LowCredits)
                {
                    uint minutesLeft = CreditsData.GetMinutesLeft(CreditsMode.Translation);
                    if (CreditsDialog.Show(this, CreditsDialogKind.Translate, CreditsDialogMode.LowCredits, CreditsData.Credits, minutesLeft))
                    {
                        // user wants to translate
                        error = SubtitlesData.TranslateError.Success;
                    }
                }

                // translateRes is set only when translation runs. It is read again only when res
                // is Success, and that requires error to have come through this branch, so it is
                // non-null there.
                SubtitlesData.TranslateResult translateRes = null;
                if (error == SubtitlesData.TranslateError.Success)
                {
                    progressDlg.Show();

                    translateRes = await SubtitlesData.TranslateText(subsText, audioDuration, sourceLang, targetLang, progressDlg.CancelToken.Token);
                    error = translateRes.Error;
                    // A reported success with empty text counts as a failure, so no subtitles are
                    // built from nothing.
                    if (error == SubtitlesData.TranslateError.Success && string.IsNullOrEmpty(translateRes.Text))
                    {
                        error = SubtitlesData.TranslateError.TranslateError;
                    }
                }

                // The progress dialog is closed before any result dialog below, so the two never
                // show together.
                progressDlg.Close();

                // Only a credits shortfall or a translation failure shows a message. A cancel or a
                // declined low-credits prompt ends silently.
                switch (error)
                {
                    case SubtitlesData.TranslateError.NotEnoughCredits:
                        {
                            uint minutesLeft = CreditsData.GetMinutesLeft(CreditsMode.Translation);
                            CreditsDialog.Show(this, CreditsDialogKind.Translate, CreditsDialogMode.NoCredits, CreditsData.Credits, minutesLeft);
                        }
                        break;
                    case SubtitlesData.TranslateError.TranslateError:
                        {
                            BBDialog.Show(Properties.Resources.Failed_generating_translation, Properties.Resources.Auto_generate_translation, BBMessageBoxButtons.Close, BBMessageBoxIcon.Warning, null);
                        }
                        break;
                }

                // The errors map to results as follows: Cancelled, LowCredits and NotEnoughCredits
                // become Cancelled, any other non-success becomes Failed, and Success stays
                // Success.
                CommandResult res = CommandResult.Success;
                if (error == SubtitlesData.TranslateError.Cancelled || error == SubtitlesData.TranslateError.LowCredits || error == SubtitlesData.TranslateError.NotEnoughCredits)
                {
                    res = CommandResult.Cancelled;
                }
                else if (error != SubtitlesData.TranslateError.Success)
                {
                    res = CommandResult.Failed;
                }

                if (res == CommandResult.Success)
                {
                    // The new subtitles are built from the original items plus the translated
                    // text, and the target language becomes current.
                    SubtitlesData.CreateTranslatedSubtitles(subs, translateRes.Text, targetLang);
                    SubtitlesData.Language = FBLanguages.GetSupportedLanguageFromWindowsCode(targetLang);
                }
                return res;

            }, cmdInfo, true, true, CommandLoaderMode.Hide)
            .ContinueWith((res) =>
            {
                // The continuation may run off the UI thread, so closing the dialog and recording
                // the stat go through the Dispatcher.
                Dispatcher.Invoke(() =>
                {
                    progressDlg.Close();
                    if (res.Result == CommandResult.Success)
                    {
                        app.fbStats.AddUsageStat(UsageStatAction.EditorAutoTranscriptionUsed);
                    }
                });
            });

            // This is logged as soon as the async command is started, before the translation has
            // finished.
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Imports an SRT file into obj under the given language. The language becomes current only
        /// when the import reports success.
        /// </summary>
        private void ImportSubtitles(MovieObject obj, string srtPath, string language)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (moManager == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no moManager");
                return;
            }

            // Only the file name, not the full path, goes into the command's log info.
            string cmdInfo = BBLog.CreateMethodInfo(MethodBase.GetCurrentMethod(), new object[] { obj, Path.GetFileName(srtPath), language });
            if (ExecuteCommand(() =>
                {
                    bool success = SubtitlesData.ImportSubtitles(obj, srtPath, language);
                    if (success)
                    {
                        SubtitlesData.Language = FBLanguages.GetSupportedLanguageFromWindowsCode(language);
                    }

                    return success ? CommandResult.Success : CommandResult.Failed;
                }, cmdInfo, true, true, CommandLoaderMode.ShowWithDelay) == CommandResult.Success)
            {
                // The usage stat and the confirmation dialog depend on the command result, so a
                // failed import shows neither.
                app.fbStats.AddUsageStat(UsageStatAction.EditorImportSrtUsed);

                BBDialog.Show(Properties.Resources.Import_successful, Properties.Resources.Import_SRT_file, BBMessageBoxButtons.OK, BBMessageBoxIcon.Information, null);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Removes all subtitles in a single command, which always reports Success.
        /// </summary>
        private void DeleteSubtitles()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (moManager == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no moManager");
                return;
            }

            string cmdInfo = BBLog.CreateMethodInfo(MethodBase.GetCurrentMethod());
            ExecuteCommand(() =>
            {
                SubtitlesData.DeleteAll();
                return CommandResult.Success;
            }, cmdInfo, true, true, CommandLoaderMode.ShowWithDelay);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Deletes one subtitle item by its id. If obj has no subtitles left afterwards, the
        /// container itself is removed: a global one through moManager, any other through its own
        /// Delete.
        /// </summary>
        internal void DeleteSubtitleItem(MovieObjectSubtitle obj, int uniqueId)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (moManager == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no moManager");
                return;
            }

            string cmdInfo = BBLog.CreateMethodInfo(MethodBase.GetCurrentMethod(), new object[] { obj, uniqueId });
            ExecuteCommand(() =>
            {
                bool success = obj.DeleteItem(uniqueId);

                // This cleanup runs whatever DeleteItem returned, yet the command result reflects
                // only the DeleteItem outcome.
                if (!obj.HasSubtitles)
                {
                    if (obj.IsGlobal)
                    {
                        moManager.DeleteGlobalObject(obj);
                    }
                    else
                    {
                        obj.Delete();
                    }
                }

                return success ? CommandResult.Success : CommandResult.Failed;
            }, cmdInfo, true, true, CommandLoaderMode.ShowWithDelay);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Replaces the text of one subtitle item, and the command result follows UpdateText.
        /// </summary>
        internal void UpdateSubtitleItemText(MovieObjectSubtitle obj, int uniqueId, string text)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (moManager == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no moManager");
                return;
            }

            // Only the first 60 characters of the text are logged. A 100-character text logs 60, a
            // 10-character one logs all 10. text must not be null, since reading its Length would
            // throw.
            string cmdInfo = BBLog.CreateMethodInfo(MethodBase.GetCurrentMethod(), new object[] { obj, uniqueId, text.Substring(0, Math.Min(60, text.Length)) });
            ExecuteCommand(() =>
            {
                bool success = obj.UpdateText(uniqueId, text);
                return success ? CommandResult.Success : CommandResult.Failed;
            }, cmdInfo, true, true, CommandLoaderMode.ShowWithDelay);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Passes the new start and end times in milliseconds straight to UpdateTime. No ordering
        /// or range check happens here.
        /// </summary>
        internal void UpdateSubtitleItemTime(MovieObjectSubtitle obj, int uniqueId, long startTimeMs, long endTimeMs)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (moManager == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no moManager");
                return;
            }

            string cmdInfo = BBLog.CreateMethodInfo(MethodBase.GetCurrentMethod(), new object[] { obj, uniqueId, startTimeMs, endTimeMs });
            ExecuteCommand(() =>
            {
                bool success = obj.UpdateTime(uniqueId, startTimeMs, endTimeMs);
                return success ? CommandResult.Success : CommandResult.Failed;
            }, cmdInfo, true, true, CommandLoaderMode.ShowWithDelay);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Inserts a new subtitle at position in the current language. After success, it scrolls
        /// the list so the new item is visible.
        /// </summary>
        internal void InsertNewSubtitleItem(double position, string text)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (moManager == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no moManager");
                return;
            }

            MovieObjectSubtitle subObj = null;
            // -1 marks "no id assigned". subObj and uniqueId are captured by the command lambda
            // and read after it returns.
            int uniqueId = -1;

            string cmdInfo = BBLog.CreateMethodInfo(MethodBase.GetCurrentMethod(), new object[] { position, text.Substring(0, Math.Min(60, text.Length)) });
            if (ExecuteCommand(() =>
                {
                    subObj = SubtitlesData.InsertNewSubtitle(position, text, SubtitlesData.Language?.WindowsCode, out uniqueId);
                    // A missing container or an unassigned id counts as failure, so the scroll
                    // step below never runs with an invalid id.
                    if (subObj == null || uniqueId == -1)
                    {
                        return CommandResult.Failed;
                    }

                    return CommandResult.Success;
                }, cmdInfo, true, true, CommandLoaderMode.ShowWithDelay) == CommandResult.Success)
            {
                // The item is looked up again by container and id. If it is not found, the scroll
                // is skipped without error.
                SubtitleItem item = SubtitlesData.GetItem(subObj, uniqueId);
                if (item != null)
                {
                    PrideVex.BBUtils.BringControlIntoView(icSubtitles, item);
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Appends a new subtitle in the current language, with no position given. The success and
        /// scroll handling are the same as in InsertNewSubtitleItem.
        /// </summary>
        internal void AddNewSubtitleItem(string text)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (moManager == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no moManager");
                return;
            }

            MovieObjectSubtitle subObj = null;
            int uniqueId = -1;

            string cmdInfo = BBLog.CreateMethodInfo(MethodBase.GetCurrentMethod(), new object[] { text.Substring(0, Math.Min(60, text.Length)) });
            if (ExecuteCommand(() =>
            {
                subObj = SubtitlesData.AddNewSubtitle(text, SubtitlesData.Language?.WindowsCode, out uniqueId);
                if (subObj == null || uniqueId == -1)
                {
                    return CommandResult.Failed;
                }

                return CommandResult.Success;
            }, cmdInfo, true, true, CommandLoaderMode.ShowWithDelay) == CommandResult.Success)
            {
                SubtitleItem item = SubtitlesData.GetItem(subObj, uniqueId);
                if (item != null)
                {
                    PrideVex.BBUtils.BringControlIntoView(icSubtitles, item);
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Builds subtitles from manually entered text in the given language. It turns on timing
        /// display, makes that language current and records a usage stat, since this command always
        /// returns Success.
        /// </summary>
        internal void AddManualSubtitles(string text, string language)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (moManager == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no moManager");
                return;
            }

            string cmdInfo = BBLog.CreateMethodInfo(MethodBase.GetCurrentMethod(), new object[] { text.Substring(0, Math.Min(60, text.Length)), language });
            if (ExecuteCommand(() =>
                {
                    SubtitlesData.CreateManualSubtitles(text, language);
                    SubtitlesData.IsShowTiming = true;
                    SubtitlesData.Language = FBLanguages.GetSupportedLanguageFromWindowsCode(language);

                    return CommandResult.Success;

                }, cmdInfo, true, true, CommandLoaderMode.ShowWithDelay) == CommandResult.Success)
            {
                app.fbStats.AddUsageStat(UsageStatAction.EditorManualTranscriptionUsed);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Sets the current subtitle language inside a command. No subtitles are converted here.
        /// </summary>
        internal void UpdateSubtitlesLanguage(FBLanguageItem langItem)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (moManager == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no moManager");
                return;
            }

            string cmdInfo = BBLog.CreateMethodInfo(MethodBase.GetCurrentMethod(), new object[] { langItem });
            ExecuteCommand(() =>
            {
                SubtitlesData.Language = langItem;
                return CommandResult.Success;
            }, cmdInfo, true, true, CommandLoaderMode.ShowWithDelay);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Creates a blur of the given kind at position with the default object duration. If a
        /// track is given, the blur is moved onto it, and after success the new object is selected.
        /// </summary>
        public void CreateBlur(MOBlurKind blurKind, double position, MovieObjectTrack track, Point? centerPoint = null)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (moManager == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no moManager");
                return;
            }

            MovieObjectBlur obj = null;
            string cmdInfo = BBLog.CreateMethodInfo(MethodBase.GetCurrentMethod(), new object[] { blurKind, position, track, centerPoint });
            if (ExecuteCommand(() =>
            {
                obj = moManager.CreateBlur(blurKind, position, MOManager.DefaultObjectDuration, centerPoint);
                // The blur is moved only when it exists and a track was passed. With a null track
                // it stays wherever CreateBlur put it.
                if (obj != null && track != null)
                {
                    moManager.MoveMovieObjectToTrack(obj, track, position);
                }

                return (obj != null) ? CommandResult.Success : CommandResult.Failed;

            }, cmdInfo, true, true, CommandLoaderMode.ShowWithDelay) == CommandResult.Success)
            {
                // The timeline objects are rebuilt before redrawing and selecting, so the new blur
                // already has a timeline entry when it is selected.
                timeline.CreateMovieObjects();
                timeline.Redraw();
                timeline.SetSelectedMovieObject(obj, false, true);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Turns an existing blur into a smart blur in an async command. It returns early for a
        /// null blur or one that is already smart.
        /// </summary>
        public void SetSmartBlur(MovieObjectBlur moBlur)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (moManager == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no moManager");
                return;
            }
            if (moBlur == null)
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, moBlur == null");
                return;
            }
            if (moBlur.MOBlur.IsSmartBlur)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, smart blur already set");
                return;
            }

            var progressDlg = BBProgressDialog.Create(new BBProgressDialogOptions()
            {
                Owner = this,
                InfiniteProgress = true,
                Text = Properties.Resources.Creating_smart_blur_d,
            });
            // Unlike the translate flow, the progress dialog is shown before the async command
            // starts, since there is no prompt to come first.
            progressDlg.Show();

            string cmdInfo = BBLog.CreateMethodInfo(MethodBase.GetCurrentMethod(), new object[] { moBlur });
            ExecuteCommandAsync(() =>
            {
                return moBlur.SetSmartBlur() ? CommandResult.Success : CommandResult.Failed;

            }, cmdInfo, true, true, CommandLoaderMode.ShowWithDelay)
            .ContinueWith((res) =>
            {
                // The dialog is closed, and on success the timeline refreshed and the blur
                // reselected, on the UI thread via the Dispatcher.
                Dispatcher.Invoke(() =>
                {
                    progressDlg.Close();
                    if (res.Result == CommandResult.Success)
                    {
                        timeline.CreateMovieObjects();
                        timeline.Redraw();
                        timeline.SetSelectedMovieObject(moBlur, false, true);
                    }
                });
            });

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Sets a solid background color and removes any background image from the global objects.
        /// </summary>
        internal void SetBackground(BBColor color)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter (BBColor)");

            if (moManager == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no moManager");
                return;
            }
            // Casting to object makes this a plain reference null check, bypassing any == operator
            // that BBColor may define.
            if ((object)color == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no color selected");
                return;
            }

            MovieObject moBackground = moManager.GlobalObjects.FirstOrDefault(x => x is MovieObjectImage && (x as MovieObjectImage).IsBackground);
            // The method returns early only when no background image exists and the color is
            // unchanged. If an image background exists, choosing the same color still goes ahead
            // and removes the image.
            if (moBackground == null && EditorCore.BackgroundColor.Color.Equals(color.Color))
            {
                // same background color - do nothing
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, same color");
                return;
            }

            string cmdInfo = BBLog.CreateMethodInfo(MethodBase.GetCurrentMethod(), new object[] { color});
            ExecuteCommand(() =>
            {
                moManager.DeleteGlobalObject(moBackground);
                EditorCore.BackgroundColor = color;

                return CommandResult.Success;

            }, cmdInfo, true, true, CommandLoaderMode.ShowWithDelay);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Sets an image as the background by importing the graphics item and handing processItem
        /// to the import as a callback for the created object.
        /// </summary>
        internal void SetBackground(GraphicsItem graphicsItem)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter (GraphicsItem)");

            if (moManager == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no moManager");
                return;
            }
            if (graphicsItem == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, graphicsItem == null");
                return;
            }

            MovieObject moBackground = moManager.GlobalObjects.FirstOrDefault(x => x is MovieObjectImage && (x as MovieObjectImage).IsBackground);
            // The callback deletes the current background object before checking the new object's
            // type. For an image, it marks it as background, detaches it from its track, stretches
            // it to the video duration, registers it as a global object, updates depths and clears
            // the background color. Any other object yields false.
            Func<MovieObject, bool> processItem = (MovieObject obj) =>
            {
                moManager.DeleteGlobalObject(moBackground);

                if (obj is MovieObjectImage)
                {
                    MovieObjectImage moImg = obj as MovieObjectImage;
                    moImg.IsBackground = true;
                    moImg.MOTrack = null;
                    // The right edge is resized to EditorCore.VideoDuration, so the image spans
                    // the whole video.
                    moImg.MoveResize(MovieObject.ResizeMode.ResizeRight, EditorCore.VideoDuration, false);

                    moManager.AddGlobalObject(moImg);
                    moManager.UpdateObjectsDepth();
                    EditorCore.ClearBackgroundColor();

                    return true;
                }
                return false;
            };

            // A local file goes through ImportMedia, anything else through ImportMediaFromUrl.
            // Both get position 0 and no track, plus the item's id, stroke width, color and the
            // callback.
            if (graphicsItem.IsLocalFile)
            {
                ImportMedia(0, null, graphicsItem.FilePath, null, false, null, graphicsItem.Id, graphicsItem.FixedStrokeWidth, graphicsItem.Color, processItem);
            }
            else
            {
                ImportMediaFromUrl(0, (MovieObjectTrack)null, graphicsItem.FilePath, false, null, null, graphicsItem.Id, graphicsItem.FixedStrokeWidth, graphicsItem.Color, processItem);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Dispatches a custom item to its handler by item.Type. Only ZoomAndFollow, ZoomPan and
        /// LayoutKeyframe use position. Types not listed in the switch do nothing beyond the log
        /// lines.
        /// </summary>
        public void ProcessCustomItem(double position, MovieObject obj, CustomItem item)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, type: {0}, MOType: {1}", item.Type, item.MOType);

            if (moManager == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no moManager");
                return;
            }
            switch (item.Type)
            {
                case CustomItemType.CursorHighlight:
                    ProcessCursorItem(obj);
                    break;
                case CustomItemType.CursorAutoSmooth:
                    ProcessCursorAutoSmoothItem(obj);
                    break;
                case CustomItemType.ZoomAndFollow:
                    ProcessCursorZoomItem(position, obj);
                    break;
                case CustomItemType.ZoomPan:
                    ProcessZoomPanItem(position, obj);
                    break;
                case CustomItemType.LayoutKeyframe:
                    ProcessLayoutKeyframeItem(position, obj);
                    break;
                case CustomItemType.AIVoiceover:
                    ProcessAIVoiceoverItem(obj);
                    break;
                case CustomItemType.AIFillerWordsRemoval:
                    ProcessAIFillerWordsRemovalItem(obj);
                    break;
                case CustomItemType.AIDirector:
                    ProcessAIDirectorItem(obj);
                    break;
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
    }
}
