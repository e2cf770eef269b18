/*
 * Holds the editor's saved preferences (window placement, volumes, folders, microphone options,
 * reader and graphics choices, info-message flags) and owns a media library whose storage folder
 * is resolved under the settings location. The constructor creates the library before calling
 * Reset, because Reset writes the library's storage path. Load reads the JSON file through the
 * base class, stamps the running version, and swaps any saved project or export folder that no
 * longer exists for the default. Save writes back to the same file name that Load reads.
 */
using PrideVex;
using BBLogLibraryCore;
using FBTypesCore;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using FBMediaInfoCore;
using Newtonsoft.Json;
using System.Reflection;

namespace FBUtils
{
	[Serializable]
	public class FBEditorSettings : FBSettings
	{
		public WindowState MainWindowState;
        public Rect MainWindowRect;

		public double MasterVolume;
		public double TimelineScale;

		public string ProjectsFolder;
		public string ExportPath;

		public bool Download4KVideo;
		public bool ShowCreditsInfoMessage;

		public FBMediaLibrary MediaLibrary;

		public string AudioMicEndpoint;
		public int AudioMicVolumeGainPercents;
		public bool AudioMicIsASIO;
		public bool AudioMicRemoveNoise;
		public bool AudioMicMuteTimeline;

		public int AudioAsioVolumePercents;

		public TMediaReaderProviderCore MediaReaderProvider;

		public TFBGraphicsManagerTypeCore GraphicsManagerType;
		public bool GMUseSurfacePool;

		public bool ShowTransitionsInfo;
		public bool ShowCursorInfo;
		public bool ShowZoomPanInfo;
		public bool ShowVoiceOverInfo;

		public HashSet<int> DontShowFeatures;

		public bool AutoApplyCursorSmooth;

		public bool AskIfOpenFullScreenVideoInAnEditor;
		public bool ShowDontAskCheckboxFullScreenVideoInAnEditor;

		static string LibraryFolderName = "Library";

		/// <summary>
		/// Tries the Videos folder first and falls back to Documents. It then appends a fixed
		/// application folder name, expands the result to a full path and tries to create it. If
		/// both special folders fail, this is only logged, and the combine still runs on whatever
		/// path came back.
		/// </summary>
		private string GetBaseDefaultPath()
		{
			// SpecialFolderOption.Create asks the system to make the folder if it is absent; the
			// Exists check below catches the case where that still fails.
			var result = Environment.GetFolderPath(System.Environment.SpecialFolder.MyVideos, Environment.SpecialFolderOption.Create);
			if (!Directory.Exists(result))
			{
				BBLog.Error(MethodBase.GetCurrentMethod(), "Failed accessing MyVideos folder: {0}", result);

				result = Environment.GetFolderPath(System.Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.Create);
				if (!Directory.Exists(result))
				{
					BBLog.Error(MethodBase.GetCurrentMethod(), "Failed accessing MyDocuments folder: {0}", result);
				}
			}


			result = System.IO.Path.Combine(result, "Flashback Express 7");
			result = System.IO.Path.GetFullPath(result);

			if (!Directory.Exists(result))
			{
				BBUtils.TryCreateDirectory(result);
			}

			return result;
		}

		/// <summary>
		/// Each call rebuilds the path from GetBaseDefaultPath, so it may also create the base
		/// folder.
		/// </summary>
		private void SetDefaultProjectsFolder()
		{
			var basefolder = GetBaseDefaultPath();
			ProjectsFolder = System.IO.Path.Combine(basefolder, "Projects");
			if (!Directory.Exists(ProjectsFolder))
			{
				BBUtils.TryCreateDirectory(ProjectsFolder);
			}
		}

		private void SetDefaultExportPath()
		{
			var path = System.IO.Path.Combine(GetBaseDefaultPath(), "Exports");
			ExportPath = path;
			if (!Directory.Exists(path))
			{
				BBUtils.TryCreateDirectory(ExportPath);
			}
		}

		public FBEditorSettings()
		{
			bool bResult = false;
            try
            {
                MediaLibrary = new FBMediaLibrary();

				// Reset calls SetStoragePath on MediaLibrary, so the library must already exist
				// here.
				Reset();
				bResult = true;
			}
			finally
			{
				// Reached only when creating the library or Reset threw; the base part is disposed
				// and the exception still propagates.
				if (!bResult)
				{
					base.Dispose(true);
				}
			}
    }

		/// <summary>
		/// Puts the preferences back to their defaults and recreates the default folders.
		/// DontShowFeatures becomes a new empty set, so every message that was dismissed before
		/// will show again.
		/// </summary>
		public void Reset()
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			MainWindowState = WindowState.Maximized;
			MainWindowRect = new Rect(0, 0, 0, 0);

			MasterVolume = 1.0;
			TimelineScale = 1.0;

			MediaReaderProvider = TMediaReaderProviderCore.TMediaReaderProviderFFMPEG;

			GraphicsManagerType = TFBGraphicsManagerTypeCore.AUTO;
			GMUseSurfacePool = false;

			MediaLibrary.SetStoragePath(GetPath(LibraryFolderName));
			// The same library folder path is resolved twice, once to store it and once to create
			// it on disk.
			BBUtils.TryCreateDirectory(GetPath(LibraryFolderName));

			Download4KVideo = false;
			ShowCreditsInfoMessage = true;

			AudioMicEndpoint = "";
			AudioMicVolumeGainPercents = 0;
			AudioMicIsASIO = false;
			AudioMicRemoveNoise = true;
			AudioMicMuteTimeline = false;

			AudioAsioVolumePercents = 100;

			ShowTransitionsInfo = true;
			ShowCursorInfo = true;
			ShowZoomPanInfo = true;
			ShowVoiceOverInfo = true;

			DontShowFeatures = new HashSet<int>();

			AutoApplyCursorSmooth = true;
			AskIfOpenFullScreenVideoInAnEditor = true;
			ShowDontAskCheckboxFullScreenVideoInAnEditor = true;

			SetDefaultProjectsFolder();
			SetDefaultExportPath();

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}

		/// <summary>
		/// checkLoad is passed straight to the base Save.
		/// </summary>
		public void Save(bool checkLoad = true)
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

			Save("EditorSettings.json", this, null, checkLoad);

			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}

		public static FBEditorSettings Load()
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

			// The cast relies on the base Load returning this type. Any version stored in the file
			// is then overwritten with the running application's version.
			FBEditorSettings obj = (FBEditorSettings)Load("EditorSettings.json", typeof(FBEditorSettings), null);
			obj.Version = BBUtils.GetApplicationVersion();

			// A saved folder that is missing, for example after deletion, falls back to the
			// default one under the Videos or Documents folder.
			if (!Directory.Exists(obj.ProjectsFolder))
			{
				obj.SetDefaultProjectsFolder();
			}

			if (!Directory.Exists(obj.ExportPath))
			{
				obj.SetDefaultExportPath();
			}

			// Items read from the file get their owner and storage folder back.
			obj.MediaLibrary.Init();
			obj.MediaLibrary.SetStoragePath(GetPath(LibraryFolderName));

			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");

			return obj;
		}

		[System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
		protected override void Dispose(bool bDisposing)
		{
			// On explicit disposal the library is released first, and the finally still disposes
			// the base part if that throws; the finalizer path disposes only the base part.
			if (bDisposing)
			{
				try
				{
					MediaLibrary?.Dispose();
				}
				finally
				{
					base.Dispose(true);
				}
			}
			else
			{
				base.Dispose(false);
			}
		}
	}
}
