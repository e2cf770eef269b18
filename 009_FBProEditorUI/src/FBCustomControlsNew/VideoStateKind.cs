#if NETCOREAPP
namespace FBCustomControlsNew
#else
namespace FBProEditorUI.Controls
#endif
{
    public enum VideoStateKind
    {
        Opened,
        Closed,
        BeforePlay,
        Play,
        Stop,
        Complete,
        BeforeSeek,
        AfterSeek,
        UpdatePanel
    }
}
