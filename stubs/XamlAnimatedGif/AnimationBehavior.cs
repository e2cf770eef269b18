// Stands in for the XamlAnimatedGif package: AnimationBehavior.SourceStream on an Image decodes the
// GIF with WPF's GifBitmapDecoder, puts its frames together (frame offsets and disposal) and an
// Animator shows them in a loop with each frame's delay.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace XamlAnimatedGif
{
    public static class AnimationBehavior
    {
        public static readonly DependencyProperty SourceStreamProperty =
            DependencyProperty.RegisterAttached("SourceStream", typeof(Stream), typeof(AnimationBehavior), new PropertyMetadata(null, SourceStreamChanged));

        private static readonly DependencyProperty AnimatorProperty =
            DependencyProperty.RegisterAttached("Animator", typeof(Animator), typeof(AnimationBehavior), new PropertyMetadata(null));

        public static Stream GetSourceStream(Image image) { return (Stream)image.GetValue(SourceStreamProperty); }
        public static void SetSourceStream(Image image, Stream value) { image.SetValue(SourceStreamProperty, value); }

        /// <summary>The animator of the image's current GIF; null when it has none.</summary>
        public static Animator GetAnimator(Image image) { return (Animator)image.GetValue(AnimatorProperty); }

        private static void SourceStreamChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var image = (Image)d;
            GetAnimator(image)?.Stop();
            image.ClearValue(AnimatorProperty);
            image.Source = null;
            if (e.NewValue is Stream stream)
            {
                // The stub decodes synchronously, so GetAnimator returns the animator as soon as
                // SourceStream is set, unlike XamlAnimatedGif, which loads in the background and
                // has no animator until loading ends.
                var animator = new Animator(image, stream);
                image.SetValue(AnimatorProperty, animator);
                animator.Play();
            }
        }
    }

    public class Animator
    {
        private readonly Image image;
        private readonly List<BitmapSource> frames = new List<BitmapSource>();
        private readonly List<TimeSpan> delays = new List<TimeSpan>();
        private readonly DispatcherTimer timer;
        private int current;

        internal Animator(Image image, Stream stream)
        {
            this.image = image;
            var decoder = new GifBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            var rects = decoder.Frames.Select(f => new Rect(Query(f, "/imgdesc/Left"), Query(f, "/imgdesc/Top"), f.PixelWidth, f.PixelHeight)).ToList();
            int width = (int)rects.Max(r => r.Right), height = (int)rects.Max(r => r.Bottom);
            var full = new RectangleGeometry(new Rect(0, 0, width, height));
            BitmapSource canvas = null;
            for (int i = 0; i < decoder.Frames.Count; i++)
            {
                BitmapFrame frame = decoder.Frames[i];
                BitmapSource composed = Render(width, height, dc =>
                {
                    if (canvas != null)
                        dc.DrawImage(canvas, full.Rect);
                    dc.DrawImage(frame, rects[i]);
                });
                frames.Add(composed);
                // A delay of 0 is shown as 100 ms, as browsers do.
                int delay = Query(frame, "/grctlext/Delay");
                delays.Add(TimeSpan.FromMilliseconds(delay > 0 ? delay * 10 : 100));
                switch (Query(frame, "/grctlext/Disposal"))
                {
                    case 2: // restore to background: the frame's area is cleared
                        var keep = new CombinedGeometry(GeometryCombineMode.Exclude, full, new RectangleGeometry(rects[i]));
                        canvas = Render(width, height, dc => { dc.PushClip(keep); dc.DrawImage(composed, full.Rect); dc.Pop(); });
                        break;
                    case 3: // restore to previous: the canvas stays as it was
                        break;
                    default:
                        canvas = composed;
                        break;
                }
            }
            timer = new DispatcherTimer(DispatcherPriority.Render, image.Dispatcher);
            // The frames loop without end in this stub, unlike XamlAnimatedGif, which repeats as
            // the GIF's own loop count says unless RepeatBehavior is set.
            timer.Tick += (s, e) => Show((current + 1) % frames.Count);
            Show(0);
        }

        /// <summary>Length of one loop in seconds.</summary>
        public double Duration
        {
            get { return delays.Sum(x => x.TotalSeconds); }
        }

        public void Play()
        {
            if (frames.Count > 1)
                timer.Start();
        }

        public void Stop()
        {
            timer.Stop();
        }

        private void Show(int index)
        {
            current = index;
            image.Source = frames[index];
            timer.Interval = delays[index];
        }

        private static int Query(BitmapFrame frame, string query)
        {
            var metadata = frame.Metadata as BitmapMetadata;
            return metadata != null && metadata.ContainsQuery(query) ? Convert.ToInt32(metadata.GetQuery(query)) : 0;
        }

        private static BitmapSource Render(int width, int height, Action<DrawingContext> draw)
        {
            var visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
                draw(dc);
            var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            bitmap.Freeze();
            return bitmap;
        }
    }
}
