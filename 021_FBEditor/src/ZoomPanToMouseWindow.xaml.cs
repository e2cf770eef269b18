/*
 * Limits the width and height sliders to two thirds of the source size of the scene's first
 * monitor video object, and shows each slider's value as a whole number.
 */
using FBEditorControls;
using FBEditorCore;
using System.Windows;
using System.Windows.Controls;

namespace FBEditor
{
    public partial class ZoomPanToMouseWindow : Window
    {
        VideoEditor videoEditor;


        public ZoomPanToMouseWindow(VideoEditor videoEditor)
        {

            InitializeComponent();

            this.videoEditor = videoEditor;

            var pMovieObjects = videoEditor.EditorCore.FBSceneCore.MovieObjects;

            TFBMovieObjectCore pMonitor=null;
            foreach (var pMovieObject in pMovieObjects)
                if (pMovieObject.Type == TFBMovieObjectType.Video && pMovieObject.VideoObjectType==TFBVideoObjectTypeCore.FBVideoObjectMonitor)
                {
                    pMonitor = pMovieObject;
                    break;
                }

            // Without a monitor the error is shown and the sliders keep their default maxima.
            if (pMonitor == null)
            {
                MessageBox.Show("There are no monitor video tracks on the scene.", "Error",
                          System.Windows.MessageBoxButton.OK,
                          System.Windows.MessageBoxImage.Error);

                return;
            }



            // A 1920-by-1080 source gives maxima of 1280 and 720.
            slWidth.Maximum = pMonitor.SourceWidth*2/3;
            slHeight.Maximum = pMonitor.SourceHeight*2/3;
        }

        private void slWidth_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {

            // The event can fire during InitializeComponent, before the label exists.
            if (lbWidth == null)
                return;

            lbWidth.Content = string.Format("{0}", (int)(slWidth.Value));


        }

        private void slHeight_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {

            if (lbHeight == null)
                return;

            lbHeight.Content = string.Format("{0}", (int)(slHeight.Value));

        }
    }
}
