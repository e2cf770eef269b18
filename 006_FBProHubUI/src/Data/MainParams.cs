/*
 * Holds the hub's view state and keeps its two tile lists, recordings and projects, in step with
 * the application's shared records list. UpdateRecordsList first tidies that list: it drops
 * entries whose files are gone, merges duplicates and adopts stray project folders. It saves the
 * list when that changed anything, then filters and sorts the Ready entries and feeds them to the
 * recording and project collections, either rebuilt or merged in place. The import methods add
 * entries to the same list, save it, and refresh with a merge so existing tiles stay put. An empty
 * list is padded with placeholder tiles.
 */
using PrideVex;
using BBLogLibraryCore;
using FBEditorWrappersAndHelpers;
using FBProCommon.Data;
using FBProHubUI.Properties;
using FBUtils;
using FBv5UtilitiesCore;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Xml.Linq;

namespace FBProHubUI.Data
{
	public class MainParams : BBModelBase
	{
		/// <summary>
		/// Shared application object: the records list, settings and IPC manager all come from it,
		/// so every method here reads and writes the same records list the rest of the app uses.
		/// </summary>
		private App app = (App)Application.Current;

		/// <summary>
		/// Tile layout values, in pixels and in tile counts; GetDefaultTileSize combines them.
		/// </summary>
		public readonly double TileMinWidth = 168;
		public readonly double TileMargin = 24;
		public readonly int TilesDefCols = 4;
		public readonly int TilesMinCols = 3;
		public readonly int TilesDefRows = 2;
		public readonly int TilesMinRows = 2;

		public readonly int ExtraMinHeight;

		public FTSUploadManager ftsUploadManager { get; private set; }

		private FBToolPanelItem _selectedToolPanel;
		public FBToolPanelItem SelectedToolPanel
		{
			get { return _selectedToolPanel; }
			set { SetProperty(ref _selectedToolPanel, value); }
		}

		/// <summary>
		/// Default area for a 4 by 2 grid: width 168*4 + 24*4 - 8 = 760, height 152*2 + 24*1 = 328
		/// plus ExtraMinHeight, since the height counts only the margins between rows.
		/// </summary>
		public Size GetDefaultTileSize()
		{
			return new Size(TileMinWidth * TilesDefCols + TileMargin * TilesDefCols - 8, TileHeight * TilesDefRows + TileMargin * (TilesDefRows - 1) + ExtraMinHeight);
		}

		public double TileHeight { get; private set; } = 152;

		private double _CalculatedTileWidth;
		/// <summary>
		/// Tile width is worked out elsewhere and set here, which raises a change notification for
		/// bindings.
		/// </summary>
		public double CalculatedTileWidth
		{
			get { return _CalculatedTileWidth; }
			set { SetProperty(ref _CalculatedTileWidth, value); }
		}

		/// <summary>
		/// Bound tile lists; after a refresh they hold real items or, when nothing passes the
		/// filter, 32 placeholder tiles.
		/// </summary>
		public ObservableCollection<FBVideoListItem> RecordingItems { get; private set; } = new ObservableCollection<FBVideoListItem>();

		public ObservableCollection<FBVideoListItem> ProjectItems { get; private set; } = new ObservableCollection<FBVideoListItem>();

		private bool _DevMode = false;
		public bool DevMode
		{
			get { return _DevMode; }
			set { SetProperty(ref _DevMode, value); }
		}

		private bool _IsLicenseLimited;
		public bool IsLicenseLimited
		{
			get { return _IsLicenseLimited; }
			set { SetProperty(ref _IsLicenseLimited, value); }
		}

		private bool _WasActivatedFromEditor;
		public bool WasActivatedFromEditor
		{
			get { return _WasActivatedFromEditor; }
			set { SetProperty(ref _WasActivatedFromEditor, value); }
		}

		private bool _ImportingVideos = false;

		public bool ImportingVideos
		{
			get { return _ImportingVideos; }
			set { SetProperty(ref _ImportingVideos, value); }
		}

