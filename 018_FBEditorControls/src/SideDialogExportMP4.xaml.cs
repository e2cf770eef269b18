/*
 * Side dialog that gathers export settings: encoders, output size and frame rate. SetMovieProps
 * must run first. It fills the encoder lists once and stores the movie's size and rational frame
 * rate, which the labels, the linked width and height edits and GetOptions all rely on. GetOptions
 * reads the selected combo items, whose Tag values choose between custom, original and scaled
 * values, and returns them as a VideoEditorExportMP4Options. The Save button is enabled only while
 * a selection exists or the whole-movie item is selected.
 */
using System;
using System.Linq;

using System.Windows;
using System.Windows.Controls;

using System.Globalization;
using System.Runtime.CompilerServices;

using BBLogLibraryCore;
using static BBLogLibraryCore.BBLog;
using static System.Reflection.MethodBase;

using BBCustomControls;

using FBEditorCore;
using FBTypesCore;

namespace FBEditorControls
{
    /// <summary>
    /// Interaction logic for SideDialogExportMP4.xaml
    /// </summary>
    public partial class SideDialogExportMP4 : SideDialogWithButtons
    {
        protected bool _IsSelectionExists = false;
        /// <summary>
        /// Setting this refreshes the Save button at once, so callers need not call
        /// UpdateSaveButton themselves.
        /// </summary>
        public bool IsSelectionExists
        {
            get
            {
                return _IsSelectionExists;
            }
            set
            {
                _IsSelectionExists = value;
                UpdateSaveButton();
            }
        }
        /// <summary>
        /// Guards UpdateEncoders so the encoder lists are queried and filled only on the first
        /// SetMovieProps call.
        /// </summary>
        private bool encodersUpdated = false;

        int VideoWidth, VideoHeight;
        double VideoFPS;
        Tuple<long, long> VideoFPSOrig;

        public SideDialogExportMP4()
            : base(SideDialogButtons.OkCancel, new string[] { Properties.Resources.SAVE_U, Properties.Resources.CANCEL_U }, false)
        {
            Info(GetCurrentMethod(), "Enter");

            InitializeComponent();

            Info(GetCurrentMethod(), "Exit");
        }

        private void UpdateEncoders()
        {
            Info(GetCurrentMethod(), "Enter");

            if (encodersUpdated)
            {
                Info(GetCurrentMethod(), "Exit, already updated");
                return;
            }

            cbxVideoEncoders.ItemsSource = TFBVideoEncoderParametersCore.EnumerateH264Encoders(false);
            if (cbxVideoEncoders.Items.Count > 0)
            {
                // The first software encoder is preferred. If every listed encoder has bHardware
                // set, FirstOrDefault returns null, nothing is selected, and the check below falls
                // back to the first item.
                cbxVideoEncoders.SelectedItem = ((cbxVideoEncoders.ItemsSource as TVideoEncoderInfoCore[])
                    .FirstOrDefault((x) => { return !x.bHardware; }));
                if (cbxVideoEncoders.SelectedIndex < 0)
                {
                    cbxVideoEncoders.SelectedIndex = 0;
                }
            }

            cbxAudioEncoders.ItemsSource = TFBAudioEncoderParametersCore.EnumerateAACEncoders();
            if (cbxAudioEncoders.Items.Count > 0)
            {
                cbxAudioEncoders.SelectedIndex = 0;
            }

            encodersUpdated = true;

            Info(GetCurrentMethod(), "Exit");
        }

        public void SetMovieProps(int width, int height, Tuple<long, long> fps)
        {
            Info(GetCurrentMethod(), "Enter");

            UpdateEncoders();

            VideoWidth = width;
            VideoHeight = height;
            // The frame rate is kept as a double for display and as the original pair for exact
            // output; the double is clamped to at least 1.
            VideoFPS = Math.Max(1, (double)fps.Item1 / (double)fps.Item2);
            VideoFPSOrig = fps;

            // The size fields are stored before these assignments because setting the edits fires
            // the ValueChanged handlers, which divide by those fields.
            edtWidth.Value = VideoWidth;
            edtHeight.Value = VideoHeight;

            // A rate is shown with two decimals only when its fractional part exceeds 0.01. For
            // example, 25/1 shows "25", its half shows "12.50" and its quarter shows "6.25".
            var fpsStr = (VideoFPS - (int)VideoFPS > 0.01) ? VideoFPS.ToString("F2", CultureInfo.InvariantCulture) : ((int)VideoFPS).ToString();
            var fpsStrHalf = (VideoFPS/2 - (int)(VideoFPS/2) > 0.01) ? (VideoFPS / 2).ToString("F2", CultureInfo.InvariantCulture) : ((int)(VideoFPS / 2)).ToString();
            var fpsStrQuarter = (VideoFPS / 4 - (int)(VideoFPS / 4) > 0.01) ? (VideoFPS / 4).ToString("F2", CultureInfo.InvariantCulture) : ((int)(VideoFPS / 4)).ToString();

            cbxFPSOriginal.Content = string.Format(Properties.Resources.Original_fps, fpsStr);
            cbxFPSHalf.Content = string.Format(Properties.Resources.Half_fps, fpsStrHalf);
            cbxFPSQuarter.Content = string.Format(Properties.Resources.Quarter_fps, fpsStrQuarter);

            // The custom rate cannot exceed the source rate and starts out equal to it.
            edtCustomFPS.MaxValue = VideoFPS;
            edtCustomFPS.Value = VideoFPS;

            Info(GetCurrentMethod(), "Exit");
        }

