/*
 * Models one recording: its media path, identity, selection range, video size and a cached JPEG
 * thumbnail. CreateCache fills in the media details and the thumbnail on demand. It reads the
 * file's track information and takes the first screen or webcam video track that is not a mouse
 * pointer. It then passes one frame through UpdateThumbImageSource and ResizeThumbImageAndSave,
 * which write a 640-pixel-wide JPEG under a new GUID name. GetThumbImageSource returns that path
 * and builds the cache when it is missing, while StopCacheGeneration sets a flag that makes later
 * CreateCache calls return early; both synchronize on the instance.
 */
using PrideVex;
using BBLogLibraryCore;
using FBEditorCore;
using FBMediaInfoCore;
using FBTypes;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;

namespace FBUtils
{
    [Serializable]
    public partial class FBRecordInfo : ICloneable
    {
        #region Private

        /// <summary>
        /// Set by StopCacheGeneration and read by CreateCache before it takes the lock. The field
        /// is volatile so that this early read sees a value another thread has set. Nothing in this
        /// code clears it, so once set, every later CreateCache call on this instance returns at
        /// once.
        /// </summary>
        volatile bool stopCacheGeneration = false;

        /// <summary>
        /// Backing field for Title; after the setter it holds at most 256 characters.
        /// </summary>
        private string _Title;

        static int MaxTitleLength = 256;

        #endregion

        #region Public

        // Create Datetime for the object instantiation.
        public DateTime CreationTime;

        // The Id of this recording
        public string Id;

        // The Id of this sequence
        // All segments which belong to one multipart recording should have same SequenceId.
        // Can't rely on the TimeCreated as it may overlaps.
        // The SequenceId is not unique, like the Id, it's for the grouping purpose.
        public string SequenceId;

        // The TrimLength for first part of a multipart recording
        public int TrimLength;

        // The absolute media path
        public string Path;
        // The number of frames per second in the media
        public double FPS;
        // The full duration of the media in seconds
        public double Duration;
        // The starting position in seconds for selection
        public double SelectionStart;
        // The end position in seconds for selection
        public double SelectionEnd;
        // The video width
        public int Width;
        // The video height
        public int Height;

        // These will be file names only, relative to the app data thumb/wave dirs for uniqueness.
        public string ThumbId;
        public string ProjectPath;

        /// <summary>
        /// Starts false in the parameterless constructor.
        /// </summary>
        public bool New;
        public bool LimitedSDMode;

        /// <summary>
        /// FBRecordsList.Copy duplicates a record only while this is fbrecYes.
        /// </summary>
        public FBRecordStatus Status;

        #endregion

        #region Private methods

        /// <summary>
        /// Joins the shared directory from FBRecordsList.GetThumbsPath with ThumbId and a .jpg
        /// extension. The result changes whenever ResizeThumbImageAndSave assigns a new ThumbId,
        /// and it is the same name FBRecordsList.UpdateCache keeps when it prunes the directory.
        /// </summary>
        string GetThumbPath()
        {
            return System.IO.Path.Combine(FBRecordsList.GetThumbsPath(), this.ThumbId + ".jpg");
        }