		/// <summary>
		/// True when no real recording passes the filter, in which case the list shows placeholders
		/// instead.
		/// </summary>
		private bool _NoRecordings;
		public bool NoRecordings
		{
			get { return _NoRecordings; }
			set { SetProperty(ref _NoRecordings, value); }
		}

		private int _NewRecordingsCount = 0;
		public int NewRecordingsCount
		{
			get { return _NewRecordingsCount; }
			set { SetProperty(ref _NewRecordingsCount, value); }
		}

		private bool _NoProjects;
		public bool NoProjects
		{
			get { return _NoProjects; }
			set { SetProperty(ref _NoProjects, value); }
		}

		/// <summary>
		/// The app field initializer runs before this body, so App must already expose ipcManager
		/// and its settings when this object is built.
		/// </summary>
		public MainParams()
		{
			ftsUploadManager = new FTSUploadManager(app.ipcManager, app.secureSettings.fbcSettings);

			UpdateLicenseState();
		}

		internal void UpdateLicenseState()
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

			IsLicenseLimited = FBCommon.IsLicenseLimited;

			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}

		/// <summary>
		/// Builds 32 tiles that carry no record, so an empty grid keeps its shape; isProject is
		/// passed through to each tile.
		/// </summary>
		private FBVideoListItem[] CreateEmptyPlaceholders(bool isProject)
		{
			FBVideoListItem[] videoListItems = new FBVideoListItem[32];

			for (int i = 0; i < videoListItems.Length; i++)
			{
				videoListItems[i] = new FBVideoListItem(this, null, isProject);
			}

			return videoListItems;
		}

		/// <summary>
		/// Merges items into coll without rebuilding it, so tiles that stay keep their instance and
		/// position.
		/// </summary>
		private void UpdateCollection(ObservableCollection<FBVideoListItem> coll, FBVideoListItem[] items)
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

			//Remove deleted
			for (int i = 0; i < coll.Count; i++)
			{
				// Matching uses == on RecordInfo; the i-- keeps the index on the element that slid
				// into the removed slot.
				if (!items.Any(x => x.RecordInfo == coll[i].RecordInfo))
				{
					coll.RemoveAt(i);
					i--;
				}
			}

