/*
 * A WPF editing control for a text movie object (MOText). It copies the object's unshadowed
 * origin, size and angle onto its own Margin, Width, Height and RotateTransform, and
 * UpdateVisualProperties writes them back. The grip controls are assigned to visualControlHandler.
 * When a drag starts while the handler is locked, the text styling values are snapshotted, and
 * dragging a corner grip then scales them by the ratio of the new width to the old one. After a
 * resize, the height is recomputed by measuring an off-screen TextBlock, and a 100 ms timer defers
 * the Changed notification. Text editing starts on a double-click inside the padded area or on F2,
 * and ends on Escape, Ctrl+Return or loss of focus.
 */
using PrideVex;
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace FBProEditorUI.MovieObjects
{
  /// <summary>
  /// Interaction logic for MOTextControl.xaml
  /// </summary>
  public partial class MOTextControl : MOVisualBaseControl
  {
    public MOText PropsText => Props as MOText;

    /// <summary>
    /// Started only after resize-type updates; its single tick raises Changed and then stops the
    /// timer, so a resize reports one deferred change instead of reporting on every visual update.
    /// </summary>
    private DispatcherTimer updateTimer = new DispatcherTimer(DispatcherPriority.Send);

    /// <summary>
    /// Snapshot taken at mouse-down while locked; OnBeforeUpdateVisual scales these values, not the
    /// current ones, so rounding errors do not pile up during one drag.
    /// </summary>
    private double lockedFontSize;
    private Thickness lockedPadding;
    private CornerRadius lockedCorner;
    private double lockedShadowDepth;
    private double lockedShadowBlur;
    private double lockedWidth;

    public MOTextControl(MovieObject obj) : base(obj)
    {
      InitializeComponent();
      UpdateControl();

      updateTimer.Interval = TimeSpan.FromMilliseconds(100);
      updateTimer.Tick += UpdateTimer_Tick;

      // grip controls
      visualControlHandler.Anchors = new BBVisualControlAnchors
      {
        LeftTop = ctrlLeftTop,
        RightTop = ctrlRightTop,
        RightBottom = ctrlRightBottom,
        LeftBottom = ctrlLeftBottom,
        Left = ctrlLeft,
        Right = ctrlRight,
        Rotate = ctrlRotate,
        Move = this
      };
    }

    protected override void IsEditModeChanged()
    {
      base.IsEditModeChanged();
      if (!IsEditMode)
        PropsText.TextEditMode = false;
      UpdateControl();
    }

    /// <summary>
    /// With StartDrag set, the drag is started by calling OnMouseLeftButtonDown with null event
    /// arguments. This also takes the locked snapshot, just as a real click would.
    /// </summary>
    public override void StartEdit(bool StartDrag)
    {
      base.StartEdit(StartDrag);
      if (StartDrag)
      {
        // perform drag after control was made visible
        Dispatcher.Invoke(() =>
        {
          OnMouseLeftButtonDown(this, null);
        }, DispatcherPriority.Render);
      }
    }

    private void UpdateControl()
    {
      gridEdit.Visibility = IsEditMode ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The four corners of the unshadowed box, clockwise from top-left, in parent coordinates and
    /// without rotation.
    /// </summary>
    protected override void OnCreateAnchorPoints(out Point[] points)
    {
      points = new Point[] {
        new Point(PropsText.OriginNoShadow.X, PropsText.OriginNoShadow.Y),
        new Point(PropsText.OriginNoShadow.X + PropsText.SizeNoShadow.Width, PropsText.OriginNoShadow.Y),
        new Point(PropsText.OriginNoShadow.X + PropsText.SizeNoShadow.Width, PropsText.OriginNoShadow.Y + PropsText.SizeNoShadow.Height),
        new Point(PropsText.OriginNoShadow.X, PropsText.OriginNoShadow.Y + PropsText.SizeNoShadow.Height)
      };
    }

    protected override void UpdateResizeCursors()
    {
      base.UpdateResizeCursors();
      // Angles are in degrees. The left and right edge grips resize horizontally, so both use 0;
      // the corner grips are at 45-degree steps.
      ctrlLeft.Cursor = GetResizeCursor(0);
      ctrlRight.Cursor = GetResizeCursor(0);
      ctrlLeftTop.Cursor = GetResizeCursor(135);
      ctrlRightTop.Cursor = GetResizeCursor(45);
      ctrlRightBottom.Cursor = GetResizeCursor(315);
      ctrlLeftBottom.Cursor = GetResizeCursor(225);
    }

    public override void SetProperties(MOBase props)
    {
      BBLogLibraryCore.BBLog.InfoD(MethodBase.GetCurrentMethod(), "Enter");
      base.SetProperties(props);
      UpdateResizeCursors();
      // Recomputes the height from the new text. Passing true also writes the result back to the
      // properties and refreshes the clip.
      UpdateControlHeight(true);
      BBLogLibraryCore.BBLog.InfoD(MethodBase.GetCurrentMethod(), "Exit");
    }

    protected override void SetVisualProperties()
    {
      Margin = new Thickness(PropsText.OriginNoShadow.X, PropsText.OriginNoShadow.Y, 0, 0);
      Width = PropsText.SizeNoShadow.Width;
      Height = PropsText.SizeNoShadow.Height;

      // Normalizes the angle to the range [0, 360): -30 % 360 is -30, which becomes 330; 725
      // becomes 5.
      double angle = PropsVis.Angle;
      angle %= 360;
      if (angle < 0)
        angle += 360;

      (RenderTransform as RotateTransform).Angle = angle;
    }

    public override bool HasChanged(MOBase props, out bool visualChanged)
    {
      BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
      bool changed = base.HasChanged(props, out visualChanged);

      MOText p = props as MOText;
      // Sizes are compared after Math.Ceiling, so 100.2 and 100.9 (both 101) count as equal, while
      // 100.0 and 100.2 (100 and 101) differ. Any difference that affects rendering sets
      // visualChanged.
      if (Math.Ceiling(p.SizeNoShadow.Width) != Math.Ceiling(PropsText.SizeNoShadow.Width) ||
        Math.Ceiling(p.SizeNoShadow.Height) != Math.Ceiling(PropsText.SizeNoShadow.Height) ||
        p.Text != PropsText.Text ||
        p.TextAlignment != PropsText.TextAlignment ||
        p.Font != PropsText.Font ||
        p.FontSize != PropsText.FontSize ||
        p.LineHeightF != PropsText.LineHeightF ||
        p.FontWeight != PropsText.FontWeight ||
        p.FontStyle != PropsText.FontStyle ||
        p.Foreground != PropsText.Foreground ||
        p.Background != PropsText.Background ||
        p.ShowBorder != PropsText.ShowBorder ||
        p.Padding != PropsText.Padding ||
        p.CornerRadius != PropsText.CornerRadius ||
        p.DropShadow != PropsText.DropShadow ||
        p.ShadowColorStored != PropsText.ShadowColorStored ||
        p.ShadowBlurRadius != PropsText.ShadowBlurRadius ||
        p.ShadowDepth != PropsText.ShadowDepth ||
        p.ShadowDirection != PropsText.ShadowDirection)
      {
        visualChanged = true;
      }
      // A change of origin alone marks the object as changed but not as visually changed.
      changed |= visualChanged ||
        Math.Ceiling(p.OriginNoShadow.X) != Math.Ceiling(PropsText.OriginNoShadow.X) || 
        Math.Ceiling(p.OriginNoShadow.Y) != Math.Ceiling(PropsText.OriginNoShadow.Y);
      BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}, visualChanged {1}", changed, visualChanged);
      return changed;
    }

    public override bool GetProperties(MOBase props, out bool visualChanged)
    {
      BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
      // Every text property is copied into props unconditionally; the returned flags come only
      // from the base call.
      bool changed = base.GetProperties(props, out visualChanged);

      (props as MOText).OriginNoShadow = PropsText.OriginNoShadow;
      (props as MOText).SizeNoShadow = PropsText.SizeNoShadow;

      (props as MOText).Text = PropsText.Text;
      (props as MOText).TextAlignment = PropsText.TextAlignment;
      (props as MOText).Font = PropsText.Font;
      (props as MOText).FontSize = PropsText.FontSize;
      (props as MOText).LineHeightF = PropsText.LineHeightF;
      (props as MOText).FontWeight = PropsText.FontWeight;
      (props as MOText).FontStyle = PropsText.FontStyle;
      (props as MOText).Foreground = PropsText.Foreground;
      (props as MOText).Background = PropsText.Background;
      (props as MOText).ShowBorder = PropsText.ShowBorder;
      (props as MOText).Padding = PropsText.Padding;
      (props as MOText).CornerRadius = PropsText.CornerRadius;
      (props as MOText).DropShadow = PropsText.DropShadow;
      (props as MOText).ShadowColorStored = PropsText.ShadowColorStored;
      (props as MOText).ShadowBlurRadius = PropsText.ShadowBlurRadius;
      (props as MOText).ShadowDepth = PropsText.ShadowDepth;
      (props as MOText).ShadowDirection = PropsText.ShadowDirection;

      BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}, visualChanged {1}", changed, visualChanged);
      return changed;
    }

    protected override void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      base.OnMouseLeftButtonDown(sender, e);
      // The snapshot is only needed for proportional resizing, which uses these values while the
      // handler is locked.
      if (visualControlHandler.IsLocked)
      {
        // save values for calculation
        lockedFontSize = PropsText.FontSize;
        lockedPadding = PropsText.Padding;
        lockedCorner = PropsText.CornerRadius;
        lockedShadowDepth = PropsText.ShadowDepth;
        lockedShadowBlur = PropsText.ShadowBlurRadius;
        lockedWidth = PropsText.SizeNoShadow.Width;
      }
    }

    protected override void OnBeforeUpdateVisual(object anchor, Point[] pnts, double angle, bool oneDimension)
    {
      base.OnBeforeUpdateVisual(anchor, pnts, angle, oneDimension);

      // Only corner grips scale proportionally. Move, rotate and the one-dimensional left and
      // right edges keep the styling unchanged.
      if ( anchor != visualControlHandler.Anchors.Rotate && anchor != visualControlHandler.Anchors.Move && !oneDimension)
      {
        // proportional resize
        holdPropertyChanged = true;
        // For example, lockedWidth 200 and a current Width of 300 give 1.5, so a font size of 13
        // becomes floor(19.5) = 19. Font size and shadow values never drop below 1; padding and
        // corner radii never drop below 0.
        double proportion = Width / lockedWidth;
        PropsText.FontSize = Math.Max(1, Math.Floor(lockedFontSize * proportion));
        PropsText.Padding = new Thickness(Math.Max(0, Math.Floor(lockedPadding.Left * proportion)), Math.Max(0, Math.Floor(lockedPadding.Top * proportion)),
          Math.Max(0, Math.Floor(lockedPadding.Right * proportion)), Math.Max(0, Math.Floor(lockedPadding.Bottom * proportion)));
        PropsText.CornerRadius = new CornerRadius(Math.Max(0, Math.Floor(lockedCorner.TopLeft * proportion)), Math.Max(0, Math.Floor(lockedCorner.TopRight * proportion)),
          Math.Max(0, Math.Floor(lockedCorner.BottomRight * proportion)), Math.Max(0, Math.Floor(lockedCorner.BottomLeft * proportion)));
        PropsText.ShadowDepth = Math.Max(1, Math.Floor(lockedShadowDepth * proportion));
        PropsText.ShadowBlurRadius = Math.Max(1, Math.Floor(lockedShadowBlur * proportion));
        holdPropertyChanged = false;
      }
    }

    protected override void OnAfterUpdateVisual(object anchor, bool oneDimension)
    {
      // After a resize the shadow margin is reset. A width-only resize also refits the height to
      // the rewrapped text, without writing back here; the base call that follows handles that.
      if (anchor != visualControlHandler.Anchors.Move && anchor != visualControlHandler.Anchors.Rotate)
      {
        holdPropertyChanged = true;
        PropsText.ResetShadowMargin();
        if (oneDimension)
          UpdateControlHeight(false);
        holdPropertyChanged = false;
      }
      base.OnAfterUpdateVisual(anchor, oneDimension);

      // refresh view during update
      if (anchor != visualControlHandler.Anchors.Move && anchor != visualControlHandler.Anchors.Rotate)
      {
        // Resizes report Changed through the timer, while moves and rotations report it
        // immediately.
        updateTimer.Start();
      }
      else
        RaiseActionEvent(MOBaseControlActionKind.Changed, MovieObject, false, false);
    }

    private void UpdateTimer_Tick(object sender, EventArgs e)
    {
      RaiseActionEvent(MOBaseControlActionKind.Changed, MovieObject, false, false);
      updateTimer.Stop();
    }

    protected override void SetFocus()
    {
      // While text is being edited, focus is left with the edit box.
      if (!PropsText.TextEditMode)
        Focus();
    }

    public override void UpdateVisualProperties()
    {
      // update property values according to visual changes
      PropsText.OriginNoShadow = new Point(Margin.Left, Margin.Top);
      PropsText.SizeNoShadow = new Size(Width, Height);
      PropsVis.Origin = PropsText.GetOrigin();
      PropsVis.Size = PropsText.GetSize();
      PropsVis.Angle = (RenderTransform as RotateTransform).Angle;
    }

    /// <summary>
    /// Measures a detached TextBlock that has the same style and data as the displayed text, at the
    /// inner width (at least 1), to find the height the wrapped text needs.
    /// </summary>
    private void UpdateControlHeight(bool updateVisPropsAndClip = true)
    {
      TextBlock tb = new TextBlock();
      tb.DataContext = Props;
      tb.Style = Application.Current.Resources["FBMOText_TextBlock"] as Style;
      if (!PropsText.ShowBorder)
      {
        // if no border, text is drawn together with shadow
        tb.Margin = new Thickness(-PropsText.ShadowMargin.Left, -PropsText.ShadowMargin.Top, -PropsText.ShadowMargin.Right, -PropsText.ShadowMargin.Bottom);
      }
      tb.Width = Math.Max(1, PropsText.SizeNoShadow.Width - PropsText.PaddingBorder.Left - PropsText.PaddingBorder.Right);
      BBUtils.UpdateWPFContolActualSize(tb);
      // For example, measured text 40 plus top 5 and bottom 5 of padding and border gives a Height
      // of 50.
      Height = tb.ActualHeight + PropsText.PaddingBorder.Top + PropsText.PaddingBorder.Bottom;
      if (updateVisPropsAndClip)
      {
        UpdateVisualProperties();
        UpdateParentClip();
      }
    }

    protected override void UpdateParentClip()
    {
      if (Parent == null)
        return;

      // The project area is mapped into the parent's untransformed coordinates through the inverse
      // of the parent's RenderTransform.
      Rect pr = new Rect(new Point(0, 0), ProjectSize);
      Transform t = (Parent as FrameworkElement)?.RenderTransform;
      if (t != null)
        pr = t.Inverse.TransformBounds(pr);

      ParentClip = new RectangleGeometry(pr);

      // set clip rotation with the shape instead
      Point pos = new Point(PropsText.OriginNoShadow.X + PropsText.SizeNoShadow.Width / 2, PropsText.OriginNoShadow.Y + PropsText.SizeNoShadow.Height / 2);
      // Rotates the clip by minus the control's angle around the control's centre, then shifts it
      // so the control's origin becomes (0,0). This maps the parent-space clip into the control's
      // own rotated local space.
      TransformGroup tg = new TransformGroup();
      tg.Children.Add(new TranslateTransform(-pos.X, -pos.Y));
      tg.Children.Add(new RotateTransform(-PropsVis.Angle));
      tg.Children.Add(new TranslateTransform(pos.X, pos.Y));
      tg.Children.Add(new TranslateTransform(-PropsText.OriginNoShadow.X, -PropsText.OriginNoShadow.Y));
      ParentClip.Transform = tg;
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
      UpdateEditBox();
    }

    protected override void OnParentScaleChanged()
    {
      base.OnParentScaleChanged();
      UpdateEditBox();

    }

    private void UpdateEditBox()
    {
      // Insets the edit grid by half the size lost to the parent scale. ActualWidth 200 at scale
      // 0.5 gives 50 on each side; a scale above 1 gives a negative inset.
      double borderX = ActualWidth * (1 - ParentScaleX) / 2;
      double borderY = ActualHeight * (1 - ParentScaleY) / 2;
      gridEdit.Margin = new Thickness(borderX, borderY, borderX, borderY);
    }

    #region Text editing

    private void StartTextEdit()
    {
      PropsText.TextEditMode = true;
      // Editing always begins with the caret at the start of the text.
      edtText.CaretIndex = 0;
      edtText.Focus();
    }

    private void OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
      var pnt = e.GetPosition(this);
      if (!IsMultiselectMode && !PropsText.TextEditMode)
      {
        // start editing if the click point is into the text area
        if (pnt.X >= PropsText.PaddingBorder.Left &&
          pnt.Y >= PropsText.PaddingBorder.Top &&
          pnt.X < ActualWidth - PropsText.PaddingBorder.Right &&
          pnt.Y < ActualHeight - PropsText.PaddingBorder.Bottom)
          StartTextEdit();
      }
    }

    private void edtText_LostFocus(object sender, RoutedEventArgs e)
    {
      PropsText.TextEditMode = false;
    }

    private void edtText_PreviewKeyDown(object sender, KeyEventArgs e)
    {
      bool ctrl = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
      // Plain Return reaches the text box; only Ctrl+Return or Escape ends editing, and the key is
      // then marked handled.
      if ((ctrl && e.Key == Key.Return) || e.Key == Key.Escape)
      {
        PropsText.TextEditMode = false;
        e.Handled = true;
      }
    }

    public override bool ProcessKeyDown(KeyEventArgs e)
    {
      bool handled = base.ProcessKeyDown(e);

      // F2 starts editing only if the base did not handle the key, only one object is selected,
      // and editing is not already active.
      if (!handled && !IsMultiselectMode && e.Key == Key.F2 && !PropsText.TextEditMode)
      {
        StartTextEdit();
        handled = true;
      }
      return handled;
    }

    #endregion


  }

}
