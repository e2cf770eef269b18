/*
 * Manages the editing of movie objects and a few project-wide tasks built on the shared AllObjects
 * and EditorCore state. StartEditObject creates a control for an object and for its audio, cursor
 * and layout keyframe siblings, and records it in EditElements. StopEditObject copies the control
 * values back, saves or cancels each object, and either removes the controls or parks them in
 * prevEditData until UpdatePrevEditControl clears them. The rest reports media in use, refits
 * every visual object when the aspect ratio changes, builds snapping guides from other objects,
 * inspects and extracts audio tracks, and creates titles or groups.
 */
using PrideVex;
using BBLogLibraryCore;
using FBEditorCore;
using FBMediaInfoCore;
using FBProEditorUI.Data;
using FBTypesCore;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml.Linq;


namespace FBProEditorUI.MovieObjects
{
public partial class MOManager {

    #region Edit related

    /// <summary>
    /// The sibling element goes into editData.Siblings rather than into EditElements, so the
    /// lookups below reach it only on their second pass. If no control can be created, nothing is
    /// added and StartEdit is not called.
    /// </summary>
    void AddSiblingEditControl(EditObjectElement editData, MovieObject obj, Grid parent) {
        BBLog.Info(MethodBase.GetCurrentMethod(), "Enter Type: {0}, SubType: {1}", obj.MOType, obj.MOBase.SubType);
        
        MOBaseControl control = CreateMObjectControl(obj);
        if (control != null) {
            EditObjectElement siblingEditData = new EditObjectElement() { Control = control, Object = obj };
            editData.Siblings.Add(siblingEditData);
            siblingEditData.AddControl(parent);

            obj.StartEdit();
        }

        BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
    }

    // Contains only visual controls or no controls at all
    public bool IsEditElementsVisualOnly => !EditElements.Any(x => !(x.Control is MOVisualBaseControl));
    public IEnumerable<MOVisualBaseControl> EditElementsAsVisualControls => EditElements.Where(x => x.Control is MOVisualBaseControl).Select(x => x.Control as MOVisualBaseControl);

    /// <summary>
    /// Searches the top-level elements first and only then their siblings, so a top-level match
    /// wins over a sibling that shares the same props. Props are compared with ==, and null input
    /// returns null without searching.
    /// </summary>
    public EditObjectElement GetEditDataFromProps(MOBase props) {
        if (props == null) {
            return null;
        }
        var ret = EditElements.FirstOrDefault(x => x.Control.Props == props);
        if (ret == null) {
            ret = EditElements.SelectMany(x => x.Siblings).FirstOrDefault(x => x.Control.Props == props);
        }
        return ret;
    }

    /// <summary>
    /// Same two-pass search as GetEditDataFromProps, keyed on the edited MovieObject instead of the
    /// control's props.
    /// </summary>
    public EditObjectElement GetEditDataFromObject(MovieObject obj) {
        if (obj == null) {
            return null;
        }
        var ret = EditElements.FirstOrDefault(x => x.Object == obj);
        if (ret == null) {
            ret = EditElements.SelectMany(x => x.Siblings).FirstOrDefault(x => x.Object == obj);
        }
        return ret;
    }

    /// <summary>
    /// Only top-level elements are checked for duplicates, so repeated calls for an object already
    /// being edited return the same element. If CreateMObjectControl returns null, nothing is
    /// recorded and null is returned.
    /// </summary>
    public EditObjectElement StartEditObject(MovieObject obj, Grid parent) {
        BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

        // Check edit elements to avoid creating multiple edit controls for a single object
        var ret = EditElements.FirstOrDefault(x => x.Object == obj);
        if (ret != null) {
            BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, EditElements has obj");
            return ret;
        }

        if (obj == null) {
            BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, obj == null");
            return null;
        }

        BBLog.Info(MethodBase.GetCurrentMethod(), "Type: {0}, SubType: {1}", obj.MOType, obj.MOBase.SubType);
            
        MOBaseControl control = CreateMObjectControl(obj);
        if (control != null) {
            ret = new EditObjectElement() { Control = control, Object = obj };
            ret.AddControl(parent);

            obj.StartEdit();

            // Add any connected dependent objects to be edited
            MovieObject sibling = obj.Siblings.FirstOrDefault(x => x is MovieObjectAudio);
            if (sibling != null) {
                AddSiblingEditControl(ret, sibling, parent);
            }

            sibling = obj.Siblings.FirstOrDefault(x => x is MovieObjectCursor);
            if (sibling != null) {
                AddSiblingEditControl(ret, sibling, parent);
            }

            foreach (var keyframe in obj.Siblings.Where(x => x is MovieObjectLayoutKeyframe)) {
                AddSiblingEditControl(ret, keyframe, parent);
            }

            // The element is added only after its siblings are attached, and UpdateEditMode then
            // recomputes the multiselect and edit flags over the whole list.
            EditElements.Add(ret);

            UpdateEditMode();
        }

        BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with true");
        return ret;
    }

