/*
 * Image movie object whose SourceImage, excluded from JSON, is read from its owner's current
 * image, giving null when Owner is null.
 */
using FBEditorCore;
using System.Windows.Media.Imaging;
using Newtonsoft.Json;

namespace FBEditorControls.MovieObjects
{
    public class MOImage : MOVisualBase
    {
        [JsonIgnore]
        public BitmapSource SourceImage
        {
            get
            {
                return Owner?.moCore.CurrentImage;
            }
        }

        protected override TFBMovieObjectType GetMOType() => TFBMovieObjectType.TextImage;
        protected override string GetTypeName() => "Image";
    }
}
