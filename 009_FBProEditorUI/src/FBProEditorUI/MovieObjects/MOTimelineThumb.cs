/*
 * Holds one timeline thumbnail for a video object, covering the samples after PrevSample up to and
 * including Sample. The constructor tries to fetch the bitmap at once. It then subscribes to the
 * thumb generator's ThumbUpdated event so that a thumb arriving later can fill Source. Reset
 * unsubscribes from that event.
 */
using System.Windows.Media.Imaging;
using PrideVex;
using BBLogLibraryCore;

namespace FBProEditorUI.MovieObjects
{
	public class MOTimelineThumb : BBModelBase
	{
		private MovieObjectVideo movieObject;

		private BitmapSource _Source;
		public long Sample { get; private set; }
		public long PrevSample { get; private set; }
		public BitmapSource Source { get { return _Source; } set { SetProperty(ref _Source, value); } }

		private double _Width;
		private double _Height;
		public double Width { get { return _Width; } set { SetProperty(ref _Width, value); } }
		public double Height { get { return _Height; } set { SetProperty(ref _Height, value); } }

		//////////////////////////////////////////////////////////////////////
		public MOTimelineThumb(MovieObjectVideo obj, long sample, long pervSample)
		{
			movieObject = obj;
			Sample = sample;
			PrevSample = pervSample;
			// Passing -1 marks a synchronous first attempt: the handler substitutes Sample for it
			// and skips logging.
			MovieObject_ThumbUpdated(-1);

			movieObject.ThumbGenerator.ThumbUpdated += MovieObject_ThumbUpdated;

			Width = movieObject.ThumbGenerator.ThumbWidth;
			Height = movieObject.ThumbGenerator.ThumbHeight;
		}

		//////////////////////////////////////////////////////////////////////

		public void Reset()
		{
			if (movieObject.ThumbGenerator != null)
			{
				movieObject.ThumbGenerator.ThumbUpdated -= MovieObject_ThumbUpdated;
			}
		}
		
		//////////////////////////////////////////////////////////////////////
		
		private void MovieObject_ThumbUpdated(long sample)
		{
			var sync = sample < 0;

			if (sample < 0)
			{
				sample = Sample;
			}

			// Loads only once, while Source is still null, and only when the updated sample lies
			// in (PrevSample, Sample]. With PrevSample 100 and Sample 200, an update for 150 calls
			// GetThumb, but one for 250 does not.
			if (_Source == null && sample > PrevSample && sample <= Sample)
			{
				if (!sync)
				{
					BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Thumbnail updated sample: {0}", sample);
				}
				
				Source = movieObject.GetThumb(Sample, PrevSample);
				if (Source != null && !sync)
				{
					BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Got thumbnail for sample: {0}, prev sample: {1}", Sample, PrevSample);
				}
			}
		}
	}
}
