/*
 * Manages the subtitles of the open project for the editor window: it lists the subtitle items of
 * one chosen language, holds their shared display settings, and edits, imports, exports,
 * translates and transcribes them through the movie-object manager. `Init` must run after the
 * project loads. It rebuilds `SubtitleItems` and then the cached settings object for the chosen
 * language. Item lists come from the `MovieObjectSubtitle` objects in the manager. Changes are
 * written back to those objects, and the core is then asked to refresh. The server calls run off
 * the UI thread, and each one reports its outcome as an enum code instead of throwing.
 */
using PrideVex;
using PrideVex.Social;
using BBLogLibraryCore;
using FBEditorCore;
using FBProEditorUI.MovieObjects;
using FBUtils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace FBProEditorUI.Data
{
	public class SubtitlesData : BBModelBase
	{
		private App app
		{
			get { return System.Windows.Application.Current as App; }
		}

		/// <summary>
		/// Set once in the constructor; `moManager` and `creditsData` are read through it on every
		/// access.
		/// </summary>
		public MainWindow mainWindow { get; private set; }

		public MOManager moManager
		{
			get { return mainWindow.moManager; }
		}

		public CreditsData creditsData
		{
			get { return mainWindow.CreditsData; }
		}

		private bool _IsTranscribing = false;
		public bool IsTranscribing
		{
			get { return _IsTranscribing; }
			set { SetProperty(ref _IsTranscribing, value, "IsTranscribing"); }
		}

		private bool _IsShowTiming;
		public bool IsShowTiming
		{
			get { return _IsShowTiming; }
			set { SetProperty(ref _IsShowTiming, value, "IsShowTiming"); }
		}

		private bool _HasSubtitles = false;
		public bool HasSubtitles
		{
			get { return _HasSubtitles; }
			private set { SetProperty(ref _HasSubtitles, value, "HasSubtitles"); }
		}

		/// <summary>
		/// Recomputed only in `UpdateSubtitles`, from the last real item's end time compared with
		/// the video duration.
		/// </summary>
		private bool _CanAddSubtitleToEnd = false;
		public bool CanAddSubtitleToEnd
		{
			get { return _CanAddSubtitleToEnd; }
			private set { SetProperty(ref _CanAddSubtitleToEnd, value, "CanAddSubtitleToEnd"); }
		}

		public bool _ShowSubtitles;
		public bool ShowSubtitles
		{
			get { return _ShowSubtitles; }
			set
			{
				// Waits for any running async editor operation before changing subtitle
				// visibility, then requests a refresh so the preview shows the change.
				if (SetProperty(ref _ShowSubtitles, value, "ShowSubtitles"))
				{
					moManager.EditorCore.WaitForAsyncOpComplete();
					UpdateSubObjectVisible();
					moManager.EditorCore.RefreshAsync();
				}
			}
		}
		/// <summary>
		/// Adds default props for a language only when none are stored, so existing settings for
		/// that language are never overwritten.
		/// </summary>
		internal void CreateNewLanguage(string language)
		{
			if (!moManager.EditorState.SubtitlesPropsDict.ContainsKey(language))
			{
				moManager.EditorState.SubtitlesPropsDict[language] = CreateDefaultSubtitlesProps();
			}
		}
		/// <summary>
		/// Backed by the language code stored in the editor state, so the selection is saved with
		/// the project state and not in this object.
		/// </summary>
		public FBLanguageItem Language
		{
			get
			{
				return FBLanguages.GetSupportedLanguageFromWindowsCode(moManager.EditorState.SubtitlesLanguage);
			}
			set
			{
				// A null language is stored as an empty code. Any real change re-applies
				// visibility so only the chosen language's objects show.
				if (SetProperty(ref moManager.EditorState.SubtitlesLanguage, value?.WindowsCode ?? "", "Language"))
				{
					UpdateSubObjectVisible();
				}
			}
		}
		/// <summary>
		/// Builds one entry per distinct language code found on subtitle objects in the project,
		/// not per object.
		/// </summary>
		public IEnumerable<FBLanguageItem> GetLanguages()
		{
			return moManager.GetAllObjects<MovieObjectSubtitle>().Select(x => x.Language).Distinct().Select(x => FBLanguages.GetSupportedLanguageFromWindowsCode(x));
		}

		private FBSubtitlesProps CreateDefaultSubtitlesProps()
		{
			return new FBSubtitlesProps()
			{
				Font = "Arial",
				FontSize = Math.Ceiling(moManager.EditorCore.VideoHeight * 0.04),
				Foreground = "#FFFFFFFF",
				Position = TLocationCore.Bottom,
				ShowBackground = true,
				Background = "#80000000",
				Padding = new Thickness(10),
				CornerRadius = new CornerRadius(0)
			};
		}

		private MOSubtitles _SubtitlesProps = null;
		/// <summary>
		/// Built lazily for the current language and cached. It stays null while no language is
		/// selected, and `Init` clears the cache to force a rebuild.
		/// </summary>
		public MOSubtitles SubtitlesProps
		{
			get
			{
				if (_SubtitlesProps == null
					&& Language != null)
				{
					// Ensures a props entry exists before the dictionary lookup on the next lines,
					// which would otherwise fail for a new language.
					CreateNewLanguage(Language.WindowsCode);
					_SubtitlesProps = new MOSubtitles();
					_SubtitlesProps.SetSubtitlesProps(moManager.EditorState.SubtitlesPropsDict[Language.WindowsCode]);
				}
				return _SubtitlesProps;
			}
		}

		/// <summary>
		/// Holds the current language's items sorted by start time, followed by one trailing null
		/// entry. Code that indexes the list relies on that null being last.
		/// </summary>
		public ObservableCollection<SubtitleItem> SubtitleItems { get; private set; } = new ObservableCollection<SubtitleItem>();

		public SubtitlesData(MainWindow mainWindow)
		{
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");
			this.mainWindow = mainWindow;
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
		}

		/// <summary>
		/// Order matters here: `UpdateSubtitles` may switch `Language`, so the props cache is
		/// cleared only afterwards, to be rebuilt for the language actually chosen.
		/// </summary>
		public void Init()
		{
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");
			UpdateSubtitles();

			_SubtitlesProps = null;
			if (SubtitlesProps != null)
			{
				SubtitlesProps.PropertyChanged += SubtitlesProps_PropertyChanged;
			}
			_ShowSubtitles = !moManager.EditorState.HideSubtitles;
			// Suppresses `SubtitlesProps_PropertyChanged` while the UI rebinds and the props
			// initialise, so those notifications are not pushed to every subtitle object.
			disableUpdateProps = true;

			OnPropertyChanged("ShowSubtitles");
			OnPropertyChanged("Language");
			OnPropertyChanged("SubtitlesProps");

			SubtitlesProps?.Init();

			disableUpdateProps = false;
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
		}

		/// <summary>
		/// With `includeOutOfRange` false it uses each object's `Items` instead of `AllItems`.
		/// Items from all objects of the language are merged and ordered by start time.
		/// </summary>
		public IEnumerable<SubtitleItem> GetSubtitleItems(string language, bool includeOutOfRange)
		{
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");
			List<SubtitleItem> res = new List<SubtitleItem>();
			foreach (var obj in moManager.GetAllObjects<MovieObjectSubtitle>().Where(x => x.Language == language))
			{
				foreach (var item in includeOutOfRange ? obj.AllItems : obj.Items)
				{
					res.Add(new SubtitleItem(this, obj, item));
				}
			}
			var sorted = res.OrderBy(x => x.StartTime);
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
			return sorted;
		}

		private void UpdateSubtitles()
		{
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");

			SubtitleItems.Clear();

			// If no subtitle object uses the current language, it falls back to the alphabetically
			// first language present, or to null when the project has no subtitles.
			bool hasLanguage = moManager.GetAllObjects<MovieObjectSubtitle>().Any(x => x.Language == Language?.WindowsCode);
			if (!hasLanguage)
			{
				Language = moManager.GetAllObjects<MovieObjectSubtitle>().Select(x => FBLanguages.GetSupportedLanguageFromWindowsCode(x.Language)).Distinct().OrderBy(x => x.Name).FirstOrDefault();
			}

			foreach (var item in GetSubtitleItems(Language?.WindowsCode, false))
			{
				SubtitleItems.Add(item);
			}
			// Appends the trailing null entry that the validation methods and
			// `CanAddSubtitleToEnd` count on.
			SubtitleItems.Add(null);

			var subObj = moManager.GetAllObjects<MovieObjectSubtitle>().FirstOrDefault(x => x.Language == Language?.WindowsCode);
			HasSubtitles = subObj?.AllItems?.Count() > 0;
			// A count of 1 means only the null entry exists. Otherwise the last real item sits at
			// Count − 2: with items ending at 12 s in a 15 s video, this is true.
			CanAddSubtitleToEnd = (SubtitleItems.Count <= 1) || (SubtitleItems[SubtitleItems.Count - 2].EndTime < moManager.EditorCore.VideoDuration);

			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
		}

		/// <summary>
		/// Orders by track index first, then by start time. `Math.Sign` turns a fractional time
		/// difference such as 0.4 into a valid comparison result.
		/// </summary>
		private int SortSourceItems(SubtitlesSourceItem el1, SubtitlesSourceItem el2)
		{
			int res = el1.Obj.MOTrackIndex - el2.Obj.MOTrackIndex;
			if (res == 0)
			{
				res = Math.Sign(el1.Obj.StartTime - el2.Obj.StartTime);
			}
			return res;
		}

		/// <summary>
		/// Lists audio objects, leaving out title objects, as sources sorted by track and then
		/// start time.
		/// </summary>
		public IEnumerable<SubtitlesSourceItem> CreateSubtitleAudioItems()
		{
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");
			List<SubtitlesSourceItem> res = new List<SubtitlesSourceItem>();

			foreach (var obj in moManager.GetAllObjects<MovieObjectAudio>(exceptTypes: new Type[] { typeof(MovieObjectTitle) }))
			{
				res.Add(new SubtitlesSourceItem(obj));
			}

			res.Sort(SortSourceItems);
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
			return res;
		}

		/// <summary>
		/// Same as `CreateSubtitleAudioItems`, except that it takes every video and audio object in
		/// the project.
		/// </summary>
		public IEnumerable<SubtitlesSourceItem> CreateSubtitleSourceItems()
		{
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");
			List<SubtitlesSourceItem> res = new List<SubtitlesSourceItem>();

			foreach (var obj in moManager.AllObjects.Where(x => (x is MovieObjectVideo) || (x is MovieObjectAudio)))
			{
				res.Add(new SubtitlesSourceItem(obj));
			}

			res.Sort(SortSourceItems);
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
			return res;
		}

		/// <summary>
		/// When the visibility flag differs from the stored hide flag, it compares the current
		/// props with the saved ones for the language. Otherwise it reports a change directly.
		/// </summary>
		public bool HasPropsChanged()
		{
			if (_ShowSubtitles != moManager.EditorState.HideSubtitles)
			{
				if (SubtitlesProps != null
					&& Language != null)
				{
					return !SubtitlesProps.fbSubtitlesProps.Equals(moManager.EditorState.SubtitlesPropsDict[Language.WindowsCode]);
				}
			}
			else
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Applies the current props once to each distinct subtitle object behind the listed items,
		/// skipping the trailing null.
		/// </summary>
		private void UpdateSubObjectProps()
		{
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");
			foreach (var obj in SubtitleItems.Where(x => x != null).Select(x => x.SubtitleObject).Distinct())
			{
				obj.SetProperties(SubtitlesProps?.fbSubtitlesProps);
			}
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
		}

		/// <summary>
		/// Only objects whose language matches the current one can become visible, and only while
		/// `ShowSubtitles` is on.
		/// </summary>
		private void UpdateSubObjectVisible()
		{
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");
			foreach (var obj in moManager.GetAllObjects<MovieObjectSubtitle>())
			{
				obj.SetVisible(ShowSubtitles && (obj.Language == Language?.WindowsCode));
			}
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
		}

		/// <summary>
		/// Writes the props and the visibility flag back to the editor state, then pushes the props
		/// to the listed subtitle objects.
		/// </summary>
		public void SaveProps()
		{
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");
			if (Language != null
				&& SubtitlesProps != null)
			{
				moManager.EditorState.SubtitlesPropsDict[Language.WindowsCode] = SubtitlesProps.fbSubtitlesProps;
			}
			moManager.EditorState.HideSubtitles = !ShowSubtitles;
			UpdateSubObjectProps();
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
		}

		/// <summary>
		/// True only during `Init`; see the handler below.
		/// </summary>
		private bool disableUpdateProps = false;
		/// <summary>
		/// Live-applies each props edit to the subtitle objects, using the same wait-then-refresh
		/// order as the `ShowSubtitles` setter.
		/// </summary>
		private void SubtitlesProps_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter, disableUpdateProps: {0}", disableUpdateProps);
			if (!disableUpdateProps)
			{
				moManager.EditorCore.WaitForAsyncOpComplete();
				UpdateSubObjectProps();
				moManager.EditorCore.RefreshAsync();
			}
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
		}

		/// <summary>
		/// Clamps a new start between the previous item's end and 0.1 s before this item's end. For
		/// example, with the previous item ending at 5 and this one ending at 8, a value of 4
		/// becomes 5.
		/// </summary>
		public double ValidateSubtitleItemStartTime(SubtitleItem item, double value)
		{
			double min = 0;
			int index = SubtitleItems.IndexOf(item);
			if (index > 0)
			{
				min = SubtitleItems[index - 1].EndTime;
			}
			// If the item is not in the list, `IndexOf` returns -1 and only the lower bound of 0
			// applies.
			return Math.Max(Math.Min(value, item.EndTime - 0.1), min);
		}

		/// <summary>
		/// Clamps a new end between 0.1 s after the start and the next item's start, or the video
		/// duration for the last real item.
		/// </summary>
		public double ValidateSubtitleItemEndTime(SubtitleItem item, double value)
		{
			double max = moManager.EditorCore.VideoDuration;
			int index = SubtitleItems.IndexOf(item);
			// The bound Count − 2 skips the last real item, whose successor is the trailing null.
			if (index >= 0 && index < SubtitleItems.Count - 2)
			{
				max = SubtitleItems[index + 1].StartTime;
			}
			return Math.Min(Math.Max(value, item.StartTime + 0.1), max);
		}

		/// <summary>
		/// An item is active on the half-open range start ≤ time &lt; end, so at most one of two
		/// back-to-back items is active at their shared boundary.
		/// </summary>
		public void OnVideoTime(double time)
		{
			foreach (var item in SubtitleItems.Where(x => x != null))
			{
				item.IsActive = (time >= item.StartTime) && (time < item.EndTime);
			}
		}

		public async Task<CheckCreditsResult> CheckEnoughCredits(CreditsMode creditsMode, double audioDuration)
		{
			return await CheckEnoughCredits(new[] { creditsMode }, audioDuration);
		}

		/// <summary>
		/// Waits for any pending credits refresh first. The duration is rounded up to whole seconds
		/// (12.3 s becomes 13 s), and the costs of all modes are summed as `long`.
		/// </summary>
		public async Task<CheckCreditsResult> CheckEnoughCredits(CreditsMode[] creditsModes, double audioDuration)
		{
			await creditsData.UpdateCreditsTask;
			int audioDurationInt = (int)Math.Ceiling(audioDuration);
			long creditsNeeded = creditsModes.Sum((x) => (long)creditsData.GetCreditsFromDuration(x, audioDurationInt));
			if (creditsData.Credits < creditsNeeded)
			{
				BBLog.Warning(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit, not enough credits {0} for ({1}), {2} sec of content", creditsData.Credits, string.Join(", ", creditsModes.Select(x => x.ToString())), audioDurationInt);
				return CheckCreditsResult.NotEnoughCredits;
			}
			else
			{
				// A balance that still covers the cost but is at or below 10 credits (limited
				// licence) or 50 credits (otherwise) is reported as low rather than success.
				if (creditsData.Credits <= (FBUtils.FBCommon.IsLicenseLimited ? 10 : 50))
				{
					BBLog.Warning(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit, low credits");
					return CheckCreditsResult.LowCredits;
				}
				return CheckCreditsResult.Success;
			}
		}

		public enum AutoTranscribeError
		{
			Undefined = -2,
			Cancelled = -1,
			Success = 0,
			NotEnoughCredits,
			LowCredits,
			LanguageNotDetected,
			TranscribeError,
			TranslateError,
			VoiceoverError
		}

		public class AutoTranscribeResult
		{
			public AutoTranscribeError Error { get; set; }
			public string Url { get; set; }
			public string LangCode { get; set; }
		}

		public enum CheckCreditsResult
		{
			Success = 0,
			NotEnoughCredits,
			LowCredits
		}

		/// <summary>
		/// Any value not listed falls through to `Success`.
		/// </summary>
		public static AutoTranscribeError CheckCreditsResultToAutoTranscribeError(CheckCreditsResult res)
		{
			switch (res)
			{
				case CheckCreditsResult.Success:
					return AutoTranscribeError.Success;
				case CheckCreditsResult.NotEnoughCredits:
					return AutoTranscribeError.NotEnoughCredits;
				case CheckCreditsResult.LowCredits:
					return AutoTranscribeError.LowCredits;
			}
			return AutoTranscribeError.Success;
		}

		/// <summary>
		/// Returns an `Undefined` error if an exception was thrown and logged. The request runs on
		/// a worker task, and a `Url` and `LangCode` are set only on completion.
		/// </summary>
		public async Task<AutoTranscribeResult> AutoTranscribe(string mediaPath, double audioDuration, string langCode, string targetLang = null, string voice = null, string voiceLang = null, PrideVex.Social.FBConnectClient.TranscribeAudioMode transcribeMode = default, CancellationToken cancelToken = default)
		{
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");
			AutoTranscribeResult res = new AutoTranscribeResult();
			res.Error = AutoTranscribeError.Undefined;
			try
			{
				PrideVex.Social.FBConnectClient.TranscribeAudioExResult transcribeAudioResult = null;
				// If cancellation is already requested, no request is sent. The result stays null
				// and is reported as `Cancelled` below.
				if (!cancelToken.IsCancellationRequested)
				{
					await Task.Run(async () =>
					{
						PrideVex.Social.FBConnectClient client = new PrideVex.Social.FBConnectClient(FBUtils.FBConst.FBConnectUrl, FBCommon.LicenseDetails.LicenceInfo.OwnerEmail, FBCommon.LicenseDetails.LicenceInfo.Key, PrideVex.BBHardwareId.LongValue.ToString());
						try
						{
							// Cancellation is checked only when the client reports progress, and
							// it is then forwarded to the client.
							client.ProgressEvent += (s, e) =>
							{
								if (cancelToken.IsCancellationRequested)
								{
									client.Cancel();
								}
							};
							transcribeAudioResult = await client.TranscribeAudioEx(mediaPath, langCode, (int)(Math.Ceiling(audioDuration)), targetLang, voice, voiceLang, transcribeMode);
						}
						finally
						{
							if (client != null)
							{
								client.Dispose();
							}
						}
					});
				}

				// Refreshes the credit balance on the UI thread whatever the outcome, since the
				// request may have spent credits.
				app.Dispatcher.Invoke(() =>
				{
					creditsData.UpdateCredits();
				});

				if (cancelToken.IsCancellationRequested || transcribeAudioResult?.Status == FBConnectClientStatus.Cancelled)
				{
					res.Error = AutoTranscribeError.Cancelled;
				}
				else
				{
					// A null result when not cancelled falls to the default branch and becomes
					// `TranscribeError`.
					switch (transcribeAudioResult?.Status)
					{
						case FBConnectClientStatus.Completed:
							{
								res.Url = transcribeAudioResult.Url;
								res.LangCode = transcribeAudioResult.LangCode;
								res.Error = AutoTranscribeError.Success;
							}
							break;

						case FBConnectClientStatus.NotEnoughCredits:
							{
								res.Error = AutoTranscribeError.NotEnoughCredits;
							}
							break;

						default:
							{
								res.Error = AutoTranscribeError.TranscribeError;
								// The server error code refines the generic failure into a
								// translation or voiceover failure. Other codes keep
								// `TranscribeError`.
								if (transcribeAudioResult?.Error != null)
								{
									switch (transcribeAudioResult.Error.Value)
									{
										case FBConnectClient.FBV6SubtitleErrorCodes.GoogleCloudError:
											{
												res.Error = AutoTranscribeError.TranslateError;
											}
											break;

										case FBConnectClient.FBV6SubtitleErrorCodes.AzureError:
											{
												res.Error = AutoTranscribeError.VoiceoverError;
											}
											break;
									}
								}
							}
							break;
					}
				}
			}
			catch (Exception ex)
			{
				BBLog.Exception(System.Reflection.MethodInfo.GetCurrentMethod(), ex);
			}
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit with {0}, url: {1}, langCode: {2}", res.Error, !String.IsNullOrEmpty(res.Url), res.LangCode);
			return res;
		}

		/// <summary>
		/// Returns true if anything changed. A parse or I/O exception is logged and yields the
		/// value reached so far.
		/// </summary>
		public bool UpdateMovieObjectSubtitles(MovieObject movieObject, string srt, string language)
		{
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");
			bool changed = false;
			try
			{
				using (StringReader sr = new StringReader(srt))
				{
					changed = UpdateMovieObjectSubtitles(movieObject, sr, language);
				}
			}
			catch (Exception ex)
			{
				BBLog.Exception(System.Reflection.MethodInfo.GetCurrentMethod(), ex);
			}
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit with {0}", changed);
			return changed;
		}

		private bool UpdateMovieObjectSubtitles(MovieObject movieObject, TextReader srtReader, string language)
		{
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");
			bool changed = false;

			// Only one existing sibling subtitle object of the same language is replaced.
			MovieObject subObj = movieObject.Siblings.FirstOrDefault(x => (x is MovieObjectSubtitle) && ((x as MovieObjectSubtitle).Language == language));
			if (subObj != null)
			{
				BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Delete existing subtitles object");
				subObj.Delete();
				changed = true;
			}

			FBSubtitlesHandler subtHandler = new FBSubtitlesHandler();
			subtHandler.Load(srtReader);
			// An empty SRT removes the old subtitles but adds nothing. The result is then true
			// only if something was deleted.
			if (subtHandler.Items.Count == 0)
			{
				BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit with {0}, no subtitles found", changed);
				return changed;
			}

			CreateNewLanguage(language);
			FBSubtitlesProps props = moManager.EditorState.SubtitlesPropsDict[language];
			// The SRT is regenerated from the parsed items, so the stored text is the handler's
			// own output and not the input text.
			string srtEdit = subtHandler.GenerateSRT();
			// The new object copies the movie object's start, duration, media offset and speed so
			// that it stays aligned with its clip.
			subObj = MovieObjectSubtitle.CreateNew(moManager, srtEdit, language, movieObject.StartTime, movieObject.Duration, movieObject.StartMediaTime, movieObject.MOBase.Speed, props);
			movieObject.AddSibling(subObj, true);
			changed = true;

			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit with {0}", changed);
			return changed;
		}

		/// <summary>
		/// Reads the file and reuses the same replace logic; a missing or unreadable file is logged
		/// and returns false.
		/// </summary>
		public bool ImportSubtitles(MovieObject obj, string srtPath, string language)
		{
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");
			bool changed = false;
			try
			{
				using (FileStream stream = new FileStream(srtPath, FileMode.Open, FileAccess.Read))
				{
					using (StreamReader sr = new StreamReader(stream))
					{
						changed = UpdateMovieObjectSubtitles(obj, sr, language);
					}
				}
			}
			catch (Exception ex)
			{
				BBLog.Exception(System.Reflection.MethodInfo.GetCurrentMethod(), ex);
			}
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit with {0}", changed);
			return changed;
		}

		public void DeleteAll()
		{
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");
			// Only the current language's objects are removed. The query is materialised first so
			// that the deletions run over a fixed list.
			foreach (var obj in moManager.GetAllObjects<MovieObjectSubtitle>().Where(x => x.Language == Language?.WindowsCode).ToArray())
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
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
		}

		/// <summary>
		/// Exports only the listed items, meaning the current language's in-range items, skipping
		/// the trailing null. An existing file at the path is overwritten.
		/// </summary>
		public bool SaveToFile(string path)
		{
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");
			FBSubtitlesHandler subtHandler = new FBSubtitlesHandler();
			foreach (var item in SubtitleItems.Where(x => x != null))
			{
				subtHandler.Items.Add(new SRTItem(subtHandler) { StartTime = item.StartTime, EndTime = item.EndTime, PlaintextLines = item.Text });
			}

			bool res = false;
			try
			{
				var srt = subtHandler.GenerateSRT();
				File.WriteAllText(path, srt);
				res = true;
			}
			catch (Exception ex)
			{
				BBLog.Exception(System.Reflection.MethodInfo.GetCurrentMethod(), ex);
			}
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit with {0}", res);
			return res;
		}

		public MovieObjectSubtitle InsertNewSubtitle(double time, string text, string language, out int uniqueId)
		{
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter time: {0}", time);

			// Prefers the subtitle sibling of the deepest non-title audio object at this time that
			// already has subtitles in this language.
			MovieObjectSubtitle subObj = (moManager.GetAllObjects<MovieObjectAudio>(exceptTypes: new Type[] { typeof(MovieObjectTitle) }).OrderByDescending(x => x.Depth).FirstOrDefault(x => x.IsAtTime(time) && x.Siblings.Any(y => (y is MovieObjectSubtitle) && ((y as MovieObjectSubtitle).Language == language)))?.Siblings?.FirstOrDefault(x => (x is MovieObjectSubtitle) && ((x as MovieObjectSubtitle).Language == language))) as MovieObjectSubtitle;
			if (subObj == null)
			{
				// Falls back to any subtitle object of the language, and to null when the language
				// has none yet.
				subObj = moManager.AllObjects.FirstOrDefault(x => (x is MovieObjectSubtitle) && ((x as MovieObjectSubtitle).Language == language)) as MovieObjectSubtitle;
			}

			// Items covering the insertion time are shortened so that they end at that time,
			// making room for the new item.
			foreach (var item in SubtitleItems.Where(x => x != null && time >= x.StartTime && time < x.EndTime))
			{
				item.SubtitleObject.UpdateTime(item.SubtitleCoreItem.UniqueId, item.GetCoreSubTime(item.StartTime), item.GetCoreSubTime(time));
			}

			// The end is the earliest item start at or after the time, or the video duration,
			// capped at 3 s. At time 10 with the next item at 11.5, it ends at 11.5; with none in
			// a 60 s video, at 13.
			var endTime = SubtitleItems.Where(x => x != null && x.StartTime >= time).DefaultIfEmpty(null).Min(x => x?.StartTime ?? moManager.EditorCore.VideoDuration);
			endTime = Math.Min(endTime, time + 3);
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "startTime: {0}, endTime: {1}", time, endTime);

			if (subObj == null)
			{
				BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Insert new subtitle object");
				FBSubtitlesHandler subHandler = new FBSubtitlesHandler();
				subHandler.Items.Add(new SRTItem(subHandler) { StartTime = time, EndTime = endTime, PlaintextLines = text });
				CreateNewLanguage(language);
				FBSubtitlesProps props = moManager.EditorState.SubtitlesPropsDict[language];
				string srtEdit = subHandler.GenerateSRT();
				subObj = moManager.InsertNewSubtitle(srtEdit, language, props);
				// Returns -1 as the id if the newly created object has no items.
				uniqueId = subObj.Items.FirstOrDefault()?.UniqueId ?? -1;
			}
			else
			{
				uniqueId = subObj.Insert(text, SubtitleItem.GetCoreSubTime(subObj, time), SubtitleItem.GetCoreSubTime(subObj, endTime));
			}

			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit with {0}", uniqueId);
			return subObj;
		}

		/// <summary>
		/// Places the new item 1 s after the latest end, limited to the video duration, or at 0
		/// when there are no items. A last end of 20 in a 30 s video gives 21.
		/// </summary>
		public MovieObjectSubtitle AddNewSubtitle(string text, string language, out int uniqueId)
		{
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");
			double time = 0;
			var maxItem = SubtitleItems.Where(x => x != null).MaxBy(x => x.EndTime);
			if (maxItem != null)
			{
				time = Math.Min(maxItem.EndTime + 1, moManager.EditorCore.VideoDuration);
			}
			var res = InsertNewSubtitle(time, text, language, out uniqueId);
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit with {0}", res != null && uniqueId != -1);
			return res;
		}

		/// <summary>
		/// Matches on both the owning object and the id, since ids are only looked up per subtitle
		/// object.
		/// </summary>
		public SubtitleItem GetItem(MovieObjectSubtitle obj, int uniqueId)
		{
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter uniqueId: {0}", uniqueId);
			var res = SubtitleItems.FirstOrDefault(x => x != null && x.SubtitleObject == obj && x.SubtitleCoreItem.UniqueId == uniqueId);
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit with {0}", res != null);
			return res;
		}

		/// <summary>
		/// Builds new subtitle objects in the target language that keep the source items' timings.
		/// Existing objects of that language are not removed here.
		/// </summary>
		public void CreateTranslatedSubtitles(SubtitleItem[] subs, string text, string language)
		{
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter language: {0}", language);
			CreateNewLanguage(language);
			FBSubtitlesProps props = moManager.EditorState.SubtitlesPropsDict[language];
			Dictionary<MovieObjectSubtitle, FBSubtitlesHandler> subHandlers = new Dictionary<MovieObjectSubtitle, FBSubtitlesHandler>();
			// Blank lines are dropped, so the translated text must list its lines in the order of
			// the source items.
			var lines = text.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None).Where(x => !String.IsNullOrWhiteSpace(x)).ToArray();
			// The loop stops when either list runs out, so items beyond the available lines are
			// left out.
			for (int i = 0, l = 0; i < subs.Length && l < lines.Length; i++)
			{
				if (!subHandlers.ContainsKey(subs[i].SubtitleObject))
				{
					subHandlers[subs[i].SubtitleObject] = new FBSubtitlesHandler();
				}
				FBSubtitlesHandler subHandler = subHandlers[subs[i].SubtitleObject];
				// Each item takes as many lines as its source had, limited by what remains.
				// Sources of 2, 1 and 2 lines with 4 translated lines get 2, 1 and 1.
				int count = Math.Min(subs[i].GetLinesCount(), lines.Length - l);
				string subLine = string.Join(Environment.NewLine, lines.Skip(l).Take(count));
				l += count;
				subHandler.Items.Add(new SRTItem(subHandler) { StartTime = subs[i].SubtitleCoreItem.StartMs / 1000.0, EndTime = subs[i].SubtitleCoreItem.EndMs / 1000.0, PlaintextLines = subLine });
			}
			foreach (var kvp in subHandlers)
			{
				MovieObjectSubtitle subObj = kvp.Key;
				string srtEdit = kvp.Value.GenerateSRT();
				// A subtitle object attached to a clip gets a sibling with the same timing. An
				// unattached one becomes a new project-level subtitle object.
				if (subObj.Parent != null)
				{
					// Created with speed 1, then given the source speed and `UpdateProperties`, so
					// both objects run at the same rate.
					var subObjNew = MovieObjectSubtitle.CreateNew(moManager, srtEdit, language, subObj.StartTime, subObj.Duration, subObj.StartMediaTime, 1, props);
					subObjNew.MOBase.Speed = subObj.MOBase.Speed;
					subObjNew.UpdateProperties();
					subObj.Parent.AddSibling(subObjNew, true);
				}
				else
				{
					moManager.InsertNewSubtitle(srtEdit, language, props);
				}
			}
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
		}

		/// <summary>
		/// Three placeholder time windows in seconds, in ascending order, used by
		/// `CreateManualSubtitles`.
		/// </summary>
		private static Tuple<double, double>[] ManualSubtitles = new Tuple<double, double>[]
		{
			new Tuple<double, double>(2, 4),
			new Tuple<double, double>(5, 7),
			new Tuple<double, double>(8, 10),
		};
		/// <summary>
		/// Replaces the first subtitle object of the language with placeholder items that all carry
		/// the same text.
		/// </summary>
		public void CreateManualSubtitles(string text, string language)
		{
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");
			// An empty project first receives a duration, so the windows below can be checked
			// against it.
			if (moManager.EditorCore.VideoDuration == 0)
			{
				moManager.CheckProjectDuration(MOManager.DefaultObjectDuration);
			}
			MovieObjectSubtitle subObj = moManager.AllObjects.FirstOrDefault(x => (x is MovieObjectSubtitle) && ((x as MovieObjectSubtitle).Language == language)) as MovieObjectSubtitle;
			if (subObj != null)
			{
				moManager.DeleteGlobalObject(subObj);
			}

			var subHandler = new FBSubtitlesHandler();
			foreach (var item in ManualSubtitles)
			{
				// Because the windows ascend, the first one that ends past the video ends the
				// loop: a 6 s video keeps only 2–4.
				if (item.Item2 > moManager.EditorCore.VideoDuration)
				{
					break;
				}
				subHandler.Items.Add(new SRTItem(subHandler) { StartTime = item.Item1, EndTime = item.Item2, PlaintextLines = text });
			}
			// A video shorter than 4 s gets one item spanning the whole duration instead.
			if (subHandler.Items.Count == 0)
			{
				subHandler.Items.Add(new SRTItem(subHandler) { StartTime = 0, EndTime = moManager.EditorCore.VideoDuration, PlaintextLines = text });
			}

			CreateNewLanguage(language);
			FBSubtitlesProps props = moManager.EditorState.SubtitlesPropsDict[language];
			string srtEdit = subHandler.GenerateSRT();
			moManager.InsertNewSubtitle(srtEdit, language, props);
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
		}

		public enum TranslateError
		{
			Undefined = -2,
			Cancelled = -1,
			Success = 0,
			NotEnoughCredits,
			LowCredits,
			TranslateError
		}

		public class TranslateResult
		{
			public TranslateError Error;
			public string Text;
		}

		/// <summary>
		/// Any value not listed falls through to `Success`.
		/// </summary>
		public static TranslateError CheckCreditsResultToTranslateError(CheckCreditsResult res)
		{
			switch (res)
			{
				case CheckCreditsResult.Success:
					return TranslateError.Success;
				case CheckCreditsResult.NotEnoughCredits:
					return TranslateError.NotEnoughCredits;
				case CheckCreditsResult.LowCredits:
					return TranslateError.LowCredits;
			}
			return TranslateError.Success;
		}

		/// <summary>
		/// Works like `AutoTranscribe`, but takes an optional token and returns translated text.
		/// The request runs on a worker task, and an exception leaves the error as `Undefined`.
		/// </summary>
		public async Task<TranslateResult> TranslateText(string text, double audioDuration, string sourceLang, string targetLang, CancellationToken? cancelToken = null)
		{
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");
			TranslateResult res = new TranslateResult();
			res.Error = TranslateError.Undefined;
			try
			{
				PrideVex.Social.FBConnectClient.TranslateTextResult transcribeAudioResult = null;
				// A missing token counts as not cancelled, so the request is always sent.
				if (!cancelToken.HasValue || !cancelToken.Value.IsCancellationRequested)
				{
					await Task.Run(async () =>
					{
						PrideVex.Social.FBConnectClient client = new PrideVex.Social.FBConnectClient(FBUtils.FBConst.FBConnectUrl, FBCommon.LicenseDetails.LicenceInfo.OwnerEmail, FBCommon.LicenseDetails.LicenceInfo.Key, PrideVex.BBHardwareId.LongValue.ToString());
						try
						{
							client.ProgressEvent += (s, e) =>
							{
								if (cancelToken.HasValue)
								{
									if (cancelToken.Value.IsCancellationRequested)
									{
										client.Cancel();
									}
								}
							};
							transcribeAudioResult = await client.TranslateText(text, sourceLang, targetLang, (int)(Math.Ceiling(audioDuration)));
						}
						finally
						{
							if (client != null)
							{
								client.Dispose();
							}
						}
					});
				}

				// Refreshes credits after every attempt, since a translation may have spent some.
				creditsData.UpdateCredits();

				if ((cancelToken.HasValue && cancelToken.Value.IsCancellationRequested)
					|| transcribeAudioResult?.Status == FBConnectClientStatus.Cancelled)
				{
					res.Error = TranslateError.Cancelled;
				}
				else
				{
					switch (transcribeAudioResult?.Status)
					{
						case FBConnectClientStatus.Completed:
							{
								res.Text = transcribeAudioResult.Text;
								res.Error = TranslateError.Success;
							}
							break;
						case FBConnectClientStatus.NotEnoughCredits:
							{
								res.Error = TranslateError.NotEnoughCredits;
							}
							break;
						// Any other status, or a null result, is reported as `TranslateError`.
						default:
							{
								res.Error = TranslateError.TranslateError;
							}
							break;
					}
				}
			}
			catch (Exception ex)
			{
				BBLog.Exception(System.Reflection.MethodInfo.GetCurrentMethod(), ex);
			}
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit with: {0}", res.Error);
			return res;
		}
	}
}
