// PART-1 BRIDGE, not product code: the shell (App.xaml.cs, MainWindow*.cs, Controls/Timeline) is out of the build until part 2
// (issue 16 part 2). These are the shell members the model (Data, MovieObjects) calls, with the shell's own
// signatures, so the model compiles meanwhile. Part 2 deletes this file and its Compile Include.
using System;
using System.Windows;
using FBProEditorUI.Data;
using FBProEditorUI.MovieObjects;
using PrideVex;

namespace FBProEditorUI
{
    public partial class App : Application
    {
        public FBUtils.FBStats fbStats;
        public FBUtils.FBEditorSettings editorSettings { get; private set; }
        public FBUtils.FBSecureSettings secureSettings { get; private set; }
        public FBUtils.FBRecordsList recordsList { get; private set; }
        public BBIPCManagerCore.BBIPCManager ipcManager { get; private set; }
    }

    public partial class MainWindow : FBThirdPartyToolkit.MahApps.MetroWindow
    {
        internal static System.Windows.Forms.Screen CurrentMonitorStat;
        public static bool HasPasteObject => throw new NotImplementedException();
        public bool IsEditing { get; set; }
        public bool IsEditingEnabled { get; set; }
        public MainParams MainParams { get; set; }
        internal VideoEditorCore EditorCore { get; set; }
        internal MOManager moManager { get; set; }
        public ProjectData ProjectData { get; set; }
        public SubtitlesData SubtitlesData { get; set; }
        public CreditsData CreditsData { get; set; }
        public CommandResult AdjustMovieObjectDepth(MovieObject obj, MOManager.MovieObjectDepthAdjustType adj) => throw new NotImplementedException();
        internal bool CheckAndEditMovieObjectAtMouse() => throw new NotImplementedException();
        internal void UpdateMovieObjectSelection(MovieObject obj) => throw new NotImplementedException();
        public CommandResult CloneMovieObject(MovieObject[] objs) => throw new NotImplementedException();
        public bool CopyMovieObjectsToClipboard(MovieObject[] objs) => throw new NotImplementedException();
        public void DeleteMovieObjects(MovieObject[] objs) => throw new NotImplementedException();
        internal void DeleteSubtitleItem(MovieObjectSubtitle obj, int uniqueId) => throw new NotImplementedException();
        public void DetachAudio(MovieObject obj) => throw new NotImplementedException();
        public void FreezeFrame(MovieObject obj, double position) => throw new NotImplementedException();
        public Rect? GetBoundingRectForSelectedMovieObjects() => throw new NotImplementedException();
        public void GroupObjects(MovieObject[] objs) => throw new NotImplementedException();
        public void UngroupObjects(MovieObject[] objs) => throw new NotImplementedException();
        public void PasteMovieObjectsFromClipboard() => throw new NotImplementedException();
        public void RedrawEditObjectOnTimeline(MovieObject obj) => throw new NotImplementedException();
        public void RedrawEditObjectOnTimelineWithPositionAndDuration(MovieObject obj, double position, double duration) => throw new NotImplementedException();
        public void RippleDeleteMovieObjects(MovieObject[] objs) => throw new NotImplementedException();
        internal void SetBackground(FBThirdPartyToolkit.BBColor color) => throw new NotImplementedException();
        internal void SetBackground(GraphicsItem graphicsItem) => throw new NotImplementedException();
        public void SetVideoPropsOnTimeline(MovieObject obj, bool updateEffectsObjects = true) => throw new NotImplementedException();
        public void SplitMovieObjects(MovieObject[] objs, double position) => throw new NotImplementedException();
        public void SwitchAudioParameter(MovieObject obj, MOManager.SwitchAudioParameterKind kind) => throw new NotImplementedException();
        public void UpdateEditObjectOnTimeline(MovieObject obj, bool updateEffectsObjects = true) => throw new NotImplementedException();
        internal void UpdateSnapLines(BBVisualSnappingObject[] snaps) => throw new NotImplementedException();
        internal void UpdateSubtitleItemText(MovieObjectSubtitle obj, int uniqueId, string text) => throw new NotImplementedException();
        internal void UpdateSubtitleItemTime(MovieObjectSubtitle obj, int uniqueId, long startTimeMs, long endTimeMs) => throw new NotImplementedException();
    }
}

namespace FBProEditorUI.Controls
{
    public partial class Timeline : System.Windows.Controls.UserControl
    {
        public double Position { get; set; }
        internal MOManager moManager { get; set; }
        public double PixelsPerSecond { get; private set; }
        public MovieObject[] GetSelectedObjects(bool onlyTrackObjects) => throw new NotImplementedException();
    }
}
