/*
 * A WPF control that stands for one movie object on a timeline track and exposes the state its
 * template binds to: selection, drop-target flags, audio flags, resize-handle width and transition
 * widths. Position and Duration come from the wrapped MovieObject, unless a preview position has
 * been set, for example while the object is being dragged. The context-menu commands are created
 * on first access. Each action returns early when the main window has editing disabled, and
 * otherwise passes either this object or the whole selection to a MainWindow method. Pixel sizes
 * are worked out from Timeline.PixelsPerSecond, so Timeline and MovieObject must be set before the
 * width members are used.
 */
using System.Windows.Controls;
using System.Windows;
using System.Linq;
using System.Collections.ObjectModel;
using NorvoFenNew;
using PrideVex;
using System;
using BBLogLibraryCore;
using System.Reflection;
using FBEditorCore;
using static FBProEditorUI.MovieObjects.MOManager;

namespace FBProEditorUI.MovieObjects { public class MOBaseTimeline : UserControl {

	/// <summary>
	/// Resolved from Application.Current on every access, so it yields null when the running
	/// application is not an App and mainWindow is then null as well.
	/// </summary>
	private App app => Application.Current as App;
	private MainWindow mainWindow => app?.MainWindow as MainWindow;

	/// <summary>
	/// Both drop fields stay null while no custom drop is in progress; the two public setters below
	/// keep them and the three drop flags in step.
	/// </summary>
	private TFBMovieObjectType? _CustomDropObjectType = null;
	private MovieObjectUISubType? _CustomDropObjectSubType = null;

	#region Dependency properties

	public bool IsSelected {
		get { return (bool)GetValue(IsSelectedProperty); }
		set { SetValue(IsSelectedProperty, value); }
	}
	public static readonly DependencyProperty IsSelectedProperty =
		DependencyProperty.Register("IsSelected", typeof(bool), typeof(MOBaseTimeline));

	public bool IsMultiSelected {
		get { return (bool)GetValue(IsMultiSelectedProperty); }
		set { SetValue(IsMultiSelectedProperty, value); }
	}
	public static readonly DependencyProperty IsMultiSelectedProperty =
		DependencyProperty.Register("IsMultiSelected", typeof(bool), typeof(MOBaseTimeline));

	public bool IsOverlapping {
		get { return (bool)GetValue(IsOverlappingProperty); }
		set { SetValue(IsOverlappingProperty, value); }
	}
	public static readonly DependencyProperty IsOverlappingProperty =
		DependencyProperty.Register("IsOverlapping", typeof(bool), typeof(MOBaseTimeline));

	/// <summary>
	/// Written only by the CustomDropObjectType and CustomDropObjectSubType setters, which ask
	/// MovieObject.IsCustomDropObjectAllowed with the current type and sub-type pair.
	/// </summary>
	public bool IsCustomDropObjectAllowed {
		get { return (bool)GetValue(IsCustomDropObjectAllowedProperty); }
		set { SetValue(IsCustomDropObjectAllowedProperty, value); }
	}
	public static readonly DependencyProperty IsCustomDropObjectAllowedProperty =
		DependencyProperty.Register("IsCustomDropObjectAllowed", typeof(bool), typeof(MOBaseTimeline));

	/// <summary>
	/// True whenever a drop type is set, even if this object rejects it, so the view can tell "drop
	/// in progress" apart from "drop accepted here".
	/// </summary>
	public bool IsCustomDropObjectMode {
		get { return (bool)GetValue(IsCustomDropObjectModeProperty); }
		set { SetValue(IsCustomDropObjectModeProperty, value); }
	}
	public static readonly DependencyProperty IsCustomDropObjectModeProperty =
		DependencyProperty.Register("IsCustomDropObjectMode", typeof(bool), typeof(MOBaseTimeline));

	/// <summary>
	/// The setters force this to false whenever the drop is not allowed, so a hover highlight
	/// cannot stay on a target that refuses the object.
	/// </summary>
	public bool IsCustomDropObjectOver {
		get { return (bool)GetValue(IsCustomDropObjectOverProperty); }
		set { SetValue(IsCustomDropObjectOverProperty, value); }
	}
	public static readonly DependencyProperty IsCustomDropObjectOverProperty =
		DependencyProperty.Register("IsCustomDropObjectOver", typeof(bool), typeof(MOBaseTimeline));

	public string Header {
		get { return (string)GetValue(HeaderProperty); }
		set { SetValue(HeaderProperty, value); }
	}
	public static readonly DependencyProperty HeaderProperty =
		DependencyProperty.Register("Header", typeof(string), typeof(MOBaseTimeline));

	public Thickness ThumbnailMargin {
		get { return (Thickness)GetValue(ThumbnailMarginProperty); }
		set { SetValue(ThumbnailMarginProperty, value); }
	}
	public static readonly DependencyProperty ThumbnailMarginProperty =
		DependencyProperty.Register("ThumbnailMargin", typeof(Thickness), typeof(MOBaseTimeline));

