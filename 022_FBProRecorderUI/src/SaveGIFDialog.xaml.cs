/*
 * Lets the user pick a GIF export size and frame rate for a recording, offering only the options
 * its height allows. The constructor builds a table of (height, fps) pairs, labels the radio
 * buttons from it, and preselects the last saved format, stepping down to the next visible option
 * when that one is hidden. Saving copies the chosen pair into FormatResolution and FormatFPS and
 * sets DialogResult to true, so callers read those properties only after a true result.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

using BBCustomControlsNew;
using BBLogLibraryCore;
using FBUtils;

namespace FBProRecorderUI
{
    public partial class SaveGIFDialog : BBDialogBase
    {
        public enum GIFFormat { Low, Medium, High, Original }
        /// <summary>
        /// Static, so the last saved format carries over to every later instance of the dialog; it
        /// starts at Medium.
        /// </summary>
        static GIFFormat LastGIFFormat = GIFFormat.Medium;
        /// <summary>
        /// Entries must follow the GIFFormat enum order, because the save handler indexes this
        /// array with (int)LastGIFFormat.
        /// </summary>
        Tuple<int, int>[] GIFFormats;

        private MainWindow mainWindow { get { return Application.Current.MainWindow as MainWindow; } }

        public int FormatResolution { get; private set; }
        public int FormatFPS { get; private set; }

        App app = (App)Application.Current;

        public SaveGIFDialog(Window owner, FBRecordInfo recInfo, double duration)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            InitializeComponent();

            Owner = owner;

            // With height 720 or more, High is offered and Original is not; below 720, Original is
            // offered in its place.
            if (recInfo.Height >= 480)
                rbMedium.Visibility = Visibility.Visible;
            if (recInfo.Height >= 720)
                rbHigh.Visibility = Visibility.Visible;
            else
                rbOriginal.Visibility = Visibility.Visible;
            pnlLargeGIF.Visibility = duration > 10 ? Visibility.Visible : Visibility.Collapsed;

            // An fps of 0 stands for the recording's own rate, as the labels show; with a 12 fps
            // recording, Low keeps 10 while Medium and High get 0 and are labelled 12.
            GIFFormats = new Tuple<int, int>[4]
            {
                new Tuple<int, int>(360, recInfo.FPS < 10 ? 0 : 10),
                new Tuple<int, int>(480, recInfo.FPS < 15 ? 0 : 15),
                new Tuple<int, int>(720, recInfo.FPS < 20 ? 0 : 20),
                new Tuple<int, int>(recInfo.Height, 0),
            };
            rbLow.Content = string.Format(Properties.Resources.GIF_format_low, GIFFormats[0].Item1, GIFFormats[0].Item2 > 0 ? GIFFormats[0].Item2 : (int)recInfo.FPS);
            rbMedium.Content = string.Format(Properties.Resources.GIF_format_medium, GIFFormats[1].Item1, GIFFormats[1].Item2 > 0 ? GIFFormats[1].Item2 : (int)recInfo.FPS);
            rbHigh.Content = string.Format(Properties.Resources.GIF_format_high, GIFFormats[2].Item1, GIFFormats[2].Item2 > 0 ? GIFFormats[2].Item2 : (int)recInfo.FPS);
            rbOriginal.Content = string.Format(Properties.Resources.GIF_format_original, GIFFormats[3].Item1, GIFFormats[3].Item2 > 0 ? GIFFormats[3].Item2 : (int)recInfo.FPS);

            // The checks cascade downward: for example, a remembered High with a 600-pixel
            // recording finds rbHigh hidden, falls to Medium, and checks rbMedium. This rewrites
            // the static value even if the user then cancels.
            if (LastGIFFormat == GIFFormat.Original)
            {
                if (rbOriginal.Visibility == Visibility.Visible)
                    rbOriginal.IsChecked = true;
                else
                    LastGIFFormat = GIFFormat.High;
            }
            if (LastGIFFormat == GIFFormat.High)
            {
                if (rbHigh.Visibility == Visibility.Visible)
                    rbHigh.IsChecked = true;
                else
                    LastGIFFormat = GIFFormat.Medium;
            }
            if (LastGIFFormat == GIFFormat.Medium)
            {
                if (rbMedium.Visibility == Visibility.Visible)
                    rbMedium.IsChecked = true;
                else
                    LastGIFFormat = GIFFormat.Low;
            }
            if (LastGIFFormat == GIFFormat.Low)
                rbLow.IsChecked = true;

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            btnClose.Click += (sender, e) => { Close(); };
        }

        private void BBDialogBase_Closed(object sender, EventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            if (rbLow.IsChecked == true)
                LastGIFFormat = GIFFormat.Low;
            if (rbMedium.IsChecked == true)
                LastGIFFormat = GIFFormat.Medium;
            if (rbHigh.IsChecked == true)
                LastGIFFormat = GIFFormat.High;
            if (rbOriginal.IsChecked == true)
                LastGIFFormat = GIFFormat.Original;

            // Item2 may be 0, meaning the recording's frame rate.
            FormatResolution = GIFFormats[(int)LastGIFFormat].Item1;
            FormatFPS = GIFFormats[(int)LastGIFFormat].Item2;
            DialogResult = true;
        }
    }
}
