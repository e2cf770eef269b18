/*
 * Shows a movable, resizable, rotatable movie object on the video canvas and keeps its on-screen
 * layout in sync with its properties. A BBVisualControlHandler does the mouse handling and
 * geometry, calling back into this control for the object's corners, crop, scale and transform,
 * and reporting changes through OnUpdateVisual. Layout values are read from and written to the
 * layout keyframe at the current timeline position when one exists, else to the object's own
 * properties. CurrentPositionChanged picks that keyframe, so it has to run before the Cur*
 * accessors can reach keyframe values. Edits are reported to listeners through RaiseActionEvent.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PrideVex;
using BBLogLibraryCore;
using FBEditorCore;
using Newtonsoft.Json;

namespace FBProEditorUI.MovieObjects
{
   public class MOVisualBaseControl : MOBaseControl
   {
      #region Constructor

      public MOVisualBaseControl(MovieObject obj) : base(obj)
      {
         this.Focusable = true;
         this.FocusVisualStyle = null;
         this.MinWidth = this.MinHeight = 4;
         // The rotation is set up as a lone RotateTransform because later code casts
         // RenderTransform to RotateTransform. Replacing it with another transform type would make
         // those casts yield null.
         this.Cursor = Cursors.Hand;      // only used when control not editable when parent is clicked
         this.RenderTransformOrigin = new Point(0.5, 0.5);
         this.RenderTransform = new RotateTransform(0);

         // The handler gets the same minimum size as the control. Its callbacks are wired here so
         // that every drag, resize or rotate is routed back through this control.
         visualControlHandler = new BBVisualControlHandler(this);
         visualControlHandler.KeepAspectRatio = true;
         visualControlHandler.MinWidth = this.MinWidth;
         visualControlHandler.MinHeight = this.MinHeight;
         visualControlHandler.OnCreateAnchorPointsEvent += OnCreateAnchorPoints;
         visualControlHandler.OnGetCropRectEvent += OnGetCropRect;
         visualControlHandler.OnGetMousePositionEvent += OnGetMousePosition;
         visualControlHandler.OnGetScaleEvent += OnGetScale;
         visualControlHandler.OnGetTransformEvent += OnGetTransform;
         visualControlHandler.OnUpdateCropRectEvent += OnUpdateCropRect;
         visualControlHandler.OnUpdateVisualEvent += OnUpdateVisual;
      }

      #endregion


      #region Fields

      /// <summary>
      /// This is null when Props is not an MOVisualBase. Most members below dereference it without
      /// a check.
      /// </summary>
      public MOVisualBase PropsVis => Props as MOVisualBase;

      /// <summary>
      /// This is the layout keyframe at the current timeline position, or null. It is replaced in
      /// CurrentPositionChanged.
      /// </summary>
      private MovieObjectLayoutKeyframe moLayoutKeyframe;
      private MOLayoutKeyframeControl moLayoutKeyframeControl;

      /// <summary>
      /// Set in the constructor and used by every mouse and geometry path, so derived classes can
      /// rely on it being non-null.
      /// </summary>
      protected BBVisualControlHandler visualControlHandler;

      // true while left mouse button down and process did not occur until OnMouseLeftButtonUp
      protected bool updateSelection;

      #endregion


      #region Properties

      public Size ProjectSize
      {
         get
         {
            // Falls back to 1 for each dimension when no editor core is reachable, so the parent
            // clip never gets a zero-sized rectangle.
            return new Size(MovieObject?.EditorCore?.VideoWidth ?? 1, MovieObject?.EditorCore?.VideoHeight ?? 1);
         }
      }

      /// <summary>
      /// This is non-null only while a layout keyframe control exists for the current position. The
      /// Cur* properties switch on it.
      /// </summary>
      private MOLayoutKeyframe PropsLayoutKeyframe => moLayoutKeyframeControl?.PropsLayoutKeyframe;

      #endregion


      #region Dependecy Properties

      /// <summary>
      /// Holds the project area in this control's own coordinates. It is rebuilt by
      /// UpdateParentClip.
      /// </summary>
      public static readonly DependencyProperty ParentClipProperty = DependencyProperty.Register(
         "ParentClip", typeof(Geometry), typeof(MOVisualBaseControl));

      public Geometry ParentClip
      {
         get { return (Geometry)GetValue(ParentClipProperty); }
         set { SetValue(ParentClipProperty, value); }
      }

      /// <summary>
      /// Scale of the video preview. A change recomputes ParentScaleX and ParentScaleY.
      /// </summary>
      public static readonly DependencyProperty VideoScaleXProperty = DependencyProperty.Register(
         "VideoScaleX", typeof(double), typeof(MOVisualBaseControl), new PropertyMetadata(1.0, OnVideoScaleChanged));

      public double VideoScaleX
      {
         get { return (double)GetValue(VideoScaleXProperty); }
         set { SetValue(VideoScaleXProperty, value); }
      }

      public static readonly DependencyProperty VideoScaleYProperty = DependencyProperty.Register(
         "VideoScaleY", typeof(double), typeof(MOVisualBaseControl), new PropertyMetadata(1.0, OnVideoScaleChanged));
      
      public double VideoScaleY
      {
         get { return (double)GetValue(VideoScaleYProperty); }
         set { SetValue(VideoScaleYProperty, value); }
      }

      /// <summary>
      /// The combined scale from video and parent zoom. A change adjusts the snap distance.
      /// </summary>
      public static readonly DependencyProperty ParentScaleXProperty = DependencyProperty.Register(
         "ParentScaleX", typeof(double), typeof(MOVisualBaseControl), new PropertyMetadata(1.0, OnParentScaleChanged));

      public double ParentScaleX
      {
         get { return (double)GetValue(ParentScaleXProperty); }
         set { SetValue(ParentScaleXProperty, value); }
      }

      public static readonly DependencyProperty ParentScaleYProperty = DependencyProperty.Register(
         "ParentScaleY", typeof(double), typeof(MOVisualBaseControl), new PropertyMetadata(1.0, OnParentScaleChanged));

      public double ParentScaleY
      {
         get { return (double)GetValue(ParentScaleYProperty); }
         set { SetValue(ParentScaleYProperty, value); }
      }

      private static void OnVideoScaleChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
      {
         (sender as MOVisualBaseControl).OnVideoScaleChanged();
      }

      private static void OnParentScaleChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
      {
         (sender as MOVisualBaseControl).OnParentScaleChanged();
      }

      #endregion


      #region Methods

      /// <summary>
      /// Returning null turns off WPF's clipping to the layout slot, so a rotated or oversized
      /// object is not cut at its slot edges.
      /// </summary>
      protected override Geometry GetLayoutClip(Size layoutSlotSize)
      {
         return null;
      }

      protected virtual void OnVideoScaleChanged()
      {
         // Assumes that the parent's transform group holds its ScaleTransform as the second child.
         // For example, VideoScaleX 0.5 times a parent scale of 2 gives ParentScaleX 1.
         TransformGroup transformGroup = (Parent as FrameworkElement)?.RenderTransform as TransformGroup;
         double parentScaleX = transformGroup != null ? (transformGroup.Children[1] as ScaleTransform).ScaleX : 1;
         double parentScaleY = transformGroup != null ? (transformGroup.Children[1] as ScaleTransform).ScaleY : 1;
         ParentScaleX = VideoScaleX * parentScaleX;
         ParentScaleY = VideoScaleY * parentScaleY;
      }

      protected virtual void OnParentScaleChanged()
      {
         // Keeps snapping at about 5 screen pixels when zoomed out. At scale 0.5 the snap size is
         // 10 units, and at 1 or more it stays 5. A scale of zero gives an infinite value.
         visualControlHandler.SnapSize = 5 / Math.Min(ParentScaleX, 1);
      }

      protected override void IsEditModeChanged()
      {
         base.IsEditModeChanged();

         // The control takes keyboard focus only in edit mode.
         this.Focusable = IsEditMode;
      }

      public override void StartEdit(bool StartDrag)
      {
         base.StartEdit(StartDrag);

         // Refreshed on each edit start because the parent's transform or the object's layout may
         // have changed since the last refresh.
         UpdateParentClip();
      }

      public virtual void SetSnappingGrid(BBVisualSnappingGrid SnappingGrid)
      {
         visualControlHandler.SnappingGrid = SnappingGrid;
      }

      /// <summary>
      /// Picks a resize cursor for a handle direction relative to the object. The object's own
      /// angle is subtracted first, so a rotated object shows cursors matching its edges.
      /// </summary>
      protected virtual Cursor GetResizeCursor(double angle)
      {
         angle -= PropsVis.Angle;
         angle = BBVisualControlHandler.NormalAngle(angle, false);

         // Each multiple of 45 owns the range from 22.5 below it, exclusive, to 22.5 above it,
         // inclusive, and opposite directions share a cursor. For example, 100 falls in the 90
         // bucket, giving SizeNS, and 350 falls in the 360 bucket, giving SizeWE. An angle outside
         // every bucket yields null.
         for (int i = 0; i <= 360; i += 45)
         {
            if (angle > i - 22.5f && angle <= (i + 22.5f))
            {
               switch (i)
               {
                  case 0:
                  case 180:
                  case 360: return Cursors.SizeWE;
                  case 45:
                  case 225: return Cursors.SizeNESW;
                  case 90:
                  case 270: return Cursors.SizeNS;
                  case 135:
                  case 315: return Cursors.SizeNWSE;
               }
            }
         }

         return null;
      }

      #endregion


      #region Layout Timeline

      /// <summary>
      /// Each Cur* property reads and writes the active layout keyframe when there is one, else the
      /// object's base properties. The same code therefore edits either a keyframe or the object
      /// itself.
      /// </summary>
      private Point CurOrigin
      {
         get { return PropsLayoutKeyframe?.Origin ?? PropsVis.Origin; }
         set
         {
            if (PropsLayoutKeyframe != null)
               PropsLayoutKeyframe.Origin = value;
            else
               PropsVis.Origin = value;
         }
      }

      private Size CurSize
      {
         get { return PropsLayoutKeyframe?.Size ?? PropsVis.Size; }
         set
         {
            if (PropsLayoutKeyframe != null)
               PropsLayoutKeyframe.Size = value;
            else
               PropsVis.Size = value;
         }
      }

      private double CurAngle
      {
         get { return PropsLayoutKeyframe?.Angle ?? PropsVis.Angle; }
         set
         {
            if (PropsLayoutKeyframe != null)
               PropsLayoutKeyframe.Angle = value;
            else
               PropsVis.Angle = value;
         }
      }

      private Rect CurCropRect
      {
         get { return PropsLayoutKeyframe?.CropRect ?? PropsVis.CropRect; }
         set
         {
            if (PropsLayoutKeyframe != null)
               PropsLayoutKeyframe.CropRect = value;
            else
               PropsVis.CropRect = value;
         }
      }

      #endregion


      #region Event Handlers - BBVisualControlHandler

      protected virtual void OnCreateAnchorPoints(out Point[] points)
      {
         // Corners run clockwise from the origin in unrotated coordinates. OnBeforeUpdateVisual
         // relies on index 0 being the top-left corner and index 2 the bottom-right corner.
         points = new Point[]
         {
            new Point(CurOrigin.X, CurOrigin.Y),
            new Point(CurOrigin.X + CurSize.Width, CurOrigin.Y),
            new Point(CurOrigin.X + CurSize.Width, CurOrigin.Y + CurSize.Height),
            new Point(CurOrigin.X, CurOrigin.Y + CurSize.Height)
         };
      }

      protected virtual void OnGetCropRect(out Rect cropRect, out Rect maxCropRect)
      {
         cropRect = CurCropRect;
         // The crop follows the keyframe, but the crop limit always comes from the base
         // properties.
         maxCropRect = PropsVis.MaxCropRect;
      }

      protected virtual void OnGetMousePosition(out Point pnt)
      {
         // Uses the parent's coordinates so that positions match Margin, which is relative to the
         // parent. It falls back to this control when the parent is not a FrameworkElement.
         pnt = Mouse.GetPosition(Parent as FrameworkElement ?? this);
      }

      protected virtual void OnGetScale(out Point scale)
      {
         scale = PropsVis.GetScale(CurrentPosition);
      }

      protected virtual void OnGetTransform(out GeneralTransform transform, out Point transformOrigin)
      {
         transform = RenderTransform;
         transformOrigin = RenderTransformOrigin;
      }

      /// <summary>
      /// Refuses when the handler is already locked, as during an operation in progress, or outside
      /// edit mode. A press on this control itself is also refused when the main window's
      /// CheckAndEditMovieObjectAtMouse returns true. A null event skips that last check.
      /// </summary>
      protected virtual bool IsLeftButtonDownAllowed(object sender, MouseButtonEventArgs e)
      {
         if (visualControlHandler.IsLocked)
            return false;

         if (!IsEditMode)
            return false;

         if (sender == this && e != null && mainWindow.CheckAndEditMovieObjectAtMouse())
            return false;

         return true;
      }

      protected virtual void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
      {
         if (!IsLeftButtonDownAllowed(sender, e))
            return;

         visualControlHandler.ProcessMouseLeftButtonDown(sender, e, CurAngle);
         // Only a real mouse press arms selection updating; calls made from code with a null event
         // do not.
         updateSelection = e != null;
      }

      protected virtual void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
      {
         // Captured before the handler processes the release, so the check below sees whether this
         // press had locked the handler.
         bool wasLocked = visualControlHandler.IsLocked;
         visualControlHandler.ProcessMouseLeftButtonUp(sender, e);
         SetFocus();
         mainWindow.UpdateSnapLines(null);

         // The selection changes only on a press that locked the handler without any locked mouse
         // move, which is a click rather than a drag.
         if (wasLocked && updateSelection)
            mainWindow.UpdateMovieObjectSelection(MovieObject);
      }

      protected virtual void OnMouseMove(object sender, MouseEventArgs e)
      {
         visualControlHandler.ProcessMouseMove(sender, e, mainWindow.GetBoundingRectForSelectedMovieObjects());

         if (visualControlHandler.IsLocked)
         {
            // While an operation is in progress, the main window's snap lines follow the handler's
            // last snapped objects. Any movement turns the press into a drag, so selection is left
            // alone on release.
            mainWindow.UpdateSnapLines(visualControlHandler.LastSnappedObjects);
            updateSelection = false;
         }
      }

      protected virtual void SetFocus()
      {
         Focus();
      }

      protected virtual void OnUpdateCropRect(Rect cropRect)
      {
         CurCropRect = cropRect;
      }

      protected virtual void OnUpdateVisual(
         object anchor, Point[] pnts, double angle, bool oneDimension)
      {
         // For a move, the corners before the update are captured and transformed so the shift can
         // be measured afterwards. This has to happen before OnBeforeUpdateVisual changes Margin.
         Point[] origPts = null;

         if (anchor == visualControlHandler.Anchors.Move)
         {
            OnCreateAnchorPoints(out origPts);
            visualControlHandler.TransformPoints(origPts, false);
         }

         OnBeforeUpdateVisual(anchor, pnts, angle, oneDimension);
         OnAfterUpdateVisual(anchor, oneDimension);

         if (anchor == visualControlHandler.Anchors.Move)
         {
            // The points are cloned because TransformPoints changes the array in place, and the
            // handler's own points must stay as they are.
            Point[] newPts = pnts.Clone() as Point[];
            visualControlHandler.TransformPoints(newPts, false);

            // The shift is the change in the first corner. For example, a corner moving from
            // (100,50) to (130,40) reports (30,-10).
            RaiseActionEvent(MOBaseControlActionKind.Moved, MovieObject, false, false, false,
               new Point(newPts[0].X - origPts[0].X, newPts[0].Y - origPts[0].Y));
         }
      }

      protected virtual void OnBeforeUpdateVisual(object anchor, Point[] pnts, double angle, bool oneDimension)
      {
         // A rotation changes only the angle; every other anchor repositions the control from
         // corner 0.
         if (anchor == visualControlHandler.Anchors.Rotate)
            (RenderTransform as RotateTransform).Angle = angle;
         else
         {
            Margin = new Thickness(pnts[0].X, pnts[0].Y, 0, 0);

            // A move keeps the size. Resizes take the size from corners 0 and 2, clamped to the
            // minimums; for example, corners (10,10) and (12,50) give width 4 and height 40.
            if (anchor != visualControlHandler.Anchors.Move)
            {
               Width = Math.Max(pnts[2].X - pnts[0].X, MinWidth);
               Height = Math.Max(pnts[2].Y - pnts[0].Y, MinHeight);
            }
         }
      }

      protected virtual void OnAfterUpdateVisual(object anchor, bool oneDimension)
      {
         // Writes the new on-screen layout back into the properties first, so the clip below is
         // built from the updated origin, size and angle.
         UpdateVisualProperties();
         UpdateParentClip();

         if (anchor == visualControlHandler.Anchors.Rotate)
            UpdateResizeCursors();
      }

      /// <summary>
      /// An empty hook that runs after a rotation, for derived controls that show their own resize
      /// handles.
      /// </summary>
      protected virtual void UpdateResizeCursors()
      {
      }

      protected virtual void UpdateParentClip()
      {
         if (Parent == null)
            return;

         // Starts from the project area in video coordinates. When the parent has a transform,
         // that area is mapped through its inverse into the parent's local space.
         Rect rect = new Rect(new Point(0, 0), ProjectSize);

         Transform transform = (Parent as FrameworkElement)?.RenderTransform;
         if (transform != null)
            rect = transform.Inverse.TransformBounds(rect);

         ParentClip = new RectangleGeometry(rect);

         // Moves the clip into this control's own unrotated frame. It turns the clip about the
         // object's centre by the negative angle to cancel the control's rotation, then shifts it
         // by the negative origin. With origin (100,50) and angle 0, the project's top-left corner
         // lands at (-100,-50).
         Point center = new Point(CurOrigin.X + CurSize.Width / 2, CurOrigin.Y + CurSize.Height / 2);

         TransformGroup transformGroup = new TransformGroup();
         transformGroup.Children.Add(new TranslateTransform(-center.X, -center.Y));
         transformGroup.Children.Add(new RotateTransform(-CurAngle));
         transformGroup.Children.Add(new TranslateTransform(center.X, center.Y));
         transformGroup.Children.Add(new TranslateTransform(-CurOrigin.X, -CurOrigin.Y));
         ParentClip.Transform = transformGroup;
      }

      public override void SetProperties(MOBase props)
      {
         BBLog.InfoD(MethodBase.GetCurrentMethod(), "Enter");
         base.SetProperties(props);
         // Runs after the base so that the layout is applied from the newly set properties.
         SetVisualProperties();
         BBLog.InfoD(MethodBase.GetCurrentMethod(), "Exit");
      }

      protected virtual void SetVisualProperties()
      {
         Margin = new Thickness(CurOrigin.X, CurOrigin.Y, 0, 0);
         Width = CurSize.Width;
         Height = CurSize.Height;

         // Normalises the angle into the range 0 inclusive to 360 exclusive. For example, -90
         // becomes 270 and 725 becomes 5.
         double angle = CurAngle;
         angle %= 360;
         if (angle < 0)
            angle += 360;
         (RenderTransform as RotateTransform).Angle = angle;
      }

      protected override void Props_PropertyChanged(object sender, PropertyChangedEventArgs e)
      {
         base.Props_PropertyChanged(sender, e);

         // The base handler still runs, but no action events are raised while property changes are
         // held.
         if (holdPropertyChanged)
            return;

         switch (e.PropertyName)
         {
            // Toggling a fade only raises ChangedSaveNeeded, while duration and opacity changes
            // raise Changed. Flips are reported on the layout keyframe when one is active.
            case nameof(PropsVis.UseFadeIn):
            case nameof(PropsVis.UseFadeOut):
               RaiseActionEvent(MOBaseControlActionKind.ChangedSaveNeeded, MovieObject);
               break;
            case nameof(PropsVis.FadeInDuration):
            case nameof(PropsVis.FadeOutDuration):
            case nameof(PropsVis.Opacity):
               RaiseActionEvent(MOBaseControlActionKind.Changed, MovieObject);
               break;
            case nameof(PropsVis.FlipVert):
            case nameof(PropsVis.FlipHoriz):
               RaiseActionEvent(MOBaseControlActionKind.Changed, moLayoutKeyframe ?? MovieObject);
               break;
         }
      }

      /// <summary>
      /// Compares a stored snapshot with the current base properties. Size changes set
      /// visualChanged, which also counts as a change.
      /// </summary>
      public override bool HasChanged(MOBase props, out bool visualChanged)
      {
         BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

         MOVisualBase props2 = props as MOVisualBase;
         bool changed = base.HasChanged(props, out visualChanged);
         try
         {
            // Sizes are compared after rounding up, so 100.2 against 100.9 is no change, but 100.9
            // against 101.1 is.
            visualChanged |= Math.Ceiling(props2.Size.Width) != Math.Ceiling(PropsVis.Size.Width) ||
                             Math.Ceiling(props2.Size.Height) != Math.Ceiling(PropsVis.Size.Height);

            // Origin, crop and angle are compared at two decimals, so 10.004 and 10.001 count as
            // equal. The remaining fields are compared exactly.
            changed |= visualChanged
                       || Math.Round(props2.Origin.X, 2) != Math.Round(PropsVis.Origin.X, 2)
                       || Math.Round(props2.Origin.Y, 2) != Math.Round(PropsVis.Origin.Y, 2)
                       || Math.Round(props2.CropRect.Left, 2) != Math.Round(PropsVis.CropRect.Left, 2)
                       || Math.Round(props2.CropRect.Top, 2) != Math.Round(PropsVis.CropRect.Top, 2)
                       || Math.Round(props2.CropRect.Right, 2) != Math.Round(PropsVis.CropRect.Right, 2)
                       || Math.Round(props2.CropRect.Bottom, 2) != Math.Round(PropsVis.CropRect.Bottom, 2)
                       || props2.Opacity != PropsVis.Opacity
                       || Math.Round(props2.Angle, 2) != Math.Round(PropsVis.Angle, 2)
                       || props2.FlipHoriz != PropsVis.FlipHoriz
                       || props2.FlipVert != PropsVis.FlipVert
                       || props2.UseFadeIn != PropsVis.UseFadeIn
                       || props2.FadeInDuration != PropsVis.FadeInDuration
                       || props2.UseFadeOut != PropsVis.UseFadeOut
                       || props2.FadeOutDuration != PropsVis.FadeOutDuration
                       || props2.AnimationInScriptName != PropsVis.AnimationInScriptName
                       || props2.AnimationInScriptCode != PropsVis.AnimationInScriptCode
                       || props2.AnimationInScriptDuration != PropsVis.AnimationInScriptDuration
                       || props2.AnimationOutScriptName != PropsVis.AnimationOutScriptName
                       || props2.AnimationOutScriptCode != PropsVis.AnimationOutScriptCode
                       || props2.AnimationOutScriptDuration != PropsVis.AnimationOutScriptDuration;
         }
         catch (Exception e1)
         {
            // Any exception, such as one caused by props not being an MOVisualBase, is logged. The
            // flags computed so far are returned anyway.
            BBLog.Exception(MethodBase.GetCurrentMethod(), e1);
         }

         BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}, visualChanged {1}", changed, visualChanged);

         return changed;
      }

      public override bool GetProperties(MOBase props, out bool visualChanged)
      {
         BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

         MOVisualBase props2 = props as MOVisualBase;
         bool changed = base.GetProperties(props, out visualChanged);

         // Copies from the base properties, not from the active keyframe. The changed and
         // visualChanged flags come only from the base class.
         props2.Origin = PropsVis.Origin;
         props2.Size = PropsVis.Size;
         props2.CropRect = PropsVis.CropRect;
         props2.Angle = PropsVis.Angle;
         props2.Opacity = PropsVis.Opacity;
         props2.UseFadeIn = PropsVis.UseFadeIn;
         props2.FadeInDuration = PropsVis.FadeInDuration;
         props2.UseFadeOut = PropsVis.UseFadeOut;
         props2.FadeOutDuration = PropsVis.FadeOutDuration;
         props2.FlipHoriz = PropsVis.FlipHoriz;
         props2.FlipVert = PropsVis.FlipVert;
         props2.AnimationInScriptName = PropsVis.AnimationInScriptName;
         props2.AnimationInScriptCode = PropsVis.AnimationInScriptCode;
         props2.AnimationInScriptDuration = PropsVis.AnimationInScriptDuration;
         props2.AnimationOutScriptName = PropsVis.AnimationOutScriptName;
         props2.AnimationOutScriptCode = PropsVis.AnimationOutScriptCode;
         props2.AnimationOutScriptDuration = PropsVis.AnimationOutScriptDuration;

         BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}, visualChanged {1}", changed, visualChanged);

         return changed;
      }

      /// <summary>
      /// Does the reverse of SetVisualProperties, writing into the active keyframe when there is
      /// one. The angle stored is the normalised value held by the RotateTransform.
      /// </summary>
      public virtual void UpdateVisualProperties()
      {
         CurOrigin = new Point(Margin.Left, Margin.Top);
         CurSize = new Size(Width, Height);
         CurAngle = (RenderTransform as RotateTransform).Angle;
      }

      public override void CurrentPositionChanged(double position)
      {
         base.CurrentPositionChanged(position);

         // Finds the layout keyframe that applies at the new position, if any.
         MovieObjectLayoutKeyframe newMOLayoutKeyframe =
            MovieObject.GetSibling(TFBMovieObjectType.LayoutKeyframe,
               MovieObjectUISubType.LayoutKeyframe, position) as MovieObjectLayoutKeyframe;

         // When leaving an existing keyframe, a Changed event is raised for it so that edits made
         // to it are reported.
         if (newMOLayoutKeyframe != moLayoutKeyframe && moLayoutKeyframe != null)
            RaiseActionEvent(MOBaseControlActionKind.Changed, moLayoutKeyframe);

         moLayoutKeyframe = newMOLayoutKeyframe;
         moLayoutKeyframeControl = mainWindow.moManager.GetEditDataFromObject(moLayoutKeyframe)?.Control
            as MOLayoutKeyframeControl;

         // Runs only after the keyframe fields are updated, because the Cur* values used here
         // depend on them.
         SetVisualProperties();
         OnVideoScaleChanged();
         UpdateParentClip();
      }

      public void Move(Point offset)
      {
         // Shifts the corners with the handler: it transforms them with false, moves them by the
         // offset, then converts them back with true. Unlike a mouse move, this path raises no
         // Moved event.
         OnCreateAnchorPoints(out Point[] pnts);
         visualControlHandler.TransformPoints(pnts, false);
         visualControlHandler.Shift(pnts, offset.X, offset.Y, false);
         visualControlHandler.TransformPoints(pnts, true);

         OnBeforeUpdateVisual(visualControlHandler.Anchors.Move, pnts, CurAngle, false);
         OnAfterUpdateVisual(visualControlHandler.Anchors.Move, false);
      }

      public virtual void SizeFill()
      {
         BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

         // Lets the properties centre and fill the project at the current position, then reapplies
         // the layout and reports the change on the keyframe or the object.
         PropsVis.CenterAndFill(CurrentPosition);
         SetProperties(PropsVis);
         UpdateParentClip();

         RaiseActionEvent(MOBaseControlActionKind.Changed, moLayoutKeyframe ?? MovieObject);

         BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
      }

      public virtual void SizeFit()
      {
         BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

         // Same steps as SizeFill, but centres and fits the object instead.
         PropsVis.CenterAndFit(CurrentPosition);
         SetProperties(PropsVis);
         UpdateParentClip();

         RaiseActionEvent(MOBaseControlActionKind.Changed, moLayoutKeyframe ?? MovieObject);

         BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
      }

      #endregion
   }
}