	public Thickness WaveformMargin {
		get { return (Thickness)GetValue(WaveformMarginProperty); }
		set { SetValue(WaveformMarginProperty, value); }
	}
	public static readonly DependencyProperty WaveformMarginProperty =
		DependencyProperty.Register("WaveformMargin", typeof(Thickness), typeof(MOBaseTimeline));

	/// <summary>
	/// Not computed on read: UpdateResizeHandleWidth copies MovieObjectResizeWidth into it when
	/// VisibleWidth changes.
	/// </summary>
	public double ResizeHandleWidth {
		get { return (double)GetValue(ResizeHandleWidthProperty); }
		set { SetValue(ResizeHandleWidthProperty, value); }
	}
	public static readonly DependencyProperty ResizeHandleWidthProperty =
		DependencyProperty.Register("ResizeHandleWidth", typeof(double), typeof(MOBaseTimeline));

	public double VisibleWidth {
		get { return (double)GetValue(VisibleWidthProperty); }
		set { SetValue(VisibleWidthProperty, value); }
	}
	/// <summary>
	/// Starts as NaN, and every change runs OnVisibleWidthChanged, which refreshes
	/// ResizeHandleWidth; a zoom that resizes the control therefore also resizes its handles.
	/// </summary>
	public static readonly DependencyProperty VisibleWidthProperty =
		DependencyProperty.Register("VisibleWidth", typeof(double), typeof(MOBaseTimeline),
			new PropertyMetadata(double.NaN, OnVisibleWidthChanged));

	/// <summary>
	/// Static change callback shared by all instances; the sender is the control whose VisibleWidth
	/// changed.
	/// </summary>
	private static void OnVisibleWidthChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e) {
		BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

		(sender as MOBaseTimeline).UpdateResizeHandleWidth();

		BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
	}

	public bool IsAudioMuted {
		get { return (bool)GetValue(IsAudioMutedProperty); }
		set { SetValue(IsAudioMutedProperty, value); }
	}
	public static readonly DependencyProperty IsAudioMutedProperty =
		DependencyProperty.Register("IsAudioMuted", typeof(bool), typeof(MOBaseTimeline));

	public bool HasAudioFadeIn {
		get { return (bool)GetValue(HasAudioFadeInProperty); }
		set { SetValue(HasAudioFadeInProperty, value); }
	}
	public static readonly DependencyProperty HasAudioFadeInProperty =
		DependencyProperty.Register("HasAudioFadeIn", typeof(bool), typeof(MOBaseTimeline));

	public bool HasAudioFadeOut {
		get { return (bool)GetValue(HasAudioFadeOutProperty); }
		set { SetValue(HasAudioFadeOutProperty, value); }
	}
	public static readonly DependencyProperty HasAudioFadeOutProperty =
		DependencyProperty.Register("HasAudioFadeOut", typeof(bool), typeof(MOBaseTimeline));

	/// <summary>
	/// Set by OnWidthChanged to the zoom-in duration in pixels, never narrower than the arrow-head
	/// icon.
	/// </summary>
	public double ZoomPanTransitionWidth {
		get { return (double)GetValue(ZoomPanTransitionWidthProperty); }
		set { SetValue(ZoomPanTransitionWidthProperty, value); }
	}
	public static readonly DependencyProperty ZoomPanTransitionWidthProperty =
		DependencyProperty.Register("ZoomPanTransitionWidth", typeof(double), typeof(MOBaseTimeline));

	/// <summary>
	/// True when the zoom-pan transition lasts zero seconds or less, even though its drawn width
	/// stays at the arrow-head minimum.
	/// </summary>
	public bool IsZoomPanTransitionZeroDuration {
		get { return (bool)GetValue(IsZoomPanTransitionZeroDurationProperty); }
		set { SetValue(IsZoomPanTransitionZeroDurationProperty, value); }
	}
	public static readonly DependencyProperty IsZoomPanTransitionZeroDurationProperty =
		DependencyProperty.Register("IsZoomPanTransitionZeroDuration", typeof(bool), typeof(MOBaseTimeline));

	public double LayoutKeyframeTransitionWidth {
		get { return (double)GetValue(LayoutKeyframeTransitionWidthProperty); }
		set { SetValue(LayoutKeyframeTransitionWidthProperty, value); }
	}
	public static readonly DependencyProperty LayoutKeyframeTransitionWidthProperty =
		DependencyProperty.Register("LayoutKeyframeTransitionWidth", typeof(double), typeof(MOBaseTimeline));

	public bool IsLayoutKeyframeTransitionZeroDuration {
		get { return (bool)GetValue(IsLayoutKeyframeTransitionZeroDurationProperty); }
		set { SetValue(IsLayoutKeyframeTransitionZeroDurationProperty, value); }
	}
	public static readonly DependencyProperty IsLayoutKeyframeTransitionZeroDurationProperty =
		DependencyProperty.Register("IsLayoutKeyframeTransitionZeroDuration", typeof(bool), typeof(MOBaseTimeline));

