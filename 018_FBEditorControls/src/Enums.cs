/*
 * Named option sets for editor commands, dialog events, export, timeline, video playback and
 * dragging of visual objects. VisualDragMode is internal, so it is only usable inside this
 * assembly.
 */
namespace FBEditorControls
{
    public enum CommandResult
    {
        Success, Cancelled, Failed
    }

    public enum FBexDialogEventKind
    {
        Show, Cancel, Ok, FormCustom
    }

    public enum FBexDialogExportEventKind
    {
        SizeOptionSwitch
    }

    public enum MoveVisualObjectDir
    {
        Left, Up, Right, Down
    }

    public enum SideDialogButtons
    {
        Close, OkCancel, OkCustom
    }

    public enum TimelinePopupKind
    {
        Marker
    }

    public enum TimelineTimeKind
    {
        PosChanged, SelectionChanged
    }

    public enum VideoStateKind
    {
        Opened, Closed, BeforePlay, Play, Stop, Complete, AfterSeek
    }

    internal enum VisualDragMode
    {
        Normal, ResizeLeft, ResizeRight
    }
}