        int GetValueFromTag(FrameworkElement em)
        {
            // A string Tag that fails to parse leaves 0. A Tag that is neither a string nor a
            // boxed int, null included, throws inside the try and also yields 0. em itself must
            // not be null.
            int res = 0;
            if (em.Tag is string)
            {
                int.TryParse(em.Tag as string, out res);
            }
            else
            {
                try
                {
                    res = (int)em.Tag;
                }
                catch { }
            }

            return res;
        }

        public VideoEditorExportMP4Options GetOptions()
        {
            Info(GetCurrentMethod(), "Enter");

            VideoEditorExportMP4Options optsRes = new VideoEditorExportMP4Options();

            optsRes.videoEncoder = (cbxVideoEncoders.SelectedItem as TVideoEncoderInfoCore);
            optsRes.audioEncoder = (cbxAudioEncoders.SelectedItem as TAudioEncoderInfoCore);

            // Tag -1 means the width and height edits, 0 means the movie's own size, and any other
            // value is a target height with the width kept in proportion.
            var dimensionsVal = GetValueFromTag(cbxDimensions.SelectedItem as ComboBoxItem);
            if (dimensionsVal == -1)
            {
                optsRes.Width = (int)edtWidth.Value;
                optsRes.Height = (int)edtHeight.Value;
            }
            else if (dimensionsVal == 0)
            {
                optsRes.Width = VideoWidth;
                optsRes.Height = VideoHeight;
            }
            else
            {
                // Multiplying before dividing keeps integer precision: 720 for a 1920x1080 movie
                // gives 720*1920/1080 = 1280.
                optsRes.Width = dimensionsVal * VideoWidth / VideoHeight;
                optsRes.Height = dimensionsVal;
            }

            var fpsVal = GetValueFromTag(cbxFPS.SelectedItem as ComboBoxItem);
            if (fpsVal == -1)
            {
                // A custom rate within 0.01 of the source returns the original pair, so a rate
                // such as 30000/1001 is not replaced by a rounded one. Otherwise the value is
                // stored in thousandths; for example, 12.5 becomes 12500/1000.
                if (Math.Abs(VideoFPS - edtCustomFPS.Value.Value) < 0.01)
                {
                    optsRes.FPS = VideoFPSOrig;
                }
                else
                {
                    optsRes.FPS = new Tuple<long, long>((long)(edtCustomFPS.Value * 1000), 1000);
                }
            }
            else
            {
                // Other tags divide the source rate by multiplying its denominator: tag 2 on 30/1
                // gives 30/2, which is 15 fps.
                optsRes.FPS = new Tuple<long, long>(VideoFPSOrig.Item1, VideoFPSOrig.Item2 * fpsVal);
            }

            Info(GetCurrentMethod(), "Exit");

            return optsRes;
        }

        public void UpdateSaveButton()
        {
            Button1Enabled = (IsSelectionExists || cbxSaveWholeMovie.IsSelected);
        }

        private void edtWidth_ValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Keeps the source aspect ratio while the user edits: a width of 1280 on a 1920x1080
            // movie sets the height to 720. SetMovieProps must have stored nonzero sizes first.
            edtHeight.Value = edtWidth.Value * VideoHeight / VideoWidth;
        }

        private void edtHeight_ValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            edtWidth.Value = edtHeight.Value * VideoWidth / VideoHeight;
        }

        private void cbxSave_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only notifies the dialog's listeners with a size-option switch event; the Save
            // button state is not recomputed here.
            RaiseSideDialogEvent(FBexDialogEventKind.FormCustom, FBexDialogExportEventKind.SizeOptionSwitch);
        }
    }
}
