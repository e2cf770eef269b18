/*
 * Stores an image movie object's corner radius as a change-notifying property on the shared visual
 * base, and resets it to zero whenever the base defaults are applied.
 */
using PrideVex;
using System.Windows;
using System.Windows.Media.Imaging;

namespace FBProEditorUI.MovieObjects
{
	public class MOImage : MOVisualBase
	{
		private double _CornerRadiusNum;

		[Newtonsoft.Json.JsonIgnore]
		public BitmapSource SourceImage
		{
			get 
			{
				return null; 
			}
		}

		public double CornerRadiusNum
		{
			get { return _CornerRadiusNum; }
			set
			{
				SetProperty(ref _CornerRadiusNum, value);
			}
		}

		public override void SetDefault()
		{
			base.SetDefault();
			CornerRadiusNum = 0;
		}

		public override void Scale(double? timePos, double scale)
		{
			base.Scale(timePos, scale);
		}
	}
}
