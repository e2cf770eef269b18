/*
 * WPF editing control for shape objects. It wires the resize, rotate and move grips to the shared
 * visual control handler and shows the edit grid only in edit mode. Frames and ovals use the base
 * drag and resize behavior. For lines, the left and right grips instead drag one endpoint freely,
 * with mouse capture, a minimum length, grid snapping and angle normalization, and the result is
 * written back as margin, width and rotation. It also extends the base change detection and
 * property copying with stroke color, stroke width and corner radius. After each visual update,
 * listeners get a Changed action event.
 */
using PrideVex;
using BBCustomControlsNew;
using BBLogLibraryCore;
using NorvoFenNew;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.ComponentModel.Design.Serialization;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace FBProEditorUI.MovieObjects
{
    public partial class MOWpfShapeControl : MOVisualBaseControl
    {
        public MOWpfShape PropsWpfShape => Props as MOWpfShape;

        public static readonly DependencyProperty IsLineShapeProperty = DependencyProperty.Register
        (
            "IsLineShape",
            typeof(bool),
            typeof(MOWpfShapeControl),
            new PropertyMetadata()
        );

        public bool IsLineShape
        {
            get => (bool)GetValue(IsLineShapeProperty);
            set => SetValue(IsLineShapeProperty, value);
        }

        public MOWpfShapeControl(MovieObject obj) : base(obj)
        {
            InitializeComponent();
            // Move is the control itself, so pressing on its body starts a move. The named grips
            // resize, or rotate for ctrlRotate.
            visualControlHandler.Anchors = new BBVisualControlAnchors
            {
                LeftTop = ctrlLeftTop,
                RightTop = ctrlRightTop,
                RightBottom = ctrlRightBottom,
                LeftBottom = ctrlLeftBottom,
                Left = ctrlLeft,
                Top = ctrlTop,
                Right = ctrlRight,
                Bottom = ctrlBottom,
                Rotate = ctrlRotate,
                Move = this
            };
            UpdateControl();
        }

        protected override void IsEditModeChanged()
        {
            base.IsEditModeChanged();
            UpdateControl();
        }

        public override void StartEdit(bool StartDrag)
        {
            base.StartEdit(StartDrag);
            if (StartDrag == false)
                return;
            // Replays a left-button press with null event args at Render priority. Because the
            // sender is this, even lines take the base press path here.
            Dispatcher.Invoke(() =>
            {
                OnMouseLeftButtonDown(this, null);
            }, System.Windows.Threading.DispatcherPriority.Render);
        }

        private void UpdateControl()
        {
            gridEdit.Visibility = IsEditMode ? Visibility.Visible : Visibility.Collapsed;
        }

        protected override void UpdateResizeCursors()
        {
            base.UpdateResizeCursors();
            // Line end grips move an endpoint in any direction, so they get a move cursor instead
            // of an angle-based resize cursor.
            if (IsLineShape)
            {
                ctrlLeft.Cursor = Cursors.SizeAll;
                ctrlRight.Cursor = Cursors.SizeAll;
                return;
            }
            ctrlLeft.Cursor = GetResizeCursor(0);
            ctrlTop.Cursor = GetResizeCursor(90);
            ctrlRight.Cursor = GetResizeCursor(0);
            ctrlBottom.Cursor = GetResizeCursor(90);
            ctrlLeftTop.Cursor = GetResizeCursor(135);
            ctrlRightTop.Cursor = GetResizeCursor(45);
            ctrlRightBottom.Cursor = GetResizeCursor(315);
            ctrlLeftBottom.Cursor = GetResizeCursor(225);
        }

        public override void SetProperties(MOBase props)
        {
            BBLog.InfoD(MethodInfo.GetCurrentMethod(), "Enter");
            base.SetProperties(props);
            // IsLineShape must be set before the grip styles and UpdateResizeCursors, since both
            // depend on it. Ovals use square snapping in the handler.
            IsLineShape = PropsWpfShape.ShapeType == MOWpfShapeType.Line;
            visualControlHandler.UseSnapToSquare = PropsWpfShape.ShapeType == MOWpfShapeType.Oval;
            ctrlLeft.Style = Application.Current.Resources[IsLineShape ? "FBEditorMovieObjectResizeGripLeftRound" : "FBEditorMovieObjectResizeGripLeft"] as Style;
            ctrlRight.Style = Application.Current.Resources[IsLineShape ? "FBEditorMovieObjectResizeGripRightRound" : "FBEditorMovieObjectResizeGripRight"] as Style;
            UpdateResizeCursors();
            BBLog.InfoD(MethodInfo.GetCurrentMethod(), "Exit");
        }
        public override bool HasChanged(MOBase props, out bool visualChanged)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            bool res = base.HasChanged(props, out visualChanged);
            MOWpfShape moShape = props as MOWpfShape;
            // Any difference in the three stroke fields counts as a visual change, and a visual
            // change always makes the result true.
            visualChanged |=
                moShape.StrokeColorStored != PropsWpfShape.StrokeColorStored ||
                moShape.StrokeWidth != PropsWpfShape.StrokeWidth ||
                moShape.CornerRadiusNum != PropsWpfShape.CornerRadiusNum;
            res |= visualChanged;
            BBLog.Info(MethodInfo.GetCurrentMethod(), $"Exit with {res}, visualChanged {visualChanged}");
            return res;
        }

        public override bool GetProperties(MOBase props, out bool visualChanged)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            bool res = base.GetProperties(props, out visualChanged);
            (props as MOWpfShape).StrokeColorStored = PropsWpfShape.StrokeColorStored;
            (props as MOWpfShape).StrokeWidth = PropsWpfShape.StrokeWidth;
            (props as MOWpfShape).CornerRadiusNum = PropsWpfShape.CornerRadiusNum;
            BBLog.Info(MethodInfo.GetCurrentMethod(), $"Exit with {res}, visualChanged {visualChanged}");
            return res;
        }

        protected override void Props_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.Props_PropertyChanged(sender, e);
            // Changes are skipped while holdPropertyChanged is set, after the base handler has
            // already run.
            if (holdPropertyChanged)
                return;
            if (
                e.PropertyName == "StrokeColorStored" ||
                e.PropertyName == "StrokeWidth" ||
                e.PropertyName == "CornerRadiusNum"
            )
            {
                // Stroke width also drives the line box height, so the visual is refreshed before
                // the Changed event is raised.
                if (e.PropertyName == "StrokeWidth")
                    SetVisualProperties();
                RaiseActionEvent(MOBaseControlActionKind.Changed, MovieObject);
            }
        }

        /// <summary>
        /// Endpoint positions minus the pointer position at grab time, so during a drag the
        /// endpoint keeps its offset from the pointer.
        /// </summary>
        Point[] lockedPnts;
        /// <summary>
        /// The grip currently holding mouse capture for a line endpoint drag, or null.
        /// </summary>
        FrameworkElement lockedEl;
        /// <summary>
        /// Last pointer position seen, used to skip moves that do not change it.
        /// </summary>
        Point lockedPos;
        /// <summary>
        /// Returns the left and right endpoints at the vertical middle of the unrotated box, in the
        /// control's stored coordinates.
        /// </summary>
        private Point[] CreateLineShapePoints()
        {
            return new Point[]
            {
                new Point(PropsVis.Origin.X, PropsVis.Origin.Y + (PropsVis.Size.Height / 2)),
                new Point(PropsVis.Origin.X + PropsVis.Size.Width, PropsVis.Origin.Y + (PropsVis.Size.Height / 2))
            };
        }

        protected override void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A press while a grip still holds capture is ignored, so a second press cannot start
            // another endpoint drag.
            if (lockedEl?.IsMouseCaptured == true)
                return;
            if (!IsLeftButtonDownAllowed(sender, e))
                return;
            if (PropsWpfShape.ShapeType == MOWpfShapeType.Line && sender != this)
            {
                // Clears a grip that lost capture without a move event being able to release it.
                if (lockedEl != null && !lockedEl.IsMouseCaptured)
                    lockedEl = null;
                if (lockedEl == null && Mouse.LeftButton != MouseButtonState.Released)
                {
                    try
                    {
                        OnGetMousePosition(out lockedPos);
                        lockedPnts = CreateLineShapePoints();
                        // The endpoints go through TransformPoints(…, false) before the pointer is
                        // subtracted. OnMouseMove uses the same call before adding the pointer
                        // back.
                        visualControlHandler.TransformPoints(lockedPnts, false);
                        for (int i = 0; i < lockedPnts.Count(); i++)
                        {
                            lockedPnts[i].X -= lockedPos.X;
                            lockedPnts[i].Y -= lockedPos.Y;
                        }
                        (sender as FrameworkElement).CaptureMouse();
                        lockedEl = sender as FrameworkElement;
                    }
                    catch (Exception er)
                    {
                        // A failure while grabbing is logged and the press is otherwise dropped.
                        BBLog.Exception(MethodInfo.GetCurrentMethod(), er);
                    }
                }
            }
            else
                base.OnMouseLeftButtonDown(sender, e);
        }

        protected override void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (PropsWpfShape.ShapeType == MOWpfShapeType.Line && sender != this)
            {
                if (lockedEl == null)
                    return;
                if (sender != lockedEl)
                    return;
                if (!lockedEl.IsMouseCaptured)
                    return;
                // A move with the button already up ends the drag and releases capture.
                if (e.LeftButton == MouseButtonState.Released)
                {
                    lockedEl.ReleaseMouseCapture();
                    lockedEl = null;
                    BBLog.Warning(MethodInfo.GetCurrentMethod(), $"Exit, e.LeftButton == MouseButtonState.Released");
                    return;
                }
                OnGetMousePosition(out Point pnt);
                if (pnt == lockedPos)
                {
                    BBLog.Info(MethodInfo.GetCurrentMethod(), $"Exit, pnt == lockedPos");
                    return;
                }
                lockedPos = pnt;
                var pnts = CreateLineShapePoints();
                visualControlHandler.TransformPoints(pnts, false);
                // ctrlLeft drags endpoint 0. Any other grip drags endpoint 1, and the other
                // endpoint stays where the current props put it.
                int pntIndex = sender == ctrlLeft ? 0 : 1;
                int pntIndexOp = 1 - pntIndex;
                pnts[pntIndex].X = lockedPnts[pntIndex].X + pnt.X;
                pnts[pntIndex].Y = lockedPnts[pntIndex].Y + pnt.Y;
                Vector vec = new Vector(pnts[pntIndexOp].X - pnts[pntIndex].X, pnts[pntIndexOp].Y - pnts[pntIndex].Y);
                // When the line is shorter than the handler's MinWidth, the dragged point is
                // shifted by the shortfall along the direction from it toward the fixed point. If
                // both points coincide, that direction comes from the grab-time endpoints, because
                // a zero vector cannot be normalized.
                if (vec.Length < visualControlHandler.MinWidth)
                {
                    double add = visualControlHandler.MinWidth - vec.Length;
                    if (vec.Length == 0)
                        vec = new Vector(lockedPnts[pntIndexOp].X - lockedPnts[pntIndex].X, lockedPnts[pntIndexOp].Y - lockedPnts[pntIndex].Y);
                    vec.Normalize();
                    vec = Vector.Multiply(vec, add);
                    pnts[pntIndex].X += vec.X;
                    pnts[pntIndex].Y += vec.Y;
                }
                BBVisualSnappingObject[] snapObj = null;
                // Snapping is skipped while Ctrl is held or when there is no grid. The dragged
                // point snaps in x and y independently, and snapObj stays null when no snap was
                // tried.
                if (!PrideVex.BBUtils.IsCtrl && visualControlHandler.SnappingGrid != null)
                {
                    double? x, y;
                    x = y = null;
                    snapObj = visualControlHandler.SnappingGrid.GetLines(new Point(pnts[pntIndex].X, pnts[pntIndex].Y), visualControlHandler.SnapSize, ref x, ref y);
                    if (x != null || y != null)
                    {
                        if (x != null)
                            pnts[pntIndex].X = x.Value;
                        if (y != null)
                            pnts[pntIndex].Y = y.Value;
                    }
                }
                vec = new Vector(pnts[1].X - pnts[0].X, pnts[1].Y - pnts[0].Y);
                // AngleBetween returns degrees in (-180, 180]. It is mapped to [0, 360), so -90
                // becomes 270.
                double angle = Vector.AngleBetween(new Vector(1, 0), vec);
                angle %= 360;
                if (angle < 0)
                    angle += 360;
                if (!PrideVex.BBUtils.IsCtrl)
                {
                    // Unless Ctrl is held, the angle may be replaced by NormalAngle's result. The
                    // dragged point is then turned around the fixed point by the difference, which
                    // keeps the line length while aligning it to the new angle.
                    double newAngle = BBVisualControlHandler.NormalAngle(angle, true);
                    if (newAngle != angle)
                    {
                        vec = new Vector(pnts[pntIndex].X - pnts[pntIndexOp].X, pnts[pntIndex].Y - pnts[pntIndexOp].Y);
                        double turnAngle = (newAngle - angle) * Math.PI / 180;
                        vec = new Vector(
                            (float)(vec.X * Math.Cos(turnAngle) - vec.Y * Math.Sin(turnAngle)),
                            (float)(vec.X * Math.Sin(turnAngle) + vec.Y * Math.Cos(turnAngle))
                            );
                        pnts[pntIndex].X = pnts[pntIndexOp].X + vec.X;
                        pnts[pntIndex].Y = pnts[pntIndexOp].Y + vec.Y;
                        angle = newAngle;
                    }
                }

                (RenderTransform as RotateTransform).Angle = angle;
                visualControlHandler.TransformPoints(pnts, true);
                // After the reverse transform, the first point gives the top-left margin and the x
                // span gives the width, at least MinWidth. Height is set to 0 here and
                // UpdateLineSize sets the real height from the stroke width.
                Margin = new Thickness(pnts[0].X, pnts[0].Y, 0, 0);
                Width = Math.Max(pnts[1].X - pnts[0].X, MinWidth);
                Height = 0;
                OnAfterUpdateVisual(sender, false);
                SetVisualProperties();
                mainWindow.UpdateSnapLines(snapObj);
            }
            else
                base.OnMouseMove(sender, e);
        }

        protected override void OnAfterUpdateVisual(object anchor, bool oneDimension)
        {
            base.OnAfterUpdateVisual(anchor, oneDimension);
            // Every visual update, base or line drag, notifies listeners with a Changed action.
            RaiseActionEvent(MOBaseControlActionKind.Changed, MovieObject);
        }

        public override void UpdateVisualProperties()
        {
            base.UpdateVisualProperties();
            // Re-applies the stroke-based line height after the base copies size and origin, so a
            // line box never ends up thinner than its stroke or 4.
            PropsWpfShape.UpdateLineSize(PropsWpfShape.StrokeWidth);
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
            // Insets the edit grid by half the size the parent scale removes. A 200-wide control
            // at scale 0.5 gets 50 on each side, and at scale 2 it gets -100, extending outward.
            double offX = ActualWidth * (1 - ParentScaleX) / 2;
            double offY = ActualHeight * (1 - ParentScaleY) / 2;
            gridEdit.Margin = new Thickness(offX, offY, offX, offY);
        }

    }
}
