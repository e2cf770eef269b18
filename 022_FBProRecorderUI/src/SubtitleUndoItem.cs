/*
 * Records one change to a subtitle list and replays it onto an FBSubtitlesHandler through Apply.
 * The change can be an insert, a removal, a replacement at an index, or a whole-list update. Items
 * are cloned both when recorded and when applied, so the stored copies never become the live list
 * entries and the same record can be applied more than once.
 */
using FBUtils;
using System.Collections.Generic;
using System.Linq;

namespace FBProRecorderUI {
    public  class SubtitleUndoItem : UndoItem {
        private int index;
        private List<SRTItem> items;
        public static SubtitleUndoItem CreateInsert(int Index, SRTItem Item) {
            return new SubtitleUndoItem() {
                ItemKind = UndoItemKind.Insert,
                index = Index,
                items = new List<SRTItem>(){Item.Clone()}
            };
        }

        /// <summary>
        /// Stores no items; Apply needs only the index, which must lie within the list.
        /// </summary>
        public static SubtitleUndoItem CreateRemove(int Index) {
            return new SubtitleUndoItem() {
                ItemKind = UndoItemKind.Remove,
                index = Index
            };
        }

        public static SubtitleUndoItem CreateChange(int Index, SRTItem Item) {
            return new SubtitleUndoItem() {
                ItemKind = UndoItemKind.Change,
                index = Index,
                items = new List<SRTItem>() { Item.Clone() }
            };
        }

        public static SubtitleUndoItem CreateUpdate(List<SRTItem> Items) {
            return new SubtitleUndoItem() {
                ItemKind = UndoItemKind.Update,
                items = Items.Select(x => x.Clone()).ToList()
            };
        }

        public void Apply(FBSubtitlesHandler subtitlesHandler) {
            switch (ItemKind) {
                case UndoItemKind.Insert:
                    // A fresh clone on each Apply keeps the stored copy separate from the entry
                    // now in the list.
                    subtitlesHandler.Items.Insert(index, items[0].Clone());
                    break;
                case UndoItemKind.Remove:
                    subtitlesHandler.Items.RemoveAt(index);
                    break;
                case UndoItemKind.Change:
                    subtitlesHandler.Items[index] = items[0].Clone();
                    break;
                case UndoItemKind.Update:
                    subtitlesHandler.UpdateItems(items.Select(x => x.Clone()).ToList());
                    break;
            }
        }
    }
}
