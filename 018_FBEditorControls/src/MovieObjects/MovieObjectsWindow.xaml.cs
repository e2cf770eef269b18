/*
 * Dialog that shows every movie object core of the given scene in the lbAllObjects list, filled
 * once in the constructor; its button only closes the window.
 */
using BBLogLibraryCore;
using FBEditorCore;
using System.Windows;
using System.Windows.Controls;
using static BBLogLibraryCore.BBLog;

namespace FBEditorControls.MovieObjects
{
    /// <summary>
    /// Interaction logic for MovieObjectsWindow.xaml
    /// </summary>
    public partial class MovieObjectsWindow : Window
    {
        TFBSceneCore pFBSceneCore;
        public MovieObjectsWindow(TFBSceneCore pFBSceneCore)
        {
            InitializeComponent();
            this.pFBSceneCore = pFBSceneCore;
            foreach (TFBMovieObjectCore moCore in pFBSceneCore.MovieObjects)
            {
                lbAllObjects.Items.Add(moCore);
            }
        }

        /// <summary>
        /// Closing passes no selection or result back to the caller.
        /// </summary>
        private void button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
