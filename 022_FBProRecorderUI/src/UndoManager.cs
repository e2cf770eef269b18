using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using BBLogLibraryCore;
using System.Reflection;

namespace FBProRecorderUI
{
    /// <summary>
    /// Provides easy management of undo and redo of multiple items.
    /// Items are only of a single type, but any number of such items can be undone or redone repeatedly.
    /// Update undo items are superseded by any previous update undo items of the same type. Adding a new undo item erases all items
    /// that could still be redone.
    /// </summary>
    public class UndoManager : DependencyObject
    {
        /// <summary>
        /// Items is a list of items that can be undone or redone. It contains all items ever created with this type (except those items that have been reset)
        /// The index tells where we are in this list of items.
        /// Items with an index greater than the index will be erased when a new undo item is added
        /// </summary>
        private List<UndoItem> items = new List<UndoItem>();
        /// <summary>
        /// -1 means nothing can be undone. Otherwise it is the position of the item the next Undo
        /// applies. Items after it are the ones Redo can apply.
        /// </summary>
        private int index = -1;

        public delegate void ApplyEventHandler(Type type, UndoItem[] items, bool isRedo);
        /// <summary>
        /// Apply the required changes on the items passed. Parameters gives type of items and whether the items are a result of a Undo or Redo
        /// </summary>
        public event ApplyEventHandler ApplyEvent;

        /// <summary>
        /// This is a dependency property, so bindings to HasUndo and HasRedo update without manual
        /// notification.
        /// </summary>
        public static readonly DependencyProperty HasUndoProperty =
            DependencyProperty.Register("HasUndo", typeof(bool), typeof(UndoManager));
        public bool HasUndo
        {
            get { return (bool)GetValue(HasUndoProperty); }
            private set { SetValue(HasUndoProperty, value); }
        }

        public static readonly DependencyProperty HasRedoProperty =
           DependencyProperty.Register("HasRedo", typeof(bool), typeof(UndoManager));
        public bool HasRedo
        {
            get { return (bool)GetValue(HasRedoProperty); }
            private set { SetValue(HasRedoProperty, value); }
        }

        /// <summary>
        /// Creates a new undo item of the type of the item passed (undo, insert or delete)
        /// </summary>
        /// <param name="Item"></param>
        public void CreateUndo(UndoItem Item)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            //Any items that can be undone are reset (i.e. they form a list of undone items)
            if (index + 1 < items.Count)
            {
                // The redo tail is discarded. For example, with 5 items and index 2, positions 3
                // and 4 are removed before the new item is appended.
                items.RemoveRange(index + 1, items.Count - index - 1);
            }
            //Add new undo item
            items.Add(Item);
            index = items.Count - 1;
            HasUndo = true; //We can always undo now
            HasRedo = false; //We've added a new item, so there's no redo
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Undoes the last undo operation
        /// </summary>
        public void Undo()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            if (index >= 0)
            {
                //Check for any previous update undo items of the same type
                //If they exist, then these are used instead, all the updates are done in a go
                var previousIndex = index - 1;
                var itemType = items[index].GetType();
                // Walks back from index-1 and stops at the first Update item of the same type. The
                // walk never goes below position 1, so position 0 is never examined.
                for (; previousIndex > 0 && (items[previousIndex].GetType() != itemType || items[previousIndex].ItemKind != UndoItemKind.Update); previousIndex--) ;
                //Pass all items to Undo
                UndoItem[] undoItems = previousIndex >= 0 ? items.GetRange(previousIndex, index - previousIndex).Where(x => x.GetType() == itemType).ToArray() : new UndoItem[0];
                // Subscribers apply the change. The index moves afterwards, so a handler still
                // sees the pre-undo position.
                ApplyEvent?.Invoke(itemType, undoItems, false);

                // Only one step is consumed here, even when undoItems held several items.
                index--;
                HasUndo = index >= 0;
                HasRedo = true; //We can always redo
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
        
        /// <summary>
        /// Redoes the last undo operation
        /// </summary>
        public void Redo()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            if (index < items.Count - 1)
            {
                index++;
                //Redo the next undone item
                var itemType = items[index].GetType();
                // Redo replays exactly one item. It never gathers related Update items the way
                // Undo does.
                var undoItems = items.GetRange(index, 1).ToArray();
                ApplyEvent?.Invoke(itemType, undoItems, true);
                
                HasUndo = true; //We can always undo
                // Redo stays available until index reaches the last item.
                HasRedo = index < items.Count - 1;
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Resets all undo and redo items
        /// </summary>
        public void Reset()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            index = -1;
            // Setting the index to -1 with an empty list restores the constructed state, so both
            // flags must be false.
            items.Clear();
            HasUndo = false;
            HasRedo = false;
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Used to check if a view has undo items of a certain type and so that the view can enable or disable undo buttons
        /// </summary>
        /// <param name="type">
        /// Check if undo items of this type are available
        /// </param>
        /// <returns>
        /// Returns true if any items of this type are available
        /// </returns>
        public bool HasItemsOfType(Type type)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            // This checks the whole list, including items already undone, not just those before
            // index.
            bool itemsFound = items.Any(x => x.GetType() == type);
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", itemsFound);
            return itemsFound;
        }
    }
}