	/// <summary>
	/// Only the left side is used; OnWidthChanged sets it in pixels to shift the cross-fade marker,
	/// and it can be negative.
	/// </summary>
	public Thickness CrossFadeMargin {
		get { return (Thickness)GetValue(CrossFadeMarginProperty); }
		set { SetValue(CrossFadeMarginProperty, value); }
	}
	public static readonly DependencyProperty CrossFadeMarginProperty =
		DependencyProperty.Register("CrossFadeMargin", typeof(Thickness), typeof(MOBaseTimeline));

	#endregion

	/// <summary>
	/// Needed by the resize width, the command enablers, GetEditProps and OnWidthChanged, all of
	/// which read it without a null check.
	/// </summary>
	public Controls.Timeline Timeline { get; set; }

	public MovieObject MovieObject { get; set; }
	/// <summary>
	/// Effects have no track of their own here, so the parent object's track is used in their
	/// place.
	/// </summary>
	public MovieObjectTrack MOTrack => MovieObject?.MOTrack ?? MovieObject?.Parent?.MOTrack;
	public static readonly double DefaultMovieObjectMinWidth = 7d;
	/// <summary>
	/// Effects may shrink to zero pixels; any other object keeps at least 7 pixels.
	/// </summary>
	public double MovieObjectMinWidth => !IsEffect ? DefaultMovieObjectMinWidth : 0d;

	/// <summary>
	/// Fixed icon widths in pixels; some of them replace the duration-based resize width and set
	/// the lower bound of the transition widths.
	/// </summary>
	public readonly static double CursorZoomIconWidth = 22d;
	public readonly static double ZoomPanIconStartWidth = 10d;
	public readonly static double ZoomPanIconArrowHeadWidth = 18d;
	public readonly static double LayoutKeyframeIconStartWidth = 10d;
	public readonly static double LayoutKeyframeIconArrowHeadWidth = 18d;

	/// <summary>
	/// Cursor zoom, zoom pan and layout keyframe objects return their fixed icon widths. For other
	/// objects the width is (duration × pixels per second − 3) / 2, clamped to [2, 6]. At 100 px/s,
	/// 1 s gives 48.5, capped to 6; 0.1 s gives 3.5; 0.05 s gives 1, raised to 2. Short clips thus
	/// get thin handles that still leave the middle free to grab.
	/// </summary>
	public double MovieObjectResizeWidth {
		get {
			if (IsCursorZoom) return CursorZoomIconWidth;
			if (IsZoomPan) return ZoomPanIconStartWidth;
			if (IsLayoutKeyframe) return LayoutKeyframeIconStartWidth;

			// Used as is when no MovieObject is attached, because then Timeline is not read.
			var resizeWidth = 6d;
			if (MovieObject != null)
				resizeWidth =
					Math.Max(Math.Min((MovieObject.Duration * Timeline.PixelsPerSecond - 3d) / 2d, resizeWidth), 2d);

			return resizeWidth;
		}
	}
	/// <summary>
	/// Called only from the VisibleWidth change callback, so a change of duration alone does not
	/// refresh the handle width.
	/// </summary>
	private void UpdateResizeHandleWidth() {
		ResizeHandleWidth = MovieObjectResizeWidth;
	}

	public double MovieObjectResizeMargin => 0d;

	public bool IsEffect => MovieObject?.IsEffect ?? false;
	public bool IsTransition => MovieObject is MovieObjectTransition;

	public bool IsCursorZoom => MovieObject is MovieObjectCursorZoom;
	public bool IsZoomPan => MovieObject is MovieObjectZoomPan;
	public bool IsLayoutKeyframe => MovieObject is MovieObjectLayoutKeyframe;

	#region Custom Drop Object

	/// <summary>
	/// Recomputes the drop flags only when the value actually changes. With a non-null type it asks
	/// MovieObject, so MovieObject must be set by then. The result also depends on the current
	/// sub-type, so setting the sub-type first and the type second gives one consistent check.
	/// </summary>
	public TFBMovieObjectType? CustomDropObjectType {
		get => _CustomDropObjectType;
		set {
			if (_CustomDropObjectType != value) {
				_CustomDropObjectType = value;
				IsCustomDropObjectAllowed =
					_CustomDropObjectType.HasValue ? MovieObject.IsCustomDropObjectAllowed(_CustomDropObjectType.Value, _CustomDropObjectSubType) : false;
				IsCustomDropObjectMode = _CustomDropObjectType.HasValue;
				// Clearing the hover flag here keeps IsCustomDropObjectOver true only while the
				// drop is allowed.
				if (!IsCustomDropObjectAllowed)
					IsCustomDropObjectOver = false;
			}
		}
	}

