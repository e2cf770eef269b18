#if NETCOREAPP
namespace FBCustomControlsNew
#else
namespace FBProEditorUI.Controls
#endif
{
    public enum TransitionKind
    {
        FadeIn,
        FadeOut,
        CrossFade
    }
}
