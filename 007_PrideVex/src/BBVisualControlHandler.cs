/*
 * Drives interactive moving, rotating and resizing of a rectangular visual through draggable
 * anchor elements, and takes all geometry in and out through host-supplied callbacks. A press on
 * an anchor records each anchor point's offset from the pointer and captures the mouse. Each move
 * then re-reads the current points, converts them to pixel space with the host transform, changes
 * them according to the anchor held, and hands them back through OnUpdateVisualEvent; release
 * drops the capture. Rotation goes through CheckAngle, whole-shape moves through Shift, and corner
 * or side drags through ShiftPoint, which applies grid snapping, aspect ratio, minimum size and
 * ConstraintRect corrections and re-enters itself for neighbor corrections. Side drags can also be
 * squared up by CheckSnapToSquare and fed into a crop rectangle by CheckCropConstraints. Move and
 * release rely on the lock fields set on press, so a press must come first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Resources;

namespace PrideVex
{
    /// <summary>
    /// Tracks one drag at a time; all lock fields below describe that single drag and are
    /// overwritten by the next press.
    /// </summary>
    public class BBVisualControlHandler
    {
        private FrameworkElement Owner;

        /// <summary>
        /// Offsets of every anchor point from the pointer at press time, in the pixel space
        /// produced by TransformPoints; move handling adds the current pointer to these to find
        /// where a point belongs.
        /// </summary>
        private Point[] lockedPnts = null;
        /// <summary>
        /// Angle passed in on press; rotation adds the drag angle to it, and every other drag
        /// reports it unchanged.
        /// </summary>
        private double lockedAngle = 0.0;
        /// <summary>
        /// Anchor element that captured the mouse on press, or null when no drag is running; a
        /// stale lock is detected by checking IsMouseCaptured.
        /// </summary>
        private FrameworkElement lockedEl = null;
        /// <summary>
        /// Pointer position at press, then the last position seen by ProcessMouseMove, which skips
        /// moves where it has not changed.
        /// </summary>
        private Point lockedPos;

        #region properties

        /// <summary>
        /// Anchor elements are compared by reference with the event sender to choose between
        /// rotate, move, corner and side handling.
        /// </summary>
        public BBVisualControlAnchors Anchors { get; set; } = null;
        /// <summary>
        /// Null turns off grid snapping in Shift and ShiftPoint.
        /// </summary>
        public BBVisualSnappingGrid SnappingGrid { get; set; } = null;
        /// <summary>
        /// Lines found by the latest grid snap in Shift or ShiftPoint; reset to null on press, on
        /// release and at each snapping request.
        /// </summary>
        public BBVisualSnappingObject[] LastSnappedObjects { get; private set; } = null;

        /// <summary>
        /// Размер шага "прилипания" объектов друг к другу (в области вида) должен быть неотрицательным числом
        /// </summary>
        public double SnapSize { get; set; } = 5;

        /// <summary>
        /// Прямоугольник ограничений как в пиксельных координатах области вида (если вызывается event'ы, 
        /// то их параметры должны задаваться в пиксельных координатах)
        /// </summary>
        public Rect ConstraintRect { get; set; } = Rect.Empty;

        /// <summary>
        /// Граница зоны притягивания угла (если угол отличается от 0, 90, 180, 270, 360 меньше чем на это значение,
        /// то считается, что попали точно в границу)
        /// </summary>
        public static double NormalAngleThreshold { get; set; } = 3;

        /// <summary>
        /// Выравнивать углы к квадрату?
        /// </summary>
        public bool UseSnapToSquare { get; set; } = false;

        /// <summary>
        /// Сохранять соотношение сторон, указанное в Anchors?
        /// </summary>
        public bool KeepAspectRatio { get; set; } = false;

        /// <summary>
        /// Корректировать обрезку по квадратам, получаемым из OnGetCropRectEvent
        /// </summary>
        public bool UseCropRect { get; set; } = false;

        /// <summary>
        /// Minimum side lengths enforced by CheckPointMaxWidthHeight on every ShiftPoint call; on a
        /// corner drag with KeepAspectRatio the smaller one is raised to match the current side
        /// ratio.
        /// </summary>
        public double MinWidth { get; set; } = 0;
        public double MinHeight { get; set; } = 0;

        /// <summary>
        /// True only while a locked anchor exists and still holds mouse capture, so capture lost
        /// elsewhere makes it false even before lockedEl is cleared.
        /// </summary>
        public bool IsLocked { get { return lockedEl?.IsMouseCaptured ?? false; } }

        /// <summary>
        /// Returns the locked anchor even after capture was lost, unlike IsLocked.
        /// </summary>
        public FrameworkElement LockedAnchor { get { return lockedEl; } }

        #endregion

        #region events

        /// <summary>
        /// Создание тяг трансформирования (по часовой стрелочке, угловые плюс боковые (всего должно быть 8 точек))
        /// </summary>
        public delegate void CreateAnchorPointsEventDelegate(out Point[] points);
        /// <summary>
        /// Called on press, on every move and inside CheckAngle and CheckCropConstraints; the
        /// arrays it returns are then modified in place by this class.
        /// </summary>
        public CreateAnchorPointsEventDelegate OnCreateAnchorPointsEvent { get; set; } = null;

        /// <summary>
        /// Получение трансформации трансформирования и трансформирующей точки (например точка вращения по центру указывается как -- (0.5, 0.5); 
        /// само положение точки вращения должно приходить в некоторых значениях без коэффициентов)
        /// </summary>        
        public delegate void GetTransformEventDelegate(out GeneralTransform transform, out Point transformOrigin);
        /// <summary>
        /// With no handler, callers keep their defaults: a null transform, for which
        /// TransformPointsInternal leaves points unchanged, and origin (0.5, 0.5).
        /// </summary>
        public GetTransformEventDelegate OnGetTransformEvent { get; set; } = null;

        /// <summary>
        /// Получение точки мыши в приведенном к точке, которую можно использовать в GetTransformEventDelegate
        /// </summary>
        public delegate void GetMousePositionEventDelegate(out Point pnt);
        /// <summary>
        /// With no handler the position stays (0, 0).
        /// </summary>
        public GetMousePositionEventDelegate OnGetMousePositionEvent { get; set; } = null;

        /// <summary>
        /// Получение значения растяжения объекта в соответствии с трансформацией из GetTransformEventDelegate
        /// </summary>
        public delegate void GetScaleEventDelegate(out Point scale);
        /// <summary>
        /// Read only by CheckCropConstraints to convert between pixel lengths and crop-rect units;
        /// the default is (1, 1).
        /// </summary>
        public GetScaleEventDelegate OnGetScaleEvent { get; set; } = null;

        /// <summary>
        /// Получение квадратов обрезки
        /// </summary>
        public delegate void GetCropRectEventDelegate(out Rect cropRect, out Rect maxCropRect);
        /// <summary>
        /// CheckCropConstraints does nothing unless both returned rects are non-empty.
        /// </summary>
        public GetCropRectEventDelegate OnGetCropRectEvent { get; set; } = null;

        /// <summary>
        /// Трансформирование тяг и визуального элемента
        /// </summary>
        public delegate void UpdateVisualEventDelegate(object anchor, Point[] pnts, double angle, bool oneDimension);
        /// <summary>
        /// Receives the sender anchor, the new points, the angle and whether a side anchor was
        /// dragged; it is the only way move results leave this class.
        /// </summary>
        public UpdateVisualEventDelegate OnUpdateVisualEvent { get; set; } = null;

        /// <summary>
        /// Обновление квадратов обрезки
        /// </summary>
        public delegate void UpdateCropRectEventDelegate(Rect cropRect);
        /// <summary>
        /// Invoked by CheckCropConstraints with the adjusted crop rect.
        /// </summary>
        public UpdateCropRectEventDelegate OnUpdateCropRectEvent { get; set; } = null;

        #endregion

        public BBVisualControlHandler(FrameworkElement owner)
        {
            Owner = owner;
        }

        /// <summary>
        /// Starts a drag on the sender anchor by recording the pointer, the anchor offsets and the
        /// current angle, then capturing the mouse. The call is ignored while another drag still
        /// holds capture or when the button is not actually down. Exceptions are logged and not
        /// rethrown.
        /// </summary>
        public void ProcessMouseLeftButtonDown(object sender, MouseButtonEventArgs e, double currentAngle = 0.0)
        {
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");

            // A lock whose element no longer has capture is discarded so that a new drag can
            // start.
            if (lockedEl != null && !lockedEl.IsMouseCaptured)
            {
                lockedEl = null;
            }

            if (lockedEl != null)
            {
                BBLogLibraryCore.BBLog.Warning(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit, lockedEl != null");
                return;
            }

            // Mouse.LeftButton reads the live device state, so a press that has already been
            // released by the time this runs does not start a drag.
            if (Mouse.LeftButton == MouseButtonState.Released)
            {
                BBLogLibraryCore.BBLog.Warning(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit, Mouse.LeftButton == MouseButtonState.Released");
                return;
            }

            try
            {
                // Snapping results left over from a previous drag are cleared before this one
                // starts.
                LastSnappedObjects = null;
                lockedPos = new Point(0.0, 0.0);
                OnGetMousePositionEvent?.Invoke(out lockedPos);
                lockedPnts = null;
                OnCreateAnchorPointsEvent?.Invoke(out lockedPnts);
                // No lock is taken without anchor points, so later move and up calls return early.
                if (lockedPnts != null)
                {
                    // Points go to pixel space first, so the offsets below share a space with the
                    // pointer and ConstraintRect.
                    TransformPoints(lockedPnts, false);
                    // Each point is stored relative to the pointer; for example, point (10, 10)
                    // with the pointer at (15, 20) is stored as (-5, -10).
                    for (int i = 0; i < lockedPnts.Count(); i++)
                    {
                        lockedPnts[i].X -= lockedPos.X;
                        lockedPnts[i].Y -= lockedPos.Y;
                    }

                    (sender as FrameworkElement).CaptureMouse();

                    // The angle and element are set only after capture succeeded; together they
                    // define the drag for later moves.
                    lockedAngle = currentAngle;
                    lockedEl = sender as FrameworkElement;
                }
                else
                {
                    BBLogLibraryCore.BBLog.Error(System.Reflection.MethodInfo.GetCurrentMethod(), "No CreateAnchorPointsEvent handler");
                }
            }
            catch (Exception ex)
            {
                BBLogLibraryCore.BBLog.Exception(System.Reflection.MethodInfo.GetCurrentMethod(), ex);
            }

            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Ends a drag. Returns false when nothing was locked; otherwise returns whether capture
        /// was still held, which tells a drag that ended normally apart from one whose capture was
        /// lost.
        /// </summary>
        public bool ProcessMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");

            if (lockedEl == null)
            {
                BBLogLibraryCore.BBLog.Warning(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit, lockedEl == null");
                return false;
            }

            // Read before the release below, which clears capture.
            var captured = lockedEl.IsMouseCaptured;

            // Capture is released and the lock cleared in every case, so the next press starts
            // fresh.
            lockedEl.ReleaseMouseCapture();
            lockedEl = null;
            LastSnappedObjects = null;

            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), string.Format("Exit with {0}", captured));
            return captured;
        }

        /// <summary>
        /// Applies one pointer step of the current drag and handles only the locked anchor.
        /// boundRect, when given, is used only for grid snapping of whole-shape moves.
        /// </summary>
        public void ProcessMouseMove(object sender, MouseEventArgs e, Rect? boundRect = null)
        {
            if (lockedEl == null || sender != lockedEl)
            {
                return;
            }

            // Capture taken away elsewhere ends the drag without updating the visual.
            if (!lockedEl.IsMouseCaptured)
            {
                lockedEl = null;
                BBLogLibraryCore.BBLog.Warning(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit, !lockedEl.IsMouseCaptured");
                return;
            }

            // A move arriving with the button already up ends the drag here and releases capture.
            if (e.LeftButton == MouseButtonState.Released)
            {
                lockedEl.ReleaseMouseCapture();
                lockedEl = null;
                BBLogLibraryCore.BBLog.Warning(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit, e.LeftButton == MouseButtonState.Released");
                return;
            }

            Point pnt = new Point(0.0, 0.0);
            OnGetMousePositionEvent?.Invoke(out pnt);
            // Repeated move events at the same position are dropped before any work is done.
            if (pnt == lockedPos)
            {
                BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit, pnt == lockedPos");                
                return;
            }

            lockedPos = pnt;
            Point[] pnts = null;
            // The current anchor points are fetched on each move and taken to pixel space;
            // lockedPnts still hold the offsets from press time.
            OnCreateAnchorPointsEvent?.Invoke(out pnts);
            TransformPoints(pnts, false);
            // Rotation: the angle between the pointer-to-pivot vector at press and the one now is
            // added to the press angle. With origin (0.5, 0.5), v1 is the press-time center minus
            // the press pointer, because the press pointer was already subtracted from every
            // stored point; v2 is the current center minus the current pointer.
            if (sender == Anchors.Rotate)
            {
                GeneralTransform transform = null;
                Point transformOrigin = new Point(0.5, 0.5);
                OnGetTransformEvent?.Invoke(out transform, out transformOrigin);
                Vector v1 = new Vector((lockedPnts[0].X + lockedPnts[2].X) * transformOrigin.X,
                    (lockedPnts[0].Y + lockedPnts[2].Y) * transformOrigin.Y);
                Vector v2 = new Vector((pnts[0].X + pnts[2].X) * transformOrigin.X - pnt.X,
                    (pnts[0].Y + pnts[2].Y) * transformOrigin.Y - pnt.Y);
                // Vector.AngleBetween returns a signed angle in degrees, so the direction of the
                // drag sets the direction of rotation.
                double dAngle = Vector.AngleBetween(v1, v2);
                double finalAngle;
                // CheckAngle may pull the candidate back or reject it, and a rejected step leaves
                // the visual as it was. This branch passes the points in pixel space, while the
                // other branch converts them back first.
                if (CheckAngle(lockedAngle + dAngle, pnts, out finalAngle))
                {
                    OnUpdateVisualEvent?.Invoke(sender, pnts, finalAngle, false);
                }
            }
            else
            {
                // For the move anchor, oneDimension stays false and ind stays -1.
                var oneDimension = false;
                int ind = -1;
                if (sender == Anchors.Move)
                {
                    // The pointer is clamped into ConstraintRect before the move is computed.
                    if (!ConstraintRect.IsEmpty)
                    {
                        pnt.X = Math.Min(Math.Max(pnt.X, ConstraintRect.Left), ConstraintRect.Right);
                        pnt.Y = Math.Min(Math.Max(pnt.Y, ConstraintRect.Top), ConstraintRect.Bottom);
                    }
                    // The shift puts point 0 at the same offset from the pointer as at press; for
                    // example, a stored offset (-5, -10), pointer (25, 20) and point 0 at (10, 10)
                    // give a shift of (10, 0).
                    Shift(pnts, lockedPnts[0].X + pnt.X - pnts[0].X, lockedPnts[0].Y + pnt.Y - pnts[0].Y, true, boundRect);
                }
                else
                {
                    // Side anchors come back as a corner index from 0 to 3 with oneDimension set;
                    // an unknown sender gives -1 and no shift.
                    ind = GetAnchorIndex(sender, out oneDimension);
                    if (ind != -1)
                    {
                        ShiftPoint(ind, pnts, lockedPnts[ind].X + pnt.X - pnts[ind].X, lockedPnts[ind].Y + pnt.Y - pnts[ind].Y, 
                            oneDimension, true, true);
                    }                    
                }
                // Square snapping and crop correction apply only to side drags; a sender that is
                // not an anchor leaves oneDimension false, so ind -1 never reaches them.
                if (UseSnapToSquare & oneDimension)
                {
                    CheckSnapToSquare(pnts, ind);
                }
                if (UseCropRect & oneDimension)
                {
                    CheckCropConstraints(pnts, ind);
                }
                // The points go back to the host's coordinate system before they are reported,
                // together with the press angle.
                TransformPoints(pnts, true);
                OnUpdateVisualEvent?.Invoke(sender, pnts, lockedAngle, oneDimension);
            }
        }

        #region normal angle

        /// <summary>
        /// Приводит угол в диапазон 0 - 360 с учетом порога нормализации
        /// </summary>
        /// <param name="angle"></param>
        /// <returns></returns>
        public static double NormalAngle(double angle, bool use45 = false)
        {
            // In C#, % keeps the sign of the dividend, so a negative input stays negative here and
            // is raised by 360 next; for example, -358 becomes 2, which is under the default
            // threshold of 3 and snaps to 0.
            angle = angle % 360.0;
            if (angle < 0.0)
            {
                angle += 360.0;
            }

            // Values just below 360 snap to 0 rather than 360. With threshold 3, 91.5 becomes 90
            // and 357.5 becomes 0; the 45-degree diagonals snap only when use45 is set.
            if (angle < NormalAngleThreshold || Math.Abs(angle - 360.0) < NormalAngleThreshold)
            {
                angle = 0.0;
            }
            else if (Math.Abs(angle - 90.0) < NormalAngleThreshold)
            {
                angle = 90.0;
            }
            else if (Math.Abs(angle - 180.0) < NormalAngleThreshold)
            {
                angle = 180.0;
            }
            else if (Math.Abs(angle - 270.0) < NormalAngleThreshold)
            {
                angle = 270.0;
            }
            else if (use45)
            {
                if (Math.Abs(angle - 45.0) < NormalAngleThreshold)
                {
                    angle = 45.0;
                }
                else if (Math.Abs(angle - 135.0) < NormalAngleThreshold)
                {
                    angle = 135.0;
                }
                else if (Math.Abs(angle - 225.0) < NormalAngleThreshold)
                {
                    angle = 225.0;
                }
                else if (Math.Abs(angle - 315.0) < NormalAngleThreshold)
                {
                    angle = 315.0;
                }
            }

            return angle;
        }

        #endregion

        #region get anchor index

        /// <summary>
        /// Maps the sender to a corner index in anchor-point order: LeftTop 0, RightTop 1,
        /// RightBottom 2, LeftBottom 3. The side anchors Left, Top, Right and Bottom first get 4 to
        /// 7, then drop by 4 with oneDimension set, so Left shares index 0 with LeftTop, Top shares
        /// 1, and so on. ShiftPoint then moves such a side along the edge from that index to the
        /// next point.
        /// </summary>
        private int GetAnchorIndex(object sender, out bool oneDimension)
        {
            oneDimension = false;
            int ind = -1;
            if (sender == Anchors.LeftTop)
            {
                ind = 0;
            }
            if (sender == Anchors.RightTop)
            {
                ind = 1;
            }
            if (sender == Anchors.RightBottom)
            {
                ind = 2;
            }
            if (sender == Anchors.LeftBottom)
            {
                ind = 3;
            }
            if (sender == Anchors.Left)
            {
                ind = 4;
            }
            if (sender == Anchors.Top)
            {
                ind = 5;
            }
            if (sender == Anchors.Right)
            {
                ind = 6;
            }
            if (sender == Anchors.Bottom)
            {
                ind = 7;
            }
            if (ind > 3)
            {
                oneDimension = true;
                ind -= 4;
            }
            return ind;
        }

        #endregion

        #region transform        
        /// <summary>
        /// Внутренняя реализация Transform
        /// </summary>
        /// <param name="transform"></param>
        /// <param name="pnts"></param>
        /// <param name="inverse">Использовать обратное преобразование</param>
        private void TransformPointsInternal(GeneralTransform transform, Point transformOrigin, Point[] pnts, bool inverse)
        {
            // A null transform leaves the points as they are. The pivot is the sum of the first
            // and third points, or of the first and second when only two are given, scaled by
            // transformOrigin; with (0.5, 0.5) that is the midpoint of the diagonal. It is
            // computed once, from the points as given, before any of them change.
            if (transform != null)
            {
                Point shiftPoint;
                if (pnts.Length > 2)
                {
                    shiftPoint = new Point((pnts[0].X + pnts[2].X) * transformOrigin.X,
                    (pnts[0].Y + pnts[2].Y) * transformOrigin.Y);
                }
                else
                {
                    shiftPoint = new Point((pnts[0].X + pnts[1].X) * transformOrigin.X,
                    (pnts[0].Y + pnts[1].Y) * transformOrigin.Y);
                }

                // The inverse maps pixel points back into the host's system, using the same pivot
                // formula on the points as given.
                if (inverse)
                {
                    transform = transform.Inverse;
                }

                // Each point is moved so the pivot sits at the origin, transformed, then moved
                // back, so the transform acts about the pivot; the points are changed in place.
                for (int i = 0; i < pnts.Length; i++)
                {
                    pnts[i].Offset(-shiftPoint.X, -shiftPoint.Y);
                    pnts[i] = transform.Transform(pnts[i]);
                    pnts[i].Offset(shiftPoint.X, shiftPoint.Y);
                }
            }
        }

        /// <summary>
        /// Преобразовать точки из системы трансформирования указанной в GetTransformEvent в пиксельные координаты и наоборот
        /// </summary>
        /// <param name="pnts"></param>
        /// <param name="inverse"></param>
        public void TransformPoints(Point[] pnts, bool inverse)
        {
            // The transform and origin are requested from the host on every call, so a change on
            // the host side takes effect at the next conversion.
            GeneralTransform transform = null;
            Point transformOrigin = new Point(0.5, 0.5);
            OnGetTransformEvent?.Invoke(out transform, out transformOrigin);
            TransformPointsInternal(transform, transformOrigin, pnts, inverse);
        }

        /// <summary>
        /// Должен проверить угол и если нужно изменить его
        /// </summary>
        /// <param name="angle">Угол на входе</param>
        /// <param name="pnts">Точки крайнего квадрата предварительно трансформированные</param>
        /// <param name="newAngle">Угол на выходе</param>
        /// <returns>false если нельзя изменить угол и выставить объект в соответствующие констрэинты</returns>
        protected virtual bool CheckAngle(double angle, Point[] pnts, out double newAngle)
        {
            // Without ConstraintRect, any angle is accepted after normalization. Otherwise the
            // anchors are rotated to the candidate angle; if any lands outside the rect, the angle
            // is pulled back by the largest overshoot, measured as an angle around the pivot, and
            // then checked again.
            newAngle = angle;

            if (ConstraintRect.IsEmpty)
            {
                newAngle = NormalAngle(angle, false);
                return true;
            }

            GeneralTransform transform = null;
            Point transformOrigin = new Point(0.5, 0.5);
            OnGetTransformEvent?.Invoke(out transform, out transformOrigin);

            // The pivot and radius come from the current pixel-space points, and the radius is the
            // pivot's distance to point 0 only.
            Point rotPnt = new Point((pnts[0].X + pnts[2].X) * transformOrigin.X,
                (pnts[0].Y + pnts[2].Y) * transformOrigin.Y);
            double radius = new Vector(pnts[0].X - rotPnt.X, pnts[0].Y - rotPnt.Y).Length;

            // для опробуемого угла получаем набор точек
            RotateTransform rotateTransfrom = new RotateTransform(angle);
            Point[] testPnts = null;
            // Fresh anchor points are rotated about their own pivot by the full candidate angle,
            // not by a step.
            OnCreateAnchorPointsEvent?.Invoke(out testPnts);
            TransformPointsInternal(rotateTransfrom, transformOrigin, testPnts, false);

            // нужно проверить на всех 8 (или 4) точек
            var checkSign = Math.Sign(angle - lockedAngle);
            // Because this starts at 0, only positive deviations returned by AngleBetween can
            // raise it.
            var maxVisAngleDev = 0.0;
            pnts = testPnts;
            for (int i = 0; i < pnts.Count(); i++)
            {
                // попали ли точки в констрейнтсы
                if (pnts[i].X < ConstraintRect.Left || pnts[i].X > ConstraintRect.Right)
                {
                    // For a point beyond the left or right edge, the vertical line at that edge is
                    // intersected with the circle the rotation moves along. The angle from the
                    // intersection to the point is how far the rotation overshoots, and which
                    // intersection is used depends on which edge was crossed.
                    var verticalLine = Math.Min(Math.Max(pnts[i].X, ConstraintRect.Left), ConstraintRect.Right);
                    var p1 = new Point(verticalLine, rotPnt.Y - radius);
                    var p2 = new Point(verticalLine, rotPnt.Y + radius);

                    Point intPnt1, intPnt2;
                    BBUtils.FindLineCircleIntersections(rotPnt.X, rotPnt.Y, radius, p1, p2, out intPnt1, out intPnt2);
                    if (pnts[i].X < ConstraintRect.Left)
                    {
                        intPnt1 = intPnt2;
                    }

                    var corrAngle = Vector.AngleBetween(new Vector(intPnt1.X - rotPnt.X, intPnt1.Y - rotPnt.Y), 
                        new Vector(pnts[i].X - rotPnt.X, pnts[i].Y - rotPnt.Y));

                    maxVisAngleDev = Math.Max(maxVisAngleDev, corrAngle);
                }
                if (pnts[i].Y < ConstraintRect.Top || pnts[i].Y > ConstraintRect.Bottom)
                {
                    // The same is done for the top and bottom edges, using a horizontal line.
                    var horizontalLine = Math.Min(Math.Max(pnts[i].Y, ConstraintRect.Top), ConstraintRect.Bottom);
                    var p1 = new Point(rotPnt.X - radius, horizontalLine);
                    var p2 = new Point(rotPnt.X + radius, horizontalLine);

                    Point intPnt1, intPnt2;
                    BBUtils.FindLineCircleIntersections(rotPnt.X, rotPnt.Y, radius, p1, p2, out intPnt1, out intPnt2);
                    if (pnts[i].Y < ConstraintRect.Top)
                    {
                        intPnt1 = intPnt2;
                    }

                    var corrAngle = Vector.AngleBetween(new Vector(intPnt1.X - rotPnt.X, intPnt1.Y - rotPnt.Y),
                        new Vector(pnts[i].X - rotPnt.X, pnts[i].Y - rotPnt.Y));

                    maxVisAngleDev = Math.Max(maxVisAngleDev, corrAngle);
                }
            }

            // For example, a step of +10 degrees from the press angle with a largest overshoot of
            // 4 degrees gives a candidate 4 degrees smaller.
            angle = angle - (maxVisAngleDev * checkSign);

            angle = NormalAngle(angle, false);
            
            // для скорректированного угла получаем набор точек
            rotateTransfrom = new RotateTransform(angle);
            testPnts = null;
            OnCreateAnchorPointsEvent?.Invoke(out testPnts);
            TransformPointsInternal(rotateTransfrom, transformOrigin, testPnts, false);
            // The corrected angle is accepted only if every rotated anchor now lies inside
            // ConstraintRect; otherwise the caller skips the update.
            for (int i = 0; i < testPnts.Count(); i++)
            {
                if (!ConstraintRect.Contains(testPnts[i]))
                {
                    return false;
                }
            }
            // The validated angle is the one reported.
            newAngle = NormalAngle(angle, false);
            return true;
        }

        #endregion

        /// <summary>
        /// Shifts a rect in a direction defined by raw movement
        /// </summary>
        /// <param name="pnts">Набор точек тяг</param>
        /// <param name="snapToGrid">Используется SnappingGrid?</param>
        /// <param name="boundRect">Если указан, то для прилипания к сетке используются его углы и центр вместо точек pnts
        /// (в координатах области рисования)</param>
        public virtual void Shift(Point[] pnts, double shiftX, double shiftY, bool snapToGrid = false, Rect? boundRect = null)
        {
            GeneralTransform transform = null;
            Point transformOrigin = new Point(0.5, 0.5);
            OnGetTransformEvent?.Invoke(out transform, out transformOrigin);

            // Reset on every snapping request; it stays null when Ctrl is held or no grid is set.
            if (snapToGrid)
            {
                LastSnappedObjects = null;
            }

            // Holding Ctrl (BBUtils.IsCtrl) turns snapping off. The checked points are the
            // anchors, or the two corners of boundRect when it is given, plus their average.
            if (!BBUtils.IsCtrl && SnappingGrid != null && snapToGrid)
            {
                var pnts2Check = pnts;
                if (boundRect != null)
                {
                    pnts2Check = new Point[] { boundRect.Value.TopLeft, boundRect.Value.BottomRight };
                }
                var avgX = pnts2Check.Sum(x => x.X) / pnts2Check.Length;
                var avgY = pnts2Check.Sum(x => x.Y) / pnts2Check.Length;
                // Union also drops duplicate points.
                pnts2Check = pnts2Check.Union(new Point[] { new Point(avgX, avgY) }).ToArray();

                var newTrgObjects = new List<BBVisualSnappingObject>();
                Nullable<double> trgX = null;
                Nullable<double> trgY = null;
                // Points are tried in order until both axes have a target, and the first point
                // that finds a line for an axis decides that axis.
                for (int i = 0; i < pnts2Check.Count() && (trgX == null || trgY == null); i++)
                {
                    var X_Absent = trgX == null;
                    var Y_Absent = trgY == null;
                    
                    // GetLines searches within SnapSize of where the point would land, and may
                    // fill trgX or trgY through ref.
                    var lns = SnappingGrid.GetLines(new Point(pnts2Check[i].X + shiftX, pnts2Check[i].Y + shiftY), SnapSize, ref trgX, ref trgY);

                    newTrgObjects.AddRange(lns);
                    
                    // Only an axis first found by this point is recalculated, so the shift puts
                    // this point exactly on the line; for example, point X 98 with grid X 100
                    // gives shiftX 2.
                    if (X_Absent && trgX != null)
                    {
                        shiftX = trgX.Value - pnts2Check[i].X;
                    }

                    if (Y_Absent && trgY != null)
                    {
                        shiftY = trgY.Value - pnts2Check[i].Y;
                    }
                }
                LastSnappedObjects = newTrgObjects.ToArray();
            }

            // Every point gets the same shift, so the shape is translated without distortion
            // before constraints apply.
            for (int i = 0; i < pnts.Count(); i++)
            {
                pnts[i].Offset(shiftX, shiftY);
            }

            if (ConstraintRect.IsEmpty)
            {
                return;
            }

            // 1) ищем min значения констрейнтов (они должны быть равны если не равны 0 или быть равным 0 хотя бы для одного)
            Point minC = new Point(0.0, 0.0);
            // minC starts at 0, so it only collects overshoot past Left and Top, as negative
            // values; for example, Left 0 with points at X -5 and 20 gives -5, and step 2 moves
            // every point 5 to the right.
            for (int i = 0; i < pnts.Count(); i++)
            {
                minC = new Point(Math.Min(minC.X, pnts[i].X - ConstraintRect.Left), Math.Min(minC.Y, pnts[i].Y - ConstraintRect.Top));
            }
            // 2) сдвигаем на эти минимальные константы
            for (int i = 0; i < pnts.Count(); i++)
            {
                pnts[i].Offset(-minC.X, -minC.Y);
            }
            // 3) ищем max значения констрейнтов (они должны быть равны если одно значение не 0 или быть равным 0 хотя бы для одного)
            Point maxC = new Point(0.0, 0.0);
            // maxC collects overshoot past Right and Bottom as positive values and moves
            // everything back; if the shape is larger than the rect, this can push points back
            // past Left or Top.
            for (int i = 0; i < pnts.Count(); i++)
            {
                maxC = new Point(Math.Max(maxC.X, pnts[i].X - ConstraintRect.Right), Math.Max(maxC.Y, pnts[i].Y - ConstraintRect.Bottom));
            }
            // 4) сдвигаем на эти максимальные константы
            for (int i = 0; i < pnts.Count(); i++)
            {
                pnts[i].Offset(-maxC.X, -maxC.Y);
            }
            // 5) доисправляем остаток отрицательных констрейнтов
            for (int i = 0; i < pnts.Count(); i++)
            {
                // Any point still at a negative coordinate is moved toward 0 on that axis by
                // ShiftPoint, which also moves its neighbors; its aspect-ratio and minimum-size
                // rules can change the exact shift.
                ShiftPoint(i, pnts, pnts[i].X < 0.0 ? -pnts[i].X : 0.0, pnts[i].Y < 0.0 ? -pnts[i].Y : 0.0, false, false);
            }
        }

        /// <summary>
        /// Вносит коррекции в перемещение с учетом возможности уменьшения до минимума, 
        /// в первую очередь этот метод нужен для того чтобы при задействованном keepAspectRatio, 
        /// можно было производить сжатие до минимальных размеров, 
        /// (первоначальный минимум — это минимум по обоим размерам (ширина и высота))
        /// </summary>        
        private void CheckPointMaxWidthHeight(Point[] pnts, int index, bool oneDimension, ref double shiftX, ref double shiftY)
        {
            // нужно сместить устанавливаемую точку
            int p1, p2, opposite;
            // With four points ordered LeftTop, RightTop, RightBottom, LeftBottom, index 0 gives
            // p1 3, p2 1 and opposite 2.
            GetOtherPoints(index, pnts.Count(), out p1, out p2, out opposite);

            var w = MinWidth;
            var h = MinHeight;

            // On corner drags with KeepAspectRatio, the minimums are raised to share the current
            // side ratio; for example, MinWidth 10, MinHeight 10 and sides of 40 by 20 (ratio 2)
            // give w 20 and h 10.
            if (KeepAspectRatio && !oneDimension)
            {
                var v1 = new Vector(pnts[1].X - pnts[0].X, pnts[1].Y - pnts[0].Y);
                var v2 = new Vector(pnts[3].X - pnts[0].X, pnts[3].Y - pnts[0].Y);
                var ar = v1.Length / v2.Length;

                if (h * ar < w)
                {
                    h = w / ar;
                }
                else
                {
                    w = h * ar;
                }
            }

            // The edge from opposite toward p1 switches between the two sides with index parity,
            // so odd indexes swap the minimums to keep each one paired with the same side.
            if (index % 2 > 0)
            {
                var temp = w;
                w = h;
                h = temp;
            }

            // рассчитываем векторизованные сдвиги сдвиги с AR
            var shiftVector = new Vector(pnts[index].X + shiftX - pnts[opposite].X, pnts[index].Y + shiftY - pnts[opposite].Y);
            // The target position, taken relative to opposite, is split into its components along
            // the two edges leaving opposite. Each component is raised to at least its minimum,
            // and the two are summed. Dragging past the opposite point gives a negative component,
            // which becomes the minimum; for example, w 10 and a component of 4 along v1 gives 10.
            var v1Vector = new Vector(pnts[p1].X - pnts[opposite].X, pnts[p1].Y - pnts[opposite].Y);
            var v1Scale = Vector.Multiply(shiftVector, v1Vector) / v1Vector.Length;
            v1Vector.Normalize();
            v1Vector = Vector.Multiply(Math.Max(w, v1Scale), v1Vector);
            var v2Vector = new Vector(pnts[p2].X - pnts[opposite].X, pnts[p2].Y - pnts[opposite].Y);
            var v2Scale = Vector.Multiply(shiftVector, v2Vector) / v2Vector.Length;
            v2Vector.Normalize();
            v2Vector = Vector.Multiply(Math.Max(h, v2Scale), v2Vector);
            // вносим коррекции
            shiftVector = Vector.Add(v1Vector, v2Vector);
            // The corrected target is turned back into a shift from the point's current position.
            shiftX = shiftVector.X + pnts[opposite].X - pnts[index].X;
            shiftY = shiftVector.Y + pnts[opposite].Y - pnts[index].Y;
        }

        /// <summary>
        /// Вносит коррекции в перемещение с учетом возможности выхода за область констрэйнтов, 
        /// коррекции производяться для всех перемещаемых точек (не только для той что мы двигаем)
        /// </summary>
        private void CheckPointConstraints(Point[] pnts, int index, int[] indexes, Rect constraints)
        {
            int p1, p2, opposite;
            GetOtherPoints(index, pnts.Count(), out p1, out p2, out opposite);
            // The dragged point is handled first, then the two neighbors passed in indexes.
            indexes = new int[] { index }.Union(indexes).ToArray();
            // 1) находясь в области constraints вообще никак обрабатывать не нужно
            // 2) если транслирующая точка за границами constraints, необходимо выравнить её относитено этой области
            // 3) но это делает вращаемую прямоугоьную область для которой ищется крайняя точка, например первая (pnts[0]) 
            // не ровной, при этом другие точки (pnts[1], pnts[2], pnts[3]) вообще раздвигаются
            // 4) рассчитываем вектор выравнивания точки перемещения pnts[index] 2), этот вектор аппроксимирует остальные
            // два вектора в другие точки pnts[p1] и pnts[p2] (прилегающие к pnts[index])
            // 5) вносим дополнительные корректировки сдвига, если это необходимо
            foreach (var i in indexes)
            {
                // 2)
                if (pnts[i].X < constraints.Left || pnts[i].X > constraints.Right ||
                    pnts[i].Y < constraints.Top || pnts[i].Y > constraints.Bottom)
                {
                    // anomX and anomY are the moves that would bring the point back to the nearest
                    // edge on each axis, and they stay 0 on an axis that is already inside.
                    var anomX = 0.0;
                    if (pnts[i].X < constraints.Left)
                    {
                        anomX = constraints.Left - pnts[i].X;
                    }
                    if (pnts[i].X > constraints.Right)
                    {
                        anomX = constraints.Right - pnts[i].X;
                    }
                    var anomY = 0.0;
                    if (pnts[i].Y < constraints.Top)
                    {
                        anomY = constraints.Top - pnts[i].Y;
                    }
                    if (pnts[i].Y > constraints.Bottom)
                    {
                        anomY = constraints.Bottom - pnts[i].Y;
                    }

                    // 4)
                    var v = new Vector(pnts[opposite].X - pnts[i].X, pnts[opposite].Y - pnts[i].Y);
                    // The correction runs along the line from the point toward the point opposite
                    // the dragged one, stretched so its projection onto the anomaly equals the
                    // anomaly length; for example, anomaly (5, 0) with unit direction (0.6, 0.8)
                    // gives sc 0.6 and a move of (5, 6.67).
                    v.Normalize();
                    var anom = new Vector(anomX, anomY);
                    var sc = 1.0;
                    if (anom.Length != 0.0)
                    {
                        sc = Vector.Multiply(v, Vector.Divide(anom, anom.Length));
                    }
                    v = Vector.Multiply(anom.Length / sc, v);
                    // 5)
                    ShiftPoint(i, pnts, v.X, v.Y, false, false);
                }
            }
        }

        /// <summary>
        /// Neighbor indexes with wrap-around over count: prev is one before, next is one after, and
        /// oppo is two after. With count 4, index 0 gives 3, 1, 2 and index 3 gives 2, 0, 1.
        /// </summary>
        private void GetOtherPoints(int index, int count, out int prev, out int next, out int oppo)
        {
            prev = index - 1;
            if (prev < 0)
            {
                prev = count + prev;
            }
            
            next = (index + 1) % count;
            
            oppo = (index + 2) % count;
        }

        /// <summary>
        /// Shifts a point in a direction defined by raw movement and index
        /// </summary>
        protected virtual void ShiftPoint(int index, Point[] pnts, double shiftX, double shiftY, bool oneDimension, bool checkConstraints, bool snapToGrid = false)
        {
            // Constraint handling is on only when it is requested and ConstraintRect is set.
            checkConstraints &= !ConstraintRect.IsEmpty;

            int p1, p2, opposite;
            GetOtherPoints(index, pnts.Count(), out p1, out p2, out opposite);

            // The dragged point's target is clamped into ConstraintRect first; the neighbors are
            // corrected after the move by CheckPointConstraints.
            if (checkConstraints)
            {
                // устанавливаемая точка
                if (pnts[index].X + shiftX < ConstraintRect.Left)
                {
                    shiftX = ConstraintRect.Left - pnts[index].X;
                }
                if (pnts[index].X + shiftX > ConstraintRect.Right)
                {
                    shiftX = ConstraintRect.Right - pnts[index].X;
                }

                if (pnts[index].Y + shiftY < ConstraintRect.Top)
                {
                    shiftY = ConstraintRect.Top - pnts[index].Y;
                }
                if (pnts[index].Y + shiftY > ConstraintRect.Bottom)
                {
                    shiftY = ConstraintRect.Bottom - pnts[index].Y;
                }
            }

            // A side drag keeps only the component along the edge from index to p2 (next), so the
            // side moves without tilting.
            if (oneDimension)
            {
                var sc = new Vector(pnts[p2].X - pnts[index].X, pnts[p2].Y - pnts[index].Y);
                sc.Normalize();
                var shiftRes = Vector.Multiply(sc, Vector.Multiply(new Vector(shiftX, shiftY), sc));
                shiftX = shiftRes.X;
                shiftY = shiftRes.Y;
            }
            else if (KeepAspectRatio)
            {
                // With KeepAspectRatio, a corner drag keeps only the component along the diagonal
                // toward opposite, so width and height scale together.
                var sc = new Vector(pnts[opposite].X - pnts[index].X, pnts[opposite].Y - pnts[index].Y);
                sc.Normalize();
                var shiftRes = Vector.Multiply(sc, Vector.Multiply(new Vector(shiftX, shiftY), sc));
                shiftX = shiftRes.X;
                shiftY = shiftRes.Y;
            }

            // When two points coincide, Normalize divides zero by zero and gives NaN; the method
            // then leaves every point unchanged.
            if (Double.IsNaN(shiftX) || Double.IsNaN(shiftY))
            {
                return;
            }

            GeneralTransform transform = null;
            Point transformOrigin = new Point(0.5, 0.5);
            OnGetTransformEvent?.Invoke(out transform, out transformOrigin);

            if (snapToGrid)
            {
                LastSnappedObjects = null;
            }
            
            // Ctrl turns snapping off, and only the dragged point's target is checked against the
            // grid.
            if (!BBUtils.IsCtrl && SnappingGrid != null && snapToGrid)
            {
                Nullable<double> trgX = null;
                Nullable<double> trgY = null;
                LastSnappedObjects = SnappingGrid.GetLines(new Point(pnts[index].X + shiftX, pnts[index].Y + shiftY), SnapSize, ref trgX, ref trgY);
                if (trgX != null || trgY != null)
                {
                    // алгоритм дополнительного выравнивания
                    if (oneDimension)
                    {
                        // Side drag: the edge direction decides the axis, so a mostly horizontal
                        // edge snaps X only and any other edge snaps Y only.
                        if (Math.Abs(pnts[p2].Y - pnts[index].Y) < Math.Abs(pnts[p2].X - pnts[index].X))
                        {
                            // выравнивание по горизонтали
                            if (trgX != null)
                            {
                                shiftX = trgX.Value - pnts[index].X;
                            }
                        }
                        else
                        {
                            // выравнивание по вертикали
                            if (trgY != null)
                            {
                                shiftY = trgY.Value - pnts[index].Y;
                            }
                        }
                    }
                    else if (KeepAspectRatio)
                    {
                        // Corner drag with aspect ratio: the snapped axis gets the extra shift to
                        // its line, and the other axis follows the diagonal's dx/dy ratio; for
                        // example, ratio 40/20 = 2, current X 103 and grid X 100 give an extra
                        // (-3, -1.5). The else branch uses trgY, which is set because at least one
                        // target was found.
                        var aRRatio = (pnts[opposite].X - pnts[index].X) / (pnts[opposite].Y - pnts[index].Y);
                        var currX = pnts[index].X + shiftX;
                        var currY = pnts[index].Y + shiftY;

                        if (trgX != null)
                        {
                            shiftX = trgX.Value - currX;
                            shiftY = shiftX / aRRatio;
                        }
                        else
                        {
                            shiftY = trgY.Value - currY;
                            shiftX = shiftY * aRRatio;
                        }

                        shiftX = currX + shiftX - pnts[index].X;
                        shiftY = currY + shiftY - pnts[index].Y;
                    }
                    else
                    {
                        // A free corner drag snaps each axis that found a line on its own.
                        if (trgX != null)
                        {
                            shiftX = trgX.Value - pnts[index].X;
                        }
                        if (trgY != null)
                        {
                            shiftY = trgY.Value - pnts[index].Y;
                        }
                    }
                }
            }

            // The minimum size is applied after snapping, so it wins over a snapped position.
            CheckPointMaxWidthHeight(pnts, index, oneDimension, ref shiftX, ref shiftY);

            // The local lockedPnts holds the two neighbor indexes and hides the field of the same
            // name. Each neighbor moves only by the part of the shift perpendicular to its edge
            // with the dragged point, which keeps a rectangle rectangular; for example, dragged
            // point (0, 0), neighbor (10, 0) and shift (3, 4) give normal (0, 1), and the neighbor
            // moves (0, 4).
            var lockedPnts = new int[] { p1, p2 };
            foreach (var i in lockedPnts)
            {
                // сдвигательный вектор
                var n = new Vector(pnts[index].Y - pnts[i].Y, pnts[i].X - pnts[index].X);
                n.Normalize();
                var m = new Vector(shiftX, shiftY);
                m = Vector.Multiply(Vector.Multiply(m, n), n);

                pnts[i].Offset(m.X, m.Y);
            }

            // The dragged point moves last, because the normals above are computed from its old
            // position.
            pnts[index].Offset(shiftX, shiftY);

            // Points pushed outside by the move are pulled back along their lines toward the
            // opposite point.
            if (checkConstraints)
            {
                CheckPointConstraints(pnts, index, lockedPnts, ConstraintRect);
            }
        }

        /// <summary>
        /// Moves pnt by the distance shift in the direction of targetPnt; a negative shift moves it
        /// away.
        /// </summary>
        private void ShiftPointTowards(ref Point pnt, Point targetPnt, double shift)
        {
            var v = new Vector((targetPnt.X - pnt.X), (targetPnt.Y - pnt.Y));
            v.Normalize();
            v = Vector.Multiply(v, shift);

            pnt.X += v.X;
            pnt.Y += v.Y;
        }

        /// <summary>
        /// Выравнивает углы в квадрат (если требуется по UseSnapToSquare)
        /// </summary>
        protected virtual void CheckSnapToSquare(Point[] pnts, int index)
        {
            // l1 is the edge from index to the next point, the edge a side drag moves along, and
            // l2 is the edge to the previous point.
            int p1, p2, opposite;
            GetOtherPoints(index, pnts.Count(), out p1, out p2, out opposite);
            var v1 = new Vector(pnts[p2].X - pnts[index].X, pnts[p2].Y - pnts[index].Y);
            var v2 = new Vector(pnts[p1].X - pnts[index].X, pnts[p1].Y - pnts[index].Y);

            var l1 = v1.Length;
            var l2 = v2.Length;

            // When the two edges differ by at most SnapSize and Ctrl is not held, the dragged
            // point moves l1 - l2 toward the next point, making them equal; for example, l1 103,
            // l2 100 and SnapSize 5 move it 3, leaving that edge at 100, while a negative
            // difference moves it away.
            if (!BBUtils.IsCtrl && Math.Abs(l1 - l2) <= SnapSize)
            {
                var v = new Vector(pnts[p2].X - pnts[index].X, pnts[p2].Y - pnts[index].Y);
                v.Normalize();
                v = Vector.Multiply(v, l1 - l2);
                var xx = v.X;
                var yy = v.Y;
                // Re-enters ShiftPoint in side mode with constraints and without grid snapping.
                ShiftPoint(index, pnts, xx, yy, true, true, false);
            }
        }

        /// <summary>
        /// Корректирует угловые точки согласно параметрам обрезки
        /// </summary>        
        protected virtual void CheckCropConstraints(Point[] pnts, int index)
        {
            // l1 and l2 are the current top and left edge lengths in pixels; initWidth and
            // initHeight are the extent of the diagonal of the host's anchor points, taken without
            // transform.
            var v1 = new Vector(pnts[1].X - pnts[0].X, pnts[1].Y - pnts[0].Y);
            var v2 = new Vector(pnts[3].X - pnts[0].X, pnts[3].Y - pnts[0].Y);
            var l1 = v1.Length;
            var l2 = v2.Length;

            Point[] initPnts = null;
            OnCreateAnchorPointsEvent?.Invoke(out initPnts);
            var initWidth = initPnts[2].X - initPnts[0].X;
            var initHeight = initPnts[2].Y - initPnts[0].Y;

            Point scale = new Point(1.0, 1.0);
            OnGetScaleEvent?.Invoke(out scale);

            Rect cropRect = Rect.Empty;
            Rect maxCropRect = Rect.Empty;
            OnGetCropRectEvent?.Invoke(out cropRect, out maxCropRect);
            // Nothing is corrected unless both crop rects are present.
            if (cropRect.IsEmpty)
            {
                BBLogLibraryCore.BBLog.Warning(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit, cropRect.IsEmpty");
                return;
            }
            if (maxCropRect.IsEmpty)
            {
                BBLogLibraryCore.BBLog.Warning(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit, maxCropRect.IsEmpty");
                return;
            }

            // index is the side index from GetAnchorIndex: 0 left, 1 top, 2 right, 3 bottom. Each
            // case converts the size change into crop units with scale, limits it by maxCropRect
            // and updates the crop rect; if the change was limited, it moves the dragged side's
            // two corners back by the excess in pixels.
            switch (index)
            {
                case 0:
                    {
                        // For example, initWidth 200, l1 260 and scale.X 2 give delta -30. With
                        // maxCropRect.X - cropRect.X at -10, corr is -10 and the crop widens by
                        // 10. Points 0 and 3 then move 40 px toward points 1 and 2, leaving the
                        // edge at 220.
                        var delta = (initWidth - l1) / scale.X;
                        var corr = Math.Max(delta, maxCropRect.X - cropRect.X);

                        cropRect = new Rect(cropRect.X + corr, cropRect.Y, cropRect.Width - corr, cropRect.Height);
                        OnUpdateCropRectEvent(cropRect);

                        delta = (corr - delta) * scale.X;
                        if (delta > 0.0)
                        {
                            ShiftPointTowards(ref pnts[0], pnts[1], delta);
                            ShiftPointTowards(ref pnts[3], pnts[2], delta);
                        }
                    }
                    return;
                case 1:
                    {
                        // The top side works the same way with heights and scale.Y, moving points
                        // 0 and 1 toward points 3 and 2.
                        var delta = (initHeight - l2) / scale.Y;
                        var corr = Math.Max(delta, maxCropRect.Y - cropRect.Y);

                        cropRect = new Rect(cropRect.X, cropRect.Y + corr, cropRect.Width, cropRect.Height - corr);
                        OnUpdateCropRectEvent(cropRect);

                        delta = (corr - delta) * scale.Y;
                        if (delta > 0.0)
                        {
                            ShiftPointTowards(ref pnts[0], pnts[3], delta);
                            ShiftPointTowards(ref pnts[1], pnts[2], delta);
                        }
                    }
                    return;
                case 2:
                    {
                        // Right side: growth is positive here and is limited by how far
                        // maxCropRect reaches past cropRect on the right; any excess makes delta
                        // negative, and points 1 and 2 move back toward points 0 and 3.
                        var delta = (l1 - initWidth) / scale.X;
                        var corr = Math.Min(delta, maxCropRect.Right - cropRect.Right);
                        cropRect = new Rect(cropRect.X, cropRect.Y, cropRect.Width + corr, cropRect.Height);
                        OnUpdateCropRectEvent(cropRect);

                        delta = (corr - delta) * scale.X;
                        if (delta < 0.0)
                        {
                            ShiftPointTowards(ref pnts[1], pnts[0], -delta);
                            ShiftPointTowards(ref pnts[2], pnts[3], -delta);
                        }
                    }
                    return;
                case 3:
                    {
                        // Bottom side: the same with heights, moving points 2 and 3 toward points
                        // 1 and 0.
                        var delta = (l2 - initHeight) / scale.Y;
                        var corr = Math.Min(delta, maxCropRect.Bottom - cropRect.Bottom);

                        cropRect = new Rect(cropRect.X, cropRect.Y, cropRect.Width, cropRect.Height + corr);
                        OnUpdateCropRectEvent(cropRect);

                        delta = (corr - delta) * scale.Y;
                        if (delta < 0.0)
                        {
                            ShiftPointTowards(ref pnts[2], pnts[1], -delta);
                            ShiftPointTowards(ref pnts[3], pnts[0], -delta);
                        }
                    }
                    return;
            }
        }
    }
}