	/// <summary>
	/// Same recomputation as the type setter. While the type is null, a sub-type change leaves the
	/// drop disallowed and drop mode off.
	/// </summary>
	public MovieObjectUISubType? CustomDropObjectSubType {
		get => _CustomDropObjectSubType;
		set {
			if (_CustomDropObjectSubType != value) {
				_CustomDropObjectSubType = value;
				IsCustomDropObjectAllowed =
					_CustomDropObjectType.HasValue ? MovieObject.IsCustomDropObjectAllowed(_CustomDropObjectType.Value, _CustomDropObjectSubType) : false;
				IsCustomDropObjectMode = _CustomDropObjectType.HasValue;
				if (!IsCustomDropObjectAllowed)
					IsCustomDropObjectOver = false;
			}
		}
	}

	#endregion

	/// <summary>
	/// Text and title objects share one icon, audio has its own, and every other kind returns null
	/// so the view can show no icon.
	/// </summary>
	public FBPackIconKind? IconKind {
		get {
			if (MovieObject is MovieObjectAudio)
				return FBPackIconKind.AudioPlot;
			if (MovieObject is MovieObjectText)
				return FBPackIconKind.MovieObjectText;
			if (MovieObject is MovieObjectTitle)
				return FBPackIconKind.MovieObjectText;

			return null;
		}
	}

	/// <summary>
	/// Anything that is neither a cross fade nor a fade-out, including objects that are not
	/// transitions at all, falls through to FadeIn.
	/// </summary>
	public MOTimelineTransitionType TransitionType {
		get {
			if (MovieObject is MovieObjectCrossFadeOut || MovieObject is MovieObjectCrossFadeIn)
				return MOTimelineTransitionType.CrossFade;
			else if (MovieObject is MovieObjectFadeOut)
				return MOTimelineTransitionType.FadeOut;
			else
				return MOTimelineTransitionType.FadeIn;
		}
	}

	public bool IsVisual => MovieObject?.IsVisual ?? false;
	public bool HasVisualTrack => (MovieObject?.IsVisual ?? false) || (MovieObject?.HasVideoTrack ?? false);
	/// <summary>
	/// The conditional has lower precedence than &amp;&amp;, so an effect with a parent reports the
	/// parent's video track, and any other object reports its own.
	/// </summary>
	public bool HasVideoTrack => IsEffect && MovieObject?.Parent != null ? MovieObject.Parent.HasVideoTrack : MovieObject?.HasVideoTrack ?? false;
	public bool HasAudioTrack => IsEffect && MovieObject?.Parent != null ? MovieObject.Parent.HasAudioTrack : MovieObject?.HasAudioTrack ?? false;
	/// <summary>
	/// Only video objects count as having attached audio; a plain audio object returns false here.
	/// </summary>
	public bool HasAttachedAudio => MovieObject is MovieObjectVideo && HasAudioTrack;

	/// <summary>
	/// Minus one means "no preview"; any value from zero up is shown in place of the committed
	/// start time.
	/// </summary>
	private double PreviewPosition = -1d;

	/// <summary>
	/// Returns the preview offset from the committed start, and 0 when the preview is 0 or below.
	/// For example, a start of 2 s and a preview of 3.5 s give 1.5.
	/// </summary>
	public double GetPreviewPositionShift() {
		if (PreviewPosition <= 0d) return 0d;
		return PreviewPosition - (MovieObject?.StartTime ?? 0d);
	}

	/// <summary>
	/// Counterpart of GetPreviewPositionShift: a start of 2 s and a shift of 1.5 put the preview at
	/// 3.5 s, so a shift read from one control can be applied to another.
	/// </summary>
	public void ShiftPreviewPosition(double shift) {
		PreviewPosition = (MovieObject?.StartTime ?? 0d) + shift;
	}

	public void SetPreviewPosition(double pos) {
		PreviewPosition = pos;
	}

	public void ResetPreviewPosition() {
		PreviewPosition = -1d;
	}

	/// <summary>
	/// Preview first, then the committed start, then 0 when no object is attached.
	/// </summary>
	public double Position {
		get {
			if (PreviewPosition >= 0d) {
				return PreviewPosition;
			} else if (MovieObject != null) {
				return MovieObject.StartTime;
			} else {
				return 0d;
			}
		}
	}

	/// <summary>
	/// A cross-fade-out also covers its related cross-fade-in, so its length is the sum of both.
	/// For example, 0.5 s and 0.5 s give a control that spans 1 s.
	/// </summary>
	public double Duration {
		get {
			double d = 0d;
			if (MovieObject != null) {
				d = MovieObject.Duration + ((MovieObject as MovieObjectCrossFadeOut)?.GetRelatedCrossFadeInDuration() ?? 0d);
			}
			return d;
		}
	}

	/// <summary>
	/// During a preview the range is [preview, preview + Duration), but the end point also counts
	/// when it equals the video duration. With a preview of 8 and a duration of 2, time 10 is
	/// visible for a 10 s video and hidden for a 12 s one. Without a preview the check goes to the
	/// MovieObject, and the result is false when none is attached.
	/// </summary>
	public bool IsVisibleAtTime(double time, double videoDuration) {
		if (PreviewPosition >= 0d) {
			return time >= PreviewPosition && (time < PreviewPosition + Duration || (time <= Position + Duration && time == videoDuration));
		} else {
			return MovieObject != null && MovieObject.IsVisibleAtTime(time);
		}
	}

