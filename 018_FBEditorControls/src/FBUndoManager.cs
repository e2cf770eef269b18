using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FBUtils;

namespace FBEditorControls
{
    /// <summary>
    /// Keeps a linear undo history of project snapshots; the list and current index live in the
    /// project settings, so they persist with the project.
    /// </summary>
    public class FBUndoManager
    {
        private VideoEditorCore EditorCore;
        /// <summary>
        /// Never assigned here, so it stays 0 and the trimming branch in SaveState does not run
        /// unless set elsewhere.
        /// </summary>
        private int MaxUndoStates;//0- unlimited

        private FBProjectSettings fbProject {  get { return EditorCore.fbProjectSettings; } }

        public int CurrentStateIndex  {
			get { return fbProject.CurrentState; }
			set { fbProject.CurrentState = value; }
        }

        public bool CanUndo { get { return CurrentStateIndex > 0; } }
        /// <summary>
        /// With an empty list Count - 1 is -1, so CanRedo is false for any non-negative index.
        /// </summary>
        public bool CanRedo { get { return CurrentStateIndex < fbProject.StateList.Count - 1; } }

        private FBEditorState _EditorState;
        public FBEditorState CurrentEditorState {
            get {
                // Created lazily so callers always get an object, even before any state has been
                // loaded.
                if (_EditorState == null)
                    _EditorState = new FBEditorState();
                return _EditorState;
            }
        }

        public FBStateItem CurrentState { get { return GetState(CurrentStateIndex); } }

        public int StatesCount { get { return fbProject.StateList.Count; } }

        private FBStateItem GetState(int state)
        {
            // Out-of-range indexes are logged and return null instead of throwing; callers must
            // check for null.
            if (state < 0 || state >= StatesCount )
            {
                BBLogLibraryCore.BBLog.Error(MethodBase.GetCurrentMethod(), string.Format("Exit with null, incorrect state {0}", state));
                return null;
            }

            return fbProject.StateList[state];
        }

        private FBEditorState GetEditorState(int state)
        {
            if (state < 0 || state >= StatesCount)
            {
                BBLogLibraryCore.BBLog.Error(MethodBase.GetCurrentMethod(), string.Format("Exit with null, incorrect state {0}", state));
                return null;
            }

            return fbProject.LoadEditorState(fbProject.StateList[state].FileName);
        }


        public FBUndoManager(VideoEditorCore editorCore)
        {
            this.EditorCore = editorCore;
        }

		public bool LoadState(int state)
		{
			BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			bool res = false;

			var fbstate = GetState(state);
			if (fbstate != null)
			{
				// The index and editor state are updated only after the core reports success, so a
				// failed load leaves the current state unchanged.
				res = EditorCore.FBEditorCore.LoadState(fbProject.ProjectFolder, fbProject.GetStateFilePath(fbstate.FileName), null);
				if (res)
				{
					CurrentStateIndex = state;
					_EditorState = GetEditorState(state);

				}
				else
					BBLogLibraryCore.BBLog.Error(MethodBase.GetCurrentMethod(), "FBEditorCore.LoadState failed");
			}
			else
			{
				BBLogLibraryCore.BBLog.Error(MethodBase.GetCurrentMethod(), "Failed getting state");
			}


			BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), string.Format("Exit with {0}", res));