    /// <summary>
    /// Passes the parent's MOBase (null for a top-level element) to the props, then lets
    /// GetProperties write the control values into the object. VisualChanged is OR-ed, so a visual
    /// change found earlier is never cleared. The object is stopped with save only when something
    /// changed, and only then does the method return true and forward the object's
    /// willHandleEditControl.
    /// </summary>
    bool StopEditData(EditObjectElement editData, EditObjectElement parentEditData, out bool willHandleEditControl) {
        BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
        bool ret = false;
        willHandleEditControl = false;

        editData.Control.Props.UpdateParentPropertiesChanged(parentEditData?.Object?.MOBase);

        if (editData.Control.GetProperties(editData.Object.MOBase, out bool visualChanged)) {
            editData.Changed = true;
            editData.VisualChanged |= visualChanged;
        }

        if (editData.Changed) {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Save changes for object Type: {0}, SubType: {1}", editData.Object.MOType, editData.Object.MOBase.SubType);
            editData.Object.StopEdit(save: true, visualChanged: editData.VisualChanged, out willHandleEditControl);
            ret = true;
        }

        BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", ret);
        return ret;
    }

    /// <summary>
    /// Cancels any pending async work and blocks until AsyncCodeActiveEvent is signalled, so the
    /// control is not torn down while that work runs. save2 becomes true if the element or any
    /// sibling saved. ret carries the top-level willHandleEditControl. Example: with save true and
    /// only the audio sibling changed, save2 is true and ret is false, so the control still goes to
    /// prevEditData.
    /// </summary>
    public bool StopEditObject(EditObjectElement editData, bool save = true) {
        BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, save {0}", save);
        bool ret = false;

        bool save2 = false;

        editData.CancelToken?.Cancel();
        editData.AsyncCodeActiveEvent.WaitOne();

        if (editData.Control != null && editData.Object != null) {
            if (save) {
                save2 |= StopEditData(editData, null, out ret);

                foreach (var siblingEditData in editData.Siblings) {
                    save2 |= StopEditData(siblingEditData, editData, out var thisIsNotNeeded);
                }
            }
        }

        // When nothing was saved, the object is cancelled here instead, and its
        // willHandleEditControl output replaces ret.
        if (editData.Object != null && !save2) {
            editData.Object.StopEdit(save: false, visualChanged: false, out ret);
        }

        if (editData.Control != null) {
            editData.Control.IsEditMode = false;
            // A control kept in prevEditData stays on screen until UpdatePrevEditControl removes
            // it. Otherwise it is removed right away.
            if (save2 || ret) {
                prevEditData.Add(editData);
            }
            else {
                editData.RemoveControl();
            }
        }

        // This is just stopping edit on sibling edit elements, but changes of any sibling element should be handled from whatever element initiated this edit sequence.
        // So we do not save their changes no matter what save parameter is set.
        foreach (var siblingEditData in editData.Siblings) {
            // Siblings already stopped with save inside StopEditData are not stopped a second
            // time. Every sibling control is removed either way.
            if (!save2) {
                siblingEditData.Object.StopEdit(save: false, visualChanged: false, willHandleEditControl: out var thisIsNotNeeded);
            }
            siblingEditData.Control.IsEditMode = false;
            siblingEditData.RemoveControl();
        }

        EditElements.Remove(editData);

        UpdateEditMode();

        BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", save2);
        return save2;
    }

    /// <summary>
    /// Multiselect is on only with two or more elements. Edit mode is on only when every control is
    /// visual, matching IsEditElementsVisualOnly.
    /// </summary>
    void UpdateEditMode() {
        foreach (var edit in EditElements) {
            edit.Control.IsMultiselectMode = EditElements.Count > 1;
            edit.Control.IsEditMode = !EditElements.Any(x => !(x.Control is MOVisualBaseControl));
        }
    }

