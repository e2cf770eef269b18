/*
 * A Video visual whose frame is read live from the owning MovieObject's core rather than stored,
 * and which is left out of JSON serialization.
 */
using System.Windows.Media.Imaging;
using BBLogLibraryCore;
using FBUtils;
using Newtonsoft.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using FBEditorCore;
using FBMediaInfoCore;

namespace FBEditorControls.MovieObjects
{
    public class MOVideo : MOVisualBase
    {
        [JsonIgnore]
        public BitmapSource SourceImage
        {
            get
            {
                // Without an owner or core yet, the frame is null.
                if (Owner != null && Owner.moCore != null)
                {
                    return Owner.moCore.CurrentImage;
                }
                return null;
            }
        }

        protected override TFBMovieObjectType GetMOType() { return TFBMovieObjectType.Video; }
        protected override string GetTypeName()
        {
            return "Video";
        }
    }
}
