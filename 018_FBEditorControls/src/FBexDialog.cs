/*
 * Dialog controls that report their lifecycle through one bubbling routed Action event, driven by
 * Visibility. A dialog starts collapsed. Showing it raises Show and places it through
 * UpdateMargins. Hiding it from outside raises Cancel, while OnAction hides it and raises the kind
 * it is given instead. FBexDialog places itself to the left of the timeline scale buttons and
 * records the size it was placed with.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace FBEditorControls
{
    public class FBexDialogBase : UserControl
    {
        private bool marginsUpdated = false;
        public static readonly RoutedEvent ActionEvent = EventManager.RegisterRoutedEvent("Action", RoutingStrategy.Bubble, typeof(FBexDialogEventHandler), typeof(FBexDialogBase));

        /// <summary>
        /// Set only while OnAction runs, so the collapse that OnAction causes does not also raise
        /// Cancel.
        /// </summary>
        private bool processAction = false;
        protected void RaiseSideDialogEvent(FBexDialogEventKind kind, object customFormEvent = null, object customFormData = null)
        {
            FBexDialogEventArgs args = new FBexDialogEventArgs(FBexDialogBase.ActionEvent, kind, customFormEvent, customFormData);
            this.RaiseEvent(args);
        }

        public delegate void FBexDialogEventHandler(object sender, FBexDialogEventArgs e);

        public event FBexDialogEventHandler Action
        {
            add { AddHandler(ActionEvent, value); }
            remove { RemoveHandler(ActionEvent, value); }
        }

        static FBexDialogBase()
        {
            // Makes Collapsed the default Visibility for this type and its subclasses, and hooks
            // the callback that raises the events.
            FrameworkPropertyMetadata md = new FrameworkPropertyMetadata(Visibility.Collapsed, VisibilityChanged);
            UIElement.VisibilityProperty.OverrideMetadata(typeof(FBexDialogBase), md);
        }

        public double lastWidth { get; protected set; }
        public double lastHeight { get; protected set; }

        private static void VisibilityChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            //Отправляем событие
            FBexDialogBase control = d as FBexDialogBase;
            if (!control.processAction)
            {
                if ((Visibility)e.NewValue == Visibility.Visible)
                {
                    control.RaiseSideDialogEvent(FBexDialogEventKind.Show);
                    // If a caller already placed the dialog with its own arguments before showing
                    // it, that placement is kept; otherwise the default placement is used.
                    if (!control.marginsUpdated)
                        control.UpdateMargins();
                }
                else
                    control.RaiseSideDialogEvent(FBexDialogEventKind.Cancel);
            }

            // Reset on each hide so that the next show is placed again.
            if ((Visibility)e.NewValue != Visibility.Visible)
                control.marginsUpdated = false;
        }

        /// <summary>
        /// Центрирует диалоговое окно и выравнивает по слоям
        /// </summary>
        public virtual void UpdateMargins(FBexDialogBase AlignOverControl = null, bool CenterOnSelection = false)
        {
            marginsUpdated = true;
        }
		/// <summary>
		/// Обработать стандартные действия диалога (OK, Cancel, Apply). 
		/// Скрыть диалог и отправить событие в родительский контрол.
		/// </summary>
		/// <param name="kind"></param>
		protected void OnAction(FBexDialogEventKind kind)
        {
            // The flag must be set before collapsing, because the Visibility setter runs
            // VisibilityChanged synchronously.
            processAction = true;
            this.Visibility = Visibility.Collapsed;
            RaiseSideDialogEvent(kind);
            processAction = false;
        }
    }

    public class FBexDialog : FBexDialogBase
    {
        public Point GetCenterBottomPoint()
        {
            return this.PointToScreen(new Point(this.lastWidth / 2, this.lastHeight));
        }

        public override void UpdateMargins(FBexDialogBase AlignOverControl = null, bool CenterOnSelection = false)
        {
            base.UpdateMargins();
            VideoEditor editor = this.DataContext as VideoEditor;

            // Before the first layout pass ActualWidth is 0, so the control is measured and
            // arranged at its desired size to get a usable width.
            if (this.ActualWidth == 0)
            {
                this.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
                this.Arrange(new Rect(0, 0, this.DesiredSize.Width, this.DesiredSize.Height));
            }

            double dialogCenterX;
            // This is the top-left corner of the timeline scale-decrease button in editor
            // coordinates; its X is the right-hand limit for the dialog.
            Point toolbarLeftLT = editor.btnTimelineScaleDecrease.TranslatePoint(new Point(0, 0), editor);
            if (AlignOverControl == null)
            {
                if (CenterOnSelection && editor.timeline.SelectionUIWidth > 0)
                {
                    dialogCenterX = editor.timeline.SelectionUILeft + editor.timeline.SelectionUIWidth / 2;
                }
                else
                {
                    dialogCenterX = toolbarLeftLT.X - this.ActualWidth / 2;
                }
            }
            else
            {
                dialogCenterX = AlignOverControl.Margin.Left + AlignOverControl.lastWidth / 2;
            }
            // The left edge is kept between 0 and 12 px to the left of that button. For example,
            // with a button X of 800 and a width of 200, the default center of 700 gives 600,
            // which is capped to 588; a selection centred at 50 gives -50, which is raised to 0.
            double newMarginLeft = Math.Min(toolbarLeftLT.X - this.ActualWidth - 12, Math.Max(0, dialogCenterX - this.ActualWidth / 2));
            this.Margin = new Thickness(newMarginLeft, 0, 0, (3 - editor.gridToolBar.ActualHeight));
            // These are recorded so that GetCenterBottomPoint, and dialogs aligned over this one,
            // use the placed size rather than a later layout.
            this.lastWidth = this.ActualWidth;      //последние расчитанные (обновленные в UpdateMargins) размеры 
            this.lastHeight = this.ActualHeight;

        }


    }
}