			return res;
		}

        /// <summary>
        /// Сохранить состояние в файл состояния из EditorCore
        /// </summary>
        public bool SaveState(IEnumerable<string> keepMedia = null)
        {
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            bool res = false;

			//Создать имя файла + дату-время
			string baseFileName = DateTime.Now.ToString("yyyy-MM-dd HH_mm");
			string fileName = baseFileName;

			//Если файл существует добавить к базовому названию _x
			int i = 1;
			while (System.IO.File.Exists(fbProject.GetStateFilePath(fileName)))
			{
				fileName = string.Format("{0}_{1}", baseFileName, i);
				i++;
			}

            // Nothing in the history changes if the core fails to write the snapshot.
            res = EditorCore.FBEditorCore.SaveState(fbProject.GetStateFilePath(fileName), null);
            if (res)
			{
                FBStateItem stateItem = new FBStateItem { FileName = fileName };
                //Очистить очередь последующих состояний
                while (CurrentStateIndex + 1 < StatesCount)
                {
                    // Saving after an undo discards the redo branch. Each DeleteState call also
                    // deletes files, so this has to run before the new item is added; keepMedia
                    // keeps the media of the new state, which is not in the list yet.
                    DeleteState(CurrentStateIndex + 1, keepMedia);
                }

                //Добавить новое состояние в очередь
                fbProject.StateList.Add(stateItem);
                // Starting from an empty list the index goes from -1 to 0. That assumes the
                // project starts with CurrentState = -1.
                CurrentStateIndex++;

                //Удалить лишние состояния если ограничено максимальное количество состояний
                if (MaxUndoStates > 0)
                {
                    while (StatesCount > MaxUndoStates)
                    {
                        // Dropping the oldest state shifts every index down, and DeleteState
                        // lowers CurrentStateIndex to match.
                        DeleteState(0);
                    }
                }
            }
            else
                BBLogLibraryCore.BBLog.Error(MethodBase.GetCurrentMethod(), "FBEditorCore.SaveState failed");

            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), string.Format("Exit with {0}", res));

            return res;
        }

        /// <summary>
        /// Удалить состояние из списка состояний 
        /// </summary>
        private void DeleteState(int stateIndex, IEnumerable<string> keepMedia = null)
        {
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (stateIndex < 0 || stateIndex >= StatesCount)
            {
                BBLogLibraryCore.BBLog.Warning(MethodBase.GetCurrentMethod(),
                    string.Format("Exit incorrect stateIndex {0}", stateIndex));
                return;
            }

            // The item is captured before RemoveAt because its file names are still needed for the
            // deletes at the end.
            FBStateItem stateItem = GetState(stateIndex);


            //Удаляем информацию о состоянии из очереди
            fbProject.StateList.RemoveAt(stateIndex);
            //Если удалили до текущего, то корректируем индекс текущего состояния
            if (CurrentStateIndex >= stateIndex)
                CurrentStateIndex--;

            //Формируем список используемых медиа-файлов из keepMedia и из состояний, которые по-прежнему существуют в очереди состояний
            var list = keepMedia?.ToList() ?? new List<string>();
            foreach (var item in fbProject.StateList)
            {
                // Every remaining state's editor file is reloaded, so a delete costs O(states)
                // reads. A media file survives if any remaining state uses it.
                list = list.Union(fbProject.LoadEditorState(item.FileName).MediaInUse.Select(x => x.FileName)).ToList();
            }

            //Удаляем из папки все файлы которые больше не используются
            foreach (var item in fbProject.MediaList.Where(x => !(x.IsPermanent)&&(!list.Contains(x.FileName))).ToList())
            {
                PrideVex.BBUtils.TryDeleteFile(fbProject.GetMediaPath(item.FileName));
                fbProject.MediaList.Remove(item);
            }


            //Удаляем из папки фаил состояния и фаил доп. информации состояния
            PrideVex.BBUtils.TryDeleteFile(fbProject.GetStateFilePath(stateItem.FileName));
            PrideVex.BBUtils.TryDeleteFile(fbProject.GetEditorStateFilePath(stateItem.FileName));

            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Сохранить информацию о состоянии
        /// </summary>
        public bool SaveEditorState()
        {
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            bool res = false;

            // The null-conditional covers both an invalid index, where CurrentState is null, and
            // an item with no file name.
            if (CurrentState?.FileName != null)
                res = fbProject.SaveEditorState(CurrentState.FileName, CurrentEditorState);
            else
                BBLogLibraryCore.BBLog.Error(MethodBase.GetCurrentMethod(), "No current state");

            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), string.Format("Exit with {0}", res));

            return res;
        }

    }
}
