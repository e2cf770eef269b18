/*
 * Keeps a linear history of snapshots with a cursor pointing at the current one. CreateUndo drops
 * any redo entries past the cursor before appending, while Undo and Redo only move the cursor.
 * Every change of cursor or list calls OnPropertyChanged for Current, HasUndo and HasRedo.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace PrideVex
{
    public class BBUndoManager<T> : BBModelBase
    {
        public T Current {
            get { 
                // With an empty history the index is -1, so Current yields default(T).
                if (undoIndex < 0 || undoIndex >= undoList.Count)
                {
                    return default(T);
                }
                return undoList[undoIndex]; 
            }
        }

        protected List<T> undoList = new List<T>();
        protected int undoIndex = -1;

        /// <summary>
        /// Index 0 is the oldest snapshot and the cursor cannot move below it, so a single entry
        /// means no undo.
        /// </summary>
        public bool HasUndo => undoIndex > 0;
        public bool HasRedo => undoIndex < (undoList.Count - 1);

        public BBUndoManager()
        {

        }
        public BBUndoManager(T initial)
        {
            CreateUndo(initial);
        }

        protected void UpdateAllProperties()
        {
            OnPropertyChanged("Current");
            OnPropertyChanged("HasUndo");
            OnPropertyChanged("HasRedo");
        }

        public void CreateUndo(T undoItem)
        {
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Enter", new object[0]);
            // Example: with list A,B,C and the cursor on B, the cursor moves to 2, C is removed
            // and D is inserted. This gives A,B,D with no redo left.
            undoIndex++;
            undoList.RemoveRange(undoIndex, undoList.Count - undoIndex);
            undoList.Insert(undoIndex, undoItem);
            UpdateAllProperties();
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit", new object[0]);
        }
        public bool Undo()
        {
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Enter", new object[0]);
            bool ret = false;
            if (HasUndo)
            {
                undoIndex--;
                UpdateAllProperties();
                ret = true;
            }
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", new object[] { ret });
            return ret;
        }
        public bool Redo()
        {
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Enter", new object[0]);
            bool ret = false;
            if (HasRedo)
            {
                undoIndex++;
                UpdateAllProperties();
                ret = true;
            }
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", new object[] { ret });
            return ret;
        }
        public void Reset(T initial)
        {
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Enter", new object[0]);
            // Resetting the index to -1 lets CreateUndo place the initial snapshot at index 0.
            undoList.Clear();
            undoIndex = -1;
            CreateUndo(initial);
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit", new object[0]);
        }
    }
}