        /// <summary>
        /// Scales the image to a fixed width of 640 pixels, keeping the aspect ratio, and saves it
        /// as a JPEG at quality 80 under a fresh ThumbId. Exceptions are logged and not rethrown,
        /// so callers learn the outcome only by checking File.Exists on GetThumbPath.
        /// </summary>
        void ResizeThumbImageAndSave(System.Drawing.Image img)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            Exception ex = null;
            try
            {
                // The height/width ratio sets the output height. For a 1920x1080 frame the ratio
                // is 0.5625, so the thumbnail is 640x360. Sources narrower than 640 pixels are
                // scaled up to that width as well.
                double ratio = (double)img.Height / (double)img.Width;
                Rectangle destRect = new Rectangle(0, 0, 640, (int)(640 * ratio));
                Bitmap destImage = new Bitmap(destRect.Width, destRect.Height);
                // Copying the source DPI gives the saved JPEG the same resolution metadata as the
                // original.
                destImage.SetResolution(img.HorizontalResolution, img.VerticalResolution);

                using (Graphics gr = Graphics.FromImage(destImage))
                {
                    // SourceCopy writes source pixels over the destination without blending, and
                    // the high-quality settings select bicubic resampling for the scale.
                    gr.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                    gr.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                    gr.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    gr.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                    gr.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

                    using (ImageAttributes wrapMode = new ImageAttributes())
                    {
                        // TileFlipXY mirrors the image at its edges, so bicubic sampling near the
                        // border reads reflected pixels instead of empty ones and no fringe
                        // appears around the thumbnail.
                        wrapMode.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
                        gr.DrawImage(img, destRect, 0, 0, img.Width, img.Height, GraphicsUnit.Pixel, wrapMode);
                    }
                }

                ImageCodecInfo myImageCodecInfo = GetEncoder(ImageFormat.Jpeg);

                System.Drawing.Imaging.Encoder myEncoder = System.Drawing.Imaging.Encoder.Quality;
                EncoderParameters myEncoderParameters = new EncoderParameters(1);

                // Sets JPEG quality to 80 on the 0–100 scale; the long literal selects the
                // matching EncoderParameter overload.
                EncoderParameter myEncoderParameter = new EncoderParameter(myEncoder, 80L);
                myEncoderParameters.Param[0] = myEncoderParameter;

                // Each save gets a new GUID name, so a regenerated thumbnail never overwrites a
                // file that another record, such as a clone sharing the old ThumbId, still points
                // to. The old file stays until FBRecordsList.UpdateCache finds no record referring
                // to it.
                this.ThumbId = Guid.NewGuid().ToString();
                destImage.Save(this.GetThumbPath(), myImageCodecInfo, myEncoderParameters);
                destImage.Dispose();
            }
            catch (Exception inner)
            {
                ex = inner;
                BBLog.ExceptionD(MethodBase.GetCurrentMethod(), ex);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Converts a WPF BitmapSource to a GDI+ image by encoding it as BMP into a memory stream
        /// and decoding that stream with System.Drawing.Bitmap. The stream and image stay open
        /// until ResizeThumbImageAndSave finishes, because a GDI+ Bitmap built from a stream needs
        /// the stream while in use.
        /// </summary>
        void UpdateThumbImageSource(BitmapSource bitmapSource)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            try
            {
                if (bitmapSource != null)
                {
                    BitmapEncoder bmpEncoder = new BmpBitmapEncoder();
                    bmpEncoder.Frames.Add(BitmapFrame.Create(bitmapSource));
                    using (MemoryStream mStream = new MemoryStream())
                    {
                        bmpEncoder.Save(mStream);
                        using (System.Drawing.Image img = new System.Drawing.Bitmap(mStream))
                        {
                            this.ResizeThumbImageAndSave(img);
                        }
                    }
                }
                else
                {
                    BBLog.ErrorD(MethodBase.GetCurrentMethod(), "bitmapSource is null");
                }
            }
            catch (Exception inner)
            {
                BBLog.ExceptionD(MethodBase.GetCurrentMethod(), inner);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Returns true only when the media has a video track, at least one audio track, and the
        /// three-argument overload succeeds. The length tuple of the first video track is passed on
        /// as the duration. Audio tracks are counted only inside the video-track check, so an
        /// audio-only file returns false with a "No audio track" warning. U1 marshals the result as
        /// a single byte.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool CreateWaveData(TProgressorEvent pProgressorEvent)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            int iAudioTracksCount = 0;
            Tuple<long, long> tDuration = null;
            // If reading the media throws, the exception is logged and iAudioTracksCount stays
            // zero, so the method returns false rather than throwing.
            try
            {
                TFBMediaInformationCore tMediaInfo = TFBMediaInformationCore.ReadMediaInformation(
                    Path, TMediaReaderProviderCore.mrpFlashbackFFmpeg, null);

                if (tMediaInfo != null)
                {
                    if (tMediaInfo.VideoTracks.Length > 0)
                    {
                        tDuration = tMediaInfo.VideoTracks[0].tTrackLengthSecs;
                        iAudioTracksCount = tMediaInfo.AudioTracks.Length;
                    }

                    tMediaInfo.Dispose();
                }
            }
            catch (Exception ex)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
            }

            bool bResult = false;

            if (iAudioTracksCount > 0)
            {
                bResult = CreateWaveData(iAudioTracksCount, tDuration, pProgressorEvent);
            }
            else
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "No audio track");
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", bResult);

            return bResult;
        }

        /// <summary>
        /// Searches the installed codecs linearly, comparing FormatID with the format's GUID;
        /// returns null when none matches.
        /// </summary>
        ImageCodecInfo GetEncoder(ImageFormat format)
        {
            ImageCodecInfo[] codecs = ImageCodecInfo.GetImageDecoders();

            foreach (ImageCodecInfo codec in codecs)
            {
                if (codec.FormatID == format.Guid)
                {
                    return codec;
                }
            }
            return null;
        }