    /// <summary>
    /// With an object, only its first parked element is removed; if none matches, Remove(null)
    /// leaves the list unchanged. Without an object, every parked control is removed and the list
    /// is emptied.
    /// </summary>
    public void UpdatePrevEditControl(MovieObject obj = null) {
        if (obj != null) {
            var prevEdit = prevEditData.FirstOrDefault(x => x.Object == obj);
            prevEdit?.RemoveControl();
            prevEditData.Remove(prevEdit);
            return;
        }

        foreach (var prevEdit in prevEditData) {
            prevEdit.RemoveControl();
        }
        prevEditData.Clear();
    }

    /// <summary>
    /// Uses non-short-circuit | so HasChanged is still evaluated when Changed is already set.
    /// Siblings are checked only when the top-level control exists.
    /// </summary>
    public bool HasEditObjectChanged(EditObjectElement editData) {
        BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

        bool ret = false;

        if (editData.Control != null) {
            ret |= editData.Changed | editData.Control.HasChanged(editData.Object.MOBase, out var thisIsNotUsed);

            foreach (var siblingEditData in editData.Siblings) {
                ret |= siblingEditData.Changed | siblingEditData.Control.HasChanged(siblingEditData.Object.MOBase, out thisIsNotUsed);
            }
        }

        BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", ret);
        return ret;
    }

    /// <summary>
    /// Every element is visited, so all are checked even after one reports a change.
    /// </summary>
    public bool HasAnyEditObjectChanged() {
        BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

        bool ret = false;

        foreach (var editData in EditElements) {
            ret |= HasEditObjectChanged(editData);
        }

        BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", ret);
        return ret;
    }

    #endregion

    #region Media

    /// <summary>
    /// Combines the project's relative file names with the media files of every object and its
    /// nested objects, then keeps only file names. Two files with the same name in different
    /// folders therefore count once.
    /// </summary>
    public IEnumerable<string> GetMediaInUse() {
        return FBEditorCore.FilenamesRelative.Union(AllObjects.SelectMany(x => x.AllObjects).SelectMany(x => x.MediaFiles)).Select(x => System.IO.Path.GetFileName(x)).Distinct();
    }

    public IEnumerable<string> GetCacheInUse() {
        return AllObjects.SelectMany(x => x.GetCacheFiles()).Distinct();
    }

    public bool GetOriginalAspectRatio(out double aspectRatio) {
        BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

        aspectRatio = 0;
        // The video object with the lowest Id is the reference. The double cast means a zero
        // MediaHeight yields infinity or NaN rather than an exception.
        var firstMedia = AllObjects.Where(x => x.MOType == TFBMovieObjectType.Video).OrderBy(x => x.Id).FirstOrDefault();
        if (firstMedia != null) {
            aspectRatio = firstMedia.MediaWidth / (double)firstMedia.MediaHeight;
        }

        BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}, ratio: {1}", firstMedia != null, aspectRatio);
        return firstMedia != null;
    }

    /// <summary>
    /// Titles are excluded. Each object contributes its base box plus its box at every keyframe's
    /// StartTime, so the result covers all animated positions. The result stays Rect.Empty when
    /// there are no such objects.
    /// </summary>
    Rect GetAllVisualObjectsBoundingBox() {
        var bb = Rect.Empty;
        foreach (var obj in AllObjects.Where(x => x.IsVisual && !(x is MovieObjectTitle))) {
            bb.Union(obj.MOVisualBase.GetBoundingBox());
            foreach (var keyframe in obj.Siblings.Where(x => x is MovieObjectLayoutKeyframe)) {
                bb.Union(obj.MOVisualBase.GetBoundingBox(keyframe.StartTime));
            }
        }
        return bb;
    }

    /// <summary>
    /// Takes the smaller of X and Y across all objects. With no visual non-title objects it falls
    /// back to 1, so callers can divide by the result.
    /// </summary>
    double GetAllVisualObjectsMinScale() {
        double scale = double.MaxValue;
        foreach (var obj in AllObjects.Where(x => x.IsVisual && !(x is MovieObjectTitle))) {
            var objScale = obj.Scale;
            scale = Math.Min(Math.Min(scale, objScale.X), objScale.Y);
        }
        if (scale == double.MaxValue) {
            scale = 1;
        }
        return scale;
    }

