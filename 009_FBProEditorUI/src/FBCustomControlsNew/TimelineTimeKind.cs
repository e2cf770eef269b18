#if NETCOREAPP
namespace FBCustomControlsNew
#else
namespace FBProEditorUI.Controls
#endif
{
    public enum TimelineTimeKind
    {
        PosChanged
    }
}
