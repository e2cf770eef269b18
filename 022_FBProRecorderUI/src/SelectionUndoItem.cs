/*
 * Records a selection's start and end as an Update undo entry; CreateChange builds the entry and
 * GetSelection hands both values back.
 */
namespace FBProRecorderUI
{
    public class SelectionUndoItem : UndoItem {
        private double selectionStart;
        private double selectionEnd;
        /// <summary>
        /// The pair is stored as given, with no check on the order of start and end.
        /// </summary>
        public static SelectionUndoItem CreateChange(double SelectionStart, double SelectionEnd) {
            return new SelectionUndoItem() {
                ItemKind = UndoItemKind.Update,
                selectionStart = SelectionStart,
                selectionEnd = SelectionEnd               
            };
        }

        public void GetSelection(out double SelectionStart, out double SelectionEnd) {
            SelectionStart = selectionStart;
            SelectionEnd = selectionEnd;
        }
    }
}