    /// <summary>
    /// With no visual content, a predefined size is used, or a 720 base is stretched on the longer
    /// side; for example, ratio 0.5 gives 720x1440. Otherwise the content box is clipped to the
    /// canvas, undone by the minimum scale, padded to the new ratio and centred. Example: box
    /// (100,50) 400x300 with minimum scale 0.5 becomes (200,100) 800x600; ratio 16/9 gives width
    /// 1066 and offsetX 133, before the resolution limit is applied.
    /// </summary>
    bool SetAspectRatioAndFitVisual(double aspectRatio) {
        BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, aspectRatio: {0}", aspectRatio);
        bool ret = false;

        var bb = GetAllVisualObjectsBoundingBox();
        if (bb.IsEmpty) {
            var predefined = VideoEditorCore.GetPredefinedAspectRatio(aspectRatio);
            if (predefined != null) {
                ret = ChangeWidthHeight(predefined.DefaultWidth, predefined.DefaultHeight);
            }
            else {
                int width = 720;
                int height = 720;
                if (aspectRatio > 1) {
                    width = (int)(height * aspectRatio);
                }
                else {
                    height = (int)(width / aspectRatio);
                }
                ret = ChangeWidthHeight(width, height);
            }
        }
        else {
            // Get object size and scale with take scale into consideration
            bb.Intersect(new Rect(new Size(EditorCore.VideoWidth, EditorCore.VideoHeight)));
            double minscale = 1.0 / GetAllVisualObjectsMinScale();
            bb.Scale(minscale, minscale);
            int width0 = (int)Math.Ceiling(bb.Width);
            int height0 = (int)Math.Ceiling(bb.Height);
            int width = width0;
            int height = height0;
            double offsetX = 0;
            double offsetY = 0;
            // Get object size with requested aspect ratio
            if (aspectRatio > (double)width / height) {
                width = (int)(height * aspectRatio);
            }
            else {
                height = (int)(width / aspectRatio);
            }
            offsetX = (width - width0) / 2.0;
            offsetY = (height - height0) / 2.0;
            // Get resolution limited size
            int width2 = width;
            // scale shrinks everything proportionally when the limit reduces the width.
            VideoEditorAspectRatio.GetLimitedResolution(ref width, ref height);
            double scale = (double)width / width2;

            // Each object, and each of its keyframes, gets the same sequence: undo the minimum
            // scale, shift the box corner to the centring offset, then apply the limit scale.
            foreach (var obj in AllObjects.Where(x => x.IsVisual && !(x is MovieObjectTitle))) {
                obj.MOVisualBase.Scale(null, minscale);
                obj.MOVisualBase.Offset(null, offsetX - bb.X, offsetY - bb.Y);

                obj.MOVisualBase.Scale(null, scale);
                foreach (var keyframe in obj.Siblings.Where(x => x is MovieObjectLayoutKeyframe)) {
                    obj.MOVisualBase.Scale(keyframe.StartTime, minscale);
                    obj.MOVisualBase.Offset(keyframe.StartTime, offsetX - bb.X, offsetY - bb.Y);
                    obj.MOVisualBase.Scale(keyframe.StartTime, scale);
                }

                obj.UpdatePropertiesAndSiblings();
            }

            ret = ChangeWidthHeight(width, height);

            // Titles were left out of the fit and are placed again only after ChangeWidthHeight,
            // so they lay out against the new canvas size.
            foreach (var title in AllObjects.Where(x => x is MovieObjectTitle)) {
                (title as MovieObjectTitle).PlaceInitially();
                title.UpdatePropertiesAndSiblings();
            }
        }

        BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", ret);
        return ret;
    }

    /// <summary>
    /// Non-positive ratios, and ratios equal to the current one, change nothing. The original-ratio
    /// flag is still updated in either case.
    /// </summary>
    public bool SetAspectRatio(double aspectRatio, bool isOriginal) {
        BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, aspectRatio: {0}, isOriginal: {1}", aspectRatio, isOriginal);
        bool ret = false;

        if (aspectRatio > 0 && !VideoEditorAspectRatio.AreRatiosEqual(aspectRatio, EditorCore.AspectRatio)) {
            ret = SetAspectRatioAndFitVisual(aspectRatio);
        }
        EditorState.AspectRatioFromVideo = isOriginal;

        BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", ret);
        return ret;
    }

