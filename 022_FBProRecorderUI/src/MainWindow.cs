/*
 * Builds the recorder configuration for a new recording and starts it from the UI.
 * StartRecordingUI shows the region frame and side panel, creates a record entry, and launches
 * InitRecording. InitRecording fills a TFBRecorderSettingsCore through the feature, video, audio
 * and capture steps, then initializes the recorder on a worker thread. For the webcam,
 * CreateCaptureDeviceWithFilter picks the configured device and format and attaches filter
 * descriptions in the order crop, background, flip. The countdown runs while init proceeds, the
 * init result is handled back on the dispatcher, and the startStopRecordingInProcess flag blocks
 * overlapping starts.
 */
namespace FBProRecorderUI
{
	using FBRecorderCore;
	using FBRecorderWrappersAndHelpers;
	using FBThirdPartyToolkit.MahApps;
	using FBTypesCore;
	using FBUtils;
	using BBLogLibraryCore;
	using Microsoft.Win32;
	using Newtonsoft.Json;
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Threading.Tasks;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Media.Animation;
	using System.Windows.Interop;
	using System.Windows.Threading;
	using System.Reflection;
	using System.Media;
	using Forms = System.Windows.Forms;
	using System.Windows.Markup;
	using System.Security.Cryptography;
	using Newtonsoft.Json.Converters;
	using System.Linq.Expressions;
	using System.Net.Http;
	using System.Timers;
	using System.Windows.Media.Effects;
	using System.Net.NetworkInformation;
	using System.Windows.Documents;

	public partial class MainWindow : MetroWindow
	{
		#region webcam
		/// <summary>
		/// Returns a webcam device description with its filter list, or null if the configured
		/// device or a matching format is not found. The out sizes are the frame size after any
		/// crop, so callers get the size the filters actually produce. With addUnusedFilters set,
		/// background and flip filters are added even when disabled in the settings.
		/// </summary>
		internal TFBRecorderVideoCaptureDevice CreateCaptureDeviceWithFilter(int preferredHeight, bool addUnusedFilters, out int formatWidth, out int formatHeight)
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter, preferredHeight {0}", preferredHeight);
			TFBRecorderVideoCaptureDevice captureDevice = null;
			// Zeroed up front so a caller reading the outputs after a null return sees 0x0 rather
			// than unassigned values.
			formatWidth = formatHeight = 0;

