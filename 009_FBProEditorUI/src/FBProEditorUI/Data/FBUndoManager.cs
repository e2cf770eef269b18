/*
 * Keeps the project's undo history as a list of saved states held in the project settings, with
 * the current position stored there as well. Each state item's FileName keys three files: the core
 * editor state, the editor UI state and the segments state. SaveState writes a new core state,
 * drops any redo branch and appends the new item. LoadState restores a state and resets the cached
 * UI and segments data. DeleteState removes an item, shifts the current index, and deletes media
 * and cache files that no remaining state uses. SaveEditorState and SaveSegmentsState write the
 * in-memory UI and segment data into the current state's files.
 */
using PrideVex;
using BBCustomControlsNew;
using BBLogLibraryCore;
using FBEditorCore;
using FBEditorWrappersAndHelpers;
using FBProEditorUI.MovieObjects;
using FBTypesCore;
using FBUtils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;


namespace FBProEditorUI.Data
{
	public class FBUndoManager
	{		
		private VideoEditorCore EditorCore;

		private const int MaxUndoStates = int.MaxValue;

		private FBProjectSettings fbProject
		{
			get
			{
				return EditorCore.fbProjectSettings;
			}
		}

		/// <summary>
		/// Stored in the project settings rather than here, so the position persists with the
		/// project's state list.
		/// </summary>
		public int CurrentStateIndex
		{
			get
			{
				return fbProject.CurrentState;
			}
			set
			{
				fbProject.CurrentState = value;
			}
		}

		public bool CanUndo
		{
			get
			{
				return CurrentStateIndex > 0;
			}
		}

		public bool CanRedo
		{
			get
			{
				// True only while states exist after the current one, for example index 1 of 4
				// states.
				return CurrentStateIndex < StatesCount - 1;
			}
		}

		FBEditorState _EditorState;
		public FBEditorState CurrentEditorState
		{
			get
			{
				// Lazily creates an empty editor state until LoadState supplies one read from
				// disk.
				if (_EditorState == null)
				{
					_EditorState = new FBEditorState();
				}
				return _EditorState;
			}
		}

		TSegmentsManager _SegmentsManager;
		public TSegmentsManager CurrentSegmentsManager
		{
			get
			{
				if (_SegmentsManager == null)
				{
					// Loads the current state's saved segments first and falls back to a new
					// manager when no index is set or no segments file could be read.
					if (CurrentStateIndex >= 0)
					{
						_SegmentsManager = GetSegmentsManager(CurrentStateIndex);
					}
					if (_SegmentsManager == null)
					{
						_SegmentsManager = new TSegmentsManager(EditorCore.FBSceneCore, true);
					}
				}
				return _SegmentsManager;
			}
		}

		public FBStateItem CurrentState
		{
			get
			{
				return GetState(CurrentStateIndex);
			}
		}

		public int StatesCount
		{
			get
			{
				return fbProject.StateList.Count;
			}
		}

		#region GetState

		private FBStateItem GetState(int state)
		{
			if (state < 0 || state >= StatesCount)
			{
				BBLog.Error(MethodBase.GetCurrentMethod(), string.Format("Exit with null, incorrect state {0}", state));
				return null;
			}
			return fbProject.StateList[state];
		}

		private FBEditorState GetEditorState(int state)
		{
			if (state < 0 || state >= StatesCount)
			{
				BBLog.Error(MethodBase.GetCurrentMethod(), string.Format("Exit with null, incorrect state {0}", state));
				return null;
			}
			// Editor state is kept in its own file, derived from the state item's FileName.
			return fbProject.LoadEditorState(fbProject.StateList[state].FileName);
		}


		private TSegmentsManager GetSegmentsManager(int state)
		{
			if (state < 0 || state >= StatesCount)
			{
				BBLog.Error(MethodBase.GetCurrentMethod(), string.Format("Exit with null, incorrect state {0}", state));
				return null;
			}

			var bytes = fbProject.LoadSegmentsState(fbProject.StateList[state].FileName);
			if (bytes != null)
			{
				var manager = new TSegmentsManager(EditorCore.FBSceneCore, false);
				manager.SetState(bytes);
				// An integrity failure is only logged; the manager is still returned and used.
				if (!manager.CheckIntegrity())
				{
					BBLog.Error(MethodBase.GetCurrentMethod(), "CheckIntegrity failed");
				}
				return manager;
			}
			return null;
		}

