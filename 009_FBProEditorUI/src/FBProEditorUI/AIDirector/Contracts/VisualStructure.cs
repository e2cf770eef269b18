/*
 * Enumerations for callout kinds, mouse buttons and mouse event types, each numbered from 0.
 */
namespace FBProEditorUI.AIDirector.Contracts
{
    public enum CalloutKind
    {
        HotkeyBadge,
        ClickIndicator,
    }

    public enum MouseButton
    {
        Left,
        Right,
        Middle,
    }

    public enum MouseEventType
    {
        Move,
        Click,
        DoubleClick,
    }
}