			// Matches on the stored symbolic name; a null device list or no match both lead to the
			// error branch and a null result.
			TFBVideoCaptureDeviceDescriptionCore matchingDevice = videoCaptureDevices?.FirstOrDefault(x => x.SymbolicName == app.recorderSettings.VideoCaptureDevice);
			if (matchingDevice != null)
			{
				BBLog.Info(MethodInfo.GetCurrentMethod(), "Found video capture device {0}", matchingDevice);

				// A preferredHeight of 0 means "choose from settings": 1080 when HD capture is
				// enabled, otherwise 480.
				if (preferredHeight == 0)
				{
					if (app.recorderSettings.VideoCaptureEnableHD)
						preferredHeight = 1080;
					else
						preferredHeight = 480;
				}

				int preferredVideoCaptureFormat = GetPreferredVideoCaptureFormat(matchingDevice, app.recorderSettings.VideoCaptureStream, preferredHeight, out formatWidth, out formatHeight);
				// -1 signals that no usable format exists for this device and stream, and no
				// device is created.
				if (preferredVideoCaptureFormat != -1)
				{
					BBLog.Info(MethodInfo.GetCurrentMethod(), "Found format preferredHeight: {0}, width: {1}, height: {2}", preferredHeight, formatWidth, formatHeight);

					captureDevice = new TFBRecorderVideoCaptureDevice(matchingDevice, app.recorderSettings.VideoCaptureStream, preferredVideoCaptureFormat, true);

					// target aspect ratio is 4:3 = 1.3333333
					const double targetAspectRatio = 4.0 / 3.0;
					// Only frames whose ratio is off 4:3 by more than 0.01 are cropped. For
					// example, 1280x720 (ratio 1.78) gives newWidth = min(960, 1280) = 960 and
					// newHeight = min(960, 720) = 720, so a 960x720 window is cut out. A 640x480
					// frame is left untouched.
					if (Math.Abs((double)formatWidth / formatHeight - targetAspectRatio) > 0.01)
					{
						// crop
						int newWidth = Math.Min((int)(formatHeight * targetAspectRatio), formatWidth);
						int newHeight = Math.Min((int)(formatWidth / targetAspectRatio), formatHeight);

						BBLog.Info(MethodInfo.GetCurrentMethod(), "Crop webcam image to {0}x{1}", newWidth, newHeight);

						TFBVideoFilterParametersCore filterParameter = new TFBVideoFilterParametersCore();
						filterParameter.dictParameters[TFBVideoFilterParametersCore.key_video_filter_id_core] = (int)TFBVideoFilterIDCore.crop_video_core;
						// The crop is centered: for 1280x720 the offsets are x = (1280 - 960) / 2
						// = 160 and y = 0.
						filterParameter.dictParameters[TFBVideoFilterParametersCore.key_crop_x_core] = (formatWidth - newWidth) / 2;
						filterParameter.dictParameters[TFBVideoFilterParametersCore.key_crop_y_core] = (formatHeight - newHeight) / 2;
						filterParameter.dictParameters[TFBVideoFilterParametersCore.key_crop_width_core] = newWidth;
						filterParameter.dictParameters[TFBVideoFilterParametersCore.key_crop_height_core] = newHeight;
						captureDevice.listFBVideoFilterParametersCore.Add(filterParameter);

						// From here on, later filters and the caller work with the cropped size,
						// not the native format size.
						formatWidth = newWidth;
						formatHeight = newHeight;
					}

					// AI background removal, might be unavailable due to license restriction
					if (WebcamBackgroundRemovalEnabled)
					{
						// might be uninitialized by constructor if license is not valid, or 0 - normal if license is valid
						if (addUnusedFilters || app.recorderSettings.VideoCaptureBackgroundType != -1)
						{
							// for the default 0 - normal background type also create the filter even if it is disabled as comparison with NN the "background + person + blur" version does not work with MSMF video codecs
							TFBBackgroundTypesCore backgroundType = app.recorderSettings.VideoCaptureBackgroundType != -1 ? (TFBBackgroundTypesCore)app.recorderSettings.VideoCaptureBackgroundType : TFBBackgroundTypesCore.normal_background_core;
							// When the stored type is -1, this branch is only reached because
							// addUnusedFilters is set, and the filter falls back to the normal
							// background type.
							BBLog.Info(MethodInfo.GetCurrentMethod(), "BackgroundType {0}", backgroundType);

							// Model and runtime folders are resolved relative to the executing
							// assembly, so they must ship next to it.
							String curAssemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

							TFBVideoFilterParametersCore filterParameter = new TFBVideoFilterParametersCore();
							filterParameter.dictParameters[TFBVideoFilterParametersCore.key_background_type_core] = (int)backgroundType;

							filterParameter.dictParameters[TFBVideoFilterParametersCore.key_video_filter_id_core] = (int)TFBVideoFilterIDCore.nn_video_core;

							// The model folder follows the model family: the unet_mouse models use
							// the OpenVINO folder, ModNet uses MklDnn, and every other model uses
							// ONNX.
							switch (removeBackgroundModel)
							{
								case TFBNNModelNameIDCore.unet_mouse_256x144_v1_core:
								case TFBNNModelNameIDCore.unet_mouse_512x288_v1_core:
								case TFBNNModelNameIDCore.unet_mouse_512x288_v2_fp32_core:
								case TFBNNModelNameIDCore.unet_mouse_512x288_v2_qdq_core:
								case TFBNNModelNameIDCore.unet_mouse_1024x576_v1_core:
									filterParameter.dictParameters[TFBVideoFilterParametersCore.key_nn_models_path_core] = Path.Combine(curAssemblyDir, "OpenVINO\\Models");
									break;
								case TFBNNModelNameIDCore.ModNet_2020_4_256x144_core:
									filterParameter.dictParameters[TFBVideoFilterParametersCore.key_nn_models_path_core] = Path.Combine(curAssemblyDir, "MklDnn\\Models");
									break;
								default:
									filterParameter.dictParameters[TFBVideoFilterParametersCore.key_nn_models_path_core] = Path.Combine(curAssemblyDir, "ONNX\\Models");
									break;
							}

							// ML provider selection
							filterParameter.dictParameters[TFBVideoFilterParametersCore.key_nn_provider_type_core] = (int)TFBProviderTypeCore.FBProviderType_MklDnn;

							// The provider is set on the line above, so the MklDnn branch is the
							// one taken here. The other branches show which runtime folder each
							// provider expects in key_nn_paths_core.
							switch ((TFBProviderTypeCore)filterParameter.dictParameters[TFBVideoFilterParametersCore.key_nn_provider_type_core])
							{
								case TFBProviderTypeCore.FBProviderType_Onnx:
									filterParameter.dictParameters[TFBVideoFilterParametersCore.key_nn_paths_core] = Path.Combine(curAssemblyDir, "ONNX");
									break;
								case TFBProviderTypeCore.FBProviderType_MklDnn:
									filterParameter.dictParameters[TFBVideoFilterParametersCore.key_nn_paths_core] = Path.Combine(curAssemblyDir, "MklDnn");
									// The CPU type test runs once; its result is stored in
									// MklDnnBackgroundRemovalCPUTypeCore and reused for later
									// devices.
									if (MklDnnBackgroundRemovalCPUTypeCore == TMklDnnBackgroundRemovalCPUTypeCore.not_defined_core)
									{
										MklDnnBackgroundRemovalCPUTypeCore = FBRecorderCore.TFBRecorderCore.TestMklDnnBackgroundRemovalCPUType();
									}
									filterParameter.dictParameters[TFBVideoFilterParametersCore.key_MklDnnBackgroundRemovalCPUType_core] = (int)MklDnnBackgroundRemovalCPUTypeCore;
									break;
								case TFBProviderTypeCore.FBProviderType_OpenVino:
								{
									// just guess as default folder location, fall back to development location
									string ovPath = Path.Combine(curAssemblyDir, "OpenVINO");
									// If no OpenVINO folder sits beside the assembly, a
									// semicolon-separated list of install folders is used as the
									// runtime path instead.
									if (!Directory.Exists(ovPath))
									{
										ovPath = "C:\\Program Files (x86)\\Intel\\openvino_2021\\inference_engine\\bin\\intel64\\Release\\;";
										ovPath += "C:\\Program Files (x86)\\Intel\\openvino_2021\\inference_engine\\external\\tbb\\bin\\;";
										ovPath += "C:\\Program Files (x86)\\Intel\\openvino_2021\\deployment_tools\\ngraph\\lib\\";
									}
									filterParameter.dictParameters[TFBVideoFilterParametersCore.key_nn_paths_core] = ovPath;
								}
								break;
							}

							// The remaining tuning values come from fields on this window and are
							// copied as they stand; the blur sigma is truncated to an int.
							filterParameter.dictParameters[TFBVideoFilterParametersCore.key_nn_subprovider_type_core] = (int)removeBackgroundSubProvider;
							filterParameter.dictParameters[TFBVideoFilterParametersCore.key_nn_video_adapter_index_core] = 0; // 0 is integrated Intel GPU

							// used with .ONNX models
							filterParameter.dictParameters[TFBVideoFilterParametersCore.key_nn_model_name_id_core] = (int)removeBackgroundModel;
							filterParameter.dictParameters[TFBVideoFilterParametersCore.key_onnx_mask_threshold_core] = removeBackgroundThreshold;
							// applying NN for each N frame
							filterParameter.dictParameters[TFBVideoFilterParametersCore.key_nn_inference_every_nth_frame_core] = removeBackgroundEachNFrame;
							filterParameter.dictParameters[TFBVideoFilterParametersCore.key_mask_kernel_size_core] = removeBackgroundMaskBlurKernelSize;
							filterParameter.dictParameters[TFBVideoFilterParametersCore.key_blur_iterations_core] = removeBackgroundBlurIterations;
							filterParameter.dictParameters[TFBVideoFilterParametersCore.key_gaussian_blur_sigma_core] = (int)removeBackgroundBlurSigma;
							filterParameter.dictParameters[TFBVideoFilterParametersCore.key_background_blur_effect_core] = (int)TFBBackgroundBlurEffectCore.GaussianBlur;
							filterParameter.dictParameters[TFBVideoFilterParametersCore.key_blur_kernel_size_core] = removeBackgroundBoxBlurKernelSize;
							filterParameter.dictParameters[TFBVideoFilterParametersCore.key_blur_mask_core] = removeBackgroundBlurMask;

							// is -1 for blur only modes and can be changed with shortcut key to update the background
							filterParameter.dictParameters[TFBVideoFilterParametersCore.key_background_image_id_core] = webcamBackgroundId;
							// init background image if id is available
							if (webcamBackgroundId != -1)
							{
								// Copies are needed because C# does not allow out parameters to be
								// captured inside a lambda.
								int tmpFormatWidth = formatWidth;
								int tmpFormatHeight = formatHeight;
								// The background image is checked and resized to the (possibly
								// cropped) frame size on the UI thread. Dispatcher.Invoke blocks
								// until that finishes, so the image is ready before the device is
								// returned.
								Dispatcher.Invoke(() => { CheckAndResizeBackgroundImage(tmpFormatWidth, tmpFormatHeight); });
							}

							captureDevice.listFBVideoFilterParametersCore.Add(filterParameter);
						}
					}

					// flip horizontally, vertically or both directions
					if (addUnusedFilters || app.recorderSettings.VideoCaptureFlipImageHorz || app.recorderSettings.VideoCaptureFlipImageVert)
					{
						// Reached when either flip setting is on, or unconditionally with
						// addUnusedFilters. In the latter case, with both settings off, the filter
						// is still created with flip type None.
						BBLog.Info(MethodInfo.GetCurrentMethod(), "Flip horizontal {0}, flip vertical {1}", app.recorderSettings.VideoCaptureFlipImageHorz, app.recorderSettings.VideoCaptureFlipImageVert);

						TFBVideoFilterParametersCore filterParameter = new TFBVideoFilterParametersCore();
						filterParameter.dictParameters[TFBVideoFilterParametersCore.key_video_filter_id_core] = (int)TFBVideoFilterIDCore.flip_video_core;

						// Both flags map to Both, and a single flag maps to Vertical or
						// Horizontal.
						if (app.recorderSettings.VideoCaptureFlipImageHorz && app.recorderSettings.VideoCaptureFlipImageVert)
						{
							filterParameter.dictParameters[TFBVideoFilterParametersCore.key_flip_type_core] = (int)TFBFlipTypesCore.Both;
						}
						else if (app.recorderSettings.VideoCaptureFlipImageVert)
						{
							filterParameter.dictParameters[TFBVideoFilterParametersCore.key_flip_type_core] = (int)TFBFlipTypesCore.Vertical;
						}
						else if (app.recorderSettings.VideoCaptureFlipImageHorz)
						{
							filterParameter.dictParameters[TFBVideoFilterParametersCore.key_flip_type_core] = (int)TFBFlipTypesCore.Horizontal;
						}
						else
						{
							filterParameter.dictParameters[TFBVideoFilterParametersCore.key_flip_type_core] = (int)TFBFlipTypesCore.None;
						}

						captureDevice.listFBVideoFilterParametersCore.Add(filterParameter);
					}
				}
				else
				{
					BBLog.Error(MethodInfo.GetCurrentMethod(), "Unable to find preferred format");
				}
			}
			else
			{
				BBLog.Error(MethodInfo.GetCurrentMethod(), "Unable to find video capture device: {0}", app.recorderSettings.VideoCaptureDevice);
			}

			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with device: {0}", captureDevice);
			// Null when the device or format was missing; callers must check for it.
			return captureDevice;
		}

