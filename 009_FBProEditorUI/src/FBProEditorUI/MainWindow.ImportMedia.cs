using System;
using System.IO;
using System.Linq;
using System.Reflection;

using FBProEditorUI.Data;
using FBProEditorUI.MovieObjects;
using FBProEditorUI.Controls;
using BBCustomControlsNew;
using BBLogLibraryCore;
using FBThirdPartyToolkit;
using FBThirdPartyToolkit.MahApps;
using FBEditorCore;
using FBMediaInfoCore;
using FBUtils;

#if !FB5B

namespace FBProEditorUI
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
	public partial class MainWindow : MetroWindow
	{
		private bool ConvertGifToMp4(string gifPath, string mp4Path)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			BBProgressDialogOptions options = new BBProgressDialogOptions
			{
				Caption = Properties.Resources.Import_media,
				Text = Properties.Resources.Converting_GIF_please_wait_d,
				Maximum = 100,
			};

			var dlg = BBProgressDialog.Create(options);
			bool result = false;

			dlg.ShowWithAsyncTask((d,prm) =>
			{
				// multithreaded

				try
				{
					result = TFBEditorCore.ConvertGifToMp4WithPngTrack(gifPath, mp4Path, (i64Current, i64Total) =>
					{
						Dispatcher.Invoke(() =>
						{
							// Loading GIF
							dlg.Progress = ((double)i64Current / i64Total) * 100;
						});

						// Returning false will cancel the task
						return !dlg.CancelToken.IsCancellationRequested;
					}, 10);

				}
				catch (Exception e)
				{
					BBLog.Error(MethodBase.GetCurrentMethod(), "TFBEditorCore.ConvertGifToMp4WithPngTrack in catch block");
					BBLog.Exception(MethodBase.GetCurrentMethod(), e);
					return false;
				}

				// Returning false will display an error message, so better to return true here
				return true;
			}, null);

			if (dlg.CancelToken.IsCancellationRequested)
			{
				result = false;
			}

			BBLog.Info(MethodBase.GetCurrentMethod(), $"Enter with {result}");
			return result;
		}
		public void ImportMediaToLibrary(string sFilename)
        {
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			if (Path.GetExtension(sFilename).ToLower() == ".fbr")
			{
				if (MainParams.CheckFB5VideoSupported(sFilename))
				{
					ProjectData.ImportMedia(sFilename);
				}
				else
				{
					var dlg = BBDialog.Create(Properties.Resources.The_FBR_file_needs_to_be_updated_before_it_can_be_imported, Properties.Resources.Cannot_import_file);
					dlg.BeforeNavigateEvent += (string navigateAction, out bool cancelAction) =>
					{
						if (navigateAction == "fb://updatefbrlink/")
						{
							dlg.ManualClose();
							PrideVex.BBUtils.NavigateWeb(FBCommon.HowToUpdateFBv5VideoLink);
						}
						cancelAction = true;
					};
					dlg.ShowDialog();
				}
			}
			else
			{
				TFBMediaInformationCore mediaInfo = ReadMediaInfo(sFilename);
				if (mediaInfo != null)
				{
					int nTrackCount = mediaInfo.VideoTracks.Count() + mediaInfo.AudioTracks.Count();
					if (mediaInfo.CanUse && (nTrackCount > 0))
					{
						ProjectData.ImportMedia(sFilename, mediaInfo);
					}
					else
					{
						BBLog.Warning(MethodBase.GetCurrentMethod(), "No tracks in media");
						BBDialog.Show(string.Format(Properties.Resources.The_file_has_not_been_imported_p, FBConst.AppNameFriendly), Properties.Resources.Import_media, icon: BBMessageBoxIcon.Warning);
					}
				}
				else
				{
					BBLog.Error(MethodBase.GetCurrentMethod(), "Failed getting media info");
					BBDialog.Show(string.Format(Properties.Resources.The_file_has_not_been_imported_p, FBConst.AppNameFriendly), Properties.Resources.Import_media, icon: BBMessageBoxIcon.Warning);
				}
			}

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

		public GraphicsItem ImportBackgroundImage(string sFilename)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			GraphicsItem item = null;

			TFBMediaInformationCore mediaInfo = ReadMediaInfo(sFilename);
			if (mediaInfo != null)
			{
				int nTrackCount = mediaInfo.VideoTracks.Count() + mediaInfo.AudioTracks.Count();
				if (mediaInfo.CanUse && (nTrackCount > 0))
				{
					if ((mediaInfo.AudioTracks.Count() == 0) 
						&& (mediaInfo.VideoTracks.Count() == 1) 
						&& (mediaInfo.VideoTracks[0].mttType == TMediaTrackTypeCore.mttImage))
					{
						item = ProjectData.BackgroundParams.ImportImage(sFilename);
					}
					else
					{
						BBLog.Warning(MethodBase.GetCurrentMethod(), "Not an image");
						BBDialog.Show(string.Format(Properties.Resources.The_file_has_not_been_imported_p, FBConst.AppNameFriendly), Properties.Resources.Import_media, icon: BBMessageBoxIcon.Warning);
					}
				}
				else
				{
					BBLog.Warning(MethodBase.GetCurrentMethod(), "No tracks in media");
					BBDialog.Show(string.Format(Properties.Resources.The_file_has_not_been_imported_p, FBConst.AppNameFriendly), Properties.Resources.Import_media, icon: BBMessageBoxIcon.Warning);
				}
			}
			else
			{
				BBLog.Error(MethodBase.GetCurrentMethod(), "Failed getting media info");
				BBDialog.Show(string.Format(Properties.Resources.The_file_has_not_been_imported_p, FBConst.AppNameFriendly), Properties.Resources.Import_media, icon: BBMessageBoxIcon.Warning);
			}

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", item != null);
			return item;
		}
		public void ImportMedia(double position, MovieObjectTrack track, string path, System.Windows.Point? centerPoint = null, bool deleteSourceFile = false, MovieObjectUISubType? subType = null, string templateId = null, bool SVGFixedStrokeWidth = false, System.Windows.Media.Color? SVGOverrideColor = null, Func<MovieObject, bool> callbackFunc = null)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
			if (importingMedia)
			{
				BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, already importing other media");
				return;
			}

			importingMedia = true;
			try
			{
				if (Path.GetExtension(path).ToLower() == ".fbr")
				{
					BBDialogOptions options = new BBDialogOptions()
					{
						Caption = Properties.Resources.Importing_FBR_file,
						Text = Properties.Resources.Importing_a_Flashback_Pro_5_FBR_file,
						Icon = BBMessageBoxIcon.Question,
						Button1Name = Properties.Resources.Create_New_Project,
						Buttons = BBMessageBoxButtons.OKCancel,
					};

					if (BBDialog.Show(options) == BBDialogResult.OK)
					{
						ImportVideoAndStartEdit(path);
					}
				}
				else if (Path.GetExtension(path).ToLower() == ".svg")
				{
					// create SVG movie object
					CreateSvgInternal(position, track, path, templateId, SVGFixedStrokeWidth, SVGOverrideColor, centerPoint, callbackFunc);
				}
				else
				{
					TFBMediaInformationCore mediaInfo = ReadMediaInfo(path);
					if (mediaInfo != null)
					{
						int nTrackCount = mediaInfo.VideoTracks.Count() + mediaInfo.AudioTracks.Count();
						if (mediaInfo.CanUse && (nTrackCount > 0))
						{
							if (nTrackCount > 1)
							{
								// create group
								ImportMediaInternal(position, track, path, mediaInfo.VideoTracks.Union(mediaInfo.AudioTracks).ToArray(), mediaInfo.GetFBMetaData(), deleteSourceFile, subType, callbackFunc);
							}
							else
							{
								// gif support
								string useFullPath = path;
								bool deleteTempMp4 = false;
								bool useFile = true;

								TMediaTrackInfoCore trackInfo = (mediaInfo.VideoTracks.Count() > 0) ? mediaInfo.VideoTracks[0] : mediaInfo.AudioTracks[0];

								if (trackInfo.mtfFormat == TMediaTrackFormatCore.mtfGIF)
								{
									string tempMp4FileName = PrideVex.BBUtils.GetTempFile(Path.GetFileNameWithoutExtension(useFullPath) + ".mp4");

									if (ConvertGifToMp4(useFullPath, tempMp4FileName))
									{
										useFullPath = tempMp4FileName;
										deleteTempMp4 = true;
										mediaInfo = ReadMediaInfo(useFullPath);
										trackInfo = mediaInfo.VideoTracks[1];
									}
									else
									{
										useFile = false;

										BBLog.Error(MethodBase.GetCurrentMethod(), "Failed converting gif to mp4");
										BBDialog.Show(Properties.Resources.Failed_converting_GIF, Properties.Resources.Import_media, icon: BBMessageBoxIcon.Warning);

										PrideVex.BBUtils.TryDeleteFile(tempMp4FileName);
									}
								}

								if (useFile)
								{
									ImportMediaInternal(position, track, useFullPath, new TMediaTrackInfoCore[] { trackInfo },
										mediaInfo.GetFBMetaData(), deleteSourceFile, subType, callbackFunc);
								}

								if (deleteTempMp4)
								{
									PrideVex.BBUtils.TryDeleteFile(useFullPath);
								}
							}
						}
						else
						{
							BBLog.Warning(MethodBase.GetCurrentMethod(), "No tracks in media");
							BBDialog.Show(string.Format(Properties.Resources.The_file_has_not_been_imported_p, FBConst.AppNameFriendly), Properties.Resources.Import_media, icon: BBMessageBoxIcon.Warning);
						}
					}
					else
					{
						BBLog.Error(MethodBase.GetCurrentMethod(), "Failed getting media info");
						BBDialog.Show(string.Format(Properties.Resources.The_file_has_not_been_imported_p, FBConst.AppNameFriendly), Properties.Resources.Import_media, icon: BBMessageBoxIcon.Warning);
					}
				}
			}
			finally
			{
				importingMedia = false;
			}

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}
		public enum ImportMediaFromUrlResult
		{
			Success,
			Cancelled,
			Failed,
		}
		public ImportMediaFromUrlResult ImportMediaFromUrl(double position, MovieObjectTrack track, string url, string fileName, bool showDialog, System.Windows.Point? centerPoint = null, MovieObjectUISubType? subType = null, string templateId = null, bool SVGFixedStrokeWidth = false, System.Windows.Media.Color? SVGOverrideColor = null, Func<MovieObject, bool> callbackFunc = null)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			ImportMediaFromUrlResult result = ImportMediaFromUrlResult.Failed;

			string tempFileName = moManager.GetTempFileInProject(fileName, true);
			bool? downloaded;
			if (showDialog)
			{
				downloaded = MainParams.DownloadMediaFromUrlWithDialog(url, tempFileName, Properties.Resources.Downloading_media_d);
			}
			else
			{
				downloaded = MainParams.DownloadMediaFromUrl(url, tempFileName);
			}

			if (downloaded == true)
			{
				ImportMedia(position, track, tempFileName, centerPoint, true, subType, templateId, SVGFixedStrokeWidth, SVGOverrideColor, callbackFunc);
				result = ImportMediaFromUrlResult.Success;
			}
			else if (downloaded == null) // test for null happens to be last on purpose
			{
				result = ImportMediaFromUrlResult.Cancelled;
			}

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", result);
			return result;
		}
		public bool ImportMediaFromUrl(double position, MovieObjectTrack track, string url, bool showDialog, System.Windows.Point? centerPoint = null, MovieObjectUISubType? subType = null, string templateId = null, bool SVGFixedStrokeWidth = false, System.Windows.Media.Color? SVGOverrideColor = null, Func<MovieObject, bool> callbackFunc = null)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			string fn = System.IO.Path.GetFileName(Uri.UnescapeDataString(new Uri(url).AbsolutePath));
			ImportMediaFromUrlResult result = ImportMediaFromUrl(position, track, url, fn, showDialog, centerPoint, subType, templateId, SVGFixedStrokeWidth, SVGOverrideColor, callbackFunc);
			if (result == ImportMediaFromUrlResult.Failed)
			{
				BBDialog.Show(Properties.Resources.Failed_downloading_media_file, Properties.Resources.Download_Media, icon: BBMessageBoxIcon.Warning);
			}

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", result == ImportMediaFromUrlResult.Success);
			return result == ImportMediaFromUrlResult.Success;
		}
		public void CreateTransition(MovieObject obj, TransitionKind kind, TransitionItem item)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			switch (item.Type)
			{
				case TransitionType.CrossVideoFade:
					{
						// cross video
						switch (kind)
						{
							case TransitionKind.CrossFade:
								CreateCrossVideoFade(obj, item.Duration, item.Curve, item.Id);
								break;
							case TransitionKind.FadeIn:
								CreateOpacityFade(obj, true, item.Duration, item.Curve, item.Id);
								break;
							case TransitionKind.FadeOut:
								CreateOpacityFade(obj, false, item.Duration, item.Curve, item.Id);
								break;
						}
						break;
					}
				case TransitionType.CrossVideoPush:
					{
						if (kind == TransitionKind.CrossFade)
						{
							CreateCrossVideoPush(obj, item.PushType, item.Duration, item.Curve, item.Id);
						}
						break;
					}
				case TransitionType.FadeToBlack:
				case TransitionType.FadeToWhite:
				{
					BBColor color = BBColor.ColorFromString(item.Type == TransitionType.FadeToBlack ? "#000000" : "#FFFFFF");
					switch (kind)
					{
						case TransitionKind.CrossFade:
							CreateCrossColorFade(obj, color, item.Duration, item.Curve, item.Id);
							break;
						case TransitionKind.FadeIn:
							CreateColorFade(obj, true, color, item.Duration, item.Curve, item.Id);
							break;
						case TransitionKind.FadeOut:
							CreateColorFade(obj, false, color, item.Duration, item.Curve, item.Id);
							break;
					}
					break;
				}
				case TransitionType.FadeWithMask:
				{
					switch (kind)
					{
						case TransitionKind.CrossFade:
							CreateCrossMP4Fade(obj, item.MaskPath, item.Duration, item.Curve, item.KeepAspectRatio, item.Id);
							break;
						case TransitionKind.FadeIn:
							CreateMP4Fade(obj, true, item.MaskPath, item.Duration, item.Curve, item.KeepAspectRatio, item.Id);
							break;
						case TransitionKind.FadeOut:
							CreateMP4Fade(obj, false, item.MaskPath, item.Duration, item.Curve, item.KeepAspectRatio, item.Id);
							break;
					}
					break;
				}
			}

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}

		public void DetachAudio(MovieObject obj)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			if (moManager == null)
			{
				BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no moManager");
				return;
			}

			if (obj == null)
			{
				BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no object");
				return;
			}

			if (!(obj is MovieObjectVideo) || obj.HasAudioTrack == false)
			{
				BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no attached audio");
				return;
			}

			string detailedDescrption = BBLog.CreateMethodInfo(MethodBase.GetCurrentMethod(), obj);

            if (ExecuteCommand(() => moManager.DetachAudio(obj) != null ? CommandResult.Success : CommandResult.Failed,
				detailedDescrption) == (int)CommandResult.Success)
            {
				timeline.CreateMovieObjects();
				timeline.Redraw();
			}

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}
		public void SwitchAudioParameter(MovieObject obj, MOManager.SwitchAudioParameterKind kind)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter kind: {0}", kind);

			if (moManager == null)
			{
				BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no moManager");
				return;
			}

			if (obj == null)
			{
				BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no object");
				return;
			}

			if (obj.HasAudioTrack == false)
			{
				BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no audio track");
				return;
			}

			// audio switching in style pane
			if (MainParams.AudioProps != null)
			{
				switch (kind)
				{
					case MOManager.SwitchAudioParameterKind.Mute:
					{
						// mute audio
						MainParams.AudioProps.Muted = !MainParams.AudioProps.Muted;
						break;
					}

					case MOManager.SwitchAudioParameterKind.FadeIn:
					{
						// audio fade in
						MainParams.AudioProps.UseFadeIn = !MainParams.AudioProps.UseFadeIn;
						if (MainParams.AudioProps.UseFadeIn && (MainParams.AudioProps.FadeInDuration == 0))
						{
							MainParams.AudioProps.FadeInDuration = 1.0;
						}
						break;
					}

					case MOManager.SwitchAudioParameterKind.FadeOut:
					{
						// audio fade out
						MainParams.AudioProps.UseFadeOut = !MainParams.AudioProps.UseFadeOut;
						if (MainParams.AudioProps.UseFadeOut && (MainParams.AudioProps.FadeOutDuration == 0))
						{
							MainParams.AudioProps.FadeOutDuration = 1.0;
						}
						break;
					}
				}

				BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, set volume in RHS properties");
				return;
			}

			string detailedDescrption = BBLog.CreateMethodInfo(MethodBase.GetCurrentMethod(), obj, kind);
			if (ExecuteCommand(() =>
			{
				moManager.SwitchAudioParameter(obj, kind);
				return CommandResult.Success;
			}, detailedDescrption) == (int)CommandResult.Success)
			{
                timeline.CreateMovieObjects();
                timeline.Redraw();			
			}

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}
		public void FreezeFrame(MovieObject obj, double position)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			if (moManager == null)
			{
				BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no moManager");
				return;
			}

			if (obj == null)
			{
				BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no object");
				return;
			}

			if ((position <= obj.StartTime) || (position > obj.EndTime))
			{
				BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, object doesn't intersect with position");
				return;
			}

			string detailedDescrption = BBLog.CreateMethodInfo(MethodBase.GetCurrentMethod(), obj, position);
			if (ExecuteCommand(() =>
			{
				return moManager.FreezeFrame(obj, position) ? CommandResult.Success : CommandResult.Failed;
			}, detailedDescrption) == (int)CommandResult.Success)
			{
				timeline.CreateMovieObjects();
				timeline.Redraw();
				timeline.SetSelectedMovieObject(null, false, true);
			}

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}
		public void GroupObjects(MovieObject[] objs)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			if (moManager == null)
			{
				BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no moManager");
				return;
			}

			if ((objs == null) || (objs.Count() == 0))
			{
				BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no object");
				return;
			}

			string detailedDescrption = BBLog.CreateMethodInfo(MethodBase.GetCurrentMethod(), objs);
			if (ExecuteCommand(() =>
			{
				moManager.GroupObjects(objs);
				return CommandResult.Success;
			}, detailedDescrption) == (int)CommandResult.Success)
			{
				timeline.Redraw();
				timeline.SetSelectedMovieObjects(objs, false);
			}

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}
		public void UngroupObjects(MovieObject[] objs)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			if (moManager == null)
			{
				BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no moManager");
				return;
			}

			if ((objs == null) || (objs.Count() == 0))
			{
				BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no object");
				return;
			}

			string detailedDescrption = BBLog.CreateMethodInfo(MethodBase.GetCurrentMethod(), objs);
			if (ExecuteCommand(() =>
			{
				moManager.UngroupObjects(objs);
				return CommandResult.Success;
			}, detailedDescrption) == (int)CommandResult.Success)
			{
				timeline.Redraw();
				timeline.SetSelectedMovieObject(null, false, true);
			}

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}
	}
}
#endif