	/// <summary>
	/// Searches the edit elements and their siblings for the one wrapping obj, so values still
	/// being edited win over the committed MOBase. Union drops duplicates before the first match is
	/// taken.
	/// </summary>
	private MOBase GetEditProps(MovieObject obj) {
		var editElement = Timeline.moManager.EditElements.Union(Timeline.moManager.EditElements.SelectMany(x => x.Siblings)).FirstOrDefault(x => x.Object == obj);
		if (editElement != null) {
			return editElement.Control.Props;
		}
		return obj.MOBase;
	}

	/// <summary>
	/// Runs only for non-effect objects that have an audio track. The audio object is either this
	/// object or its audio sibling, and if its props are not MOAudio all three flags drop to false.
	/// </summary>
	public void UpdateProperties() {
		if (!IsEffect && HasAudioTrack) {
			if (GetAudioObject() is MovieObjectAudio audioObj) {
				var audioObjProps = GetEditProps(audioObj) as MOAudio;
				IsAudioMuted = audioObjProps?.Muted ?? false;
				HasAudioFadeIn = audioObjProps?.UseFadeIn ?? false;
				HasAudioFadeOut = audioObjProps?.UseFadeOut ?? false;
			}
		}
	}

	#region Context menus

	/// <summary>
	/// Each command is built once on first access, so every binding to the property shares one
	/// instance.
	/// </summary>
	private BBRelayCommand _DeleteCommand;
	public BBRelayCommand DeleteCommand {
		get {
			if (_DeleteCommand == null) {
				_DeleteCommand = new BBRelayCommand(x => OnDelete());
			}
			return _DeleteCommand;
		}
	}

	private BBRelayCommand _RippleDeleteCommand;
	public BBRelayCommand RippleDeleteCommand {
		get {
			if (_RippleDeleteCommand == null) {
				_RippleDeleteCommand = new BBRelayCommand(x => OnRippleDelete());
			}
			return _RippleDeleteCommand;
		}
	}

	private BBRelayCommand _GroupSelectionCommand;
	public BBRelayCommand GroupSelectionCommand {
		get {
			if (_GroupSelectionCommand == null) {
				_GroupSelectionCommand = new BBRelayCommand(x => OnGroupSelection(), y => IsGroupSelectionEnabled);
			}
			return _GroupSelectionCommand;
		}
	}
	/// <summary>
	/// Enabled only under multi-selection when at least one selected object has a group id other
	/// than this object's, meaning the selection is not already one group.
	/// </summary>
	public bool IsGroupSelectionEnabled => IsMultiSelected && Timeline.GetSelectedObjects(true).Any(x => x.MOBase.GroupId != MovieObject.MOBase.GroupId);

	private BBRelayCommand _UngroupSelectionCommand;
	public BBRelayCommand UngroupSelectionCommand {
		get {
			if (_UngroupSelectionCommand == null) {
				_UngroupSelectionCommand = new BBRelayCommand(x => OnUngroupSelection(), y => IsUngroupSelectionEnabled);
			}
			return _UngroupSelectionCommand;
		}
	}
	/// <summary>
	/// The opposite test: with multi-selection, every selected object must share this object's
	/// group id. An empty selection also passes, because Any returns false.
	/// </summary>
	public bool IsUngroupSelectionEnabled => IsMultiSelected && !Timeline.GetSelectedObjects(true).Any(x => x.MOBase.GroupId != MovieObject.MOBase.GroupId);

	private BBRelayCommand _DetachAudioCommand;
	public BBRelayCommand DetachAudioCommand {
		get {
			if (_DetachAudioCommand == null) {
				_DetachAudioCommand = new BBRelayCommand(x => OnDetachAudio());
			}
			return _DetachAudioCommand;
		}
	}

	private BBRelayCommand _SwitchAudioMuteCommand;
	public BBRelayCommand SwitchAudioMuteCommand {
		get {
			if (_SwitchAudioMuteCommand == null) {
				_SwitchAudioMuteCommand = new BBRelayCommand(x => OnSwitchAudioParameter(SwitchAudioParameterKind.Mute));
			}
			return _SwitchAudioMuteCommand;
		}
	}

	private BBRelayCommand _SwitchAudioFadeInCommand;
	public BBRelayCommand SwitchAudioFadeInCommand {
		get {
			if (_SwitchAudioFadeInCommand == null) {
				_SwitchAudioFadeInCommand = new BBRelayCommand(x => OnSwitchAudioParameter(SwitchAudioParameterKind.FadeIn));
			}
			return _SwitchAudioFadeInCommand;
		}
	}

