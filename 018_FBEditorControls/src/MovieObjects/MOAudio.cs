/*
 * Audio movie object that overrides the two MOBase hooks to report the Audio type and the name
 * "Audio".
 */
namespace FBEditorControls.MovieObjects
{
    public class MOAudio : MOBase
    {
        protected override FBEditorCore.TFBMovieObjectType GetMOType()
        {
            return FBEditorCore.TFBMovieObjectType.Audio;
        }

        protected override string GetTypeName()
        {
            return "Audio";
        }
    }
}
