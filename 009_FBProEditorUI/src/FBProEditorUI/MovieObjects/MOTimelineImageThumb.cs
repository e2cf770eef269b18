/*
 * Exposes a movie object's image thumbnail bitmap, width and height as read-only properties,
 * reading each value from the wrapped object on every access.
 */
using System.Windows.Media.Imaging;
using PrideVex;

namespace FBProEditorUI.MovieObjects
{
	public class MOTimelineImageThumb : BBModelBase
	{
		private MovieObject movieObject;
			
		public BitmapSource Source { get { return movieObject.ImageThumbSource; } }
		public double Width { get { return movieObject.ImageThumbWidth; } }
		public double Height { get { return movieObject.ImageThumbHeight; } }

		//////////////////////////////////////////////////////////////////////
		
		public MOTimelineImageThumb(MovieObject obj)
		{
			movieObject = obj;
		}
	}
}