			//Add new
			FBVideoListItem prevItem = null;
			for (int i = 0; i < items.Length; i++)
			{
				// Existing tiles are kept and not moved; a missing one is inserted right after the
				// tile for the previous entry in items. Example: coll [A, C] and items [A, B, C]
				// give IndexOf(A)+1 = 1, so [A, B, C]. A new first entry has prevItem null,
				// IndexOf returns -1 and it goes to index 0.
				FBVideoListItem currentItem = coll.FirstOrDefault(x => x.RecordInfo == items[i].RecordInfo);

				if (currentItem == null)
				{
					int insertIndex = coll.IndexOf(prevItem) + 1;

					coll.Insert(insertIndex, items[i]);
					currentItem = items[i];
				}

				prevItem = currentItem;
			}

			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}

		private void UpdateRecordings(FBRecordInfo[] items, bool fullUpdate)
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

			// Recordings are entries whose video file still exists and is not .fbr; .fbr entries
			// are listed with the projects instead.
			FBVideoListItem[] videoItems = items
				.Where(x => File.Exists(x.Path) && Path.GetExtension(x.Path).ToLower() != ".fbr") //Skip Flasback 5
				.Select(x => new FBVideoListItem(this, x, false)).ToArray();

			NoRecordings = videoItems.Length == 0;

			// Counted before the placeholders can replace videoItems, so it reflects real entries
			// only.
			NewRecordingsCount = videoItems.Count(x => x.New);

			if (NoRecordings)
			{
				videoItems = CreateEmptyPlaceholders(false);
			}

			// An empty result always rebuilds, swapping any previous tiles for placeholders;
			// otherwise only a full update rebuilds and the rest goes through the merge.
			if (fullUpdate || NoRecordings)
			{
				RecordingItems.Clear();
				foreach (FBVideoListItem item in videoItems)
				{
					RecordingItems.Add(item);
				}
			}
			else
			{
				UpdateCollection(RecordingItems, videoItems);
			}

			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}

		private void UpdateProjects(FBRecordInfo[] items, bool fullUpdate)
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

			// Projects are edited entries or .fbr files, so an edited entry whose video exists and
			// is not .fbr shows in both lists.
			FBVideoListItem[] videoItems = items
				.Where(x => x.IsEdited || Path.GetExtension(x.Path).ToLower() == ".fbr")
				.Select(x => new FBVideoListItem(this, x, true)).ToArray();

			NoProjects = videoItems.Length == 0;

			if (NoProjects)
			{
				videoItems = CreateEmptyPlaceholders(true);
			}

			if (fullUpdate || NoProjects)
			{
				ProjectItems.Clear();
				foreach (FBVideoListItem item in videoItems)
				{
					ProjectItems.Add(item);
				}
			}
			else
			{
				UpdateCollection(ProjectItems, videoItems);
			}

			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}

		private void UpdateRecordsList(FBRecordsList recordsList, bool fullUpdate)
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter (FBRecordsList)");

			// Only Ready entries, newest first: edited ones by LastAccessTime, others by
			// CreationTime. The merge path does not reorder existing tiles, so only a full update
			// shows this order exactly.
			FBRecordInfo[] items = recordsList.Files
				.Where(x => x.Status == FBRecordStatus.Ready) //Skip deleted
				.OrderByDescending(x => x.IsEdited ? x.LastAccessTime : x.CreationTime)
				.ToArray();

			UpdateRecordings(items, fullUpdate);
			UpdateProjects(items, fullUpdate);

			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}

		/// <summary>
		/// Public refresh: cleans the records list, saves it if the cleanup changed anything and
		/// onUpdateEvent is false, then rebuilds the tiles (fullUpdate true) or merges them.
		/// </summary>
		public void UpdateRecordsList(bool onUpdateEvent = false, bool fullUpdate = true)
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter onUpdateEvent: {0}, fullUpdate: {1}", onUpdateEvent, fullUpdate);

			if (ClearRecordingListAndCheckNewRecording() && !onUpdateEvent)
			{
				app.recordsList.Save(false);
			}

			UpdateRecordsList(app.recordsList, fullUpdate);

			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}

		/// <summary>
		/// Tidies app.recordsList in place and returns true when it added, removed or changed any
		/// entry.
		/// </summary>
		private bool ClearRecordingListAndCheckNewRecording()
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

			bool result = false;

			//Remove items that file doesn't exist
			foreach (FBRecordInfo recInfo in app.recordsList.Files.ToArray())
			{
				if (!File.Exists(recInfo.Path) && !File.Exists(recInfo.ProjectPath))
				{
					BBLog.Info(MethodInfo.GetCurrentMethod(), "Video and project don't exist: {0}, {1}", recInfo.Path, recInfo.ProjectPath);
					app.recordsList.Remove(recInfo.Id);
					result = true;
				}
				else if (!string.IsNullOrEmpty(recInfo.ProjectPath) && !File.Exists(recInfo.ProjectPath))
				{
					BBLog.Info(MethodInfo.GetCurrentMethod(), "Project doesn't exist: {0}", recInfo.ProjectPath);
					recInfo.ProjectPath = null;
					result = true;
				}
			}

			FBRecordInfo[] recInfoArr = app.recordsList.Files.ToArray();

			//Sort
			Array.Sort(recInfoArr, (a, b) =>
			{
				if (BBUtils.PathsEqual(a.Path, b.Path) && BBUtils.PathsEqual(a.ProjectPath, b.ProjectPath)) return 0;

				int cmp = string.Compare(a.Path, b.Path, StringComparison.OrdinalIgnoreCase);

				return cmp != 0 ? cmp : string.Compare(a.ProjectPath, b.ProjectPath, StringComparison.OrdinalIgnoreCase);
			});

			//Remove project duplicates (keep 1 with lastest date)
			List<FBRecordInfo> duplicates = new List<FBRecordInfo>();

			// Walks each run of entries with equal Path and ProjectPath. indexToRemove tracks the
			// newest seen so far, dated as in the list order, and that one is taken out of
			// duplicates so only the rest are removed from the records list. Example: times 10:00,
			// 12:00, 11:00 keep the 12:00 entry; on equal times the earlier one in sorted order
			// stays. A run of one removes nothing.
			for (int i = 0; i < recInfoArr.Length;)
			{
				duplicates.Add(recInfoArr[i]);
				int indexToRemove = duplicates.Count - 1;

				while (++i < recInfoArr.Length && (BBUtils.PathsEqual(duplicates[0].Path, recInfoArr[i].Path)
					&& BBUtils.PathsEqual(duplicates[0].ProjectPath, recInfoArr[i].ProjectPath)))
				{
					DateTime date1 = duplicates[indexToRemove].IsEdited ? duplicates[indexToRemove].LastAccessTime : duplicates[indexToRemove].CreationTime;
					DateTime date2 = recInfoArr[i].IsEdited ? recInfoArr[i].LastAccessTime : recInfoArr[i].CreationTime;

					duplicates.Add(recInfoArr[i]);

					if (date2 > date1)
					{
						indexToRemove = duplicates.Count - 1;
					}
				}

				duplicates.RemoveAt(indexToRemove); //Keep item with lastest date

				result |= duplicates.Count > 0;

				foreach (FBRecordInfo item in duplicates)
				{
					app.recordsList.Remove(item.Id);
				}

				duplicates.Clear();
			}

			//Some projects may still be in the projects folder
			HashSet<string> projPaths = new HashSet<string>(app.recordsList.Files
				.Where(x => !string.IsNullOrWhiteSpace(x.ProjectPath))
				.Select(x => Path.GetFullPath(Path.GetDirectoryName(x.ProjectPath)).ToLower()));

			foreach (string projDir in Directory.EnumerateDirectories(app.editorSettings.ProjectsFolder))
			{
				if (!projPaths.Contains(Path.GetFullPath(projDir).ToLower()))
				{
					string projFile = Directory.EnumerateFiles(projDir, "*" + FBProjectSettings.ProjectExtension).FirstOrDefault();

					if (File.Exists(projFile))
					{
						FileInfo projFileInfo = new FileInfo(projFile);

						FBRecordInfo recInfo = new FBRecordInfo()
						{
							CreationTime = projFileInfo.CreationTime,
							LastAccessTime = projFileInfo.LastAccessTime,
							Status = FBRecordStatus.Ready,
							ProjectPath = projFile,
							Title = Path.GetFileNameWithoutExtension(projFile)
						};

						app.recordsList.Add(recInfo);
						result = true;
					}
				}
			}

			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with result: {0}", result);

			return result;
		}

		/// <summary>
		/// Clears New on every entry that has it and returns true if any changed; nothing is saved
		/// here.
		/// </summary>
		public bool ClearRecordingsNewFlag()
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

			int count = 0;

			foreach (FBRecordInfo recordInfo in app.recordsList.Files.Where(x => x.New))
			{
				recordInfo.New = false;
				count++;
			}

			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", count);

			return count > 0;
		}

		/// <summary>
		/// Splits each entry whose video and project files both exist into a new project-only
		/// entry, which copies title, thumbnail id, size and timing, and the original, which
		/// becomes a plain recording. The original loses its project, gets LastAccessTime reset to
		/// CreationTime and has its thumbnail id emptied. ToArray is needed because entries are
		/// added during the loop. Returns true if any entry was split; nothing is saved.
		/// </summary>
		public bool SplitRecordingsAndProjects()
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

			int count = 0;

			foreach (FBRecordInfo recInfo in app.recordsList.Files.Where(x => File.Exists(x.Path) && File.Exists(x.ProjectPath)).ToArray())
			{
				FBRecordInfo newRecInfo = new FBRecordInfo()
				{
					CreationTime = recInfo.CreationTime,
					LastAccessTime = recInfo.LastAccessTime,
					Status = FBRecordStatus.Ready,
					ProjectPath = recInfo.ProjectPath,

					Title = recInfo.Title,
					ThumbId = recInfo.ThumbId,
					Duration = recInfo.Duration,
					FPS = recInfo.FPS,
					Width = recInfo.Width,
					Height = recInfo.Height
				};

				app.recordsList.Add(newRecInfo);

				recInfo.ProjectPath = null;
				recInfo.LastAccessTime = recInfo.CreationTime;
				recInfo.ThumbId = "";

				count++;
			}

			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", count);

			return count > 0;
		}

		/// <summary>
		/// Adds one .fbr file as a Ready entry unless an entry with an equal path exists. Returns
		/// true only when the entry was added, and does not save; any exception is logged and gives
		/// false.
		/// </summary>
		internal bool AddFB5VideoToRecordings(string path)
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter, path: {0}", path);

			bool result = false;

			try
			{
				if (File.Exists(path))
				{
					if (app.recordsList.Files.All(x => !BBUtils.PathsEqual(x.Path, path)))
					{
						FileInfo info = new FileInfo(path);
						FBRecordInfo recInfo = new FBRecordInfo(path);
						recInfo.Title = string.Format(Resources.Flashback_5_movie_p, Path.GetFileNameWithoutExtension(path));
						recInfo.CreationTime = info.CreationTime;
						recInfo.LastAccessTime = info.LastAccessTime;
						recInfo.Status = FBRecordStatus.Ready;

						using (TFBRImportHelper pFBRImportHelper = new TFBRImportHelper(path, false))
						{
							if (pFBRImportHelper.CanUse())
							{
								// Duration in seconds is frames over FPS, e.g. 900 frames at 30
								// FPS gives 30; with FPS 0, Duration is left unset.
								if (pFBRImportHelper.FBRContainerCore.FPS != 0)
								{
									recInfo.Duration = (double)pFBRImportHelper.FBRContainerCore.FramesCount / (double)pFBRImportHelper.FBRContainerCore.FPS;
								}

								recInfo.FPS = pFBRImportHelper.FBRContainerCore.FPS;
								recInfo.Width = pFBRImportHelper.FBRContainerCore.Width;
								recInfo.Height = pFBRImportHelper.FBRContainerCore.Height;

								// The first frame goes to a temporary bitmap; OnLoad reads it
								// fully before the stream closes, so the file can be deleted
								// afterwards. A failed export costs only the thumbnail, and the
								// entry is still added.
								string pTempFile = BBUtils.GetTempFile("image.bmp");

								if (pFBRImportHelper.FBRContainerCore.ExportFirstFrameAsBitmap(pTempFile))
								{
									BitmapImage pThumbImage = new BitmapImage();

									using (FileStream pFileStream = File.OpenRead(pTempFile))
									{
										pThumbImage.BeginInit();
										pThumbImage.CacheOption = BitmapCacheOption.OnLoad;
										pThumbImage.StreamSource = pFileStream;
										pThumbImage.EndInit();
									}

									recInfo.UpdateThumbnailFromImage(pThumbImage);

									BBUtils.TryDeleteFile(pTempFile);
								}
								else
								{
									BBLog.Error(MethodInfo.GetCurrentMethod(), "ExportFirstFrameAsBitmap failed");
								}

								app.recordsList.Add(recInfo);
								result = true;
							}
							else
							{
								BBLog.Error(MethodInfo.GetCurrentMethod(), "pFBRImportHelper.CanUse() returned false");
							}
						}
					}
					else
					{
						BBLog.Warning(MethodInfo.GetCurrentMethod(), "File already exists in recordsList");
					}
				}
				else
				{
					BBLog.Error(MethodInfo.GetCurrentMethod(), "File doesn't exist");
				}
			}
			catch (Exception ex)
			{
				BBLog.Exception(MethodInfo.GetCurrentMethod(), ex);
			}

			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", result);

			return result;
		}

		/// <summary>
		/// Adds a chosen video to the recordings once per path (a ".fbr" through
		/// AddFB5VideoToRecordings), then saves the list and refreshes the tiles.
		/// </summary>
		public void ImportVideo(string path)
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter, path: {0}", path);

			bool added;
			if (Path.GetExtension(path).ToLower() == ".fbr")
			{
				added = AddFB5VideoToRecordings(path);
			}
			else if (added = app.recordsList.Files.All(x => !BBUtils.PathsEqual(x.Path, path)))
			{
				FBRecordInfo recInfo = new FBRecordInfo(path) { Title = Path.GetFileNameWithoutExtension(path), Status = FBRecordStatus.Ready };
				recInfo.CreateCache();
				app.recordsList.Add(recInfo);
			}

			if (added)
			{
				app.recordsList.Save(false);
				// Merge rather than rebuild, so existing tiles keep their place.
				UpdateRecordsList(fullUpdate: false);
			}

			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", added);
		}

		/// <summary>
		/// True only when the file's recording mode reads as Movie.
		/// </summary>
		public static bool CheckFB5VideoSupported(string path)
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter path: {0}", path);

			TFBRRecordingModeCore recMode = FBEditorWrappersAndHelpers.TFBRImportHelper.GetFBRRecordingMode(path);

			BBLog.Info(MethodInfo.GetCurrentMethod(), "recMode: {0}", recMode);

			bool result = recMode == TFBRRecordingModeCore.Movie;

			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", result);

			return result;
		}

		/// <summary>
		/// Scans for .fbr files on a worker thread while ImportingVideos is true, adds each new one
		/// and saves once if any were added. After the await it refreshes the tiles with a merge,
		/// then returns whether anything was added.
		/// </summary>
		public async Task<bool> ImportFB5Videos()
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

			ImportingVideos = true;

			bool result = await Task.Run(() =>
			{
				List<string> lDirs = new List<string>();

				string FlashBack5MoviesFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "FlashBack Movies");

				if (Directory.Exists(FlashBack5MoviesFolder))
				{
					lDirs.Add(FlashBack5MoviesFolder);
				}

				// Each matching recorder XML file may name two more folders: the directory of
				// RecordFileName, and LastOpenFileFolder.
				string FlashBack5Path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Northwind");

				if (Directory.Exists(FlashBack5Path))
				{
					foreach (string file in Directory.EnumerateFiles(FlashBack5Path, "FlashBack5* Recorder.xml"))
					{
						try
						{
							XDocument pXMLSave = XDocument.Load(file);

							// Expected shape: root, its first child element, then that element's
							// first child holding elements with a Name attribute. A failure
							// reading one file skips only that file.
							XElement pSettings = pXMLSave.Root.FirstNode as XElement;

							XElement pXMLVariables = pSettings.FirstNode as XElement;

							FlashBack5MoviesFolder = Path.GetDirectoryName(pXMLVariables.Elements().FirstOrDefault(x => x.Attribute("Name").Value == "RecordFileName").Value);

							if (Directory.Exists(FlashBack5MoviesFolder))
							{
								lDirs.Add(FlashBack5MoviesFolder);
							}

							FlashBack5MoviesFolder = pXMLVariables.Elements().FirstOrDefault(x => x.Attribute("Name").Value == "LastOpenFileFolder").Value;

							if (Directory.Exists(FlashBack5MoviesFolder))
							{
								lDirs.Add(FlashBack5MoviesFolder);
							}
						}
						catch
						{
						}
					}
				}

				List<string> lFilePaths = new List<string>();

				foreach (string path in lDirs)
				{
					lFilePaths.AddRange(Directory.EnumerateFiles(path, "*.fbr"));
				}

				bool bSave = false;

				// Distinct drops exact repeats across folders; AddFB5VideoToRecordings still
				// rejects paths already listed, compared with PathsEqual.
				foreach (string path in lFilePaths.Distinct())
				{
					bSave |= AddFB5VideoToRecordings(path);
				}

				if (bSave) app.recordsList.Save(false);

				return bSave;
			});

			if (result)
			{
				UpdateRecordsList(fullUpdate: false);
			}

			ImportingVideos = false;

			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", result);

			return result;
		}

		/// <summary>
		/// On a worker thread, reads another records list from a JSON file under ApplicationData
		/// and copies its Ready entries whose video exists and whose path is not yet listed;
		/// project paths are not carried over. It saves once and refreshes with a merge if anything
		/// was imported.
		/// </summary>
		public async Task<bool> ImportEx6Videos()
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

			ImportingVideos = true;

			bool result = await Task.Run(() =>
			{
				string dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Northwind Labs", "FlashbackExpress6");
				string recListFile = Path.Combine(dataFolder, "RecordsList.json");
				string oldThumbPath = Path.Combine(dataFolder, "RecordThumbs");

				FBRecordsList ex6RecordsList = null;

				if (File.Exists(recListFile))
				{
					try
					{
						BBLog.Info(MethodInfo.GetCurrentMethod(), "File exists, load RecordsList");

						string json;

						using (StreamReader sr = new StreamReader(recListFile, System.Text.Encoding.UTF8, false))
						{
							json = sr.ReadToEnd();
						}

						// A missing or unreadable file leaves ex6RecordsList null, so nothing is
						// imported and the result is false.
						ex6RecordsList = Newtonsoft.Json.JsonConvert.DeserializeObject<FBRecordsList>(json);
					}
					catch (Exception ex)
					{
						BBLog.Exception(MethodInfo.GetCurrentMethod(), ex);
						BBLog.Error(MethodInfo.GetCurrentMethod(), "Failed reading RecordsList");
					}
				}

				bool imported = false;

				if (ex6RecordsList != null)
				{
					foreach (FBRecordInfo recInfo in ex6RecordsList.Files)
					{
						if (recInfo.Status == FBRecordStatus.Ready //Skip deleted
							&& File.Exists(recInfo.Path)
							&& app.recordsList.Files.All(x => !BBUtils.PathsEqual(x.Path, recInfo.Path)))
						{
							FBRecordInfo recordInfo = new FBRecordInfo()
							{
								Id = recInfo.Id,
								SequenceId = recInfo.SequenceId,
								Title = recInfo.Title,
								Path = recInfo.Path,
								CreationTime = recInfo.CreationTime,
								LastAccessTime = recInfo.LastAccessTime,
								Status = recInfo.Status,
								Duration = recInfo.Duration,
								FPS = recInfo.FPS,
								Width = recInfo.Width,
								Height = recInfo.Height,
								ThumbId = recInfo.ThumbId
							};

							// The thumbnail is copied under the same ThumbId into this app's
							// thumbs folder. A failed copy, including one whose target file
							// already exists, is logged and the entry is still added.
							string thumbPath = Path.Combine(oldThumbPath, recInfo.ThumbId + ".jpg");

							if (File.Exists(thumbPath))
							{
								try
								{
									File.Copy(thumbPath, Path.Combine(FBRecordsList.GetThumbsPath(), recordInfo.ThumbId + ".jpg"));
								}
								catch (Exception ex)
								{
									BBLog.Exception(MethodInfo.GetCurrentMethod(), ex);
									BBLog.Error(MethodInfo.GetCurrentMethod(), "Failed copy thumbnail");
								}
							}

							app.recordsList.Add(recordInfo);
							imported = true;
						}
					}
				}

				if (imported) app.recordsList.Save(false);

				return imported;
			});

			if (result)
			{
				UpdateRecordsList(fullUpdate: false);
			}

			ImportingVideos = false;

			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", result);

			return result;
		}
	}
}