	private BBRelayCommand _SwitchAudioFadeOutCommand;
	public BBRelayCommand SwitchAudioFadeOutCommand {
		get {
			if (_SwitchAudioFadeOutCommand == null) {
				_SwitchAudioFadeOutCommand = new BBRelayCommand(x => OnSwitchAudioParameter(SwitchAudioParameterKind.FadeOut));
			}
			return _SwitchAudioFadeOutCommand;
		}
	}

	private BBRelayCommand _FreezeFrameCommand;
	public BBRelayCommand FreezeFrameCommand {
		get {
			if (_FreezeFrameCommand == null) {
				_FreezeFrameCommand = new BBRelayCommand(x => OnFreezeFrame(), y => IsFreezeFrameEnabled);
			}
			return _FreezeFrameCommand;
		}
	}
	/// <summary>
	/// The playhead must lie strictly inside the object, with no animation script and no fade at
	/// that position, so a freeze frame never starts on an edge, an animation or a fade.
	/// </summary>
	public bool IsFreezeFrameEnabled => MovieObject != null && Timeline.Position > MovieObject.StartTime && Timeline.Position < MovieObject.EndTime && !MovieObject.HasAnimationScriptAtPosition(Timeline.Position, true) && !MovieObject.HasFadeAtPosition(Timeline.Position);

	public bool IsSplitAllowed => MovieObject?.IsSplitAllowed() ?? false;
	private BBRelayCommand _SplitCommand;
	public BBRelayCommand SplitCommand {
		get {
			if (_SplitCommand == null) {
				_SplitCommand = new BBRelayCommand(x => OnSplit(), y => IsSplitEnabled);
			}
			return _SplitCommand;
		}
	}
	/// <summary>
	/// Uses strict bounds, so a playhead sitting exactly on the start or end disables the split.
	/// </summary>
	public bool IsSplitEnabled => MovieObject != null && Timeline.Position > MovieObject.StartTime && Timeline.Position < MovieObject.EndTime;

	private BBRelayCommand _CloneCommand;
	public BBRelayCommand CloneCommand {
		get {
			if (_CloneCommand == null) {
				_CloneCommand = new BBRelayCommand(x => OnClone());
			}
			return _CloneCommand;
		}
	}

	private BBRelayCommand _CopyCommand;
	public BBRelayCommand CopyCommand {
		get {
			if (_CopyCommand == null) {
				_CopyCommand = new BBRelayCommand(x => OnCopy());
			}
			return _CopyCommand;
		}
	}

	private BBRelayCommand _PasteCommand;
	public BBRelayCommand PasteCommand {
		get {
			if (_PasteCommand == null) {
				// Enabled from a static flag on MainWindow, so it depends on clipboard state and
				// not on this object.
				_PasteCommand = new BBRelayCommand(x => OnPaste(), y => MainWindow.HasPasteObject);
			}
			return _PasteCommand;
		}
	}

	private BBRelayCommand _BringToFrontCommand;
	public BBRelayCommand BringToFrontCommand {
		get {
			if (_BringToFrontCommand == null) {
				// The depth limits are read from the object's track; when there is no object or
				// track, IsTopDepth is false and the command stays enabled.
				_BringToFrontCommand = new BBRelayCommand(x => OnBringToFront(), y => !IsTopDepth);
			}
			return _BringToFrontCommand;
		}
	}

	private BBRelayCommand _BringForwardCommand;
	public BBRelayCommand BringForwardCommand {
		get {
			if (_BringForwardCommand == null) {
				_BringForwardCommand = new BBRelayCommand(x => OnBringForward(), y => !IsTopDepth);
			}
			return _BringForwardCommand;
		}
	}

	private BBRelayCommand _SendToBackCommand;
	public BBRelayCommand SendToBackCommand {
		get {
			if (_SendToBackCommand == null) {
				_SendToBackCommand = new BBRelayCommand(x => OnSendToBack(), y => !IsBottomDepth);
			}
			return _SendToBackCommand;
		}
	}

	private BBRelayCommand _SendBackwardCommand;
	public BBRelayCommand SendBackwardCommand {
		get {
			if (_SendBackwardCommand == null) {
				_SendBackwardCommand = new BBRelayCommand(x => OnSendBackward(), y => !IsBottomDepth);
			}
			return _SendBackwardCommand;
		}
	}

	#region Actions

	/// <summary>
	/// With multi-selection the whole selection is deleted, otherwise only this object; the same
	/// choice is made in ripple delete, clone and copy.
	/// </summary>
	protected void OnDelete() {
		BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
		if (!mainWindow.IsEditingEnabled) {
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit, IsEditingEnabled == false");
			return;
		}

		var moList = IsMultiSelected ? Timeline.GetSelectedObjects(true) : new MovieObject[] { MovieObject };

		mainWindow.DeleteMovieObjects(moList);

		BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
	}

	protected void OnRippleDelete() {
		BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
		if (!mainWindow.IsEditingEnabled) {
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit, IsEditingEnabled == false");
			return;
		}

		var moList = IsMultiSelected ? Timeline.GetSelectedObjects(true) : new MovieObject[] { MovieObject };

		mainWindow.RippleDeleteMovieObjects(moList);

		BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
	}