		/// <summary>
		/// Adds the webcam to the recorder settings only when it is recorded as its own track, and
		/// sets the related track and overlay flags. The measured capture size is written straight
		/// into VideoCaptureFormatWidth/Height through the out arguments.
		/// </summary>
		private void InitRecorderSettingsCapture(TFBRecorderSettingsCore FBRecorderSettingsCore)
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

			if (IsVideoCaptureAsSeparateTrack)
			{
				BBLog.Info(MethodInfo.GetCurrentMethod(), "Video capture is enabled (webcam)");

				// 0 lets CreateCaptureDeviceWithFilter pick 1080 or 480 from the HD setting, and
				// no disabled filters are added for a real recording.
				TFBRecorderVideoCaptureDevice captureDevice = CreateCaptureDeviceWithFilter(0, false, out VideoCaptureFormatWidth, out VideoCaptureFormatHeight);
				if (captureDevice != null)
				{
					// FPS is given as a rational number, so 30 fps becomes 30/1.
					captureDevice.rDesiredFPS = Tuple.Create((long)app.recorderSettings.FPS, 1L);

					FBRecorderSettingsCore.listVideoCaptureDevices.Add(captureDevice);
				}
			}

			// With screen capture also on, the webcam is drawn over the screen image, and a
			// separate track holds the screen image beneath it.
			if (IsVideoCaptureAsSeparateTrack && app.recorderSettings.ScreenCaptureEnabled)
			{
				FBRecorderSettingsCore.bDrawVideoCaptureDeviceOnScreen = true;
				FBRecorderSettingsCore.bCreateTrackForScreenImageUnderVideoCaptureDevice = true;
			}

