/*
 * Base for undo records; only subclasses can set ItemKind.
 */
namespace FBProRecorderUI
{
    public abstract class UndoItem {
        public UndoItemKind ItemKind {get; protected set;}
        protected UndoItem() { }
    }
}