	/// <summary>
	/// Without multi-selection only the log entries are written; the enabler normally prevents that
	/// case.
	/// </summary>
	protected void OnGroupSelection() {
		BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
		if (!mainWindow.IsEditingEnabled) {
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit, IsEditingEnabled == false");
			return;
		}

		if (IsMultiSelected) {
			mainWindow.GroupObjects(Timeline.GetSelectedObjects(true));
		}

		BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
	}

	protected void OnUngroupSelection() {
		BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
		if (!mainWindow.IsEditingEnabled) {
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit, IsEditingEnabled == false");
			return;
		}

		if (IsMultiSelected) {
			mainWindow.UngroupObjects(Timeline.GetSelectedObjects(true));
		}

		BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
	}

	/// <summary>
	/// Acts only on this object, even when others are selected.
	/// </summary>
	protected void OnDetachAudio() {
		BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
		if (!mainWindow.IsEditingEnabled) {
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit, IsEditingEnabled == false");
			return;
		}

		mainWindow.DetachAudio(MovieObject);

		BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
	}

	/// <summary>
	/// Kind selects which audio flag is toggled: mute, fade-in or fade-out. UpdateProperties later
	/// reads the result back into the bound flags.
	/// </summary>
	protected void OnSwitchAudioParameter(SwitchAudioParameterKind kind) {
		BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
		if (!mainWindow.IsEditingEnabled) {
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit, IsEditingEnabled == false");
			return;
		}

		mainWindow.SwitchAudioParameter(MovieObject, kind);

		BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
	}

	/// <summary>
	/// Freezes at the timeline playhead; IsFreezeFrameEnabled has already checked that the playhead
	/// lies inside the object.
	/// </summary>
	protected void OnFreezeFrame() {
		BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
		if (!mainWindow.IsEditingEnabled) {
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit, IsEditingEnabled == false");
			return;
		}

		mainWindow.FreezeFrame(MovieObject, Timeline.Position);

		BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
	}

	/// <summary>
	/// Splits only this object at the playhead, even when several objects are selected.
	/// </summary>
	protected void OnSplit() {
		BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
		if (!mainWindow.IsEditingEnabled) {
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit, IsEditingEnabled == false");
			return;
		}

		mainWindow.SplitMovieObjects(new MovieObject[] { MovieObject }, Timeline.Position);

		BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
	}

	protected void OnClone() {
		BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
		if (!mainWindow.IsEditingEnabled) {
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit, IsEditingEnabled == false");
			return;
		}

		var moList = IsMultiSelected ? Timeline.GetSelectedObjects(true) : new MovieObject[] { MovieObject };

		mainWindow.CloneMovieObject(moList);

		BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
	}

	protected void OnCopy() {
		BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
		if (!mainWindow.IsEditingEnabled) {
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit, IsEditingEnabled == false");
			return;
		}

		var moList = IsMultiSelected ? Timeline.GetSelectedObjects(true) : new MovieObject[] { MovieObject };

		mainWindow.CopyMovieObjectsToClipboard(moList);

		BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
	}

	/// <summary>
	/// Pastes from the main window's clipboard and does not use this control's object.
	/// </summary>
	protected void OnPaste() {
		BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
		if (!mainWindow.IsEditingEnabled) {
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit, IsEditingEnabled == false");
			return;
		}

		mainWindow.PasteMovieObjectsFromClipboard();

		BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
	}

	protected void OnBringToFront() {
		BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
		if (!mainWindow.IsEditingEnabled) {
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit, IsEditingEnabled == false");
			return;
		}

		mainWindow.AdjustMovieObjectDepth(MovieObject, MovieObjectDepthAdjustType.BringToFront);

		BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
	}

	protected void OnBringForward() {
		BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
		if (!mainWindow.IsEditingEnabled) {
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit, IsEditingEnabled == false");
			return;
		}

		mainWindow.AdjustMovieObjectDepth(MovieObject, MovieObjectDepthAdjustType.BringForward);

		BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
	}

	protected void OnSendToBack() {
		BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
		if (!mainWindow.IsEditingEnabled) {
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit, IsEditingEnabled == false");
			return;
		}

		mainWindow.AdjustMovieObjectDepth(MovieObject, MovieObjectDepthAdjustType.SendToBack);

		BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
	}

	protected void OnSendBackward() {
		BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
		if (!mainWindow.IsEditingEnabled) {
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit, IsEditingEnabled == false");
			return;
		}

		mainWindow.AdjustMovieObjectDepth(MovieObject, MovieObjectDepthAdjustType.SendBackward);

		BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
	}

	/// <summary>
	/// Both depth flags fall back to false without an object or track, which keeps every depth
	/// command enabled in that case.
	/// </summary>
	public bool IsTopDepth => MovieObject?.MOTrack?.IsTopDepth ?? false;
	public bool IsBottomDepth => MovieObject?.MOTrack?.IsBottomDepth ?? false;

	#endregion