		private IEnumerable<FBEditorState> GetAllEditorStates()
		{
			// Deferred: each enumeration loads every state's editor file from disk again, and
			// loads that fail come back as null.
			return fbProject.StateList.Select(x => fbProject.LoadEditorState(x.FileName));
		}
		#endregion GetState

		#region UI
		public FBUndoManager(VideoEditorCore editorCore)
		{
			EditorCore = editorCore;
		}
		#endregion

		#region FB Operations
		/// <summary>
		/// Loads state from file
		/// </summary>
		public bool LoadState(int state)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter state: {0}", state);
			var res = false;
			var stateItem = GetState(state);
			if (stateItem != null)
			{
				// The index and caches change only after the core load succeeds, so a failed load
				// leaves the current position as it was.
				res = EditorCore.FBEditorCore.LoadState(fbProject.ProjectFolder, fbProject.GetStateFilePath(stateItem.FileName));
				if (res)
				{
					CurrentStateIndex = state;
					_EditorState = GetEditorState(state);
					// Cleared so that CurrentSegmentsManager lazily reloads the segments saved
					// with the newly loaded state.
					_SegmentsManager = null;
				}
				else
				{
					BBLog.Error(MethodBase.GetCurrentMethod(), "FBEditorCore.LoadState failed");
				}
			}
			else
			{
				BBLog.Error(MethodBase.GetCurrentMethod(), "Failed getting state");
			}
			BBLog.Info(MethodBase.GetCurrentMethod(), string.Format("Exit with {0}", res));
			return res;
		}

