/*
 * Collects capture, encoding, audio, webcam and mouse-cursor options from the window's controls
 * into a TFBRecorderSettingsCore and takes one TFBRecorderCore recording through init, start,
 * pause, continue and stop. The constructor first registers generated images in the shared
 * TFBGlobalDataCore: a noise background, a round webcam mask, and cursor and click highlight
 * circles. It then creates the recorder over that same object, enumerates displays, audio outputs,
 * capture devices and encoders, and fills every option list. A Start click runs CheckSettings to
 * validate the region against the display coverage before StartRecording builds the settings, with
 * per-webcam filter chains from SetupWebCamFilters and SetupNNProviderPaths. Image IDs returned by
 * AddImage are kept in fields and copied into filter, cursor and watermark parameters. A separate
 * RegionSelection window can pick the region and writes its rectangle back into the region text
 * boxes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Reflection;
using System.Diagnostics;
using BBLogLibraryCore;
using System.Xml.Linq;
using System.Linq;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using System.Runtime.Remoting.Messaging;
using System.Windows.Threading;
using System.Collections;
using FBTypesCore;
using FBRecorderCore;
using System.Windows.Forms;
using System.Drawing;
using FBMediaInfoCore;
using ComboBox = System.Windows.Controls.ComboBox;

namespace FBRecorderWPFTest
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shared store the recorder is constructed over. Generated and loaded images are
        /// registered here and referred to by ID. Init and start failures are read back from its
        /// global error list.
        /// </summary>
        public TFBGlobalDataCore pFBGlobalData;
        /// <summary>
        /// The single recorder instance. It is created in the constructor after the images are
        /// registered and is queried by UpdateGUI for its recording and paused state.
        /// </summary>
        public TFBRecorderCore pFBRecorder;

        /// <summary>
        /// IDs of the six left-click and six right-click highlight images.
        /// CreateMouseCursorHighlightImage fills both lists, and StartRecording hands them to the
        /// recorder when click highlighting is checked.
        /// </summary>
        List<int> listMouseLeftClickHighlightImagesIds;
        List<int> listMouseRightClickHighlightImagesIds;

        /// <summary>
        /// Latest display enumeration. CheckSettings measures the allowed region against the
        /// coverage of all of these outputs, not only the ones selected in the list box.
        /// </summary>
        List<TDisplayAdapterOutputCore> VideoOutputs;
        List<TFBAudioDeviceDescriptionCore> AudioOutputs;
        /// <summary>
        /// Latest capture-device enumeration; every slot's device combo box is filled from this one
        /// list.
        /// </summary>
        List<TFBVideoCaptureDeviceDescriptionCore> VideoCaptureDevices;
        /// <summary>
        /// Holds the H.264 list and then the FFmpeg encoder list once FillVideoCodecsList finishes.
        /// The encoder actually used is always read from cbVideoCodec.
        /// </summary>
        List<TVideoEncoderInfoCore> VideoEncoders;

        /// <summary>
        /// Bundles the device, stream and format combo boxes of one capture-device slot, so the
        /// selection handlers can reach all three from a slot number.
        /// </summary>
        public class TVideoCaptureDeviceControls
        {
            public ComboBox cbDevices;
            public ComboBox cbStreams;
            public ComboBox cbFormats;

            public TVideoCaptureDeviceControls(ComboBox cbDevices, ComboBox cbStreams, ComboBox cbFormats)
            {
                this.cbDevices = cbDevices;
                this.cbStreams = cbStreams;
                this.cbFormats = cbFormats;
            }
        }

        /// <summary>
        /// Slot list whose index must match the Tag string on each slot's combo boxes and preview
        /// button. The constructor adds slot 0 and then slot 1.
        /// </summary>
        List<TVideoCaptureDeviceControls> VideoCaptureDevicesControls = new List<TVideoCaptureDeviceControls>();

        /// <summary>
        /// Preview windows opened at recording start in track-per-device mode, one per capture
        /// device in settings order. StopRecording closes and clears them.
        /// </summary>
        List<VideoCaptureDeviceRecordingTimePreviewWindow> listVideoCaptureDeviceRecordingTimePreviewWindows = new List<VideoCaptureDeviceRecordingTimePreviewWindow>();

        /// <summary>
        /// Non-null only while the region selection window is open. Its Closed handler sets it back
        /// to null.
        /// </summary>
        private RegionSelection regionSelectionForm;
        /// <summary>
        /// Captured right after a successful InitRecording and reported in the dialog shown by
        /// StopRecording.
        /// </summary>
        private bool bMSMFVideoEncoderFallbackWasUsed;

        /// <summary>
        /// True between the region window's Closing and Closed events. This lets Window_Closing
        /// avoid calling Close on a window that is already closing.
        /// </summary>
        private bool regionSelectionFormClosing = false;

        /// <summary>
        /// Image IDs stay -1 until AddImage returns real ones in the constructor. The mask is
        /// rendered at 300 by 300 pixels.
        /// </summary>
        int iWebcamTestBackgroundID = -1;
        int iWebCamMaskWidth = 300;
        int iWebCamMaskHeight = 300;
        int iWebcamMaskID = -1;

        /// <summary>
        /// Logs process memory figures every five seconds for as long as the window lives.
        /// </summary>
        DispatcherTimer timerLogMemoryStatus = new DispatcherTimer();

        /// <summary>
        /// Frees the GDI bitmap handle that Bitmap.GetHbitmap creates in
        /// CreateBitmapSourceFromBitmap.
        /// </summary>
        [DllImport("gdi32.dll")]
        static extern bool DeleteObject(IntPtr hObject);


        /// <summary>
        /// Progress callback for the MP4 merge and recover helpers. It receives a current and a
        /// total count and always returns true.
        /// </summary>
        public Boolean MP4ToolsProgressorCallback(long i64Current, long i64Total)
        {
            return true;
        }

        /// <summary>
        /// Merges every file listed in one recordings folder into a single MP4 output, reporting
        /// progress through the callback above.
        /// </summary>
        private void MergeTest()
        {
            var names = Directory.GetFiles("C:/Documents and Settings/tester/Videos/FlashBack 6/Recordings/").ToList();

            TFBMP4ToolsCore.MergeMP4Files(names, "d:/merged.mp4", 3, MP4ToolsProgressorCallback);
        }

        /// <summary>
        /// Runs the MP4 recovery helper on one fixed recording and writes the result to a separate
        /// file.
        /// </summary>
        private void RecoverTest()
        {
            string sFilenameToRecover = "C:/Documents and Settings/tester/Videos/FlashBack 6/Recordings/Recording 21-01-2021 16_35.mp4";
            TFBMP4RecoverCore.Recover(sFilenameToRecover, "d:/recrest.mp4", false, MP4ToolsProgressorCallback);
        }

        /// <summary>
        /// Sets up logging, the device slots, generated images, the recorder and all option lists.
        /// The order matters: the slot list must exist before the fill methods use it, and
        /// pFBRecorder must exist before UpdateGUI queries it.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            // Logging at the debug-parameters level, with the library's handler for unhandled
            // exceptions installed next.
            BBLog.SetLevel(BBLogLevel.DebugParams);
            BBLog.SetUnhandledExceptionHandling();

            // Slot 0 and then slot 1; their position in the list is what the XAML Tag values
            // resolve to.
            VideoCaptureDevicesControls.Add(new TVideoCaptureDeviceControls(cbVideoCaptureDevices1, cbVideoCaptureStreams1, cbVideoCaptureFormats1));
            VideoCaptureDevicesControls.Add(new TVideoCaptureDeviceControls(cbVideoCaptureDevices2, cbVideoCaptureStreams2, cbVideoCaptureFormats2));

            pFBGlobalData = new TFBGlobalDataCore();
            
            // Debug
            pFBGlobalData.DebugParametersViewerEnabled = true;

            // Builds a 640 by 480 noise image that serves as the test background for background
            // removal. The stride is (640 * 32 + 7) / 8 = 2560 bytes per row, so the buffer holds
            // 2560 * 480 = 1,228,800 bytes.
            var pixelFormat = PixelFormats.Bgr32;
            int width = 640;
            int height = 480;

            int rawStride = (width * pixelFormat.BitsPerPixel + 7) / 8;
            byte[] rawImage = new byte[rawStride * height];

            // Next(255) returns 0 to 254, so no byte reaches 255.
            Random rand = new Random();
            for(int i = 0; i < rawStride * height; i++)
            {
                rawImage[i] = (byte)rand.Next(255);
            }

            var bitmap = BitmapSource.Create(640, 480, 96, 96, PixelFormats.Bgr32, null, rawImage, rawStride);
            // This ID goes into the background-image key of the remove-background filter.
            // btnSetImage_Click keeps the same ID when it swaps in a user picture with
            // ReplaceImage.
            iWebcamTestBackgroundID = pFBGlobalData.AddImage(bitmap);

            // Both calls register images in pFBGlobalData before the recorder is built over it,
            // and they set the mask and highlight ID fields.
            CreateMaskImageForWebcam();
            CreateMouseCursorHighlightImage();

            // Must exist before UpdateGUI below, which calls IsRecording on it.
            pFBRecorder = new TFBRecorderCore(pFBGlobalData);

            // FillVideoOutputsList also writes the bounding box of all displays into the region
            // boxes, which becomes the initial region.
            FillVideoOutputsList();
            FillAudioOutputsList();
            FillVideoCaptureDevicesList();
            FillVideoCodecsList();


            // These combo boxes hold boxed enum or number values. Later code casts SelectedItem
            // straight back to that type, for example (int) or (double), so each list must keep a
            // single item type.
            cbCaptureMode.Items.Add(TFBCaptureModeCore.FBCaptureMode_DupAPI);
            cbCaptureMode.Items.Add(TFBCaptureModeCore.FBCaptureMode_GDI);
            cbCaptureMode.SelectedIndex = 0;

            cbFPS.Items.Add(5);
            cbFPS.Items.Add(10);
            cbFPS.Items.Add(15);
            cbFPS.Items.Add(20);
            cbFPS.Items.Add(25);
            cbFPS.Items.Add(30);
            // Index 3 selects 20 frames per second.
            cbFPS.SelectedIndex = 3;

            // Sets the button states for an idle recorder.
            UpdateGUI();

            // Written here once, because slider_ValueChanged skips values that arrive before the
            // label exists.
            SetResizeRegionPercentsCaption(slResizeRegionPercents.Value);
            // The tick handler refreshes the process counters before logging them.
            timerLogMemoryStatus.Interval = TimeSpan.FromSeconds(5);
            timerLogMemoryStatus.Tick += TimerLogMemoryStatus_Tick;
            timerLogMemoryStatus.Start();


            // None is the default. SetupWebCamFilters always appends a flip entry with whatever
            // mode is selected, even None.
            cbWebCamFlipMode.Items.Add(TFBFlipTypesCore.None);
            cbWebCamFlipMode.Items.Add(TFBFlipTypesCore.Vertical);
            cbWebCamFlipMode.Items.Add(TFBFlipTypesCore.Horizontal);
            cbWebCamFlipMode.Items.Add(TFBFlipTypesCore.Both);
            cbWebCamFlipMode.SelectedIndex = 0;

            // The provider and model choices are coupled through
            // cbRemoveBackgroundModel_SelectionChanged and cbNNProvider_SelectionChanged.
            cbNNProvider.Items.Add(TFBProviderTypeCore.FBProviderType_Onnx);
            cbNNProvider.Items.Add(TFBProviderTypeCore.FBProviderType_OpenVino);
            cbNNProvider.Items.Add(TFBProviderTypeCore.FBProviderType_MklDnn);
            cbNNProvider.SelectedIndex = 0;

            // The CUDA, MYRIAD and GPU sub-providers also cause an adapter index to be stored in
            // SetupWebCamFilters.
            cbNNSubProvider.Items.Add(TFBSubProviderTypeCore.FBSubProviderType_OnnxCPU);
            cbNNSubProvider.Items.Add(TFBSubProviderTypeCore.FBSubProviderType_OnnxCUDA);
            cbNNSubProvider.Items.Add(TFBSubProviderTypeCore.FBSubProviderType_OpenVinoMYRIAD);
            cbNNSubProvider.Items.Add(TFBSubProviderTypeCore.FBSubProviderType_OpenVinoGPU);
            cbNNSubProvider.SelectedIndex = 0;

            // Values 1 to 8 go into the inference-every-nth-frame key of both neural filters.
            cbEachNFrame.Items.Add(1);
            cbEachNFrame.Items.Add(2);
            cbEachNFrame.Items.Add(3);
            cbEachNFrame.Items.Add(4);
            cbEachNFrame.Items.Add(5);
            cbEachNFrame.Items.Add(6);
            cbEachNFrame.Items.Add(7);
            cbEachNFrame.Items.Add(8);
            cbEachNFrame.SelectedIndex = 0;


            // The selected type is stored as an int in the remove-background filter and also
            // passed to the preview window.
            cbBackgroundType.Items.Add(TFBBackgroundTypesCore.FBRemoveBackgroundColor);
            cbBackgroundType.Items.Add(TFBBackgroundTypesCore.FBRemoveBackgroundImage);
            cbBackgroundType.Items.Add(TFBBackgroundTypesCore.FBRemoveBackgroundBlur);
            cbBackgroundType.Items.Add(TFBBackgroundTypesCore.FBBackgroundTypes_BlurMask);
            cbBackgroundType.Items.Add(TFBBackgroundTypesCore.foreground_mask_core);
            cbBackgroundType.SelectedIndex = 0;


            // Blur iterations 1 to 8, with 1 as the default.
            cbBlurIterations.Items.Add(1);
            cbBlurIterations.Items.Add(2);
            cbBlurIterations.Items.Add(3);
            cbBlurIterations.Items.Add(4);
            cbBlurIterations.Items.Add(5);
            cbBlurIterations.Items.Add(6);
            cbBlurIterations.Items.Add(7);
            cbBlurIterations.Items.Add(8);
            cbBlurIterations.SelectedIndex = 0;

            // Sigma choices are stored as ints in the gaussian-sigma key.
            cbBlurSigma.Items.Add(TGaussianBlurSigmaCore.Default);
            cbBlurSigma.Items.Add(TGaussianBlurSigmaCore.k3);
            cbBlurSigma.Items.Add(TGaussianBlurSigmaCore.k6);
            cbBlurSigma.Items.Add(TGaussianBlurSigmaCore.k9);
            cbBlurSigma.Items.Add(TGaussianBlurSigmaCore.k11);
            cbBlurSigma.SelectedIndex = 0;


            // Five of these models are loaded from the OpenVINO models folder; the others are
            // loaded from the ONNX models folder, as chosen in SetupWebCamFilters.
            cbRemoveBackgroundModel.Items.Add(TFBNNModelNameIDCore.Unet256);
            cbRemoveBackgroundModel.Items.Add(TFBNNModelNameIDCore.Onnx320);
            cbRemoveBackgroundModel.Items.Add(TFBNNModelNameIDCore.Onnx128Custom2);
            cbRemoveBackgroundModel.Items.Add(TFBNNModelNameIDCore.Onnx128Custom3);
            cbRemoveBackgroundModel.Items.Add(TFBNNModelNameIDCore.DeepLabV364);
            cbRemoveBackgroundModel.Items.Add(TFBNNModelNameIDCore.DeeplabV3WithSoftMax);
            cbRemoveBackgroundModel.Items.Add(TFBNNModelNameIDCore.Onnx128Default);
            cbRemoveBackgroundModel.Items.Add(TFBNNModelNameIDCore.MklDnnBackgroundRemoval);
            cbRemoveBackgroundModel.SelectedIndex = 0;

            // Index 0 selects 0.75. The same threshold feeds both the remove-background and
            // face-following filters.
            cbThreshold.Items.Add(0.75);
            cbThreshold.Items.Add(0.2);
            cbThreshold.Items.Add(0.3);
            cbThreshold.Items.Add(0.4);
            cbThreshold.Items.Add(0.5);
            cbThreshold.Items.Add(0.6);
            cbThreshold.Items.Add(0.8);
            cbThreshold.Items.Add(0.9);
            cbThreshold.SelectedIndex = 0;

            cbBlurEffect.Items.Add(TFBBackgroundBlurEffectCore.GaussianBlur);
            cbBlurEffect.Items.Add(TFBBackgroundBlurEffectCore.BoxBlur);
            cbBlurEffect.Items.Add(TFBBackgroundBlurEffectCore.StackBlur);
            cbBlurEffect.SelectedIndex = 0;

            // Odd kernel sizes. The box blur defaults to 3 at index 0, and the mask blur below
            // defaults to 5 at index 1.
            cbBoxBlurKernelSize.Items.Add(3);
            cbBoxBlurKernelSize.Items.Add(5);
            cbBoxBlurKernelSize.Items.Add(7);
            cbBoxBlurKernelSize.Items.Add(9);
            cbBoxBlurKernelSize.Items.Add(11);
            cbBoxBlurKernelSize.Items.Add(15);
            cbBoxBlurKernelSize.Items.Add(19);
            cbBoxBlurKernelSize.Items.Add(25);
            cbBoxBlurKernelSize.Items.Add(31);
            cbBoxBlurKernelSize.Items.Add(37);
            cbBoxBlurKernelSize.Items.Add(45);
            cbBoxBlurKernelSize.Items.Add(55);
            cbBoxBlurKernelSize.SelectedIndex = 0;

            cbMaskBlurKernelSize.Items.Add(3);
            cbMaskBlurKernelSize.Items.Add(5);
            cbMaskBlurKernelSize.Items.Add(7);
            cbMaskBlurKernelSize.Items.Add(9);
            cbMaskBlurKernelSize.Items.Add(11);
            cbMaskBlurKernelSize.Items.Add(15);
            cbMaskBlurKernelSize.Items.Add(19);
            cbMaskBlurKernelSize.Items.Add(25);
            cbMaskBlurKernelSize.Items.Add(31);
            cbMaskBlurKernelSize.Items.Add(37);
            cbMaskBlurKernelSize.Items.Add(45);
            cbMaskBlurKernelSize.Items.Add(55);
            cbMaskBlurKernelSize.SelectedIndex = 1;

            // Model used only by the face-following filter.
            cbFaceFollowingModel.Items.Add(TFBNNModelNameIDCore.Onnx640);
            cbFaceFollowingModel.Items.Add(TFBNNModelNameIDCore.Onnx320);
            cbFaceFollowingModel.SelectedIndex = 0;

            cbRecordMouseCursorForm.Items.Add(TRecordMouseCursorFormCore.RecordMouseCursorForm_Disable_DontCaptureCore);
            cbRecordMouseCursorForm.Items.Add(TRecordMouseCursorFormCore.RecordHighQualityCursor);
            cbRecordMouseCursorForm.Items.Add(TRecordMouseCursorFormCore.RecordSimpleCursorIfCursorIsNotBlendedWithScreen);
            cbRecordMouseCursorForm.Items.Add(TRecordMouseCursorFormCore.RecordMouseCursorForm_ImageDrawOnFrameCore);
            // Selected by value rather than by index, so reordering the list keeps this default.
            cbRecordMouseCursorForm.SelectedItem = TRecordMouseCursorFormCore.RecordHighQualityCursor;


            // Shape used for the initial on-screen webcam metadata in GetFlexibleMP4Settings.
            cbWebCamInitialForm.Items.Add(TVideoCaptureShapeCore.Rectangle);
            cbWebCamInitialForm.Items.Add(TVideoCaptureShapeCore.Circle);
            cbWebCamInitialForm.Items.Add(TVideoCaptureShapeCore.RectangleWithRoundCorners);
            cbWebCamInitialForm.SelectedIndex = 0;


            // The preview mode is passed both to the device preview and to the recording-time
            // preview windows.
            cbCaptureDevicePreviewType.Items.Add(TCaptureDevicePreviewMode.PreviewOnTaskbarOrTray);
            cbCaptureDevicePreviewType.Items.Add(TCaptureDevicePreviewMode.PreviewInWindow);
            cbCaptureDevicePreviewType.SelectedIndex = 0;
        }

        /// <summary>
        /// Logs working set, peak working set, virtual memory and peak virtual memory, all in
        /// bytes.
        /// </summary>
        private void TimerLogMemoryStatus_Tick(object sender, EventArgs e)
        {
            Process currentProcess = System.Diagnostics.Process.GetCurrentProcess();
            // Process caches its counters after the first read. Without Refresh, every tick would
            // log the same figures.
            currentProcess.Refresh();

            BBLog.Info("Memstat: working set: {0}, peak working set {1}, virtual memory {2}, peak virtual memory {3}",
                                currentProcess.WorkingSet64,
                                currentProcess.PeakWorkingSet64,
                                currentProcess.VirtualMemorySize64,
                                currentProcess.PeakVirtualMemorySize64
                );
        }

        /// <summary>
        /// Re-enumerates displays and, through FillVideoOutputsList, also resets the region boxes.
        /// </summary>
        private void btnRefreshOutputs_Click(object sender, RoutedEventArgs e)
        {
            FillVideoOutputsList();
        }

        /// <summary>
        /// Re-enumerates audio outputs; the selection in the list box is lost.
        /// </summary>
        private void btnRefreshAudioOutputs_Click(object sender, RoutedEventArgs e)
        {
            FillAudioOutputsList();
        }

        /// <summary>
        /// Re-enumerates capture devices for every slot, which clears each slot's stream and format
        /// choices.
        /// </summary>
        private void btnRefreshVideoCaptureDevices_Click(object sender, RoutedEventArgs e)
        {
            FillVideoCaptureDevicesList();
        }

        /// <summary>
        /// Re-enumerates displays and lists them. It then resets the region boxes to the bounding
        /// box of all of them, so a refresh discards any region typed by hand.
        /// </summary>
        private void FillVideoOutputsList()
        {
            lbVideoOutputs.Items.Clear();
            VideoOutputs = TFBRecorderCore.EnumerateDisplayAdapterOutputs();
            foreach (var Output in VideoOutputs)
            {
                lbVideoOutputs.Items.Add(Output);
            }

            SetRegionToOutputs(VideoOutputs);
        }

        /// <summary>
        /// Re-enumerates audio outputs. The previous selection is lost because the items are
        /// replaced.
        /// </summary>
        private void FillAudioOutputsList()
        {
            lbAudioOutputs.Items.Clear();
            AudioOutputs = TFBRecorderCore.EnumerateAudioOutputs();
            foreach (var Output in AudioOutputs)
            {
                lbAudioOutputs.Items.Add(Output);
            }
        }

        /// <summary>
        /// Repopulates one slot's device list from the cached enumeration. Clearing the items drops
        /// the selection, which cascades through the selection handlers below and empties that
        /// slot's stream and format lists.
        /// </summary>
        private void FillVideoCaptureDevicesList(int i32Index)
        {
            VideoCaptureDevicesControls[i32Index].cbDevices.Items.Clear();
            foreach (var VideoCaptureDevice in VideoCaptureDevices)
            {
                VideoCaptureDevicesControls[i32Index].cbDevices.Items.Add(VideoCaptureDevice);
            }
        }

        /// <summary>
        /// Enumerates capture devices once and gives every slot the same list. It must run before
        /// the per-slot overload, which reads VideoCaptureDevices.
        /// </summary>
        private void FillVideoCaptureDevicesList()
        {
            VideoCaptureDevices = TFBVideoCaptureDeviceDescriptionCore.EnumerateVideoCaptureDevices();

            for (var i = 0; i < VideoCaptureDevicesControls.Count; i++)
            {
                FillVideoCaptureDevicesList(i);
            }
        }

        /// <summary>
        /// Fills cbVideoCodec with the H.264 encoders and preselects the last CPU encoder that is
        /// not hardware, or index 0 if none qualifies. It then appends only the first FFmpeg
        /// encoder named mpeg4.
        /// </summary>
        private void FillVideoCodecsList()
        {
            VideoEncoders = TFBVideoEncoderParametersCore.EnumerateH264Encoders(false).ToList();
            cbVideoCodec.Items.Clear();
            int i32MFEncoderIndex = 0;
            foreach(var VideoEncoder in VideoEncoders)
            {
                cbVideoCodec.Items.Add(VideoEncoder);
                // When several entries match, each later match overwrites the index, so the last
                // one wins.
                if(VideoEncoder.FBVideoEncoderType == TFBVideoEncoderTypeCore.CPU && !VideoEncoder.bHardware)
                {
                    i32MFEncoderIndex = cbVideoCodec.Items.Count - 1;
                }
            }
            cbVideoCodec.SelectedIndex = i32MFEncoderIndex;

            // Overwrites VideoEncoders. At most one FFmpeg entry is added, because the loop stops
            // at the first match.
            VideoEncoders = TFBVideoEncoderParametersCore.EnumerateFFMPEGEncoders(false).ToList();
            foreach(var VideoEncoder in VideoEncoders)
            {
                if(VideoEncoder.FBVideoEncoderType == TFBVideoEncoderTypeCore.FBVideoEncoder_FFMPEG && VideoEncoder.sName == "mpeg4")
                {
                    cbVideoCodec.Items.Add(VideoEncoder);
                    break;
                }
            }

        }

        /// <summary>
        /// Computes the bounding box of the outputs. X and Y take the minimum left and top, while
        /// Width and Height temporarily hold the maximum right and bottom and are turned into
        /// extents afterwards. Outputs (-1280,0)-(0,1024) and (0,0)-(1920,1080) give X = -1280, Y =
        /// 0, right 1920 and bottom 1080, so Width is 3200 and Height is 1080. It expects at least
        /// one output; otherwise the starting sentinels are never replaced.
        /// </summary>
        private Int32Rect GetCoverage(List<TDisplayAdapterOutputCore> Outputs)
        {
            // Sentinels chosen so that the first real output replaces every field.
            Int32Rect Result = new Int32Rect(Int32.MaxValue, Int32.MaxValue, Int32.MinValue, Int32.MinValue);
            foreach (var Output in Outputs)
            {
                Result.X = Math.Min(Result.X, Output.Left);
                Result.Y = Math.Min(Result.Y, Output.Top);
                Result.Width = Math.Max(Result.Width, Output.Right);
                Result.Height = Math.Max(Result.Height, Output.Bottom);
            }
            // Converts the stored right and bottom edges into a width and a height measured from X
            // and Y.
            Result.Width = Result.Width - Result.X;
            Result.Height = Result.Height - Result.Y;
            return Result;
        }

        /// <summary>
        /// Writes the coverage of the given outputs into the four region boxes as plain integers.
        /// </summary>
        private void SetRegionToOutputs(List<TDisplayAdapterOutputCore> selectedOutputs)
        {
            Int32Rect CoverageRect = GetCoverage(selectedOutputs);
            tbRegionX.Text = CoverageRect.X.ToString();
            tbRegionY.Text = CoverageRect.Y.ToString();
            tbRegionWidth.Text = CoverageRect.Width.ToString();
            tbRegionHeight.Text = CoverageRect.Height.ToString();
        }

        /// <summary>
        /// With nothing selected, it falls back to all displays. Otherwise it casts each selected
        /// list item back to its output type and covers only those.
        /// </summary>
        private void SetRegionToSelectedOutputs()
        {
            if (lbVideoOutputs.SelectedItems.Count == 0)
            {
                SetRegionToOutputs(VideoOutputs);
                return;
            }

            List<TDisplayAdapterOutputCore> selectedOutputs = new List<TDisplayAdapterOutputCore>();
            foreach (var SelectedItem in lbVideoOutputs.SelectedItems)
            {
                selectedOutputs.Add((TDisplayAdapterOutputCore)SelectedItem);
            }
            SetRegionToOutputs(selectedOutputs);
        }

        private void btnSetRegionToSelectedOutputs_Click(object sender, RoutedEventArgs e)
        {
            SetRegionToSelectedOutputs();
        }

        /// <summary>
        /// Enables only the buttons that fit the recorder state. While idle, Start and region
        /// selection are enabled. While recording, Stop is enabled along with either Pause or
        /// Continue, depending on the paused state.
        /// </summary>
        private void UpdateGUI()
        {
            if (pFBRecorder.IsRecording())
            {
                btnStart.IsEnabled = false;
                btnSelectRegion.IsEnabled = false;
                btnStop.IsEnabled = true;

                if(pFBRecorder.IsRecordingPaused())
                {
                    btnPause.IsEnabled = false;
                    btnContinue.IsEnabled = true;
                }
                else
                {
                    btnPause.IsEnabled = true;
                    btnContinue.IsEnabled = false;
                }
            }
            else
            {
                btnStart.IsEnabled = true;
                btnStop.IsEnabled = false;
                btnPause.IsEnabled = false;
                btnContinue.IsEnabled = false;
                btnSelectRegion.IsEnabled = true;
            }
            // Keeps the region window's own record control in step with the recorder.
            if (regionSelectionForm != null)
            {
                regionSelectionForm.IsRecordEnabled = !pFBRecorder.IsRecording();
            }
        }

        /// <summary>
        /// A checked D3D11 radio button maps to the first value. Any other state, including
        /// unchecked or indeterminate, maps to the second.
        /// </summary>
        private TFBGraphicsManagerTypeCore GetGraphicsEngineType()
        {
            if (rbD3D11Engine.IsChecked == true)
            {
                return TFBGraphicsManagerTypeCore.FBGraphicsManagerType_Direct3D10;
            }
            else
            {
                return TFBGraphicsManagerTypeCore.TFBGMUseD3D;
            }
        }

        /// <summary>
        /// Waits for the given duration while keeping the UI responsive. Each pass queues an empty
        /// action at Background priority, and Invoke returns only after the dispatcher has run it,
        /// so pending higher-priority work such as rendering and input is handled first. The
        /// one-millisecond sleep limits CPU use. StartRecording uses it for the three-second
        /// countdown, whose window must keep repainting.
        /// </summary>
        public static void WaitWithDoEvents(TimeSpan duration)
        {
            DateTime end = DateTime.Now + duration;
            // Compares against wall-clock time, so a system clock change during the wait shortens
            // or lengthens it.
            while (DateTime.Now < end)
            {
                Dispatcher.CurrentDispatcher.Invoke(DispatcherPriority.Background, new Action(() => { }));
                System.Threading.Thread.Sleep(1);
            }
        }

        /// <summary>
        /// Builds the recorder settings from the controls and takes the recorder through init and
        /// start, stopping with a message box at the first failure. The order is: output extension
        /// and format, region with even sizes, encoders, audio devices with filters and waveforms,
        /// capture devices and their filters, cursor, watermark and webcam overlay, then init, the
        /// optional countdown, start and preview windows.
        /// </summary>
        private void StartRecording()
        {
            // Forces the file extension to match the chosen format and writes it back to the text
            // box. StopRecording later checks for the file under that same name.
            if (rbOutputFormatFBR.IsChecked == true)
            {
                tbRecordingFilename.Text = Path.ChangeExtension(tbRecordingFilename.Text, ".fbr");
            }
            else if (rbOutputFormatMP4.IsChecked == true)
            {
                tbRecordingFilename.Text = Path.ChangeExtension(tbRecordingFilename.Text, ".mp4");
            }
            else if (rbOutputFormatAAC.IsChecked == true)
            {
                tbRecordingFilename.Text = Path.ChangeExtension(tbRecordingFilename.Text, ".aac");
            }
            else if (rbOutputFormatMP3.IsChecked == true)
            {
                tbRecordingFilename.Text = Path.ChangeExtension(tbRecordingFilename.Text, ".mp3");
            }

            TFBRecorderSettingsCore FBRecorderSettingsCore = new TFBRecorderSettingsCore();

            // Fixed custom entries keyed 0, 10, 20 and 30 with alternating flags.
            FBRecorderSettingsCore.dictCustomMovieData[0] = true;
            FBRecorderSettingsCore.dictCustomMovieData[10] = false;
            FBRecorderSettingsCore.dictCustomMovieData[20] = true;
            FBRecorderSettingsCore.dictCustomMovieData[30] = false;
            FBRecorderSettingsCore.bCreateUnplayable = cbCreateUnplayable.IsChecked == true;
            FBRecorderSettingsCore.bGMUseSurfacePool = cbGMUseSurfacePool.IsChecked == true;

            // MP4 is the default; the FBR, AAC and MP3 radio buttons override it.
            FBRecorderSettingsCore.OutputFormat = TFBVideoAudioExportTypeCore.expfile_MP4;
            if(rbOutputFormatFBR.IsChecked == true)
            {
                FBRecorderSettingsCore.OutputFormat = TFBVideoAudioExportTypeCore.FBVideoAudioExport_FBR;
            }
            else if(rbOutputFormatAAC.IsChecked == true)
            {
                FBRecorderSettingsCore.OutputFormat = TFBVideoAudioExportTypeCore.TFBVideoAudioExportTypeAAC;
            }
            else if(rbOutputFormatMP3.IsChecked == true)
            {
                FBRecorderSettingsCore.OutputFormat = TFBVideoAudioExportTypeCore.FBVideoAudioExport_MP3;
            }
            FBRecorderSettingsCore.bRecordScreen = cbRecordScreen.IsChecked == true;
            // The item is cast back to the enum that the constructor added.
            FBRecorderSettingsCore.FBCaptureModeCore = (TFBCaptureModeCore)cbCaptureMode.SelectedItem;

            FBRecorderSettingsCore.PreferableGraphicsEngineType = GetGraphicsEngineType();

            FBRecorderSettingsCore.sRecordingFilename = tbRecordingFilename.Text;

            // int.Parse throws on non-numeric text; on the Start path, CheckSettings has already
            // validated these boxes. An odd size is rounded down to even, so 1367 becomes 1366.
            int width = int.Parse(tbRegionWidth.Text);
            if (width % 2 > 0)
            {
                width--;
            }
            int height = int.Parse(tbRegionHeight.Text);
            if (height % 2 > 0)
            {
                height--;
            }

            // Left and top come straight from the boxes, with no rounding.
            FBRecorderSettingsCore.i32RegionLeft = int.Parse(tbRegionX.Text);
            FBRecorderSettingsCore.i32RegionTop = int.Parse(tbRegionY.Text);
            // Right and bottom are left and top plus the even width and height, so they mark
            // exclusive edges.
            FBRecorderSettingsCore.i32RegionRight = int.Parse(tbRegionX.Text) + width;
            FBRecorderSettingsCore.i32RegionBottom = int.Parse(tbRegionY.Text) + height;

            // The scaled size is truncated from the slider percent and then rounded down to even.
            // For example, 1920 at 33 percent gives 633.6, which truncates to 633 and then becomes
            // 632.
            FBRecorderSettingsCore.i32ResizedRegionWidth = (int)((double)width * slResizeRegionPercents.Value / 100);
            FBRecorderSettingsCore.i32ResizedRegionHeight = (int)((double)height * slResizeRegionPercents.Value / 100);

            if (FBRecorderSettingsCore.i32ResizedRegionWidth % 2 > 0)
            {
                FBRecorderSettingsCore.i32ResizedRegionWidth--;
            }
            if (FBRecorderSettingsCore.i32ResizedRegionHeight % 2 > 0)
            {
                FBRecorderSettingsCore.i32ResizedRegionHeight--;
            }

            // Each display output can get its own video track.
            FBRecorderSettingsCore.bCreateTrackPerVideoOutput = cbTrackPerMonitor.IsChecked == true;

            // Frame rate as a numerator and denominator pair, for example 20/1.
            FBRecorderSettingsCore.FBVideoEncoderParametersCore.tFPS = new Tuple<long, long>((int)cbFPS.SelectedItem, 1);
            // AAC encoders by default and MP3 encoders for MP3 output; the first entry found is
            // used.
            var AudioEncoders = TFBAudioEncoderParametersCore.EnumerateAACEncoders();
            if(rbOutputFormatMP3.IsChecked == true)
            {
                AudioEncoders = TFBAudioEncoderParametersCore.EnumerateMP3Encoders();
            }
            // A null selection here would throw on the type check that follows.
            FBRecorderSettingsCore.FBVideoEncoderParametersCore.EncoderInfo = (TVideoEncoderInfoCore)cbVideoCodec.SelectedItem;
            // The x264 encoder type additionally needs the path of its executable in the extended
            // parameters.
            if(FBRecorderSettingsCore.FBVideoEncoderParametersCore.EncoderInfo.FBVideoEncoderType == TFBVideoEncoderTypeCore.FBVideoEncoder_x264)
            {
                FBRecorderSettingsCore.FBVideoEncoderParametersCore.ExtendedParameters[TFBVideoEncoderParametersCore.key_x264exe_path_core] = "C:/dev/FBGames/FBv6/Final/x264.exe";
            }

            // Unconstrained VBR with quality level 100 on the 1 to 100 scale.
            FBRecorderSettingsCore.FBVideoEncoderParametersCore.VideoBitrateQualityMode = TFBBitrateQualityModeCore.FBBitrateQualityMode_UnconstrainedVBR;
            FBRecorderSettingsCore.FBVideoEncoderParametersCore.i32QualityLevel_min_1_max_100 = 100;

            // Audio devices are only added when an encoder exists. With no encoder, the selected
            // outputs are ignored and no audio settings or waveform files are configured.
            if (AudioEncoders.Length > 0)
            {
                FBRecorderSettingsCore.FBRecorderAudioSettingsCore.FBAudioEncoderParametersCore.EncoderInfo = AudioEncoders[0];
                FBRecorderSettingsCore.bCreateTrackPerAudioOutput = cbTrackPerAudioOutput.IsChecked == true;
                
                int i32AudioFileCounter = 0;

                foreach (TFBAudioDeviceDescriptionCore SelectedItem in lbAudioOutputs.SelectedItems)
                {
                    // Works on a clone, so the filters added below do not pile up on the object
                    // shown in the list box across recordings.
                    TFBAudioDeviceDescriptionCore CopyOfSelectedItem = SelectedItem.Clone();
                    TFBAudioFilterParametersCore FBAudioFilterParametersCore = new TFBAudioFilterParametersCore();
                    // Three filter entries are chained for each device, with IDs 1, 2 and 3. The
                    // second carries a 100 percent volume level; the third carries a model index
                    // of 0 and a reduction rate of 100 stored as a double.
                    FBAudioFilterParametersCore.dictParameters[TFBAudioFilterParametersCore.key_audio_filter_id_core] = 1;
                    CopyOfSelectedItem.listFBAudioFilterParametersCore.Add(FBAudioFilterParametersCore);

                    FBAudioFilterParametersCore = new TFBAudioFilterParametersCore();
                    FBAudioFilterParametersCore.dictParameters[TFBAudioFilterParametersCore.key_audio_filter_id_core] = 2;
                    FBAudioFilterParametersCore.dictParameters[TFBAudioFilterParametersCore.key_volume_level_percents_core] = 100;
                    CopyOfSelectedItem.listFBAudioFilterParametersCore.Add(FBAudioFilterParametersCore);

                    FBAudioFilterParametersCore = new TFBAudioFilterParametersCore();
                    FBAudioFilterParametersCore.dictParameters[TFBAudioFilterParametersCore.key_audio_filter_id_core] = 3;
                    FBAudioFilterParametersCore.dictParameters[TFBAudioFilterParametersCore.key_denoise_rnn_model_core] = 0;
                    FBAudioFilterParametersCore.dictParameters[TFBAudioFilterParametersCore.key_noise_reduction_rate_core] = (double)100;
                    CopyOfSelectedItem.listFBAudioFilterParametersCore.Add(FBAudioFilterParametersCore);

                    // Devices are appended in the list box's selection order.
                    FBRecorderSettingsCore.FBRecorderAudioSettingsCore.vecFBRecorderAudioDevices.Add(CopyOfSelectedItem);

                    // In per-track mode, each device gets its own waveform file named with a
                    // running counter, for example rec.mp4_0.wf and then rec.mp4_1.wf.
                    if(FBRecorderSettingsCore.bCreateTrackPerAudioOutput)
                    {
                        TWaveFormCore WaveFormCore = new TWaveFormCore();
                        WaveFormCore.sFilename = FBRecorderSettingsCore.sRecordingFilename + "_" + i32AudioFileCounter.ToString() + ".wf";
                        WaveFormCore.tEverySec = new Tuple<int, int>(1, 30);
                        FBRecorderSettingsCore.FBRecorderAudioSettingsCore.vecWaveForms.Add(WaveFormCore);

                        i32AudioFileCounter++;
                    }
                }
                // Otherwise a single waveform file, such as rec.mp4.wf, is added once after the
                // loop. This also happens when no output is selected at all.
                if(!FBRecorderSettingsCore.bCreateTrackPerAudioOutput)
                {
                    TWaveFormCore WaveFormCore = new TWaveFormCore();
                    WaveFormCore.sFilename = FBRecorderSettingsCore.sRecordingFilename + ".wf";
                    WaveFormCore.tEverySec = new Tuple<int, int>(1, 30);
                    FBRecorderSettingsCore.FBRecorderAudioSettingsCore.vecWaveForms.Add(WaveFormCore);
                }
            }
            // Checked only after the audio setup. Nothing has been sent to the recorder yet, so
            // returning here leaves it idle.
            if(FBRecorderSettingsCore.FBVideoEncoderParametersCore.EncoderInfo.FBVideoEncoderType == TFBVideoEncoderTypeCore.FBVideoEncoder_BadArgument)
            {
                System.Windows.MessageBox.Show("Unable to find a video encoder", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Decides below whether webcams get their own tracks or are drawn into the screen
            // track.
            FBRecorderSettingsCore.bCreateTrackPerVideoCaptureDevice = cbTrackPerVideoCaptureDevice.IsChecked == true;


            // A slot is used only when device, stream and format are all selected. The format is
            // passed by index because its combo box holds display strings.
            foreach (var VideoCaptureDeviceControls in VideoCaptureDevicesControls)
            {
                if (VideoCaptureDeviceControls.cbDevices.SelectedItem != null &&
                    VideoCaptureDeviceControls.cbStreams.SelectedItem != null &&
                    VideoCaptureDeviceControls.cbFormats.SelectedItem != null)
                {
                    FBRecorderSettingsCore.listVideoCaptureDevices.Add(
                        new TFBRecorderVideoCaptureDevice(
                            (TFBVideoCaptureDeviceDescriptionCore)VideoCaptureDeviceControls.cbDevices.SelectedItem,
                            (int)VideoCaptureDeviceControls.cbStreams.SelectedItem,
                            VideoCaptureDeviceControls.cbFormats.SelectedIndex,
                            cbLowLatency.IsChecked == true
                        )
                    );
                }
            }

            // When webcams are drawn into the screen track, each device gets its filters and then
            // a resize, placing the webcams side by side along the bottom of the region. Each
            // webcam gets a column 20 percent of the region width, or less when the devices would
            // not fit. With a 1920 by 1080 region, two devices and a 640 by 480 format, the column
            // is min(384, 960) = 384 and the scale is min(384/640, 1080/480) = 0.6. That gives 384
            // by 288, drawn at x 0 and 384 and at y 1080 - 288 = 792.
            if(cbTrackPerVideoCaptureDevice.IsChecked != true && FBRecorderSettingsCore.listVideoCaptureDevices.Count > 0)
            {
                int i32WebCamsPercentOfScreen = 20;
                int windowWidth = FBRecorderSettingsCore.i32RegionRight - FBRecorderSettingsCore.i32RegionLeft;
                int windowHeight = FBRecorderSettingsCore.i32RegionBottom - FBRecorderSettingsCore.i32RegionTop;
                int webCamEachWidth = windowWidth * i32WebCamsPercentOfScreen / 100;
                // Caps the column so that count times column width never exceeds the region width.
                webCamEachWidth = Math.Min(webCamEachWidth, windowWidth / FBRecorderSettingsCore.listVideoCaptureDevices.Count);
                int webCamX = 0;
                foreach (var VideoCaptureDevice in FBRecorderSettingsCore.listVideoCaptureDevices)
                {
                    // All webcams draw on the first screen track.
                    VideoCaptureDevice.i32ScreenVideoTrackIndexToDrawOn = 0;

                    // Added before the resize entry, so the crop, background, face and flip
                    // entries come ahead of it in the list.
                    SetupWebCamFilters(VideoCaptureDevice);

                    int webCamWidth = VideoCaptureDevice.pFBVideoCaptureDeviceDescriptionCore.FormatWidth(VideoCaptureDevice.i32StreamIndex, VideoCaptureDevice.i32FormatIndex);
                    int webCamHeight = VideoCaptureDevice.pFBVideoCaptureDeviceDescriptionCore.FormatHeight(VideoCaptureDevice.i32StreamIndex, VideoCaptureDevice.i32FormatIndex);
                    int webCamDisplayWidth = webCamEachWidth;
                    int webCamDisplayHeight = windowHeight;

                    // Fits the format inside the column. The smaller of the width and height
                    // ratios wins, which keeps the aspect ratio.
                    double dScale = (double)webCamDisplayWidth / (double)webCamWidth;
                    if (dScale > (double)webCamDisplayHeight / (double)webCamHeight)
                    {
                        dScale = (double)webCamDisplayHeight / (double)webCamHeight;
                    }

                    // Truncated to whole pixels; no even rounding is applied here.
                    int webCamResizedWidth = (int)(dScale * webCamWidth);
                    int webCamResizedHeight = (int)(dScale * webCamHeight);

                    TFBVideoFilterParametersCore FBVideoFilterParametersCore = new TFBVideoFilterParametersCore();
                    // Resize entry whose destination width and height are the fitted size computed
                    // above.
                    FBVideoFilterParametersCore.dictParameters[TFBVideoFilterParametersCore.key_video_filter_id_core] = 2;
                    FBVideoFilterParametersCore.dictParameters[TFBVideoFilterParametersCore.key_dst_format_core] = 1;
                    FBVideoFilterParametersCore.dictParameters[TFBVideoFilterParametersCore.key_dst_width_core] = webCamResizedWidth;
                    FBVideoFilterParametersCore.dictParameters[TFBVideoFilterParametersCore.key_dst_height_core] = webCamResizedHeight;
                    // Bottom-aligned in its column. webCamX advances by the column width, not by
                    // the fitted width.
                    VideoCaptureDevice.i32DrawAtX = webCamX;
                    VideoCaptureDevice.i32DrawAtY = windowHeight - webCamResizedHeight;
                    VideoCaptureDevice.listFBVideoFilterParametersCore.Add(FBVideoFilterParametersCore);
                    webCamX = webCamX + webCamEachWidth;
                }
            }

            // In track-per-device mode no resize entry is added. Without background removal, only
            // a flip entry is added, and only for a mode other than None; crop and face following
            // from SetupWebCamFilters are then not applied.
            if (cbTrackPerVideoCaptureDevice.IsChecked == true)
            {
                // With background removal on, SetupWebCamFilters below adds the flip itself.
                if ((TFBFlipTypesCore)cbWebCamFlipMode.SelectedItem != TFBFlipTypesCore.None && cbRemoveBackground.IsChecked != true)
                {
                    foreach (var VideoCaptureDevice in FBRecorderSettingsCore.listVideoCaptureDevices)
                    {
                        TFBVideoFilterParametersCore FBVideoFilterParametersCore = new TFBVideoFilterParametersCore();
                        FBVideoFilterParametersCore.dictParameters[TFBVideoFilterParametersCore.key_video_filter_id_core] = 7;
                        FBVideoFilterParametersCore.dictParameters[TFBVideoFilterParametersCore.key_flip_type_core] = (int)(TFBFlipTypesCore)cbWebCamFlipMode.SelectedItem;
                        VideoCaptureDevice.listFBVideoFilterParametersCore.Add(FBVideoFilterParametersCore);
                    }
                }

                if(cbRemoveBackground.IsChecked == true)
                {
                    foreach (var VideoCaptureDevice in FBRecorderSettingsCore.listVideoCaptureDevices)
                    {
                        SetupWebCamFilters(VideoCaptureDevice);
                    }
                }
            }

            // The cursor form comes straight from the combo box. A highlight ID of -1 turns the
            // cursor highlight off.
            FBRecorderSettingsCore.pMouseCursorCaptureParametersCore.RecordForm = (TRecordMouseCursorFormCore)cbRecordMouseCursorForm.SelectedItem;
            if (cbHihglightMouseCursor.IsChecked == true)
            {
                FBRecorderSettingsCore.pMouseCursorCaptureParametersCore.i32MouseCursorHighlightImageId = iMouseCursorHighlightImageId;
            }
            else
            {
                FBRecorderSettingsCore.pMouseCursorCaptureParametersCore.i32MouseCursorHighlightImageId = -1;
            }

            // Both click lists are passed with a 200 ms delay. Clearing the dictionary turns click
            // highlights off.
            if (cbHighlightMouseClicks.IsChecked == true)
            {
                FBRecorderSettingsCore.pMouseCursorCaptureParametersCore.dictMouseClickHighlightImagesIds[TMouseInputTypesCore.MouseInputType_LButtonDownCore] = listMouseLeftClickHighlightImagesIds;
                FBRecorderSettingsCore.pMouseCursorCaptureParametersCore.dictMouseClickHighlightImagesIds[TMouseInputTypesCore.MouseInputType_RButtonDownCore] = listMouseRightClickHighlightImagesIds;
                FBRecorderSettingsCore.pMouseCursorCaptureParametersCore.i32MouseClickHighlightImageDelayMs = 200;
            }
            else
            {
                FBRecorderSettingsCore.pMouseCursorCaptureParametersCore.dictMouseClickHighlightImagesIds.Clear();
            }

            // Decides whether the cursor highlight is still drawn while a click highlight shows.
            FBRecorderSettingsCore.pMouseCursorCaptureParametersCore.bDrawMouseCursorHighlightWhenMouseClickHighlightIsActive = cbDrawMouseCursorHighlightWhenMouseClickHighlightIsActive.IsChecked == true;

            // Recovery information is always requested for recordings started here.
            FBRecorderSettingsCore.bWriteRecoveryInfo = true;

            // These helpers write into the settings' nested objects. GetWatermarkSettings can
            // throw on a missing image file, and int.Parse can throw on bad numbers in any of
            // them; either aborts before InitRecording.
            GetEditorCursorSettings(FBRecorderSettingsCore.pMouseCursorCaptureParametersCore);
            GetWatermarkSettings(FBRecorderSettingsCore.pWatermarkSettingsCore);



            GetFlexibleMP4Settings(FBRecorderSettingsCore);

            // Clearing the shared error list first means any errors read back belong to this init
            // call. If no errors were recorded, a generic message is shown.
            pFBGlobalData.ResetGlobalErrors();
            if (pFBRecorder.InitRecording(FBRecorderSettingsCore) == false)
            {
                var Errors = pFBGlobalData.GetGlobalErrors();
                if (Errors.Length > 0)
                {
                    string sErrors = "Unable to init a recording:";
                    foreach (var Error in Errors)
                    {
                        sErrors += "\r\n" + Error.ToString();
                    }
                    System.Windows.MessageBox.Show(sErrors, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                System.Windows.MessageBox.Show("Unable to init a recording", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Read once init has succeeded and kept for the stop dialog.
            bMSMFVideoEncoderFallbackWasUsed = pFBRecorder.MSMFSoftwareEncoderFallbackWasUsed();

            // Optional countdown. Capture devices are started early, a three-second timer window
            // runs while the dispatcher keeps pumping, and the recording starts after the window
            // closes.
            if(cbDisplayStartTimer.IsChecked == true)
            {
                pFBRecorder.VideoCaptureDevicesEarlierStart();

                SimpleTimerWindow SimpleTimerWindow = new SimpleTimerWindow();
                SimpleTimerWindow.Show();
                SimpleTimerWindow.StartTimer(3);

                WaitWithDoEvents(TimeSpan.FromMilliseconds(3000));

                SimpleTimerWindow.Close();
            }

            // Errors are reset again so that a failure report covers only StartRecording.
            pFBGlobalData.ResetGlobalErrors();
            if (pFBRecorder.StartRecording() == false)
            {
                var Errors = pFBGlobalData.GetGlobalErrors();
                if (Errors.Length > 0)
                {
                    string sErrors = "Unable to start a recording:";
                    foreach (var Error in Errors)
                    {
                        sErrors += "\r\n" + Error.ToString();
                    }
                    System.Windows.MessageBox.Show(sErrors, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                System.Windows.MessageBox.Show("Unable to start a recording", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // One preview window per capture device, each constructed with that device's index in
            // listVideoCaptureDevices. This only happens in track-per-device mode.
            if(cbTrackPerVideoCaptureDevice.IsChecked == true)
            {
                for(int i = 0; i < FBRecorderSettingsCore.listVideoCaptureDevices.Count; i++)
                {
                    VideoCaptureDeviceRecordingTimePreviewWindow VideoCaptureDeviceRecordingTimePreviewWindow = new VideoCaptureDeviceRecordingTimePreviewWindow((TCaptureDevicePreviewMode)cbCaptureDevicePreviewType.SelectedItem, pFBRecorder, i);
                    listVideoCaptureDeviceRecordingTimePreviewWindows.Add(VideoCaptureDeviceRecordingTimePreviewWindow);
                    VideoCaptureDeviceRecordingTimePreviewWindow.Show();
                }
            }

            // The initial position boxes are parsed again here. The window is placed only when
            // exactly one preview window exists.
            if(cbDrawWebCamOnScreen.IsChecked == true)
            {
                if(listVideoCaptureDeviceRecordingTimePreviewWindows.Count == 1)
                {
                    listVideoCaptureDeviceRecordingTimePreviewWindows[0].Left = int.Parse(tbWebCamInitialPositionX.Text);
                    listVideoCaptureDeviceRecordingTimePreviewWindows[0].Top = int.Parse(tbWebCamInitialPositionY.Text);
                }
            }

            // Switches the buttons to the recording state.
            UpdateGUI();
        }

        /// <summary>
        /// Closes the preview windows before stopping, then reads how many frames came from GDI and
        /// how many from the duplication API. If the output file exists, it offers to open the file
        /// in the editor executable.
        /// </summary>
        private void StopRecording()
        {
            foreach(var VideoCaptureDeviceRecordingTimePreviewWindow in listVideoCaptureDeviceRecordingTimePreviewWindows)
            {
                VideoCaptureDeviceRecordingTimePreviewWindow.Close();
            }
            // Cleared so that the next recording starts with an empty window list.
            listVideoCaptureDeviceRecordingTimePreviewWindows.Clear();

            int i32GDIFramesUsed = 0;
            int i32DuplicationAPIFramesUsed = 0;
            pFBRecorder.StopRecording();
            // Both counters start at 0 and are filled through ref parameters.
            pFBRecorder.GetCaptureModeStat(ref i32GDIFramesUsed, ref i32DuplicationAPIFramesUsed);
            UpdateGUI();
            // The dialog is skipped when no file exists under the name in the text box.
            if (File.Exists(tbRecordingFilename.Text))
            {
                // Shows both frame counts and whether the software encoder fallback was used, then
                // asks whether to open the recording.
                if (System.Windows.MessageBox.Show(string.Format("GDI used - {0}, DupAPI used - {1}, msmf fallback {2}.\nWould you like to open the recording in the editor?", i32GDIFramesUsed, i32DuplicationAPIFramesUsed, bMSMFVideoEncoderFallbackWasUsed), "FB v6 Recorder", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    try
                    {
                        // The quotes keep a file name containing spaces as one argument. A failure
                        // to launch is caught and shown instead of propagating.
                        Process.Start("FBEditor.exe", "\"" + tbRecordingFilename.Text + "\"");
                    }
                    catch (Exception ex)
                    {
                        System.Windows.MessageBox.Show(string.Format("Unable to execute the editor: '{0}'.", ex.Message), "FB v6 Recorder", MessageBoxButton.OK, MessageBoxImage.Error);
                    }

                }
            }
        }

        /// <summary>
        /// A failed pause shows an error and leaves the buttons unchanged.
        /// </summary>
        private void PauseRecording()
        {
            if (pFBRecorder.PauseRecording() == false)
            {
                System.Windows.MessageBox.Show("Unable to pause a recording", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            UpdateGUI();
        }

        /// <summary>
        /// A failed continue shows an error and leaves the buttons unchanged.
        /// </summary>
        private void ContinueRecording()
        {
            if (pFBRecorder.ContinueRecording() == false)
            {
                System.Windows.MessageBox.Show("Unable to continue a recording", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            UpdateGUI();
        }

        /// <summary>
        /// Start proceeds only when CheckSettings passes. It may rewrite the region boxes and ask
        /// for a second click.
        /// </summary>
        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
            if (CheckSettings())
            {
                StartRecording();
            }
        }

        private void btnStop_Click(object sender, RoutedEventArgs e)
        {
            StopRecording();
        }

        private void btnPause_Click(object sender, RoutedEventArgs e)
        {
            PauseRecording();
        }

        private void btnContinue_Click(object sender, RoutedEventArgs e)
        {
            ContinueRecording();
        }

        /// <summary>
        /// Reads the region boxes leniently: any field that does not parse becomes 0 instead of
        /// throwing.
        /// </summary>
        private Int32Rect GetUserRect()
        {
            Int32Rect UserRect = new Int32Rect();
            int v = 0;
            if(!Int32.TryParse(tbRegionX.Text, out v))
            {
                UserRect.X = 0;
            }
            else
            {
                UserRect.X = v;
            }

            if (!Int32.TryParse(tbRegionY.Text, out v))
            {
                UserRect.Y = 0;
            }
            else
            {
                UserRect.Y = v;
            }

            if (!Int32.TryParse(tbRegionWidth.Text, out v))
            {
                UserRect.Width = 0;
            }
            else
            {
                UserRect.Width = v;
            }

            if (!Int32.TryParse(tbRegionHeight.Text, out v))
            {
                UserRect.Height = 0;
            }
            else
            {
                UserRect.Height = v;
            }
            return UserRect;
        }

        /// <summary>
        /// Validates the region before a recording. It clamps the region into the coverage of all
        /// displays; if clamping changed anything, it writes the clamped values back, warns and
        /// returns false so the user confirms with a second Start. It then requires overlap with at
        /// least one display, an even width and height, and no capture device chosen in more than
        /// one slot.
        /// </summary>
        private bool CheckSettings()
        {
            // Coverage of every enumerated display, regardless of the list box selection.
            Int32Rect CoverageRect = GetCoverage(VideoOutputs);
            var UserRect = GetUserRect();

            // Int32Rect is a struct, so this is an independent copy that can be compared with the
            // original afterwards.
            var FixedUserRect = UserRect;
            // A left edge outside the coverage is moved in, and the width shrinks by the same
            // amount. With coverage X 0, user X -100 and width 500, the result is X 0 and width
            // 400.
            if (FixedUserRect.X < CoverageRect.X)
            {
                FixedUserRect.Width -= (CoverageRect.X - FixedUserRect.X);
                FixedUserRect.X = CoverageRect.X;
            }
            if (FixedUserRect.Y < CoverageRect.Y)
            {
                FixedUserRect.Height -= (CoverageRect.Y - FixedUserRect.Y);
                FixedUserRect.Y = CoverageRect.Y;
            }
            // A start at or past the far edge collapses to a one-pixel strip on the last column or
            // row.
            if (FixedUserRect.X >= (CoverageRect.X + CoverageRect.Width))
            {
                FixedUserRect.X = CoverageRect.X + CoverageRect.Width - 1;
                FixedUserRect.Width = 1;
            }
            if (FixedUserRect.Y >= (CoverageRect.Y + CoverageRect.Height))
            {
                FixedUserRect.Y = CoverageRect.Y + CoverageRect.Height - 1;
                FixedUserRect.Height = 1;
            }
            // Trims the far edge to the coverage. With coverage width 1920, X 1800 and width 400,
            // the width becomes 120.
            if (FixedUserRect.X + FixedUserRect.Width > CoverageRect.X + CoverageRect.Width)
            {
                FixedUserRect.Width = (CoverageRect.X + CoverageRect.Width) - FixedUserRect.X;
            }
            if (FixedUserRect.Y + FixedUserRect.Height > CoverageRect.Y + CoverageRect.Height)
            {
                FixedUserRect.Height = (CoverageRect.Y + CoverageRect.Height) - FixedUserRect.Y;
            }

            // Any change blocks the start; the message asks the user to check the values and press
            // Start again.
            if (UserRect != FixedUserRect)
            {
                tbRegionX.Text = FixedUserRect.X.ToString();
                tbRegionY.Text = FixedUserRect.Y.ToString();
                tbRegionWidth.Text = FixedUserRect.Width.ToString();
                tbRegionHeight.Text = FixedUserRect.Height.ToString();
                System.Windows.MessageBox.Show("The region values were fixed because they were outside the allowed boundaries.\r\nCheck the region settings and press the Start again.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // Separating-axis test: an output is skipped when it lies entirely left of, right of,
            // above or below the region. Edges that only touch do not count as overlap.
            bool bRegionIntersectsScreen = false;
            foreach(var VideoOutput in VideoOutputs)
            {
                if (VideoOutput.AsInt32Rect.X + VideoOutput.AsInt32Rect.Width <= UserRect.X)
                {
                    continue;
                }
                if (VideoOutput.AsInt32Rect.X >= UserRect.X + UserRect.Width)
                {
                    continue;
                }
                if (VideoOutput.AsInt32Rect.Y + VideoOutput.AsInt32Rect.Height <= UserRect.Y)
                {
                    continue;
                }
                if (VideoOutput.AsInt32Rect.Y >= UserRect.Y + UserRect.Height)
                {
                    continue;
                }
                bRegionIntersectsScreen = true;
                break;
            }
            if(!bRegionIntersectsScreen)
            {
                System.Windows.MessageBox.Show("The region doesn't intersect any display.\r\nFix the region settings and press the Start again.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // Odd sizes are rejected here rather than rounded, so StartRecording normally receives
            // even values.
            if (UserRect.Width % 2 != 0)
            {
                System.Windows.MessageBox.Show("The region has an odd Width but it must be even.\r\nFix the region settings and press the Start again.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            if (UserRect.Height % 2 != 0)
            {
                System.Windows.MessageBox.Show("The region has an odd Height but it must be even.\r\nFix the region settings and press the Start again.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // Counts how often each device object is chosen across slots. The key is the selected
            // item itself, so two slots collide when their items compare equal as dictionary keys.
            Dictionary<object, int> dictUsedVideoCaptureDevices = new Dictionary<object, int>();

            foreach (var VideoCaptureDeviceControls in VideoCaptureDevicesControls)
            {
                if (VideoCaptureDeviceControls.cbDevices.SelectedItem != null)
                {
                    int v;
                    // TryGetValue leaves v at 0 on a miss; a hit increments the stored count.
                    if(dictUsedVideoCaptureDevices.TryGetValue(VideoCaptureDeviceControls.cbDevices.SelectedItem, out v))
                    {
                        v++;
                        dictUsedVideoCaptureDevices[VideoCaptureDeviceControls.cbDevices.SelectedItem] = v;
                    }
                    else
                    {
                        dictUsedVideoCaptureDevices[VideoCaptureDeviceControls.cbDevices.SelectedItem] = 1;
                    }
                }   
            }

            // Any device counted more than once blocks the start.
            foreach(var UsedVideoCaptureDevice in dictUsedVideoCaptureDevices)
            {
                if(UsedVideoCaptureDevice.Value > 1)
                {
                    System.Windows.MessageBox.Show("A video capture device can be used only once.\r\nFix the video capture devices settings and press the Start again.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Fills the stream list of the slot named by the sender's Tag with stream indices 0 to
        /// StreamsCount - 1. A cleared device selection empties the stream list.
        /// </summary>
        private void cbVideoCaptureDevices_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The Tag is a string that indexes VideoCaptureDevicesControls; a missing or
            // non-numeric Tag throws here.
            var i32CaptureDeviceIndex = int.Parse((string)((ComboBox)sender).Tag);
            var VideoCaptureDeviceControls = VideoCaptureDevicesControls[i32CaptureDeviceIndex];

            var SelectedItem = (TFBVideoCaptureDeviceDescriptionCore)((ComboBox)sender).SelectedItem;
            if (SelectedItem == null)
            {
                VideoCaptureDeviceControls.cbStreams.Items.Clear();
                return;
            }

            int i32StreamsCount = SelectedItem.StreamsCount;

            // Clearing the streams also drops their selection, which in turn empties the format
            // list through the handler below.
            VideoCaptureDeviceControls.cbStreams.Items.Clear();
            for (int i = 0; i < i32StreamsCount; i++)
            {
                VideoCaptureDeviceControls.cbStreams.Items.Add(i);
            }
        }

        /// <summary>
        /// Stream items are boxed ints, so the nullable cast yields null when nothing is selected.
        /// The handler lists the format strings of the chosen stream in format-index order.
        /// </summary>
        private void cbVideoCaptureStreams_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var i32CaptureDeviceIndex = int.Parse((string)((ComboBox)sender).Tag);
            var VideoCaptureDeviceControls = VideoCaptureDevicesControls[i32CaptureDeviceIndex];

            int? SelectedItem = (int?)((ComboBox)sender).SelectedItem;
            if (SelectedItem == null)
            {
                VideoCaptureDeviceControls.cbFormats.Items.Clear();
                return;
            }

            // Reads the device from the same slot; it is expected to be selected whenever a stream
            // is.
            var SelectedItemDevice = (TFBVideoCaptureDeviceDescriptionCore)VideoCaptureDeviceControls.cbDevices.SelectedItem;
            var SelectedIItemStreamIndex = (int)SelectedItem;
            int i32FormatCount = SelectedItemDevice.FormatsCount(SelectedIItemStreamIndex);
            VideoCaptureDeviceControls.cbFormats.Items.Clear();
            for (int i = 0; i < i32FormatCount; i++)
            {
                // The item position equals the format index, which is why StartRecording and
                // btnPreview_Click pass SelectedIndex.
                VideoCaptureDeviceControls.cbFormats.Items.Add(SelectedItemDevice.FormatString(SelectedIItemStreamIndex, i));
            }
        }

        /// <summary>
        /// Opens a modal preview for the slot named by the button's Tag, using the same webcam
        /// filter chain a recording would use. Afterwards it stops and disposes the preview and
        /// logs three timings in milliseconds.
        /// </summary>
        private void btnPreview_Click(object sender, RoutedEventArgs e)
        {
            var i32CaptureDeviceIndex = int.Parse((string)((System.Windows.Controls.Button)sender).Tag);
            var VideoCaptureDeviceControls = VideoCaptureDevicesControls[i32CaptureDeviceIndex];

            if (VideoCaptureDeviceControls.cbDevices.SelectedItem == null)
            {
                System.Windows.MessageBox.Show("Device is not selected.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (VideoCaptureDeviceControls.cbStreams.SelectedItem == null)
            {
                System.Windows.MessageBox.Show("Device stream is not selected.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (VideoCaptureDeviceControls.cbFormats.SelectedItem == null)
            {
                System.Windows.MessageBox.Show("Device format is not selected.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // t2 - t1 covers building the device and the preview object. t3 is taken straight
            // after t2, so t4 - t3 is the Start call. t6 - t5 covers Stop and Dispose after the
            // window closes.
            int t1 = Environment.TickCount;
            var VideoCaptureDeviceDescription = (TFBVideoCaptureDeviceDescriptionCore)VideoCaptureDeviceControls.cbDevices.SelectedItem;
            int iStreamIndex = (int)VideoCaptureDeviceControls.cbStreams.SelectedItem;
            int iFormatIndex = VideoCaptureDeviceControls.cbFormats.SelectedIndex;

            var VideoCaptureDevice = new TFBRecorderVideoCaptureDevice(
                VideoCaptureDeviceDescription,
                iStreamIndex,
                iFormatIndex,
                cbLowLatency.IsChecked == true
            );

            // Filters are added before the preview object is built over this device.
            // SetupWebCamFilters can throw from its OpenVINO path lookup.
            SetupWebCamFilters(VideoCaptureDevice);
            // The application's main window handle is created if needed and passed to the preview.
            var preview = new TVideoCaptureDevicePreview((TCaptureDevicePreviewMode)cbCaptureDevicePreviewType.SelectedItem, new WindowInteropHelper(System.Windows.Application.Current.MainWindow).EnsureHandle(), GetGraphicsEngineType(), VideoCaptureDevice, pFBGlobalData);
            // On either failure, the preview is disposed before returning.
            if (!preview.CanUse())
            {
                System.Windows.MessageBox.Show("Unable to preview a selected device.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                preview.Dispose();
                return;
            }

            int t2 = Environment.TickCount;
            int t3 = Environment.TickCount;

            if (!preview.Start())
            {
                System.Windows.MessageBox.Show("Unable to start a preview.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                preview.Dispose();
                return;
            }

            int t4 = Environment.TickCount;

            // The window receives btnSetImage_Click so it can change the background picture, along
            // with the current background type and flip mode.
            var PreviewWindow = new VideoCaptureDevicePreviewWindow(preview, btnSetImage_Click, (TFBBackgroundTypesCore)cbBackgroundType.SelectedItem, (TFBFlipTypesCore)cbWebCamFlipMode.SelectedItem);
            // Blocks until the preview window closes.
            PreviewWindow.ShowDialog();
            int t5 = Environment.TickCount;

            preview.Stop();
            preview.Dispose();
            int t6 = Environment.TickCount;

            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Webcam create time {0}ms, start time: {1}ms, stop time {2}ms", t2 - t1, t4 - t3, t6 - t5);
        }

        /// <summary>
        /// Writes the library search path for the chosen provider into the filter parameters. ONNX
        /// and MklDnn use a subfolder next to the executing assembly, and MklDnn also stores the
        /// result of a CPU-type probe. OpenVINO prefers a bundled folder containing
        /// inference_engine.dll, then a fixed install directory given as three folders separated by
        /// semicolons, and otherwise shows an error and throws. An unknown provider throws.
        /// </summary>
        private void SetupNNProviderPaths(TFBVideoFilterParametersCore FBVideoFilterParametersCore, TFBProviderTypeCore FBProviderTypeCore)
        {
            switch (FBProviderTypeCore)
            {
                case TFBProviderTypeCore.FBProviderType_Onnx:
                    FBVideoFilterParametersCore.dictParameters[TFBVideoFilterParametersCore.key_nn_paths_core] =
                            System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ONNX");
                    break;
                case TFBProviderTypeCore.FBProviderType_OpenVino:
                    string sOpenVINOPathVersion2021 = @"C:\Program Files (x86)\Intel\openvino_2021\";
                    string sOpenVINOPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "OpenVINO");
                    // The bundled folder is checked first, so a copy next to the executable wins
                    // over an installed one.
                    if (System.IO.File.Exists(System.IO.Path.Combine(sOpenVINOPath, "inference_engine.dll")))
                    {
                        FBVideoFilterParametersCore.dictParameters[TFBVideoFilterParametersCore.key_nn_paths_core] = sOpenVINOPath;
                    }
                    else if (System.IO.Directory.Exists(sOpenVINOPathVersion2021))
                    {
                        sOpenVINOPath = "";
                        sOpenVINOPath += @"C:\Program Files (x86)\Intel\openvino_2021\inference_engine\bin\intel64\Release\;";
                        sOpenVINOPath += @"C:\Program Files (x86)\Intel\openvino_2021\inference_engine\external\tbb\bin\;";
                        sOpenVINOPath += @"C:\Program Files (x86)\Intel\openvino_2021\deployment_tools\ngraph\lib\";
                        FBVideoFilterParametersCore.dictParameters[TFBVideoFilterParametersCore.key_nn_paths_core] = sOpenVINOPath;
                    }
                    else
                    {
                        System.Windows.MessageBox.Show("Unable to find the OpenVINO dlls.", "Fatal error", MessageBoxButton.OK, MessageBoxImage.Error);
                        throw new Exception("Unable to find the OpenVINO dlls.");
                    }
                    // Shown on every successful OpenVINO setup, so each filter configured with
                    // this provider raises its own message box.
                    System.Windows.MessageBox.Show("OpenVINO dlls folders:\r\n" + sOpenVINOPath, "Debug info", MessageBoxButton.OK, MessageBoxImage.Information);
                    break;
                case TFBProviderTypeCore.FBProviderType_MklDnn:
                    FBVideoFilterParametersCore.dictParameters[TFBVideoFilterParametersCore.key_nn_paths_core] = 
                            System.IO.Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "MklDnn");
                    // Stores the CPU-type probe result as an int.
                    FBVideoFilterParametersCore.dictParameters[TFBVideoFilterParametersCore.key_MklDnnBackgroundRemovalCPUType_core] = (int)FBRecorderCore.TFBRecorderCore.TestMklDnnBackgroundRemovalCPUType();
                    break;
                default:
                    throw new Exception("Unknown NN provider.");
            }
        }

        /// <summary>
        /// Appends the webcam filter chain in a fixed order. A crop entry comes first when width
        /// and height are both positive, then background removal and face following when their
        /// boxes are checked, and always a flip entry last. Each call appends, so calling it twice
        /// on the same device repeats the chain.
        /// </summary>
        private void SetupWebCamFilters(TFBRecorderVideoCaptureDevice pFBrecorderVideoCaptureDevice)
        {
            int CropXWebCam = 0;
            int CropYWebCam = 0;
            int CropWidthWebCam = 0;
            int CropHeightWebCam = 0;
            // TryParse leaves 0 on bad input. A zero width or height fails the size check below
            // and skips the crop.
            int.TryParse(tbCropWebcamX.Text, out CropXWebCam);
            int.TryParse(tbCropWebcamY.Text, out CropYWebCam);
            int.TryParse(tbCropWebcamWidth.Text, out CropWidthWebCam);
            int.TryParse(tbCropWebcamHeight.Text, out CropHeightWebCam);

            if (CropWidthWebCam > 0 && CropHeightWebCam > 0)
            {
                TFBVideoFilterParametersCore VideoFilter_CropParametersCore = new TFBVideoFilterParametersCore();
                VideoFilter_CropParametersCore.dictParameters[TFBVideoFilterParametersCore.key_video_filter_id_core] = 9;
                VideoFilter_CropParametersCore.dictParameters[TFBVideoFilterParametersCore.key_crop_x_core] = CropXWebCam;
                VideoFilter_CropParametersCore.dictParameters[TFBVideoFilterParametersCore.key_crop_y_core] = CropYWebCam;
                VideoFilter_CropParametersCore.dictParameters[TFBVideoFilterParametersCore.key_crop_width_core] = CropWidthWebCam;
                VideoFilter_CropParametersCore.dictParameters[TFBVideoFilterParametersCore.key_crop_height_core] = CropHeightWebCam;
                pFBrecorderVideoCaptureDevice.listFBVideoFilterParametersCore.Add(VideoFilter_CropParametersCore);
            }



            TFBBackgroundTypesCore BackgroundType = (TFBBackgroundTypesCore)cbBackgroundType.SelectedItem;
            if (cbRemoveBackground.IsChecked == true)
            {
                TFBVideoFilterParametersCore VideoFilter_RemoveBackgroundParametersCore = new TFBVideoFilterParametersCore();
                VideoFilter_RemoveBackgroundParametersCore.dictParameters[TFBVideoFilterParametersCore.key_video_filter_id_core] = 5;
                // These five models load from the OpenVINO models folder and all others from the
                // ONNX one. The same five switch the provider to OpenVINO in
                // cbRemoveBackgroundModel_SelectionChanged.
                if ((TFBNNModelNameIDCore)cbRemoveBackgroundModel.SelectedItem == TFBNNModelNameIDCore.Onnx128Custom2 ||
                    (TFBNNModelNameIDCore)cbRemoveBackgroundModel.SelectedItem == TFBNNModelNameIDCore.Onnx128Custom3 ||
                    (TFBNNModelNameIDCore)cbRemoveBackgroundModel.SelectedItem == TFBNNModelNameIDCore.DeepLabV364 ||
                    (TFBNNModelNameIDCore)cbRemoveBackgroundModel.SelectedItem == TFBNNModelNameIDCore.DeeplabV3WithSoftMax ||
                    (TFBNNModelNameIDCore)cbRemoveBackgroundModel.SelectedItem == TFBNNModelNameIDCore.Onnx128Default)
                {
                    VideoFilter_RemoveBackgroundParametersCore.dictParameters[TFBVideoFilterParametersCore.key_nn_models_path_core] =
                        System.IO.Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "OpenVINO\\Models");
                }
                else
                {
                    VideoFilter_RemoveBackgroundParametersCore.dictParameters[TFBVideoFilterParametersCore.key_nn_models_path_core] =
                        System.IO.Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ONNX\\Models");
                }
                VideoFilter_RemoveBackgroundParametersCore.dictParameters[TFBVideoFilterParametersCore.key_nn_provider_type_core] = (int)cbNNProvider.SelectedItem;

                // Can throw when the OpenVINO libraries are not found, which aborts the caller.
                SetupNNProviderPaths(VideoFilter_RemoveBackgroundParametersCore, (TFBProviderTypeCore)cbNNProvider.SelectedItem);

                VideoFilter_RemoveBackgroundParametersCore.dictParameters[TFBVideoFilterParametersCore.key_nn_subprovider_type_core] = (int)cbNNSubProvider.SelectedItem;

                TFBSubProviderTypeCore FBSubProviderTypeCore = (TFBSubProviderTypeCore)cbNNSubProvider.SelectedItem;
                // Adapter index 0 is stored only for the CUDA, MYRIAD and GPU sub-providers; the
                // CPU sub-provider leaves the key unset.
                if( FBSubProviderTypeCore == TFBSubProviderTypeCore.FBSubProviderType_OnnxCUDA ||
                    FBSubProviderTypeCore == TFBSubProviderTypeCore.FBSubProviderType_OpenVinoMYRIAD ||
                    FBSubProviderTypeCore == TFBSubProviderTypeCore.FBSubProviderType_OpenVinoGPU)
                {
                    VideoFilter_RemoveBackgroundParametersCore.dictParameters[TFBVideoFilterParametersCore.key_nn_video_adapter_index_core] = 0;
                }
                VideoFilter_RemoveBackgroundParametersCore.dictParameters[TFBVideoFilterParametersCore.key_nn_model_name_id_core] = (int)cbRemoveBackgroundModel.SelectedItem;
                // Enum selections are stored as ints and the threshold as a double.
                VideoFilter_RemoveBackgroundParametersCore.dictParameters[TFBVideoFilterParametersCore.key_onnx_mask_threshold_core] = (double)cbThreshold.SelectedItem;



                // Reuses the global every-nth-frame choice, the same value the face-following
                // filter receives.
                VideoFilter_RemoveBackgroundParametersCore.dictParameters[TFBVideoFilterParametersCore.key_nn_inference_every_nth_frame_core] = (int)cbEachNFrame.SelectedItem;
                VideoFilter_RemoveBackgroundParametersCore.dictParameters[TFBVideoFilterParametersCore.key_mask_kernel_size_core] = (int)cbMaskBlurKernelSize.SelectedItem;
                VideoFilter_RemoveBackgroundParametersCore.dictParameters[TFBVideoFilterParametersCore.key_background_type_core] = (int)BackgroundType;
                VideoFilter_RemoveBackgroundParametersCore.dictParameters[TFBVideoFilterParametersCore.key_blur_iterations_core] = (int)cbBlurIterations.SelectedItem;
                VideoFilter_RemoveBackgroundParametersCore.dictParameters[TFBVideoFilterParametersCore.key_gaussian_blur_sigma_core] = (int)cbBlurSigma.SelectedItem;
                VideoFilter_RemoveBackgroundParametersCore.dictParameters[TFBVideoFilterParametersCore.key_background_blur_effect_core] = (int)cbBlurEffect.SelectedItem;
                VideoFilter_RemoveBackgroundParametersCore.dictParameters[TFBVideoFilterParametersCore.key_blur_kernel_size_core] = (int)cbBoxBlurKernelSize.SelectedItem;
                VideoFilter_RemoveBackgroundParametersCore.dictParameters[TFBVideoFilterParametersCore.key_blur_mask_core] = cbBlurMask.IsChecked == true;
                VideoFilter_RemoveBackgroundParametersCore.dictParameters[TFBVideoFilterParametersCore.key_background_type_core] = (int)BackgroundType;
                // ID of the generated noise image, or of the picture loaded in its place by
                // btnSetImage_Click.
                VideoFilter_RemoveBackgroundParametersCore.dictParameters[TFBVideoFilterParametersCore.key_background_image_id_core] = iWebcamTestBackgroundID;
                VideoFilter_RemoveBackgroundParametersCore.dictParameters[TFBVideoFilterParametersCore.key_background_type_core] = (int)BackgroundType;
                VideoFilter_RemoveBackgroundParametersCore.dictParameters[TFBVideoFilterParametersCore.key_background_color_core] = (uint)0xff000000;
                VideoFilter_RemoveBackgroundParametersCore.dictParameters[TFBVideoFilterParametersCore.key_background_type_core] = (int)BackgroundType;
                pFBrecorderVideoCaptureDevice.listFBVideoFilterParametersCore.Add(VideoFilter_RemoveBackgroundParametersCore);
            }
            // Face following always loads from the ONNX models folder and receives the round mask
            // image created at startup. Unlike background removal, it gets the adapter index only
            // for CUDA and MYRIAD.
            if (cbFollowFace.IsChecked == true)
            {


                TFBVideoFilterParametersCore VideoFilter_FaceFollowingParametersCore = new TFBVideoFilterParametersCore();
                VideoFilter_FaceFollowingParametersCore.dictParameters[TFBVideoFilterParametersCore.key_video_filter_id_core] = 8;
                VideoFilter_FaceFollowingParametersCore.dictParameters[TFBVideoFilterParametersCore.key_nn_models_path_core] =
                    System.IO.Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ONNX\\Models");

                VideoFilter_FaceFollowingParametersCore.dictParameters[TFBVideoFilterParametersCore.key_nn_provider_type_core] = (int)cbNNProvider.SelectedItem;
                SetupNNProviderPaths(VideoFilter_FaceFollowingParametersCore, (TFBProviderTypeCore)cbNNProvider.SelectedItem);
                VideoFilter_FaceFollowingParametersCore.dictParameters[TFBVideoFilterParametersCore.key_nn_subprovider_type_core] = (int)cbNNSubProvider.SelectedItem;

                VideoFilter_FaceFollowingParametersCore.dictParameters[TFBVideoFilterParametersCore.key_nn_inference_every_nth_frame_core] = (int)cbEachNFrame.SelectedItem;
                VideoFilter_FaceFollowingParametersCore.dictParameters[TFBVideoFilterParametersCore.key_onnx_mask_image_id_core] = iWebcamMaskID;
                VideoFilter_FaceFollowingParametersCore.dictParameters[TFBVideoFilterParametersCore.key_nn_model_name_id_core] = (int)cbFaceFollowingModel.SelectedItem;
                VideoFilter_FaceFollowingParametersCore.dictParameters[TFBVideoFilterParametersCore.key_onnx_mask_threshold_core] = (double)cbThreshold.SelectedItem;
                TFBSubProviderTypeCore FBSubProviderTypeCore = (TFBSubProviderTypeCore)cbNNSubProvider.SelectedItem;
                if( FBSubProviderTypeCore == TFBSubProviderTypeCore.FBSubProviderType_OnnxCUDA ||
                    FBSubProviderTypeCore == TFBSubProviderTypeCore.FBSubProviderType_OpenVinoMYRIAD)
                {
                    VideoFilter_FaceFollowingParametersCore.dictParameters[TFBVideoFilterParametersCore.key_nn_video_adapter_index_core] = 0;
                }
                pFBrecorderVideoCaptureDevice.listFBVideoFilterParametersCore.Add(VideoFilter_FaceFollowingParametersCore);
            }

            // Flip entry appended unconditionally, carrying the selected mode as an int.
            TFBVideoFilterParametersCore VideoFilter_FlipParametersCore = new TFBVideoFilterParametersCore();
            VideoFilter_FlipParametersCore.dictParameters[TFBVideoFilterParametersCore.key_video_filter_id_core] = 7;
            VideoFilter_FlipParametersCore.dictParameters[TFBVideoFilterParametersCore.key_flip_type_core] = (int)(TFBFlipTypesCore)cbWebCamFlipMode.SelectedItem;
            pFBrecorderVideoCaptureDevice.listFBVideoFilterParametersCore.Add(VideoFilter_FlipParametersCore);
        }

        /// <summary>
        /// Closes an open region window together with the main window, unless that window is
        /// already in its own close sequence.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (regionSelectionForm != null)
            {
                if (!regionSelectionFormClosing)
                {
                    regionSelectionForm.Close();
                }
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Resets the flag so no close sequence appears to be in progress.
            regionSelectionFormClosing = false;
        }

        private void Window_Activated(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Restores the main window after region selection. It re-enables the window, shows it,
        /// un-minimizes it and brings it to the foreground through a Win32 call.
        /// </summary>
        private void ShowMainWindow()
        {
            IsEnabled = true;
            Show();
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }
            PrideVex.BBUtils.win32SetForegroundWindow(new WindowInteropHelper(this).Handle);
        }

        private void RegionSelectionForm_Closing(object sender, CancelEventArgs e)
        {
            // Marks the region window as closing, so Window_Closing will not close it a second
            // time.
            regionSelectionFormClosing = true;
        }

        /// <summary>
        /// Copies the final rectangle into the region boxes before the reference is dropped, since
        /// UpdateFullscreenSettings reads through regionSelectionForm.
        /// </summary>
        private void RegionSelectionForm_Closed(object sender, EventArgs e)
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            if (regionSelectionForm != null)
            {
                UpdateFullscreenSettings();

                ShowMainWindow();
                regionSelectionForm = null;
            }
            regionSelectionFormClosing = false;

            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Copies the region window's rectangle into the four region boxes when that window exists,
        /// and does nothing otherwise.
        /// </summary>
        private void UpdateFullscreenSettings(bool setFullscreenRegion = false)
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            if (regionSelectionForm != null)
            {
                var Rect = regionSelectionForm.GetRect();

                tbRegionX.Text = Rect.Left.ToString();
                tbRegionY.Text = Rect.Top.ToString();
                tbRegionWidth.Text = Rect.Width.ToString();
                tbRegionHeight.Text = Rect.Height.ToString();
            }
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Creates the region window on first use, subscribes to its close and record events, and
        /// targets the primary screen with no preset rectangle. It then disables the main window
        /// and shows the region window. A later click only brings the existing window to the front.
        /// </summary>
        private void btnRegionRecord_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            if (regionSelectionForm == null)
            {
                regionSelectionForm = new RegionSelection(this);
                regionSelectionForm.Closing += RegionSelectionForm_Closing;
                regionSelectionForm.Closed += RegionSelectionForm_Closed;
                regionSelectionForm.StartRecord += RegionSelectionForm_StartRecord;
                regionSelectionForm.StopRecord += RegionSelectionForm_StopRecord;
                Rect? fullscreenDesiredRect = null;
                Screen screen = null;
                
                if (screen == null)
                {
                    screen = Screen.PrimaryScreen;
                    fullscreenDesiredRect = null;
                }

                regionSelectionForm.SetScreenAndRect(screen, fullscreenDesiredRect);
                // The main window stays disabled until RegionSelectionForm_Closed calls
                // ShowMainWindow.
                IsEnabled = false;
                regionSelectionForm.Show();
            }
            PrideVex.BBUtils.win32SetForegroundWindow(new WindowInteropHelper(regionSelectionForm).Handle);

            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Hides the main window and takes over the region rectangle when recording begins from the
        /// region window.
        /// </summary>
        private void RegionSelectionForm_StartRecord(object sender, RoutedEventArgs e)
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            Hide();
            UpdateFullscreenSettings(true);
            if (regionSelectionForm != null)
            {
                regionSelectionForm.IsRecording = true;
            }
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Marks the region window as no longer recording and shows it again.
        /// </summary>
        private void RegionSelectionForm_StopRecord(object sender, RoutedEventArgs e)
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            if (regionSelectionForm != null)
            {
                regionSelectionForm.IsRecording = false;
                regionSelectionForm.Show();
            }
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Selects the first device, stream and format in slot 0, stopping at the first empty list.
        /// Each assignment fires the selection handler that fills the next list, so the later
        /// counts are already up to date.
        /// </summary>
        private void btnSelectFirstVideoCaptureDevice_Click(object sender, RoutedEventArgs e)
        {
            if (cbVideoCaptureDevices1.Items.Count == 0)
            {
                return;
            }
            cbVideoCaptureDevices1.SelectedIndex = 0;
            if (cbVideoCaptureStreams1.Items.Count == 0)
            {
                return;
            }
            cbVideoCaptureStreams1.SelectedIndex = 0;
            if (cbVideoCaptureFormats1.Items.Count == 0)
            {
                return;
            }
            cbVideoCaptureFormats1.SelectedIndex = 0;
        }

        /// <summary>
        /// Works like the handler above but picks the second device in the slot 0 list, which
        /// requires at least two devices.
        /// </summary>
        private void btnSelectSecondVideoCaptureDevice_Click(object sender, RoutedEventArgs e)
        {
            if (cbVideoCaptureDevices1.Items.Count < 2)
            {
                return;
            }
            cbVideoCaptureDevices1.SelectedIndex = 1;
            if (cbVideoCaptureStreams1.Items.Count == 0)
            {
                return;
            }
            cbVideoCaptureStreams1.SelectedIndex = 0;
            if (cbVideoCaptureFormats1.Items.Count == 0)
            {
                return;
            }
            cbVideoCaptureFormats1.SelectedIndex = 0;

        }

        /// <summary>
        /// Convert.ToInt32 rounds halves to even, so 12.5 shows as 12 and 13.5 as 14.
        /// </summary>
        private void SetResizeRegionPercentsCaption(double dvalue)
        {
            var s = Convert.ToInt32(dvalue).ToString();
            lbResizeRegionPercents.Content = "Resize region percents: " + s + "%";
        }

        /// <summary>
        /// The slider can raise this while the XAML is still loading, before the label field is
        /// assigned; the null check skips that call.
        /// </summary>
        private void slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (lbResizeRegionPercents == null)
            {
                return;
            }
            SetResizeRegionPercentsCaption(e.NewValue);
        }

        /// <summary>
        /// Converts a GDI+ bitmap to a WPF BitmapSource through an HBITMAP. GetHbitmap creates a
        /// new GDI object on each call, and the finally block deletes it even if the conversion
        /// throws. The lock serializes conversions of the same bitmap instance. A null bitmap
        /// throws ArgumentNullException.
        /// </summary>
        public static BitmapSource CreateBitmapSourceFromBitmap(System.Drawing.Bitmap bitmap)
        {
            if (bitmap == null)
                throw new ArgumentNullException("bitmap");

            lock (bitmap)
            {
                var hBitmap = bitmap.GetHbitmap();

                try
                {
                    return System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                        hBitmap,
                        IntPtr.Zero,
                        Int32Rect.Empty,
                        BitmapSizeOptions.FromEmptyOptions());
                }
                finally
                {
                    DeleteObject(hBitmap);
                }
            }
        }

        /// <summary>
        /// Renders the face-following mask: an opaque white ellipse filling an opaque black square.
        /// It is drawn at eight times the size, 2400 by 2400, and scaled down to 300 by 300 to
        /// smooth the antialiased edge further. The result is registered and its ID stored in
        /// iWebcamMaskID.
        /// </summary>
        private void CreateMaskImageForWebcam()
        {

            System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(
                iWebCamMaskWidth * 8, iWebCamMaskHeight * 8,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bitmap);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            g.FillRectangle(
                new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(255, 0, 0, 0)),
                new System.Drawing.RectangleF(0, 0, iWebCamMaskWidth * 8, iWebCamMaskHeight * 8));

            g.FillEllipse(
                new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(255, 255, 255, 255)),
                new System.Drawing.RectangleF(0, 0, iWebCamMaskWidth * 8, iWebCamMaskHeight * 8));
            g.Dispose();

            System.Drawing.Bitmap newBitmap = new System.Drawing.Bitmap(
                iWebCamMaskWidth, iWebCamMaskHeight,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            g = System.Drawing.Graphics.FromImage(newBitmap);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            // Scales the large bitmap into the 300 by 300 destination rectangle.
            g.DrawImage(bitmap,
                new System.Drawing.RectangleF(0, 0, iWebCamMaskWidth, iWebCamMaskHeight)
                );
            g.Dispose();

            BitmapSource bitmapSource = CreateBitmapSourceFromBitmap(newBitmap);

            // The face-following filter sends this ID in its mask-image key.
            iWebcamMaskID = pFBGlobalData.AddImage(bitmapSource);
        }

        /// <summary>
        /// Path of a settings file under the user's roaming application data folder.
        /// </summary>
        private string GetSettingsPath()
        {
            return System.IO.Path.Combine(new string[] { Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Contoso Labs", "FlashBack6", "FBRecorderWPFTest.settings" });
        }

        /// <summary>
        /// Yields every descendant of depObj that is of type T, depth first in visual-tree order,
        /// walking lazily as the caller enumerates. A null root yields nothing.
        /// </summary>
        public static IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj) where T : DependencyObject
        {
            if (depObj != null)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                    if (child != null && child is T)
                    {
                        yield return (T)child;
                    }

                    // Recurses into each child whether or not it matched, so nested matches are
                    // found too.
                    foreach (T childOfChild in FindVisualChildren<T>(child))
                    {
                        yield return childOfChild;
                    }
                }
            }
        }


        /// <summary>
        /// Computes the settings path and walks every combo box inside the capture-device grid.
        /// </summary>
        private void btnSaveSettings_Click(object sender, RoutedEventArgs e)
        {
            string sPath = GetSettingsPath();
            foreach(var comboBox in FindVisualChildren<ComboBox>(gridVideoCaptureDevices))
            {

            }
        }

        private void btnLoadSettings_Click(object sender, RoutedEventArgs e)
        {
            string sPath = GetSettingsPath();
        }

        /// <summary>
        /// Lets the user pick a JPEG or PNG file, shows it, and replaces the test background image
        /// under the same ID. Background-removal filters configured afterwards keep pointing at
        /// that ID.
        /// </summary>
        private void btnSetImage_Click(object sender, RoutedEventArgs e)
        {
            var op = new Microsoft.Win32.OpenFileDialog();
            op.Title = "Select a picture";
            op.Filter = "All supported graphics|*.jpg;*.jpeg;*.png|" +
              "JPEG (*.jpg;*.jpeg)|*.jpg;*.jpeg|" +
              "Portable Network Graphic (*.png)|*.png";

            if (op.ShowDialog() == true)
            {
                imgBackground.Source = new BitmapImage(new Uri(op.FileName));
                pFBGlobalData.ReplaceImage(iWebcamTestBackgroundID, (BitmapSource)imgBackground.Source);
            }
        }

        /// <summary>
        /// Draws an opaque circle of the given RGB color on a transparent 128 by 128 image. The
        /// circle is rendered at 1024 by 1024 and scaled down for smoother edges, then registered,
        /// and the new image ID is returned. Channel values outside 0 to 255 make Color.FromArgb
        /// throw.
        /// </summary>
        int CreateSingleHighlightImage(int rc,int gc, int bc)
        {
            int iDefaultCursorSize = 128;
            System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(
                iDefaultCursorSize * 8, iDefaultCursorSize * 8,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bitmap);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            g.FillRectangle(
                new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(0, 0, 0, 0)),
                new System.Drawing.RectangleF(0, 0, iDefaultCursorSize * 8, iDefaultCursorSize * 8));
            
            g.FillEllipse(
                new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(255, rc, gc, bc)),
                new System.Drawing.RectangleF(0, 0, iDefaultCursorSize * 8, iDefaultCursorSize * 8));
            g.Dispose();

            System.Drawing.Bitmap newBitmap = new System.Drawing.Bitmap(
                iDefaultCursorSize, iDefaultCursorSize,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            g = System.Drawing.Graphics.FromImage(newBitmap);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            g.DrawImage(bitmap,
                new System.Drawing.RectangleF(0, 0, iDefaultCursorSize, iDefaultCursorSize)
                );
            g.Dispose();

            BitmapSource bitmapSource = CreateBitmapSourceFromBitmap(newBitmap);

            return pFBGlobalData.AddImage(bitmapSource);
        }

        int iMouseCursorHighlightImageId = -1;
        private void CreateMouseCursorHighlightImage()
        {
            // One yellow circle for the cursor itself.
            iMouseCursorHighlightImageId = CreateSingleHighlightImage(255,255,0);   // Yellow circle

            // Left clicks step from red to yellow by raising green in steps of 50 up to 255. Right
            // clicks step from red to magenta by raising blue the same way. Each list holds six
            // image IDs.
            listMouseLeftClickHighlightImagesIds = new List<int>();
            listMouseLeftClickHighlightImagesIds.Add(CreateSingleHighlightImage(255, 0, 0));
            listMouseLeftClickHighlightImagesIds.Add(CreateSingleHighlightImage(255, 50, 0));
            listMouseLeftClickHighlightImagesIds.Add(CreateSingleHighlightImage(255, 100, 0));
            listMouseLeftClickHighlightImagesIds.Add(CreateSingleHighlightImage(255, 150, 0));
            listMouseLeftClickHighlightImagesIds.Add(CreateSingleHighlightImage(255, 200, 0));
            listMouseLeftClickHighlightImagesIds.Add(CreateSingleHighlightImage(255, 255, 0));
           
            listMouseRightClickHighlightImagesIds = new List<int>();
            listMouseRightClickHighlightImagesIds.Add(CreateSingleHighlightImage(255, 0, 0));
            listMouseRightClickHighlightImagesIds.Add(CreateSingleHighlightImage(255, 0, 50));
            listMouseRightClickHighlightImagesIds.Add(CreateSingleHighlightImage(255, 0, 100));
            listMouseRightClickHighlightImagesIds.Add(CreateSingleHighlightImage(255, 0, 150));
            listMouseRightClickHighlightImagesIds.Add(CreateSingleHighlightImage(255, 0, 200));
            listMouseRightClickHighlightImagesIds.Add(CreateSingleHighlightImage(255, 0, 255));
        }

        /// <summary>
        /// Keeps the provider in line with the model. The five OpenVINO-path models select the
        /// OpenVINO provider, and the MklDnn model selects MklDnn; any other model leaves the
        /// provider as it is.
        /// </summary>
        private void cbRemoveBackgroundModel_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if( (TFBNNModelNameIDCore)cbRemoveBackgroundModel.SelectedItem == TFBNNModelNameIDCore.Onnx128Custom2 ||
                (TFBNNModelNameIDCore)cbRemoveBackgroundModel.SelectedItem == TFBNNModelNameIDCore.Onnx128Custom3 ||
                (TFBNNModelNameIDCore)cbRemoveBackgroundModel.SelectedItem == TFBNNModelNameIDCore.DeepLabV364 ||
                (TFBNNModelNameIDCore)cbRemoveBackgroundModel.SelectedItem == TFBNNModelNameIDCore.DeeplabV3WithSoftMax ||
                (TFBNNModelNameIDCore)cbRemoveBackgroundModel.SelectedItem == TFBNNModelNameIDCore.Onnx128Default)
            {
                cbNNProvider.SelectedItem = TFBProviderTypeCore.FBProviderType_OpenVino;
            }
            else if ((TFBNNModelNameIDCore)cbRemoveBackgroundModel.SelectedItem == TFBNNModelNameIDCore.MklDnnBackgroundRemoval)
            {
                cbNNProvider.SelectedItem = TFBProviderTypeCore.FBProviderType_MklDnn;
            }
        }

        /// <summary>
        /// Choosing MklDnn forces the MklDnn model. Setting the model fires the handler above,
        /// which selects MklDnn again; because it is already selected, no further change event
        /// follows.
        /// </summary>
        private void cbNNProvider_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if((TFBProviderTypeCore)cbNNProvider.SelectedItem == TFBProviderTypeCore.FBProviderType_MklDnn)
            {
                cbRemoveBackgroundModel.SelectedItem = TFBNNModelNameIDCore.MklDnnBackgroundRemoval;
            }
        }

        /// <summary>
        /// IDs of blur areas added while testing, oldest first; update and remove act on the first
        /// entry.
        /// </summary>
        List<int> listAreaIds = new List<int>();

        /// <summary>
        /// Adds a random blur area to the recorder. X and Y range from -100 to 99 pixels past the
        /// work-area size, and width and height from 50 to 399. The rectangle is passed as left,
        /// top, right, bottom. A result of -1 means the area was refused, and its ID is not kept.
        /// </summary>
        private void btnAddBlur_Click(object sender, RoutedEventArgs e)
        {
            if (pFBRecorder == null)
            {
                System.Windows.MessageBox.Show("pFBRecorder is null", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            Random rand = new Random();
            int i32X = rand.Next(-100, (int)(System.Windows.SystemParameters.WorkArea.Width + 100));
            int i32Y = rand.Next(-100, (int)(System.Windows.SystemParameters.WorkArea.Height + 100));
            int i32Width = rand.Next(50, 400);
            int i32Height = rand.Next(50, 400);

            int iAreaId = pFBRecorder.TestAndAddAreaToBeBlurrred(i32X, i32Y, i32X + i32Width , i32Y + i32Height);
            if (iAreaId == -1)
            {
                tbBlurs.Text = tbBlurs.Text + "Area is not added - area id -1\r\n";
                tbBlurs.ScrollToEnd();
                return;
            }

            tbBlurs.Text = tbBlurs.Text + string.Format("Area [{0}, {1}, {2}, {3}] is {4}\r\n", i32X, i32Y, i32X + i32Width, i32Y + i32Height, iAreaId);
            tbBlurs.ScrollToEnd();
            listAreaIds.Add(iAreaId);
        }

        /// <summary>
        /// Moves the oldest area to a new random rectangle drawn the same way as in
        /// btnAddBlur_Click.
        /// </summary>
        private void btnUpdateBlur_Click(object sender, RoutedEventArgs e)
        {
            if (pFBRecorder == null)
            {
                System.Windows.MessageBox.Show("pFBRecorder is null", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (listAreaIds.Count == 0)
            {
                System.Windows.MessageBox.Show("Areas list is empty", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            int iAreaId = listAreaIds[0];
            Random rand = new Random();
            int i32X = rand.Next(-100, (int)(System.Windows.SystemParameters.WorkArea.Width + 100));
            int i32Y = rand.Next(-100, (int)(System.Windows.SystemParameters.WorkArea.Height + 100));
            int i32Width = rand.Next(50, 400);
            int i32Height = rand.Next(50, 400);
            if (!pFBRecorder.UpdateAreaToBeBlurrred(iAreaId, i32X, i32Y, i32X + i32Width, i32Y + i32Height))
            {
                tbBlurs.Text = tbBlurs.Text + string.Format("Unable to update area {0}\r\n", iAreaId);
                tbBlurs.ScrollToEnd();
                return;
            }
            tbBlurs.Text = tbBlurs.Text + string.Format("Area {0} has been updated with [{1}, {2}, {3}, {4}]\r\n", iAreaId, i32X, i32Y, i32X + i32Width, i32Y + i32Height);
            tbBlurs.ScrollToEnd();
        }

        /// <summary>
        /// Removes the oldest area. The ID leaves the list only after the recorder confirms, so a
        /// failed removal can be retried.
        /// </summary>
        private void btnRemoveBlur_Click(object sender, RoutedEventArgs e)
        {
            if (pFBRecorder == null)
            {
                System.Windows.MessageBox.Show("pFBRecorder is null", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (listAreaIds.Count == 0)
            {
                System.Windows.MessageBox.Show("Areas list is empty", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            int iAreaId = listAreaIds[0];
            if (!pFBRecorder.RemoveAreaToBeBlurred(iAreaId))
            {
                tbBlurs.Text = tbBlurs.Text + string.Format("Unable to remove area {0}\r\n", iAreaId);
                tbBlurs.ScrollToEnd();
                return;
            }
            tbBlurs.Text = tbBlurs.Text + string.Format("Area {0} has been removed\r\n", iAreaId);
            tbBlurs.ScrollToEnd();
            listAreaIds.RemoveAt(0);
        }

        /// <summary>
        /// Copies the editor highlight and click options into the cursor parameters. Colors are
        /// parsed as hexadecimal, so FFFF0000 gives 4294901760. Invalid text throws
        /// FormatException, and a value wider than 32 bits throws OverflowException. The saved area
        /// under the pointer is fixed at 128 by 128.
        /// </summary>
        private void GetEditorCursorSettings(TMouseCursorCaptureParametersCore pMouseCursorCaptureParametersCore)
        {
            pMouseCursorCaptureParametersCore.bEditorHighlightMouseCursor = cbEditorCursorHighlight.IsChecked == true;
            pMouseCursorCaptureParametersCore.ui32EditorHighlightMouseCursorColor = Convert.ToUInt32(tbEditorCursorHighlightColor.Text, 16);
            pMouseCursorCaptureParametersCore.bEditorShowMouseCursorClicks = cbEditorCursorClicks.IsChecked == true;
            pMouseCursorCaptureParametersCore.ui32EditorShowMouseCursorClicksColor = Convert.ToUInt32(tbEditorCursorClicksColor.Text, 16);
            pMouseCursorCaptureParametersCore.bUseDuplicationAPISynchronization = cbUseDuplicationAPISynchronization.IsChecked == true;
            
            pMouseCursorCaptureParametersCore.bSaveTheAreaUnderMousePointer = cbSaveTheAreaUnderMousePointer.IsChecked == true;
            pMouseCursorCaptureParametersCore.bUseDuplicationAPIFallbackSynchronization = cbUseDuplicationAPIFallbackSynchronization.IsChecked == true;
            pMouseCursorCaptureParametersCore.i32AreaUnderMousePointerWidth = 128;
            pMouseCursorCaptureParametersCore.i32AreaUnderMousePointerHeight = 128;

        }
        /// <summary>
        /// With the watermark box unchecked, only Draw is cleared. Otherwise the file is loaded
        /// fully with OnLoad so the stream can close at the end of the using block, then frozen and
        /// converted to Bgra32. The first call registers the image, and later calls replace it
        /// under the same ID, so repeated recordings do not add new images. A missing file or bad
        /// numbers throw.
        /// </summary>
        private void GetWatermarkSettings(TFBWatermarkSettingsCore pFBWatermarkSettingsCore)
        {
            if (cbIncludeWatermark.IsChecked != true)
            {
                pFBWatermarkSettingsCore.Draw = false;
                return;
            }

            var bitmap = new BitmapImage();
            using (var stream = new FileStream(tbWatermakImageFilename.Text, FileMode.Open, FileAccess.Read))
            {
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = stream;
                bitmap.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                bitmap.EndInit();
                bitmap.Freeze();
            }

            var pixelFormatned = new FormatConvertedBitmap();
            pixelFormatned.BeginInit();
            pixelFormatned.Source = bitmap;
            pixelFormatned.DestinationFormat = PixelFormats.Bgra32;
            pixelFormatned.EndInit();

            // Freezing makes the converted image immutable and usable from other threads.
            pixelFormatned.Freeze();
            if (iWatermarkImageId == -1)
            {
                iWatermarkImageId = pFBGlobalData.AddImage(pixelFormatned);
            }
            else
            {
                pFBGlobalData.ReplaceImage(iWatermarkImageId, pixelFormatned);
            }

            pFBWatermarkSettingsCore.Draw = true;
            pFBWatermarkSettingsCore.Left = int.Parse(tbWatermarkLeft.Text);
            pFBWatermarkSettingsCore.Top = int.Parse(tbWatermarkTop.Text);
            pFBWatermarkSettingsCore.Width = int.Parse(tbWatermarkWidth.Text);
            pFBWatermarkSettingsCore.Height = int.Parse(tbWatermarkHeight.Text);
            pFBWatermarkSettingsCore.ImageId = iWatermarkImageId;
        }

        /// <summary>
        /// -1 until the first watermark image is registered.
        /// </summary>
        int iWatermarkImageId = -1;
        /// <summary>
        /// Sends new placement, size, shape and visibility for the webcam track to a running
        /// recording, with radius 25, track index 0 and timestamp -1. When the webcam is drawn on
        /// screen, it also mirrors position and visibility onto the single preview window.
        /// </summary>
        private void btnAppendWebCamMetadata_Click(object sender, RoutedEventArgs e)
        {
            if(pFBRecorder == null)
            {
                System.Windows.MessageBox.Show("pFBRecorder is null", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if(pFBRecorder.IsRecording() == false)
            {
                System.Windows.MessageBox.Show("pFBRecorder.IsRecording false", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }


            var pVideoCaptureTrackMetadataCore = new TVideoCaptureTrackMetadataCore();
            pVideoCaptureTrackMetadataCore.Visible = cbWebCamMetadataVisible.IsChecked == true;
            pVideoCaptureTrackMetadataCore.Radius = 25;
            pVideoCaptureTrackMetadataCore.Left = int.Parse(tbWebCamMetadataLeft.Text);
            pVideoCaptureTrackMetadataCore.Top = int.Parse(tbWebCamMetadataTop.Text);
            pVideoCaptureTrackMetadataCore.Width = int.Parse(tbWebCamMetadataWidth.Text);
            pVideoCaptureTrackMetadataCore.Height = int.Parse(tbWebCamMetadataHeight.Text);

            // Falls back to a rectangle when no shape radio button is checked.
            if(rbWebCamMetadataShapeRectangle.IsChecked == true)
            {
                pVideoCaptureTrackMetadataCore.Shape = TVideoCaptureShapeCore.Rectangle;
            }
            else if(rbWebCamMetadataShapeCircle.IsChecked == true)
            {
                pVideoCaptureTrackMetadataCore.Shape = TVideoCaptureShapeCore.Circle;
            }
            else if(rbWebCamMetadataShapeRoundCorners.IsChecked == true)
            {
                pVideoCaptureTrackMetadataCore.Shape = TVideoCaptureShapeCore.RectangleWithRoundCorners;
            }
            else
            {
                pVideoCaptureTrackMetadataCore.Shape = TVideoCaptureShapeCore.Rectangle;
            }

            pVideoCaptureTrackMetadataCore.TrackIndex = 0;
            pVideoCaptureTrackMetadataCore.TimestampMs = -1;
            if(!pFBRecorder.AppendVideoCaptureDeviceMetadata(pVideoCaptureTrackMetadataCore))
            {
                System.Windows.MessageBox.Show("pFBRecorder.AppendVideoCaptureDeviceMetadata error", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The window is moved only when exactly one preview window exists, matching the single
            // track index sent above.
            if(listVideoCaptureDeviceRecordingTimePreviewWindows.Count == 1)
            {
                if(cbDrawWebCamOnScreen.IsChecked == true)
                {
                    listVideoCaptureDeviceRecordingTimePreviewWindows[0].Left = pVideoCaptureTrackMetadataCore.Left;
                    listVideoCaptureDeviceRecordingTimePreviewWindows[0].Top = pVideoCaptureTrackMetadataCore.Top;
                    if(pVideoCaptureTrackMetadataCore.Visible)
                    {
                        listVideoCaptureDeviceRecordingTimePreviewWindows[0].Visibility = System.Windows.Visibility.Visible;
                    }
                    else
                    {
                        listVideoCaptureDeviceRecordingTimePreviewWindows[0].Visibility = System.Windows.Visibility.Hidden;
                    }
                }
            }
            

        }

        /// <summary>
        /// Fills the webcam-on-screen flags and the initial webcam metadata from the text boxes.
        /// int.Parse throws on non-numeric input before InitRecording is reached.
        /// </summary>
        private void GetFlexibleMP4Settings(TFBRecorderSettingsCore FBRecorderSettingsCore)
        {
            FBRecorderSettingsCore.bDrawVideoCaptureDeviceOnScreen = cbDrawWebCamOnScreen.IsChecked == true;
            FBRecorderSettingsCore.bCreateTrackForScreenImageUnderVideoCaptureDevice = cbCreateTrackForScreenUnderWebCam.IsChecked == true;
            FBRecorderSettingsCore.pInitialDrawVideoCaptureDeviceOnScreenMetadata = new TVideoCaptureTrackMetadataCore();
            FBRecorderSettingsCore.pInitialDrawVideoCaptureDeviceOnScreenMetadata.Left = int.Parse(tbWebCamInitialPositionX.Text);
            FBRecorderSettingsCore.pInitialDrawVideoCaptureDeviceOnScreenMetadata.Top = int.Parse(tbWebCamInitialPositionY.Text);
            FBRecorderSettingsCore.pInitialDrawVideoCaptureDeviceOnScreenMetadata.Width = int.Parse(tbWebCamInitialWidth.Text);
            FBRecorderSettingsCore.pInitialDrawVideoCaptureDeviceOnScreenMetadata.Height = int.Parse(tbWebCamInitialHeight.Text);
            FBRecorderSettingsCore.pInitialDrawVideoCaptureDeviceOnScreenMetadata.Visible = cbWebCamInitialVisibility.IsChecked == true;
            FBRecorderSettingsCore.pInitialDrawVideoCaptureDeviceOnScreenMetadata.Shape = (TVideoCaptureShapeCore)cbWebCamInitialForm.SelectedItem;
            FBRecorderSettingsCore.pInitialDrawVideoCaptureDeviceOnScreenMetadata.Radius = int.Parse(tbWebCamInitialRadius.Text);
        }

        /// <summary>
        /// Copies the initial webcam values into the runtime metadata controls so that the first
        /// append matches the starting state. The radius is not copied, because
        /// btnAppendWebCamMetadata_Click sends a fixed 25.
        /// </summary>
        private void CopyUpdateWebCamMetadataFromFlexibleMP4()
        {
            cbWebCamMetadataVisible.IsChecked = cbWebCamInitialVisibility.IsChecked;
            tbWebCamMetadataLeft.Text = tbWebCamInitialPositionX.Text;
            tbWebCamMetadataTop.Text = tbWebCamInitialPositionY.Text;
            tbWebCamMetadataWidth.Text = tbWebCamInitialWidth.Text;
            tbWebCamMetadataHeight.Text = tbWebCamInitialHeight.Text;
            if ((TVideoCaptureShapeCore)cbWebCamInitialForm.SelectedItem == TVideoCaptureShapeCore.Rectangle)
            {
                rbWebCamMetadataShapeRectangle.IsChecked = true;
            }
            else if ((TVideoCaptureShapeCore)cbWebCamInitialForm.SelectedItem == TVideoCaptureShapeCore.Circle)
            {
                rbWebCamMetadataShapeCircle.IsChecked = true;
            }
            else if ((TVideoCaptureShapeCore)cbWebCamInitialForm.SelectedItem == TVideoCaptureShapeCore.RectangleWithRoundCorners)
            {
                rbWebCamMetadataShapeRoundCorners.IsChecked = true;
            }
        }

        /// <summary>
        /// Preset: draw the webcam on screen using the first device of slot 0.
        /// </summary>
        private void btnSetOptionsForDrawWebCamOnScreen_Click(object sender, RoutedEventArgs e)
        {
            cbDrawWebCamOnScreen.IsChecked = true;
            btnSelectFirstVideoCaptureDevice_Click(sender, e);
            CopyUpdateWebCamMetadataFromFlexibleMP4();
        }

        /// <summary>
        /// Preset: a separate track for the screen under the webcam, which also turns on
        /// track-per-device mode.
        /// </summary>
        private void btnSetOptionsForCreateTrackForScreenUnderWebCam_Click(object sender, RoutedEventArgs e)
        {
            cbCreateTrackForScreenUnderWebCam.IsChecked = true;
            btnSelectFirstVideoCaptureDevice_Click(sender, e);
            cbTrackPerVideoCaptureDevice.IsChecked = true;
            CopyUpdateWebCamMetadataFromFlexibleMP4();
        }

        /// <summary>
        /// Preset combining both options above, with track-per-device mode on.
        /// </summary>
        private void btnSetAllOptionsForFlexibleMP4_Click(object sender, RoutedEventArgs e)
        {
            cbDrawWebCamOnScreen.IsChecked = true;
            cbCreateTrackForScreenUnderWebCam.IsChecked = true;
            btnSelectFirstVideoCaptureDevice_Click(sender, e);
            cbTrackPerVideoCaptureDevice.IsChecked = true;
            CopyUpdateWebCamMetadataFromFlexibleMP4();
        }
    }
}
