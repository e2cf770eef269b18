/*
 * Dialog that lists the project's video segments and lets the user switch looping on or off for
 * the chosen one. The segment list is built once in the constructor. Choosing a segment copies its
 * Loop flag into the checkbox, and clicking the loop control writes the flag back and asks the
 * editor to redraw. The constructor and the segment-handling methods run inside AutoLog scopes.
 */
using FBEditor;
using FBEditorCore;
using FBEditorControls;
using FBEditorWrappersAndHelpers;
using System.Windows;
using System.Windows.Controls;



namespace FBEditor
{
  public partial class LoopTestWindow : Window
  {
    private VideoEditor videoEditor;
	  private TFBSceneCore pScene;
	  private TSegmentsManager pSegmentsManager;
	  private TVideoRefreshContextCore pVideoRefreshContextCore = new TVideoRefreshContextCore();

    public LoopTestWindow(VideoEditor videoEditor)
    {
      using(AutoLog log = new AutoLog(System.Reflection.MethodBase.GetCurrentMethod()))
      {
        InitializeComponent();
        this.videoEditor = videoEditor;
        pScene = videoEditor.EditorCore.FBSceneCore;
        pSegmentsManager = new TSegmentsManager(this.videoEditor.EditorCore.FBProjectCore.TopScene, true);
        UpdateSegmentsLists();
      }
    }
		private void UpdateSegmentsLists()
		{
      using (AutoLog log = new AutoLog(System.Reflection.MethodBase.GetCurrentMethod()))
      {
        // Selection is cleared before the items so nothing stays selected across the rebuild. When
        // segments exist, selecting the first one raises SelectionChanged, which fills in the
        // checkbox.
        cbVideoSegments.SelectedIndex = -1;

        cbVideoSegments.Items.Clear();
        foreach (TSegment segment in pSegmentsManager.VideoSegmentsList)
        {
          cbVideoSegments.Items.Add(segment);
        }
        if (cbVideoSegments.Items.Count > 0)
          cbVideoSegments.SelectedIndex = 0;
      }
    }

    private void btnClose_Click(object sender, RoutedEventArgs e)
    {
      Close();
    }

    private void cbVideoSegments_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      // This is also reached when the selection is cleared from a selected state. In that case the
      // message is shown and the checkbox keeps its previous value.
      if (cbVideoSegments.Items.Count == 0 || cbVideoSegments.SelectedIndex == -1)
      {
        MessageBox.Show("Video segment must be selected", "Error");
        return;
      }

      TVideoSegment pVideoSegment = (TVideoSegment)cbVideoSegments.SelectedItem;
      cbLoop.IsChecked = pVideoSegment.Loop;
    }

    private void Loop_Click(object sender, RoutedEventArgs e)
    {
      using (AutoLog log = new AutoLog(System.Reflection.MethodBase.GetCurrentMethod()))
      {
        if (cbVideoSegments.Items.Count == 0 || cbVideoSegments.SelectedIndex == -1)
        {
          MessageBox.Show("Video segment must be selected", "Error");
          return;
        }

        TVideoSegment pVideoSegment = (TVideoSegment)cbVideoSegments.SelectedItem;
        bool bLoop = cbLoop.IsChecked == true;
        // The flag is written and the editor refreshed only when the checkbox differs from the
        // segment, so a click that changes nothing triggers no redraw.
        if (pVideoSegment.Loop != bLoop)
        {
          pVideoSegment.Loop = bLoop;
          RefreshEditor();
        }
      }
    }

    private void RefreshEditor()
    {
      videoEditor.UpdateEditorForTest();
    }
  }
}
