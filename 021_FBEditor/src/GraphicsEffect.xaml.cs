/*
 * Dialog for tuning one of two graphics effects, shadows and highlights or temperature, with
 * sliders, and inserting it over the scene's video. Insertion is enabled only when the scene holds
 * exactly one movie object and that object is a video. Insert reads the selected tab, packs the
 * slider values into a parameter dictionary, and passes it to a shared routine that adds the
 * effect, records an undo step, rebuilds the player and closes the dialog.
 */
using FBEditorCore;
using FBRecorderCore;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace FBEditor
{
  /// <summary>
  /// Interaction logic for GraphicsEffect.xaml
  /// </summary>
  public partial class GraphicsEffect : Window
  {
    private FBEditorControls.VideoEditor videoEditor;
    /// <summary>
    /// The scene's only video object. It stays null when the constructor's scene check fails, and
    /// it is passed by ref when the effect is inserted.
    /// </summary>
    private TFBMovieObjectCore pMovieObject = null;

    public GraphicsEffect(FBEditorControls.VideoEditor videoEditor)
    {
      InitializeComponent();
      this.videoEditor = videoEditor;
      UpdateUI();

      TFBMovieObjectsListCore pMovieObjects = videoEditor.EditorCore.FBSceneCore.MovieObjects;
      if (pMovieObjects.Count == 1)
      {
        pMovieObject = pMovieObjects[0];
        if (pMovieObject.Type != TFBMovieObjectType.Video)
          pMovieObject = null;      
      }

      // Covers an empty scene, a scene with several objects, and a single non-video object. In
      // each case the dialog stays open but nothing can be inserted.
      if (pMovieObject == null)
      {
        MessageBox.Show("A single video tracks is required on the scene.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        btnInsert.IsEnabled = false;
        tbEffects.Visibility = Visibility.Hidden;
      }
    }

    private void btnInsert_Click(object sender, RoutedEventArgs e)
    {
      if (tbEffects.SelectedItem == tiShadowsAndHighlights)
        InsertShadowsAndHighlights();
      else if (tbEffects.SelectedItem == tiTemperature)
        InsertTemperature();
    }

    private void btnCancel_Click(object sender, RoutedEventArgs e)
    {
      DialogResult = false;
    }

    private void slShadowsHighlights_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
      UpdateUI();
    }

    private void UpdateUI()
    {
      // Each label is checked for null so this can run before every named control is assigned,
      // such as from a slider event raised during InitializeComponent.
      if (lbShadows != null)
        lbShadows.Content = slShadows.Value.ToString("0.00");
      if (lbHighlights != null)
        lbHighlights.Content = slHighlights.Value.ToString("0.00");
      // Temperature is shown truncated to a whole number, so 6500.7 displays as 6500, while
      // InsertTemperature passes the unrounded slider value.
      if (lbTemperature != null)
        lbTemperature.Content = ((long)slTemperature.Value).ToString();
    }

    private void InsertGraphicsEffect(Dictionary<string, object> dictEffectParameters)
    {
      // Start and end both become five times the audio sample rate; at 48000 each is 240000.
      long nStartTime = (long)videoEditor.EditorCore.FBSceneCore.AudioSampleRate*5;
      long nEndTime = (long)videoEditor.EditorCore.FBSceneCore.AudioSampleRate*5;

      if (videoEditor.EditorCore.FBSceneCore.InsertGraphicsEffectObject(nStartTime, nEndTime, dictEffectParameters, ref pMovieObject))
      {
        // Indexing [1] needs at least two objects in the list after a successful insert. The first
        // object gets depth 1 and the second gets depth 2.
        videoEditor.EditorCore.FBSceneCore.MovieObjects[0].Depth = 1;
        videoEditor.EditorCore.FBSceneCore.MovieObjects[1].Depth = 2;

        if (!videoEditor.EditorCore.CreateUndo())
          MessageBox.Show("Unable to create undo step", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
      }
      else
      {
        MessageBox.Show("Unable to add graphics effect object", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
      }
      // These lines run whether or not the insert succeeded. Setting DialogResult closes the
      // dialog with a true result even after the failure message.
      videoEditor.EditorCore.CreateAudioVideoPlayer();
      videoEditor.EditorCore.Refresh();
      DialogResult = true;
    }

    private void InsertShadowsAndHighlights()
    {
      Dictionary<string, object> dictEffectParameters = new Dictionary<string, object>();
      dictEffectParameters[TFBVideoFilterParametersCore.key_filter_unique_name_core] = "ShadowsAndHighlights";
      dictEffectParameters[TFBVideoFilterParametersCore.key_graphic_effect_type_core] = GraphicsEffectType.ShadowsAndHighlights;
      dictEffectParameters[TFBVideoFilterParametersCore.key_shadows_core] = slShadows.Value;
      dictEffectParameters[TFBVideoFilterParametersCore.key_highlights_core] = slHighlights.Value;
      InsertGraphicsEffect(dictEffectParameters);
    }

    private void InsertTemperature()
    {
      Dictionary<string, object> dictEffectParameters = new Dictionary<string, object>();
      dictEffectParameters[TFBVideoFilterParametersCore.key_filter_unique_name_core] = "Temperature";
      dictEffectParameters[TFBVideoFilterParametersCore.key_graphic_effect_type_core] = GraphicsEffectType.Temperature;
      dictEffectParameters[TFBVideoFilterParametersCore.key_temperature_core] = slTemperature.Value;
      InsertGraphicsEffect(dictEffectParameters);
    }
  }
}