        /// <summary>
        /// Chains to the parameterless constructor for defaults, then sets the path and stamps
        /// CreationTime with local time; the parameterless constructor alone leaves CreationTime at
        /// DateTime.MinValue.
        /// </summary>
        public FBRecordInfo(string path) : this()
        {
            this.Path = path;
            this.CreationTime = DateTime.Now;
        }

        /// <summary>
        /// Sets defaults: empty path, title and ThumbId, zero duration and trim, and both selection
        /// bounds at -1, outside any position in seconds. The new GUID Id also becomes SequenceId,
        /// so a single recording forms its own sequence.
        /// </summary>
        public FBRecordInfo()
        {
            this.Path = "";
            this.Title = "";
            this.Duration = 0;
            this.SelectionStart = -1;
            this.SelectionEnd = -1;
            this.Id = Guid.NewGuid().ToString();
            this.SequenceId = this.Id;
            this.TrimLength = 0;
            this.ThumbId = "";

            this.CreationTime = DateTime.MinValue;

            this.New = false;
            this.LimitedSDMode = false;
        }

        /// <summary>
        /// The setter truncates to the first 256 characters; for example, a 300-character title
        /// keeps characters 0 to 255.
        /// </summary>
        public string Title
        {
            get
            {
                return this._Title;
            }

            set
            {
                if (value.Length > 256)
                {
                    this._Title = value.Substring(0, 256);
                }
                else
                {
                    this._Title = value;
                }
            }
        }

        /// <summary>
        /// Returns the thumbnail path if the file exists. Otherwise it runs CreateCache
        /// synchronously, which may read the media and decode a frame, and checks again. Null means
        /// no thumbnail could be produced, for example because generation was stopped or no
        /// suitable video track was found.
        /// </summary>
        public string GetThumbImageSource()
        {
            if (File.Exists(this.GetThumbPath()))
            {
                return this.GetThumbPath();
            }
            else
            {
                this.CreateCache();

                if (File.Exists(this.GetThumbPath()))
                {
                    return this.GetThumbPath();
                }
            }
            return null;
        }

