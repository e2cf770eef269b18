/*
 * Classifies one media file as video, still image, audio or unknown, and records its duration,
 * frame rate and size from track information that is either passed in or read by a media reader.
 * Init picks the track. The first plain video track with more than one sample wins, and a webcam
 * track is used only when there is no such track. If neither exists, any track that isn't a mouse
 * pointer counts as a still image, and after that the first audio track supplies a duration.
 * Errors are logged rather than thrown, so a failed read leaves the type Unknown. Thumbnails are
 * made by grabbing a frame or loading the image, converting it to a GDI+ bitmap and saving a
 * bicubic-scaled JPEG that fits the requested box.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using FBMediaInfoCore;
using FBTypesCore;
using PrideVex;
using BBLogLibraryCore;
using System.Drawing.Imaging;
using System.Reflection;

namespace FBUtils
{
	public class FBMediaFileInfo
	{
		private FBMediaFileType type;

		private string filePath;
		private double duration;
		private int videoTrackIndex;

		private double video_fps;
		private int video_width;
		private int video_height;

		/// <summary>
		/// Fits the image inside width by height while keeping its aspect ratio, draws it with
		/// high-quality bicubic resampling and saves it as a JPEG at quality 80. Any exception is
		/// logged and the method returns false.
		/// </summary>
		static private bool ResizeThumbImageAndSave(Image img, string path, int width, int height)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			bool bRes = false;
			try
			{
				Rectangle destRect;

				double ratioHeight = img.Height;
				double ratioWidth = img.Width;

				// Wide image example: 1920x1080 into a 640x640 box gives calculatedHeight = 1080 /
				// 1920 * 640 = 360, which fits, so the thumbnail is 640x360.
				int calculatedHeight = (int)(ratioHeight / img.Width * width);
				if (calculatedHeight <= height)
					height = calculatedHeight;
				else
				{
					//use width ratio
					int calculatedWidth = (int)(ratioWidth / img.Height * height);
					// Tall image example: 1080x1920 into 640x640 gives calculatedHeight 1137,
					// which is too tall, so width becomes 1080 / 1920 * 640 = 360 and the
					// thumbnail is 360x640.
					width = calculatedWidth;
				}

				destRect = new Rectangle(0, 0, width, height);
				var destImage = new Bitmap(destRect.Width, destRect.Height);

				// Copying the source DPI keeps the output's resolution metadata the same as the
				// input's.
				destImage.SetResolution(img.HorizontalResolution, img.VerticalResolution);

				using (var graphics = Graphics.FromImage(destImage))
				{
					graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
					graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
					graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
					graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
					graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

					using (var wrapMode = new System.Drawing.Imaging.ImageAttributes())
					{
						// TileFlipXY mirrors the edge pixels when sampling goes past the border,
						// which stops bicubic filtering from blending a dark fringe into the
						// thumbnail's edges.
						wrapMode.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
						graphics.DrawImage(img, destRect, 0, 0, img.Width, img.Height, GraphicsUnit.Pixel, wrapMode);
					}
				}

				var myImageCodecInfo = GetEncoder(ImageFormat.Jpeg);

				var myEncoderParameters = new EncoderParameters(1);
				var myEncoderParameter = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 80L);
				myEncoderParameters.Param[0] = myEncoderParameter;

				destImage.Save(path, myImageCodecInfo, myEncoderParameters);
				destImage.Dispose();

				bRes = true;
			}
			catch (Exception ex)
			{
				BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
			}

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", bRes);
			return bRes;
		}

		/// <summary>
		/// Returns the first installed codec whose format GUID matches, or null if none matches.
		/// </summary>
		private static ImageCodecInfo GetEncoder(ImageFormat format)
		{
			foreach (ImageCodecInfo codec in ImageCodecInfo.GetImageDecoders())
			{
				if (codec.FormatID == format.Guid)
				{
					return codec;
				}
			}
			return null;
		}

		/// <summary>
		/// Fills the fields from media information that has already been read. It does not dispose
		/// mediaInfo, so the caller keeps ownership of it.
		/// </summary>
		protected void Init(string path, TFBMediaInformationCore mediaInfo)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
			filePath = path;
			type = FBMediaFileType.Unknown;

			try
			{
				BBLog.Info(MethodBase.GetCurrentMethod(), "Before TFBMediaInformationCore::ReadMediaInformation, {0}", filePath);

				TMediaTrackInfoCore trackInfo = null;
				TMediaTrackInfoCore webCamTrack = null;

				for (int i = 0; i < mediaInfo.VideoTracks.Length; i++)
				{
					var t = mediaInfo.VideoTracks[i];
					// Skips pointer tracks, webcam masks, screen-under-webcam tracks, cursor-area
					// helper tracks and any track with at most one sample. A webcam track is
					// remembered while the loop keeps looking; the first plain video track ends
					// the loop.
					if ((!t.IsMousePointer()) && (!t.bIsScreenUnderWebCam) && (!t.bIsScreenUnderWebCamInfo) && (!t.bIsWebCamMask)
						&& (!t.bIsAreaUnderMouseCursor) && (!t.bIsAreaUnderMouseCursorInfo) && (t.i64SamplesNumber > 1))
					{
						if (t.bIsWebCam)
						{
							BBLog.Info(MethodBase.GetCurrentMethod(), "Has webcam track");
							webCamTrack = t;
						}
						else 
						{
							BBLog.Info(MethodBase.GetCurrentMethod(), "Has main video track");
							trackInfo = t;
							break;
						}
					}
				}

				// A recording whose only usable track is the webcam still counts as video.
				if (trackInfo == null)
					trackInfo = webCamTrack;

				if (trackInfo != null)
				{
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Has video tracks");

                    type = FBMediaFileType.Video;
                    videoTrackIndex = trackInfo.i32SequenceIndex;

                    // The track length is a numerator and denominator pair. For example, 9000/300
                    // gives 30 seconds, and 900 samples over 30 seconds gives 30 fps.
                    duration = trackInfo.tTrackLengthSecs.Item1 / (double)trackInfo.tTrackLengthSecs.Item2;
                    video_fps = trackInfo.i64SamplesNumber / duration;
                    video_width = trackInfo.Video.i32Width;
                    video_height = trackInfo.Video.i32Height;
                }

				if (type == FBMediaFileType.Unknown)
				{
					BBLog.Warning(MethodBase.GetCurrentMethod(), "No video tracks, check static image");

					// This second pass accepts any track that isn't a mouse pointer, including
					// single-sample tracks, as a still image. The track index is set to 0, and
					// duration and fps stay at their default of 0.
					for (int i = 0; i < mediaInfo.VideoTracks.Length; i++)
					{
						var t = mediaInfo.VideoTracks[i];
						if (!t.IsMousePointer())
						{
							BBLog.Info(MethodBase.GetCurrentMethod(), "Has static image track");
							type = FBMediaFileType.Image;
							videoTrackIndex = 0;
							video_width = t.Video.i32Width;
							video_height = t.Video.i32Height;
							break;
						}
					}
				}

				if (type == FBMediaFileType.Unknown)
				{
					BBLog.Warning(MethodBase.GetCurrentMethod(), "No video tracks");
					// Only the first audio track is read, and only for its duration; width, height
					// and fps stay 0.
					if (mediaInfo.AudioTracks.Length > 0)
					{
						BBLog.Info(MethodBase.GetCurrentMethod(), "Has audio tracks");
						var trackInfoAudio = mediaInfo.AudioTracks[0];

                        type = FBMediaFileType.Audio;
                        duration = trackInfoAudio.tTrackLengthSecs.Item1 / (double)trackInfoAudio.tTrackLengthSecs.Item2;
                    }
                }
			}
			catch (Exception ex)
			{
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
			}

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}

		public FBMediaFileInfo(string path, TFBMediaInformationCore mediaInfo)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
			Init(path, mediaInfo);
			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}

		/// <summary>
		/// Reads track information with the chosen reader, fills the fields through Init and then
		/// disposes that information. If the result is null or a call throws, the type stays
		/// Unknown, so CreateThumbnail later returns false.
		/// </summary>
		public FBMediaFileInfo(string path, TMediaReaderProviderCore mediaProvider)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			type = FBMediaFileType.Unknown;

			try
			{
				BBLog.Info(MethodBase.GetCurrentMethod(), "Before TFBMediaInformationCore::ReadMediaInformation, {0}", path);

				var mediaInfo = TFBMediaInformationCore.ReadMediaInformation(path, mediaProvider, null);

				if (mediaInfo != null)
				{
					BBLog.Info(MethodBase.GetCurrentMethod(), "Got mediaInfo");
					Init(path, mediaInfo);
					mediaInfo.Dispose();
				}
				else
				{
					BBLog.Error(MethodBase.GetCurrentMethod(), "No mediaInfo!");
				}
			}
			catch(Exception ex)
			{
				BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
			}

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}

		/// <summary>
		/// Reads the file with the editor's default reader.
		/// </summary>
		public FBMediaFileInfo(string path) : this(path, TMediaReaderProviderCore.TMediaReaderProviderFFMPEG)
		{
		}

		public FBMediaFileType Type
		{
			get
			{
				return type;
			}
		}

		/// <summary>
		/// Each of these getters returns 0 when the chosen track type does not set the value, for
		/// example FPS for images and audio.
		/// </summary>
		public double Duration
		{
			get
			{
				return duration;
			}
		}

		public double FPS
		{
			get
			{
				return video_fps;
			}
		}

		public int Width
		{
			get
			{
				return video_width;
			}
		}
		public int Height
		{
			get
			{
				return video_height;
			}
		}

		/// <summary>
		/// Encodes the WPF bitmap to an in-memory BMP so System.Drawing can open it, then passes it
		/// to ResizeThumbImageAndSave. The stream has to stay open while the Bitmap is in use,
		/// because GDI+ may keep reading from it.
		/// </summary>
		static public bool CreateThumbnail(BitmapSource bmp, string path, int width, int height)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			bool bResult = false;
			try
			{
				BitmapEncoder enc = new BmpBitmapEncoder();
				enc.Frames.Add(BitmapFrame.Create(bmp));

				using (var outStream = new MemoryStream())
				{
					enc.Save(outStream);

					using (var inImage = new Bitmap(outStream))
					{
						bResult = ResizeThumbImageAndSave(inImage, path, width, height);
                    }
				}
			}
			catch (Exception ex)
			{
				BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
			}

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", bResult);
			return bResult;
		}

		/// <summary>
		/// Works only for the video and image types. Video grabs a frame at 0 seconds from the
		/// recorded track index. Image loads the file, scales it up 2x into a temporary PNG and
		/// reloads that PNG before resizing.
		/// </summary>
		public bool CreateThumbnail(string path, int width, int height)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			if (!(type == FBMediaFileType.Video || type == FBMediaFileType.Image))
			{
				BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with false, not a video");
				return false;
			}

			bool bResult = false;

			try
			{
				string tmpFile = null;
				BitmapSource bitmap = null;

				if (type == FBMediaFileType.Video)
				{
					BBLog.Info(MethodBase.GetCurrentMethod(), "Before TFBMediaInformationCore::GetVideoFrame");
					bitmap = TFBMediaInformationCore.GetVideoFrame(filePath, videoTrackIndex, 0.0, 10);
				}
				else
				{
					bitmap = new BitmapImage(new Uri(filePath));

					PngBitmapEncoder enc = new PngBitmapEncoder();
					BitmapFrame frm = BitmapFrame.Create(new TransformedBitmap(bitmap, new ScaleTransform(2, 2)));
					enc.Frames.Add(frm);
					tmpFile = BBUtils.GetTempFile($"{Guid.NewGuid().ToString()}.png");
					using (FileStream stream = new FileStream(tmpFile, FileMode.Create))
					{
						enc.Save(stream);
					}

					var scaledImage = new BitmapImage();
					scaledImage.BeginInit();
					// OnLoad reads the whole PNG during EndInit, so the temp file is no longer
					// needed by the bitmap and can be deleted below; Freeze makes the bitmap
					// read-only.
					scaledImage.CacheOption = BitmapCacheOption.OnLoad;
					scaledImage.UriSource = new Uri(tmpFile);
					scaledImage.EndInit();
					scaledImage.Freeze();
					bitmap = scaledImage;
				}

				if (bitmap != null)
				{
					BBLog.Info(MethodBase.GetCurrentMethod(), "Got bitmap");
					bResult = CreateThumbnail(bitmap, path, width, height);
					(bitmap as IDisposable)?.Dispose();
                }
				else
				{
					BBLog.Error(MethodBase.GetCurrentMethod(), "No bitmap!");
				}

				// Only the image branch creates a temporary file.
				if (!string.IsNullOrEmpty(tmpFile))
					BBUtils.TryDeleteFile(tmpFile);
			}
			catch (Exception ex)
			{
				BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
			}

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", bResult);
			return bResult;
		}
	}
}
