/*
 * Describes one entry in a webcam effect list: its kind, label, close-button flag and optional
 * background image. IsEnabled is a dependency property, so bindings see its changes. The other
 * properties are plain auto-properties. BackgroundImage builds a bitmap on demand from either an
 * application resource path or a file on disk.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FBProRecorderUI
{
    public enum FBWebcamEffectKind
    {
        NoEffect,
        Blur,
        Transparent,
        Image,
        AddNew
    }

    public class FBWebcamEffectItem : DependencyObject
    {
        public FBWebcamEffectKind Kind { get; set; }

        public string Label { get; set; }

        public string BackgroundImageSource { get; set; }

        public bool ShowClose { get; set; }

        /// <summary>
        /// Registered with a default of true, so items are enabled unless set otherwise.
        /// </summary>
        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.Register("IsEnabled", typeof(bool), typeof(FBWebcamEffectItem), new PropertyMetadata(true));

        public bool IsEnabled
        {
            get { return (bool)GetValue(IsEnabledProperty); }
            set { SetValue(IsEnabledProperty, value); }
        }

        /// <summary>
        /// Each read creates a new bitmap. An empty source gives null. A missing file throws from
        /// the FileStream constructor.
        /// </summary>
        public ImageSource BackgroundImage
        {
            get
            {
                if (string.IsNullOrEmpty(BackgroundImageSource))
                    return null;

                if (BackgroundImageSource.StartsWith("/"))
                {
                    return new BitmapImage(new Uri("pack://application:,,," + BackgroundImageSource));
                }
                else
                {
                    BitmapImage bitmap = new BitmapImage();
                    using (FileStream stream = new FileStream(BackgroundImageSource, FileMode.Open, FileAccess.Read))
                    {
                        bitmap.BeginInit();
                        // OnLoad reads the whole stream during EndInit, so the bitmap stays usable
                        // after the using block disposes the stream.
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.StreamSource = stream;
                        bitmap.EndInit();
                    }
                    return bitmap;
                }
            }
        }
    }
}