    #endregion

    #region Audio Track

    /// <summary>
    /// An empty or null name becomes a GUID with a .dat extension. With deleteIfExists, the delete
    /// is attempted before GetUniqueFilePath is called.
    /// </summary>
    public string GetTempFileInProject(string fileName, bool deleteIfExists = false) {
        if (string.IsNullOrEmpty(fileName)) {
            fileName = Guid.NewGuid().ToString() + ".dat";
        }
        string filepath = EditorCore.fbProjectSettings.GetTempFilePath(fileName);
        if (deleteIfExists && System.IO.File.Exists(filepath)) {
            BBUtils.TryDeleteFile(filepath);
        }
        return BBUtils.GetUniqueFilePath(filepath);
    }

    #endregion

    #region Visual Editing Tools

    public BBVisualSnappingGrid GetSnappingGrid(double position, IEnumerable<MovieObject> forObjects) {
        var ret = new BBVisualSnappingGrid();

        // The inner rectangle is inset by 10% of the shorter side; for example, 1920x1080 gives an
        // offset of 108 and a 1704x864 rectangle at (108,108).
        double offset = Math.Min(EditorCore.VideoWidth, EditorCore.VideoHeight) * 0.1;
        var rect = new Rect(new Size(EditorCore.VideoWidth, EditorCore.VideoHeight));
        rect.Inflate(-offset, -offset);
        ret.AddSnap(new BBVisualSnappingRect(rect));
        ret.AddSnap(new BBVisualSnappingVLine(0));
        ret.AddSnap(new BBVisualSnappingVLine(EditorCore.VideoWidth / 2));
        ret.AddSnap(new BBVisualSnappingVLine(EditorCore.VideoWidth));
        ret.AddSnap(new BBVisualSnappingHLine(0));
        ret.AddSnap(new BBVisualSnappingHLine(EditorCore.VideoHeight / 2));
        ret.AddSnap(new BBVisualSnappingHLine(EditorCore.VideoHeight));
        // Objects listed in forObjects, or not visible at position, add no guides, so objects
        // being dragged do not snap to themselves.
        foreach (var obj in AllObjects.Where(x => x.IsVisual && x.IsVisibleAtTime(position) && !forObjects.Contains(x))) {
            var visual = obj.MOVisualBase;
            var keyframe = visual.GetLayoutKeyframe(position);
            // Values from the keyframe at position take priority over the object's base layout.
            var pos = keyframe?.Origin ?? visual.Origin;
            var size = keyframe?.Size ?? visual.Size;
            var angle = keyframe?.Angle ?? visual.Angle;
            
            // Object coorditates without rotation
            var objSize = new Size(size.Width / 2, size.Height / 2);
            // Origin is treated as the top-left corner, so the rotation centre is origin plus half
            // the size.
            var objOrg = new Point(pos.X + objSize.Width, pos.Y + objSize.Height);
            var objPts = new Point[] {
                new Point(objOrg.X - objSize.Width, objOrg.Y - objSize.Height),
                new Point(objOrg.X + objSize.Width, objOrg.Y - objSize.Height),
                new Point(objOrg.X + objSize.Width, objOrg.Y + objSize.Height),
                new Point(objOrg.X - objSize.Width, objOrg.Y + objSize.Height),
            };
            var xform = new RotateTransform(angle, objOrg.X, objOrg.Y);
            for (int n = 0; n < objPts.Length; n++) {
                objPts[n] = xform.Transform(objPts[n]);
            }

            // After rotation, the axis-aligned bounds of the four corners give the left, right and
            // middle guides, and the same is done for the y axis below.
            ret.AddSnap(new BBVisualSnappingVLine(objPts.Min(pt => pt.X)));
            ret.AddSnap(new BBVisualSnappingVLine(objPts.Max(pt => pt.X)));
            ret.AddSnap(new BBVisualSnappingVLine((objPts.Min(pt => pt.X) + objPts.Max(pt => pt.X)) / 2));
            
            ret.AddSnap(new BBVisualSnappingHLine(objPts.Min(pt => pt.Y)));
            ret.AddSnap(new BBVisualSnappingHLine(objPts.Max(pt => pt.Y)));
            ret.AddSnap(new BBVisualSnappingHLine((objPts.Min(pt => pt.Y) + objPts.Max(pt => pt.Y)) / 2));
        }

        return ret;
    }