        public void StopCacheGeneration()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // This takes the same lock CreateCache holds, so the call waits for any CreateCache
            // already running to finish; only calls that begin afterwards see the flag.
            lock (this)
            {
                this.stopCacheGeneration = true;

                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
            }
        }

        // No audio here
        public void CreateCache()
        {
            // Fills Duration, FPS, Width and Height from the media and writes a thumbnail if none
            // exists.
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Checked before locking, so a stopped instance returns without waiting for another
            // thread's CreateCache.
            if (this.stopCacheGeneration)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, cache generation stopped");
                return;
            }
            lock (this)
            {
                // Rechecked inside the lock, so when two threads race, the second finds the file
                // the first wrote and skips reading the media. Because of this, Duration, FPS and
                // the size are not refreshed while a thumbnail exists.
                if (File.Exists(this.GetThumbPath()))
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, no need updating cache");
                    return;
                }

                int videoTrack = -1;
                try
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Before TFBMediaInformationCore::ReadMediaInformation");
                    TFBMediaInformationCore tMediaInfo = TFBMediaInformationCore.ReadMediaInformation(
                        this.Path, TMediaReaderProviderCore.mrpFlashbackFFmpeg, null);
                    if (tMediaInfo != null)
                    {
                        BBLog.Info(MethodBase.GetCurrentMethod(), "Got mediaInfo");

                        for (int i = 0; i < tMediaInfo.VideoTracks.Length; ++i)
                        {
                            TMediaTrackInfoCore tMediaTrackInfo = tMediaInfo.VideoTracks[i];
                            // Takes the first track that is screen or webcam video and not a
                            // mouse-pointer track. Its i32SequenceIndex, not the loop index,
                            // identifies it for GetVideoFrame.
                            if (tMediaTrackInfo.IsScreenOrWebCamVideo() && !tMediaTrackInfo.IsMousePointer())
                            {
                                BBLog.Info(MethodBase.GetCurrentMethod(), "Has video tracks");

                                videoTrack = tMediaTrackInfo.i32SequenceIndex;

                                // The track length is a numerator/denominator pair in seconds. For
                                // example, (300000, 1000) gives 300 s, and 9000 samples over 300 s
                                // give an FPS of 30.
                                double dLen = (double)tMediaTrackInfo.tTrackLengthSecs.Item1 / tMediaTrackInfo.tTrackLengthSecs.Item2;
                                this.Duration = dLen;
                                this.FPS = (double)tMediaTrackInfo.i64SamplesNumber / dLen;
                                this.Width = tMediaTrackInfo.Video.i32Width;
                                this.Height = tMediaTrackInfo.Video.i32Height;
                                break;
                            }
                        }

                        if (videoTrack == -1)
                        {
                            BBLog.Warning(MethodBase.GetCurrentMethod(), "No video tracks");
                        }

                        tMediaInfo.Dispose();
                    }
                    else
                    {
                        BBLog.Error(MethodBase.GetCurrentMethod(), "No mediaInfo!");
                    }
                }
                catch (Exception ex)
                {
                    BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
                }

                // A failed media read also leaves videoTrack at -1, so it ends in the same warning
                // branch as a file without a usable track.
                if (videoTrack != -1)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Has video track, check if thumbnail exists");

                    if (!File.Exists(this.GetThumbPath()))
                    {
                        BBLog.Info(MethodBase.GetCurrentMethod(), "No thumbnail, create one");

                        try
                        {
                            BBLog.Info(MethodBase.GetCurrentMethod(), "Before TFBMediaInformationCore::GetVideoFrame");

                            // Requests the frame at position 0.0 of the chosen track; the last
                            // argument, 10, is passed through unchanged.
                            BitmapSource bmpSource = TFBMediaInformationCore.GetVideoFrame(
                                Path,
                                videoTrack,
                                0.0,
                                10);

                            if (bmpSource != null)
                            {
                                BBLog.Info(MethodBase.GetCurrentMethod(), "Got bitmap");

                                this.UpdateThumbImageSource(bmpSource);

                                // Disposal happens only when the runtime type returned implements
                                // IDisposable.
                                if (bmpSource is IDisposable bmpSourceDisp)
                                {
                                    bmpSourceDisp.Dispose();
                                }
                            }
                            else
                            {
                                BBLog.Error(MethodBase.GetCurrentMethod(), "No bitmap!");
                            }
                        }
                        catch (Exception ex)
                        {
                            BBLog.ExceptionD(MethodBase.GetCurrentMethod(), ex);
                        }
                    }
                    else
                    {
                        BBLog.Info(MethodBase.GetCurrentMethod(), "Thumbnail exists");
                    }
                }
                else
                {
                    BBLog.Warning(MethodBase.GetCurrentMethod(), "No video track");
                }

                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
            }
        }

        /// <summary>
        /// Moves the media file, within its own directory, to a sanitized name that keeps the
        /// extension, appending _1, _2 and so on until no file exists at the target. For example,
        /// renaming to "Demo" when Demo.mp4 and Demo_1.mp4 exist gives Demo_2.mp4. Renaming to the
        /// current name also counts as a collision. Path changes only after File.Move succeeds; on
        /// any exception the method logs it, returns false and leaves Path as it was.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool RenameFile(string newName)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            bool bResult = false;
            try
            {
                string newPath = null;

                string sanitizeName = BBUtils.GetSafeFileName(newName, false);

                int count = 0;
                do
                {
                    if (count > 0)
                    {
                        string sCorrected = sanitizeName + "_" + count + System.IO.Path.GetExtension(this.Path);

                        newPath = System.IO.Path.Combine(
                            System.IO.Path.GetDirectoryName(this.Path),
                            sCorrected);
                    }
                    else
                    {
                        newPath = System.IO.Path.Combine(
                            System.IO.Path.GetDirectoryName(this.Path),
                            sanitizeName + System.IO.Path.GetExtension(this.Path));
                    }
                    ++count; // first try without the counter
                }
                while (File.Exists(newPath));

                File.Move(this.Path, newPath);
                this.Path = newPath;

                bResult = true;
            }
            catch (Exception ex)
            {
                BBLog.ExceptionD(MethodBase.GetCurrentMethod(), ex);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", bResult);

            return bResult;
        }

        /// <summary>
        /// Makes a shallow copy that shares ThumbId, so the clone uses the same thumbnail file
        /// until it gets its own. The stopCacheGeneration flag is copied too, so a clone of a
        /// stopped record also skips cache generation. FBRecordsList.Copy replaces Id, SequenceId,
        /// Path, CreationTime and Title afterwards.
        /// </summary>
        public virtual Object Clone()
        {
            return this.MemberwiseClone();
        }

        #endregion
    }
}