	#endregion

	/// <summary>
	/// The view binds these collections, so they are cleared in place and never replaced from
	/// outside.
	/// </summary>
	public ObservableCollection<MOTimelineThumb> Thumbnails { get; private set; } = new ObservableCollection<MOTimelineThumb>();
	public ObservableCollection<MOTimelineImageThumb> ImageThumbnails { get; private set; } = new ObservableCollection<MOTimelineImageThumb>();

	public MOTimelineWave Waveform { get; private set; } = new MOTimelineWave();

	/// <summary>
	/// Each video thumbnail is reset before the list is cleared; image thumbnails are only removed,
	/// and the waveform object is kept but reset.
	/// </summary>
	public void VisualDataReset() {
		foreach (var thumb in Thumbnails) {
			thumb.Reset();
		}
		Thumbnails.Clear();
		ImageThumbnails.Clear();
		Waveform.Reset();
	}

	/// <summary>
	/// Visual data goes first while MovieObject is still set; afterwards most derived properties
	/// fall back to their defaults.
	/// </summary>
	public void Reset() {
		VisualDataReset();
		MovieObject = null;
	}

	/// <summary>
	/// An audio object returns itself; any other object returns its audio sibling, or null when it
	/// has none.
	/// </summary>
	public MovieObjectAudio GetAudioObject() {
		if (MovieObject?.MOType == TFBMovieObjectType.Audio) {
			return MovieObject as MovieObjectAudio;
		}
		return MovieObject?.GetSibling(TFBMovieObjectType.Audio) as MovieObjectAudio;
	}

	/// <summary>
	/// Tests in the parent canvas's coordinates, with the left and top edges inclusive and the
	/// right and bottom edges exclusive. When no Canvas.Left or Canvas.Top is set, these are NaN
	/// and every comparison fails.
	/// </summary>
	public bool IsPointInside(Point pnt) {
		return pnt.X >= Canvas.GetLeft(this) && pnt.X < Canvas.GetLeft(this) + ActualWidth && pnt.Y >= Canvas.GetTop(this) && pnt.Y < Canvas.GetTop(this) + ActualHeight;
	} 

	/// <summary>
	/// Optional transition durations override the stored ones, so a drag in progress can be drawn
	/// before it is committed. Zoom-pan and layout-keyframe widths are the seconds times pixels per
	/// second, with the arrow head as the minimum: 0.1 s at 100 px/s gives 10, raised to 18.
	/// </summary>
	public void OnWidthChanged(double position, double duration, double? zoomPanTransition = null, double? layoutKeyframeTransition = null) {
		if (IsZoomPan) {
			var duration2 = zoomPanTransition ?? (MovieObject as MovieObjectZoomPan).MOZoomPan.ZoomInDuration;
			ZoomPanTransitionWidth = Math.Max(duration2 * Timeline.PixelsPerSecond, ZoomPanIconArrowHeadWidth);
			IsZoomPanTransitionZeroDuration = duration2 <= 0d;
		}

		if (IsLayoutKeyframe) {
			var duration2 = layoutKeyframeTransition ?? (MovieObject as MovieObjectLayoutKeyframe).MOLayoutKeyframe.TransitionDuration;
			LayoutKeyframeTransitionWidth = Math.Max(duration2 * Timeline.PixelsPerSecond, LayoutKeyframeIconArrowHeadWidth);
			IsLayoutKeyframeTransitionZeroDuration = duration2 <= 0d;
		}

		// Splits the cross-fade between the outgoing parent and the next object on its track. Each
		// half is capped by that object's length, and the uncapped side takes what is left. For a
		// total of 2 s, a parent of 3 s and a next clip of 0.6 s, the in-half is 0.6, the out-half
		// becomes 1.4 and the margin is 0.8 s, or 80 px at 100 px/s.
		if (MovieObject is MovieObjectCrossFadeOut cfo) {
			var crossFadeOutDuration = Math.Min(duration / 2d, MovieObject.Parent?.Duration ?? double.MaxValue);
			var crossFadeInDuration = duration / 2d;
			// Null when the parent has no track or no next object, which leaves the in-half
			// uncapped.
			var other = MovieObject.Parent?.MOTrack?.GetNextObject(MovieObject.Parent, null)?.Duration;
			crossFadeInDuration = Math.Min(crossFadeInDuration, other ?? double.MaxValue);

			// A null parent makes this comparison false, so the in-half then takes the remainder.
			// With a parent of 0.5 s and a total of 2 s, the out-half is 0.5, the in-half 1.5 and
			// the margin −1 s.
			if (MovieObject.Parent?.Duration > duration / 2d) {
				crossFadeOutDuration = duration - crossFadeInDuration;
			} else {
				crossFadeInDuration = duration - crossFadeOutDuration;
			}

			var margin = crossFadeOutDuration - crossFadeInDuration;
			CrossFadeMargin = new Thickness(margin * Timeline.PixelsPerSecond, 0d, 0d, 0d);
		}
	}
}}