    #endregion

    #region Audio Track

    /// <summary>
    /// Returns null, with both outputs left at their defaults, when the media name is missing, the
    /// file is absent, the info cannot be read, there is no audio track or the requested sequence
    /// index is absent.
    /// </summary>
    public TFBMediaInformationCore GetAudioTrackMediaInfo(MovieObjectAudio moAudio, out string mediaPath, out bool needExtract) {
        BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

        mediaPath = null;
        needExtract = false;

        if (moAudio.MediaName == null) {
            BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, MovieObjectAudio has no media files");
            return null;
        }

        string mediafile = moAudio.MediaFullPath;
        if (!File.Exists(mediafile)) {
            BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, file doesn't exist: {0}", mediafile);
            return null;
        }

        var info = TFBMediaInformationCore.ReadMediaInformation(mediafile, EditorCore.MediaReaderProvider);
        if (info == null) {
            BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, failed getting TFBMediaInformationCore");
            return null;
        }

        if (info.AudioTracks.Length == 0) {
            BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, media file doesn't have any audio track");
            return null;
        }
        
        if (info.AudioTracks.FirstOrDefault(x => x.i32SequenceIndex == moAudio.MediaTrackSequenceId) == null) {
            BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, audio track with sequence index {0} wasn't found", moAudio.MediaTrackSequenceId);
            return null;
        }

        mediaPath = mediafile;
        // Extraction is needed unless the file has exactly one audio track and no video; for
        // example, an MP4 with video and audio yields true.
        needExtract = info.AudioTracks.Length != 1 || info.VideoTracks.Length != 0;
        
        BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with media info");
        return info;
    }

    /// <summary>
    /// Expects a track with the object's sequence index in mediaInfo, as GetAudioTrackMediaInfo
    /// verifies. Length is a fraction; for example, (441000, 44100) gives 10 seconds.
    /// </summary>
    public double GetAudioTrackDuration(MovieObjectAudio moAudio, TFBMediaInformationCore mediaInfo) {
        BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

        var track = mediaInfo.AudioTracks.FirstOrDefault(x => x.i32SequenceIndex == moAudio.MediaTrackSequenceId);
        double ret = track.tTrackLengthSecs.Item1 / (double)track.tTrackLengthSecs.Item2;

        BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", ret);
        return ret;
    }

    /// <summary>
    /// The output is a temp file named after the source file. The duration is rounded up to whole
    /// milliseconds from position 0; for example, 10.0004 s gives 10001. On failure the partial
    /// file is deleted and null is returned.
    /// </summary>
    public string ExtractAudioTrack(MovieObjectAudio moAudio, string srcPath, double duration, TMP4ToolsProgressorCallback callback = null) {
        BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

        string dstPath = GetTempFileInProject(Path.GetFileName(srcPath));
        if (!TFBMP4ToolsCore.ExtractAudioTrackWithFFMPEG(srcPath, moAudio.MediaTrackSequenceId, 0, (long)Math.Ceiling(duration * 1000), dstPath, callback)) {
            BBLog.Error(MethodBase.GetCurrentMethod(), "Failed extracting audio");
            BBUtils.TryDeleteFile(dstPath);
            dstPath = null;
        }

        BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", dstPath);
        return dstPath;
    }

    #endregion

    #region Title

    /// <summary>
    /// Passes this manager and the editor to MovieObjectTitle.CreateNew and logs whether a title
    /// came back.
    /// </summary>
    public MovieObjectTitle CreateTitle(double pos, VideoEditorCore editor, string templateId) {
        BBLog.Info(MethodBase.GetCurrentMethod(), $"Enter pos: {pos}, templateId: {templateId}");

        var ret = MovieObjectTitle.CreateNew(this, editor, pos, templateId);

        BBLog.Info(MethodBase.GetCurrentMethod(), $"Exit with {ret != null}");
        return ret;
    }

    #endregion

    #region Miscellaneous

    /// <summary>
    /// Each call makes a new Guid shared by every object in the array, replacing any earlier
    /// GroupId. UpdateProperties runs after each assignment.
    /// </summary>
    public void GroupObjects(MovieObject[] objs) {
        BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

        Guid groupId = Guid.NewGuid();

        foreach (var obj in objs) {
            obj.MOBase.GroupId = groupId;
            obj.UpdateProperties();
        }

        BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
    }
    #endregion
}
}
