/*
 * Awaits the main recorder's initialisation, then either starts recording or undoes the setup that
 * StartRecordingUI did. Any result other than Success stops the start; unless noUI is set, it
 * shows a dialog chosen by the error kind. On success it saves settings, calls the parameterless
 * StartRecording overload, shows the webcam frame, stores and saves the new record, and refreshes
 * the side panel and tray. On the failure path it clears the record, closes the side panel and
 * restores the main UI. Both paths clear startStopRecordingInProcess, and a newly chosen save
 * folder queues another StartRecordingUI.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Management;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using BBAudioControls;
using PrideVex;
using BBCustomControlsNew;
using BBIPCManagerCore;
using BBLogLibraryCore;
using FBEditorCore;
using FBRecorderCore;
using FBRecorderWrappersAndHelpers;
using FBThirdPartyToolkit.MahApps;
using Newtonsoft.Json;
using Message = System.Windows.Forms.Message;
using Size = System.Windows.Size;
using System.Windows.Shapes;
using System.Windows.Media.Animation;
using Path = System.IO.Path;
using Point = System.Drawing.Point;
using PopupBox = MaterialDesignThemes.Wpf.PopupBox;
using FBTypesCore;


namespace FBProRecorderUI
{
    /// <summary>
    /// Main window
    /// </summary>
    public partial class MainWindow : MetroWindow, IComponentConnector
    {
        /// <summary>
        /// Hotkey identifiers, numbered one to four.
        /// </summary>
        private enum Hotkeys
        {
            StartStop = 0x0001,
            PauseResume = 0x0002,
            Restart = 0x0003,
            Discard = 0x0004
        }

        /// <summary>
        /// Sizes and colours of a mouse-click marker, with the colours held as strings.
        /// </summary>
        private struct MouseClickItem
        {
            public int InnerSize;
            public int MiddleSize;
            public int OuterSize;
            public string InnerColor;
            public string OuterColor;
        }

        /// <summary>
        /// Outcome of a recorder initialisation. The switch below shows no dialog for Undefined or
        /// AlreadyRecording, but those results still stop the start.
        /// </summary>
        private enum InitRecorderResult
        {
            Undefined = -1,
            Success = 0,
            AlreadyRecording = 1,
            NoVideoEncoder = 2,
            FileNotFound = 3,
            PathNotFound = 4,
            AccessDenied = 5,
            Win32Error = 6,
            FailedInit = 7,
        }

        /// <summary>
        /// Starts a recording. It takes the main recorder's initialisation that StartRecordingUI
        /// ran during the countdown, reports setup errors unless noUI is set, then starts recording
        /// and updates the UI. When auto-trimming is on, it also primes a second recorder for the
        /// next record.
        /// </summary>
        private async void StartRecording(bool noUI, Task<InitRecorderResult> retInit)
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod());

            bool proceed = true;
            bool chooseDifferentFolder = false;

            await retInit;

            // With noUI set, a failure is silent, yet proceed still becomes false and the cleanup
            // branch below still runs.
            if ( retInit.Result != InitRecorderResult.Success )
            {
                if ( !noUI )
                {
                    switch ( retInit.Result )
                    {
                        // The three file-system errors share one dialog, because each means the
                        // recording cannot be written to SavePath.
                        case InitRecorderResult.FileNotFound:
                        case InitRecorderResult.PathNotFound:
                        case InitRecorderResult.AccessDenied:
                        {
                            BBDialog dialog = BBDialog.Create(new BBDialogOptions
                                {
                                    Caption = FBProRecorderUI.Properties.Resources.Cannot_start_recording,
                                    Text = String.Format( FBProRecorderUI.Properties.Resources.Flashback_cant_save_the_recording_to_p, app.recorderSettings.SavePath),
                                    Icon = BBMessageBoxIcon.Error,
                                    Buttons = BBMessageBoxButtons.OKCancel,
                                    Button1Name = FBProRecorderUI.Properties.Resources.Select_a_different_folder,
                                    Button2Name = FBProRecorderUI.Properties.Resources.Cancel_recording
                                });

                            // The OK button is labelled "Select a different folder"; Cancel ends
                            // the attempt with no further prompt.
                            dialog.ShowDialog();

                            if ( dialog.ModalResult == BBDialogResult.OK )
                            {
                                // SavePath is passed by ref, so a folder the user picks is written
                                // straight into the settings. The dialog's return value sets
                                // chooseDifferentFolder, which triggers a retry at the end of this
                                // method.
                                chooseDifferentFolder = PrideVex.BBUtils.OpenFolderDialog(ref app.recorderSettings.SavePath);
                            }

                            break;
                        }
                        case InitRecorderResult.Win32Error:
                        {
                            BBDialogOptions opt = new BBDialogOptions
                            {
                                Caption = FBProRecorderUI.Properties.Resources.Unable_to_start_recording,
                                Text = FBProRecorderUI.Properties.Resources.Flashback_could_not_start_recording,
                                Icon = BBMessageBoxIcon.Error
                            };

                            BBDialog dlg = BBDialog.Create( opt );

                            // Every navigation inside the dialog is cancelled. Only the
                            // send-report link does anything: it closes the dialog and queues
                            // SendReport through the Dispatcher, so the report runs after the
                            // modal dialog has returned.
                            dlg.BeforeNavigateEvent += ( string navigateAction, out bool cancelAction ) =>
                            {
                                if ( navigateAction == "fb://sendreport/" )
                                {
                                    dlg.ManualClose();
                                    Dispatcher.BeginInvoke( (Action)delegate { SendReport( false ); } );
                                }

                                cancelAction = true;
                            };

                            dlg.ShowDialog();

                            break;
                        }
                        case InitRecorderResult.FailedInit:
                        {
                            BBDialog.Show(
                                FBProRecorderUI.Properties.Resources.Unable_to_init_recording,
                                FBProRecorderUI.Properties.Resources.Error,
                                icon: BBMessageBoxIcon.Error );
                            break;
                        }
                        case InitRecorderResult.NoVideoEncoder:
                        {
                            BBDialog.Show(
                                FBProRecorderUI.Properties.Resources.Unable_to_find_video_encoder,
                                FBProRecorderUI.Properties.Resources.Error,
                                icon: BBMessageBoxIcon.Error );
                            break;
                        }
                    }
                }

                // Set for every failed result, whether or not a dialog was shown.
                proceed = false;
            }

            if ( proceed )
            {
                // Settings are saved only after initialisation has succeeded, before capture
                // begins.
                app.recorderSettings.Save();

                // A false return from the overload also sends control to the failure branch below.
                proceed = StartRecording();

                if ( proceed )
                {
                    // Example: a scheduled recording with VideoCaptureTrackPerDevice off makes the
                    // frame visible without starting the core webcam preview. With no scheduled
                    // task, the preview always starts.
                    if ( IsVideoCaptureAsSeparateTrack || scheduledTaskRecording != null )
                    {
                        if ( scheduledTaskRecording == null || app.recorderSettings.VideoCaptureTrackPerDevice )
                        {
                            regionFrame.StartPreviewFromCoreWebcam();
                        }

                        regionFrame.SetVisible( true );
                    }
                }
            }

            if ( proceed )
            {
                BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Recording started, update UI");

                //update side panel UI
                if ( sidePanel != null )
                {
                    sidePanel.AfterRecordStart();
                }

                BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Recording started, update UI 1");

                // add record to list
                if ( curRecordInfo != null )
                {
                    // The record joins the list before any trimming length is set, but the list is
                    // saved only after that, so the saved entry includes TrimLength.
                    app.recordsList.Add( curRecordInfo );

                    BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Recording started, update UI 2");
                    if ( app.recorderSettings.AutoTrimmingEnabled )
                    {
                        // TrimLength is in seconds: for example, AutoTrimmingMinutes = 15 gives
                        // 900.
                        curRecordInfo.TrimLength = app.recorderSettings.AutoTrimmingMinutes * 60;
                    }

                    app.recordsList.Save();
                }
                else
                {
                    // A missing record is only logged; the tray update and the rest of the UI
                    // update still go ahead.
                    BBLog.Error(System.Reflection.MethodBase.GetCurrentMethod(), "Recording started, curRecordInfo is null");
                }

                BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Recording started, update UI 3");
                UpdateTrayIcon();

                BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Recording started, update UI 4");
                if( app.recorderSettings.AutoTrimmingEnabled)
                {
                    // Under auto-trimming, a second recorder sharing pFBGlobalData is created and
                    // initialised without being awaited. This happens while the first one records.
                    pFBRecorderSecond = new TFBRecorderCore( pFBGlobalData );
                    nextRecordInfo = CreateNexRecordInfo( null);
                    BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(),  "Init second recorder" );
                    InitRecording(pFBRecorderSecond, nextRecordInfo, false).ContinueWith(task=>
                    {
                        // When this initialisation fails, nextRecordInfo goes back to null, so a
                        // non-null nextRecordInfo marks a second recorder that was initialised
                        // successfully.
                        if ( task.Result != InitRecorderResult.Success )
                        {
                            nextRecordInfo = null;
                        }
                    }).ConfigureAwait(false);
                }
            }
            else
            {
                // Reverses the setup: the current record is dropped, the side panel is closed and
                // released, and the scheduled stop is turned off.
                curRecordInfo = null;

                if ( sidePanel != null )
                {
                    sidePanel.DoClose();
                    sidePanel = null;
                }

                SetScheduledTaskStopRecording( false );

                ShowMainUI(true);
                UpdateUI();
                // The flag is cleared here before StopRecordingUI is called, and again below.
                startStopRecordingInProcess = false;
                StopRecordingUI( false, false, false );
            }

            // Cleared on both paths, so a later start or stop request is not blocked.
            startStopRecordingInProcess = false;

            if ( chooseDifferentFolder )
            {
                // Queued rather than called, so initialisation starts over with the new SavePath
                // after this method has finished.
                Dispatcher.BeginInvoke( (Action)(() => StartRecordingUI()) );
            }
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }
    }
}
