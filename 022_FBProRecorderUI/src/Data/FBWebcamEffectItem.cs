/*
 * Describes one entry of the webcam background effect list and loads its pictures. The kind
 * decides where a picture comes from. Thumb reads a packed application resource when the source
 * starts with "/", or the install folder's predefined backgrounds for Image items, or otherwise
 * the source path itself, and it caches the result. BackgroundImage reads LocalImagePath instead,
 * and for Image items VerifyImageLocalFile first downloads a missing file from BackgroundsUrl into
 * the predefined cache folder.
 */
namespace FBProRecorderUI
{
    public enum FBWebcamEffectKind
    {
        NoEffect,
        Blur,
        Transparent,
        Image,
        UserImage,
        AddNew
    }
}

namespace FBProRecorderUI.Data
{
    using System;
    using System.IO;
    using System.Windows;

    using PrideVex;
    using BBLogLibraryCore;
    using System.Windows.Media.Imaging;
    using System.Reflection;
    using Properties;

    public class FBWebcamEffectItem
    {
        public FBWebcamEffectKind Kind { get; set; }
        public string Label { get; set; }
        public string BackgroundImageSource { get; set; }

        /// <summary>
        /// True only for Image and UserImage, which are the same two kinds that
        /// MainParams.RemoveWebcamEffect accepts for removal.
        /// </summary>
        public bool CanClose
        {
            get
            {
                return Kind == FBWebcamEffectKind.Image || Kind == FBWebcamEffectKind.UserImage;
            }
        }

        public BitmapSource _Thumb;
        private App app => (App)Application.Current;

        /// <summary>
        /// Built once and kept in _Thumb. A null or empty BackgroundImageSource returns null and
        /// caches nothing, as for the AddNew entry, which has no source.
        /// </summary>
        public BitmapSource Thumb
        {
            get
            {
                if (_Thumb == null)
                {
                    if (string.IsNullOrEmpty(BackgroundImageSource))
                    {
                        return null;
                    }
                    if (BackgroundImageSource.StartsWith("/"))
                    {
                        _Thumb = new BitmapImage(new Uri("pack://application:,,," + BackgroundImageSource));
                    }
                    else
                    {
                        // Image items hold only a file name inside the install folder's
                        // WebcamBackgrounds directory. Other kinds hold a full path, because
                        // MainParams builds UserImage items from
                        // GetVideoCaptureBackgroundImagePath.
                        string imagePath = Kind == FBWebcamEffectKind.Image ? Path.Combine(MainParams.PredefinedWebcamBackgroundsFolder, BackgroundImageSource) : BackgroundImageSource;

                        BitmapImage bmp = new BitmapImage();

                        using (FileStream imageFile = new FileStream(imagePath, FileMode.Open, FileAccess.Read))
                        {
                            bmp.BeginInit();
                            // OnLoad decodes the whole image during EndInit, so the using block
                            // can close the file right afterwards and the pixels stay loaded.
                            bmp.CacheOption = BitmapCacheOption.OnLoad;
                            bmp.StreamSource = imageFile;
                            bmp.EndInit();
                        }

                        _Thumb = bmp;
                    }
                }
                return _Thumb;
            }
        }

        string PredefinedCacheFolder
        {
            get
            {
                return app.recorderSettings.GetVideoCaptureBackgroundImagePath("Predefined");
            }
        }

        string ImageUrl
        {
            get
            {
                return FBUtils.FBConst.BackgroundsUrl + "/" + BackgroundImageSource;
            }
        }

        /// <summary>
        /// Image items live in the predefined cache folder; any other kind asks the settings to
        /// resolve BackgroundImageSource.
        /// </summary>
        public string LocalImagePath
        {
            get
            {
                if (Kind == FBWebcamEffectKind.Image)
                {
                    return Path.Combine(PredefinedCacheFolder, BackgroundImageSource);
                }
                else
                {
                    return app.recorderSettings.GetVideoCaptureBackgroundImagePath(BackgroundImageSource);
                }
            }
        }

        /// <summary>
        /// Loads a fresh image only when VerifyImageLocalFile returns true. A missing file, a
        /// failed or cancelled download, or a load exception yields null, and the exception is
        /// logged.
        /// </summary>
        public BitmapImage BackgroundImage
        {
            get
            {
                BitmapImage bitmap = null;
                try
                {
                    if (VerifyImageLocalFile() == true)
                    {
                        bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        // IgnoreImageCache makes WPF read the file again instead of reusing an
                        // image it cached for the same URI.
                        bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.UriSource = new Uri(LocalImagePath);
                        bitmap.EndInit();
                    }
                }
                catch (Exception ex)
                {
                    BBLog.Exception(MethodInfo.GetCurrentMethod(), ex);
                }

                return bitmap;
            }
        }

        /// <summary>
        /// Returns true when the local file exists, false when it is missing or the download fails,
        /// and null when the user cancels the download progress dialog.
        /// </summary>
        public bool? VerifyImageLocalFile()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // For kinds other than Image this existence check is the whole answer, and nothing is
            // downloaded.
            bool? res = File.Exists(LocalImagePath);

            if (Kind == FBWebcamEffectKind.Image)
            {
                res = false;

                if (File.Exists(LocalImagePath))
                {
                    res = true;
                }

                // A missing predefined image is fetched into LocalImagePath after its folder is
                // created. A modal progress dialog is shown, so this call blocks its caller until
                // the download ends.
                if (res == false)
                {
                    BBUtils.TryCreateDirectory(Path.GetDirectoryName(LocalImagePath));
                    res = MainParams.DownloadMediaFromUrl(ImageUrl, LocalImagePath, true);
                }
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", res);

            return res;
        }
    }
}