			FBRecorderSettingsCore.bCreateTrackPerVideoCaptureDevice = IsVideoCaptureAsSeparateTrack;
			// A mask track is requested only when the background type is foreground_mask_core.
			FBRecorderSettingsCore.bCreateTrackPerVideoCaptureDeviceMask = IsVideoCaptureAsSeparateTrack && app.recorderSettings.VideoCaptureBackgroundType == (int)TFBBackgroundTypesCore.foreground_mask_core;

			CreateWebcamMetadata(false, false, false, FBRecorderSettingsCore);

			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}
		#endregion webcam
		/// <summary>
		/// Path and title are derived from the same timestamp so the two stay consistent;
		/// excludePath is passed on so GetNextVideoPath can avoid that path.
		/// </summary>
		private FBRecordInfo CreateNexRecordInfo(string excludePath = null)
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
			DateTime now = DateTime.Now;
			FBRecordInfo recordInfo = new FBRecordInfo()
			{
				CreationTime = now,
				Status = FBRecordStatus.InProgress,
				Path = GetNextVideoPath(now, excludePath),
				Title = GetNextVideoTitle(now)
			};
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
			return recordInfo;
		}

		/// <summary>
		/// Runs only under a limited license. It records in dictCustomMovieData which pro features
		/// this recording uses, then logs that set.
		/// </summary>
		private void UpdateFeaturesUsed(TFBRecorderSettingsCore FBRecorderSettingsCore)
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

			if (FBCommon.IsLicenseLimited)
			{
				FBRecorderSettingsCore.dictCustomMovieData[(int)FBProFeatures.CursorEffects] = app.recorderSettings.ScreenCaptureEnabled && (app.recorderSettings.ShowCursorClicks || app.recorderSettings.ShowHighlightCursor);
				// Webcam background counts as a pro feature only for a real replacement type: -1,
				// the normal background and FBBlur do not count.
				FBRecorderSettingsCore.dictCustomMovieData[(int)FBProFeatures.WebcamBackground] = app.recorderSettings.VideoCaptureEnabled && (app.recorderSettings.VideoCaptureBackgroundType != -1 && app.recorderSettings.VideoCaptureBackgroundType != ((int)TFBBackgroundTypesCore.normal_background_core) && app.recorderSettings.VideoCaptureBackgroundType != ((int)TFBBackgroundTypesCore.FBBlur));
				FBRecorderSettingsCore.dictCustomMovieData[(int)FBProFeatures.Trimming] = app.recorderSettings.AutoTrimmingEnabled;
				FBRecorderSettingsCore.dictCustomMovieData[(int)FBProFeatures.RegionMode] = app.recorderSettings.ScreenCaptureEnabled && (app.recorderSettings.RecordingAreaMode == FBRecordingAreaMode.CustomSize);
				FBRecorderSettingsCore.dictCustomMovieData[(int)FBProFeatures.WindowMode] = app.recorderSettings.ScreenCaptureEnabled && (app.recorderSettings.RecordingAreaMode == FBRecordingAreaMode.Window);

				HashSet<FBProFeatures> featureSet = new HashSet<FBProFeatures>();

				// Walks every FBProFeatures value and keeps those stored as true; flags not
				// written above count only if something else already put them into the dictionary.
				foreach (FBProFeatures flag in Enum.GetValues(typeof(FBProFeatures)).Cast<FBProFeatures>())
				{
					if (FBRecorderSettingsCore.dictCustomMovieData.ContainsKey((int)flag) && (bool)FBRecorderSettingsCore.dictCustomMovieData[(int)flag])
					{
						featureSet.Add(flag);
					}
				}
				BBLog.Info(MethodInfo.GetCurrentMethod(), "featureSet: {0}", String.Join(", ", featureSet));
			}

			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}

		/// <summary>
		/// True when neither screen nor webcam capture is enabled; InitRecording then exports AAC
		/// audio instead of MP4.
		/// </summary>
		public bool IsAudioRecordingOnly => (!app.recorderSettings.ScreenCaptureEnabled && !app.recorderSettings.VideoCaptureEnabled);

		/// <summary>
		/// Builds the recorder settings on the calling thread, then runs the recorder's own init on
		/// the thread pool. The result becomes an InitRecorderResult; a video settings failure
		/// returns early, before audio and capture are set up.
		/// </summary>
		private async Task<InitRecorderResult> InitRecording(TFBRecorderCore recorder, FBRecordInfo recordInfo, bool startVideoCapture)
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

			// Checked first so a running recording is never reconfigured.
			if (recorder.IsRecording())
			{
				BBLog.Warning(MethodInfo.GetCurrentMethod(), "Exit, already recording");
				return InitRecorderResult.AlreadyRecording;
			}

			TFBRecorderSettingsCore FBRecorderSettingsCore = new TFBRecorderSettingsCore();

			FBRecorderSettingsCore.OutputFormat = IsAudioRecordingOnly ? TFBVideoAudioExportTypeCore.TFBVideoAudioExportTypeAAC : TFBVideoAudioExportTypeCore.expfile_MP4;

			FBRecorderSettingsCore.sRecordingFilename = recordInfo.Path;

			// Feature flags are written before the video, audio and capture steps fill in the rest
			// of the settings.
			UpdateFeaturesUsed(FBRecorderSettingsCore);

			InitRecorderResult initResult = InitRecorderSettingsVideo(FBRecorderSettingsCore);
			if (initResult != InitRecorderResult.Success)
			{
				BBLog.Error(MethodInfo.GetCurrentMethod(), "Exit, InitRecorderSettingsVideo failed");
				return initResult;
			}

			InitRecorderSettingsAudio(FBRecorderSettingsCore);
			InitRecorderSettingsCapture(FBRecorderSettingsCore);

			InitRecorderResult result = await Task.Run(() =>
			{
				// Global errors are cleared first so the checks below only see errors raised by
				// this init attempt.
				pFBGlobalData.ResetGlobalErrors();
				if (!recorder.InitRecording(FBRecorderSettingsCore))
				{
					BBLog.Error(MethodInfo.GetCurrentMethod(), "Exit, unable to init recording");

					TFBGlobalErrorCore[] globalErrors = pFBGlobalData.GetGlobalErrors();
					// Errors are mapped by priority: FileNotFound, then PathNotFound, AccessDenied
					// and Win32; anything else is FailedInit.
					if (globalErrors.Any(x => x == TFBGlobalErrorCore.FBGlobalErrorCoreFileNotFound))
					{
						return InitRecorderResult.FileNotFound;
					}
					if (globalErrors.Any(x => x == TFBGlobalErrorCore.FBGlobalErrorCorePathNotFound))
					{
						return InitRecorderResult.PathNotFound;
					}
					if (globalErrors.Any(x => x == TFBGlobalErrorCore.FBGlobalErrorCoreAccessDenied))
					{
						return InitRecorderResult.AccessDenied;
					}
					if (globalErrors.Any(x => x == TFBGlobalErrorCore.FBGlobalErrorCoreWin32))
					{
						return InitRecorderResult.Win32Error;
					}
					return InitRecorderResult.FailedInit;
				}

				// use the video encoder type which might also be a fallback
				if (startVideoCapture)
				{
					// If the recorder fell back to the MSMF software encoder, CPU is stored
					// instead of the configured encoder type, so the saved setting reflects the
					// encoder actually used.
					app.recorderSettings.LastVideoEncoderType = recorder.MSMFSoftwareEncoderFallbackWasUsed() ? TFBVideoEncoderTypeCore.CPU : FBRecorderSettingsCore.FBVideoEncoderParametersCore.EncoderInfo.FBVideoEncoderType;
				}

				if (startVideoCapture && (FBRecorderSettingsCore.listVideoCaptureDevices.Count > 0))
				{
					// The preview window's webcam is stopped before the recorder starts its
					// capture devices early.
					if (IsVideoCaptureAsSeparateTrack || scheduledTaskRecording != null)
					{
						regionFrame.StopWebcamPreview(true, true, true);
					}

					recorder.VideoCaptureDevicesEarlierStart();
				}

				return InitRecorderResult.Success;
			});

			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", result);

			return result;
		}

		/// <summary>
		/// Entry point for starting a recording from the UI. Recorder init is started before the
		/// countdown so both proceed together; the result is handled on the dispatcher once the
		/// init task and countdown are done.
		/// </summary>
		internal void StartRecordingUI(bool noUI = false, bool isRestart = false)
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

			// Guards against a second start while one is still being set up. The flag is cleared
			// here only on cancel or AlreadyRecording; StartRecording handles the other results.
			if (startStopRecordingInProcess)
			{
				BBLog.Warning(MethodInfo.GetCurrentMethod(), "Exit, startStopRecordingInProcess");
				return;
			}
			startStopRecordingInProcess = true;

			hiddenToTray = false;

			ShowMainUI(false);

			if (!IsVideoCaptureAsSeparateTrack)
			{
				// Without a separate webcam track, the webcam preview window stays visible so it
				// is part of the captured screen.
				StartWebcamPreview(true);
			}

			regionFrame.IsRecording = true;
			regionFrame.SetVisible(true);
			// When no countdown is shown, the webcam window is updated right away.
			if (noUI || !app.recorderSettings.ShowCountdown)
			{
				regionFrame.UpdateWebcamWindow();
			}

			// The side panel is created once and reused for later recordings.
			if (sidePanel == null)
			{
				sidePanel = new SidePanel(regionFrame);
			}

			sidePanel.BeforeRecordStart();
			sidePanel.SetVisible(true);
			sidePanel.Show();

			// A new record entry is created for each attempt and kept in curRecordInfo for the
			// rest of the start sequence.
			curRecordInfo = CreateNexRecordInfo();

			Task<InitRecorderResult> task = InitRecording(pFBRecorder, curRecordInfo, true);

			bool proceed = true;
			if (!noUI)
			{
				// isCountdown is true only while the countdown runs; a cancelled countdown sets
				// proceed to false, but the init task keeps running.
				isCountdown = true;
				if (app.recorderSettings.ShowCountdown)
				{
					if (!regionFrame.Countdown())
					{
						BBLog.Warning(MethodInfo.GetCurrentMethod(), "Countdown cancelled");
						proceed = false;
					}
				}
				isCountdown = false;
			}
			else
			{
				// Without UI, this empty call at ContextIdle priority lets the dispatcher finish
				// pending work of higher priority, such as layout and rendering of the windows
				// just shown, before continuing.
				Dispatcher.Invoke(() => { }, DispatcherPriority.ContextIdle);
			}

			// The continuation runs on a pool thread, so result handling is marshalled back to the
			// UI thread with Dispatcher.Invoke.
			task.ContinueWith(x =>
			{
				Dispatcher.Invoke(() =>
				{
					BBLog.Info(MethodInfo.GetCurrentMethod(), "Got InitRecording result {0}", x.Result);
					switch (x.Result)
					{
						case InitRecorderResult.Success:
							{
								if (proceed)
								{
									if (app.recorderSettings.FFMpegDebugLogEnabled)
									{
										LogEntry logEntry = new LogEntry($"Start with parameters. {regionFrame.ToString()}, noUI {noUI}, isRestart {isRestart}",
											pViewLogWindow.BBLogLibraryViewMainWindow.LogLevel.Info,
											"ffmpeg",
											pViewLogWindow.BBLogLibraryViewMainWindow.LogEntryType.ffmpeg);

										pViewLogWindow.BBLogLibraryViewMainWindow.AddEntryS(logEntry);
									}

									// Passes the finished init task to the StartRecording overload
									// that takes noUI and the task.
									StartRecording(noUI, x);
								}
								else
								{
									// When the countdown was cancelled after a successful init,
									// the recorder is torn down and the start flag is released.
									startStopRecordingInProcess = false;
									pFBRecorder.DestroyRecorder();
								}
							}
							break;
						// should never happen since we stop the capture preview before
						case InitRecorderResult.AlreadyRecording:
							{
								startStopRecordingInProcess = false;
								BBCustomControlsNew.BBDialog.Show(Properties.Resources.Recording_in_progress, Properties.Resources.Error, BBCustomControlsNew.BBMessageBoxButtons.OK, BBCustomControlsNew.BBMessageBoxIcon.Error);
							}
							break;
						default:
							{
								// The other results are the failed init: StartRecording reports
								// them and brings the main window back.
								StartRecording(noUI, x);
							}
							break;
					}
				});
			});

			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}

		/// <summary>
		/// The stopwatch restarts only after the recorder reports a successful start, so recording
		/// time is measured from that start.
		/// </summary>
		private bool StartRecordingInternal()
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

			bool result = pFBRecorder.StartRecording();
			if (result)
			{
				recordStopwatch.Restart();
			}
			else
			{
				BBLog.Error(MethodInfo.GetCurrentMethod(), "Exit, unable to start recording");
			}

			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", result);

			return result;
		}

		/// <summary>
		/// Refuses to start while already recording; otherwise marks the crash statistics as
		/// Recording on success or shows an error dialog. UpdateUI runs in both cases so the window
		/// matches the outcome.
		/// </summary>
		private bool StartRecording()
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

			if (pFBRecorder.IsRecording())
			{
				BBLog.Warning(MethodInfo.GetCurrentMethod(), "Exit, already recording");
				return false;
			}

			bool result = StartRecordingInternal();
			if (result)
			{
				app.crashStat.BeginState(FBApplication.Recorder, FBState.Recording);
			}
			else
			{
				BBCustomControlsNew.BBDialog.Show(Properties.Resources.Unable_to_start_recording, Properties.Resources.Error, BBCustomControlsNew.BBMessageBoxButtons.OK, BBCustomControlsNew.BBMessageBoxIcon.Error);
			}

			UpdateUI();

			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", result);

			return result;
		}
	}
}
