/*
 * Adds a language string to the shared MOBase data for subtitle objects.
 */
namespace FBProEditorUI.MovieObjects
{

    public class MOSubtitle : MOBase
    {

        #region Language

        public string Language { get; set; }

        #endregion

    }
}