		/// <summary>
		/// Adds new state to the list. 
		/// All previous states (after current) will be deleted
		/// </summary>
		public bool SaveState(string info, IEnumerable<string> keepMedia = null)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
			// Names have minute resolution, so a second save in the same minute gets the suffix
			// _1, the next _2, and so on, until no state file with that name exists.
			var time = DateTime.Now.ToString("yyyy-MM-dd HH_mm");
			string name = time;
			var i = 1;
			while (File.Exists(fbProject.GetStateFilePath(name)))
			{
				name = string.Format("{0}_{1}", time, i);
				++i;
			}
			var res = EditorCore.FBEditorCore.SaveState(fbProject.GetStateFilePath(name));
			if (res)
			{
				// Truncates the redo branch. The new item is not yet in the list during these
				// deletions, so its media is not counted as in use; keepMedia lets the caller keep
				// those files.
				while (CurrentStateIndex + 1 < StatesCount)
				{
					DeleteState(CurrentStateIndex + 1, keepMedia);
				}
				var item = new FBStateItem()
				{
					FileName = name,
					Info = info,
				};
				fbProject.StateList.Add(item);

				// After the truncation the current index is the last item, so incrementing it
				// points at the item just appended.
				++CurrentStateIndex;

				while (StatesCount > MaxUndoStates)
				{
					DeleteState(0);
				}
			}
			else
			{
				BBLog.Error(MethodBase.GetCurrentMethod(), "FBEditorCore.SaveState failed");
			}
			BBLog.Info(MethodBase.GetCurrentMethod(), string.Format("Exit with {0}", res));
			return res;
		}

		public void CleanupStates()
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
			// First drops every state after the current one, then repeatedly drops index 0. With 5
			// states and current 4, the index falls 4, 3, 2, 1, 0, leaving only the current state.
			while (CurrentStateIndex + 1 < StatesCount)
			{
				DeleteState(CurrentStateIndex + 1);
			}
			while (StatesCount > 1)
			{
				DeleteState(0);
			}
			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}

		/// <summary>
		/// Removes state from the list with files it uses
		/// </summary>
		private void DeleteState(int stateIndex, IEnumerable<String> keepMedia = null)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
			if (stateIndex < 0 || stateIndex >= StatesCount)
			{
				BBLog.Warning(MethodBase.GetCurrentMethod(), string.Format("Exit incorrect stateIndex {0}", stateIndex));
				return;
			}
			var obsolete = GetState(stateIndex);
			// Read before RemoveAt, because afterwards this index refers to a different item.
			var editorState = GetEditorState(stateIndex);

			fbProject.StateList.RemoveAt(stateIndex);
			// Keeps the index on the same item when an earlier state is removed (current 3, delete
			// 0, gives 2) and moves it back by one when the current state itself is removed.
			if (CurrentStateIndex >= stateIndex)
			{
				--CurrentStateIndex;
			}

			// Enumerated only after RemoveAt, so the deleted state's own editor state is not
			// counted among the states still in use.
			var allEditorStates = GetAllEditorStates().Where(x => x != null);

			var allMedia = allEditorStates
				.SelectMany(x => x.MediaInUse)
				.Select(x => x.FileName)
				.Union(keepMedia ?? new String[0])
				.Distinct()
				.ToArray();

			// Deletes non-permanent media that no remaining state uses and that keepMedia does not
			// list, removing both the file and its entry; ToArray lets the list change inside the
			// loop.
			foreach (var item in fbProject.MediaList.Where(x => !x.IsPermanent && !allMedia.Contains(x.FileName)).ToArray())
			{
				BBUtils.TryDeleteFile(fbProject.GetMediaPath(item.FileName));
				fbProject.MediaList.Remove(item);
			}
			if (editorState != null)
			{
				var allCache = allEditorStates
					.SelectMany(x => x.CacheInUse)
					.Select(x => x.FileName)
					.Distinct()
					.ToArray();
				// Only cache files used by the deleted state are candidates, and any of them still
				// used by another state are kept.
				foreach (var cacheName in editorState.CacheInUse.Select(x => x.FileName).Except(allCache).ToArray())
				{
					BBUtils.TryDeleteFile(fbProject.GetCacheFilePath(cacheName));
				}
			}
			BBUtils.TryDeleteFile(fbProject.GetStateFilePath(obsolete.FileName));
			BBUtils.TryDeleteFile(fbProject.GetEditorStateFilePath(obsolete.FileName));
			BBUtils.TryDeleteFile(fbProject.GetSegmentsStateFilePath(obsolete.FileName));
			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}

		/// <summary>
		/// Saves editor state
		/// </summary>
		public bool SaveEditorState(bool saveUIPropertiesOnly = false)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, saveUIPropertiesOnly: {0}", saveUIPropertiesOnly);
			var res = false;
			if (CurrentState?.FileName != null)
			{
				var editorState = CurrentEditorState;
				if (saveUIPropertiesOnly)
				{
					// Reloads the saved editor state and copies only Position and ScrollPosition
					// into it, so other in-memory changes are not written. If the reload fails,
					// the whole in-memory state is saved instead.
					var state = GetEditorState(CurrentStateIndex);
					if (state != null)
					{
						state.Position = CurrentEditorState.Position;
						state.ScrollPosition = CurrentEditorState.ScrollPosition;
						editorState = state;
					}
					else
					{
						BBLog.Error(MethodBase.GetCurrentMethod(), "Failed loading current state to update UI properties only");
					}
				}
				res = fbProject.SaveEditorState(CurrentState.FileName, editorState);
			}
			else
			{
				BBLog.Error(MethodBase.GetCurrentMethod(), "No current state");
			}
			BBLog.Info(MethodBase.GetCurrentMethod(), string.Format("Exit with {0}", res));
			return res;
		}

		public bool SaveSegmentsState()
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
			bool res = false;
			if (CurrentState?.FileName != null)
			{
				// Accessing CurrentSegmentsManager may first load or create the manager before its
				// state is serialized.
				res = fbProject.SaveSegmentsState(CurrentState.FileName, CurrentSegmentsManager.GetState());
			}
			else
			{
				BBLog.Error(MethodBase.GetCurrentMethod(), "No current state");
			}
			BBLog.Info(MethodBase.GetCurrentMethod(), string.Format("Exit with {0}", res));
			return res;
		}
		#endregion FB Operations
	}
}
