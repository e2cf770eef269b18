/*
 * Empty class with no members, so it carries no data or behavior.
 */
namespace FBEditorControls
{
    public class VideoPlayerOpenParams
    {
    }
}
