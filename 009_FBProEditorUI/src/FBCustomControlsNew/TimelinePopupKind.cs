using System.Windows;

#if NETCOREAPP
namespace FBCustomControlsNew
#else
namespace FBProEditorUI.Controls
#endif
{
    public enum TimelinePopupKind
    {
        Marker
    }
}
