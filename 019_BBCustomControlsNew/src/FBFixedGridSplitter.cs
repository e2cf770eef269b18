/*
 * Extends GridSplitter so that a fixed-size row or column beside a star-sized one ends the drag
 * with a pixel size again. Static class handlers forward the thumb drag events to instance
 * methods. On drag start, InitData finds the parent grid and the two definitions around the
 * splitter, resolving Auto direction and BasedOnAlignment behaviour from alignment and size. If
 * exactly one of the two is star-sized, both are switched to star lengths equal to their current
 * pixel sizes. On drag completion, the originally fixed definition gets an absolute pixel length
 * again, so it keeps that size when the grid resizes later.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace BBCustomControlsNew
{
    public class FBFixedGridSplitter : GridSplitter
    {
        static FBFixedGridSplitter()
        {
            //overwrite these non-virtual events
            EventManager.RegisterClassHandler(typeof(FBFixedGridSplitter), Thumb.DragCompletedEvent, new DragCompletedEventHandler(OnDragCompleted));
            EventManager.RegisterClassHandler(typeof(FBFixedGridSplitter), Thumb.DragStartedEvent, new DragStartedEventHandler(OnDragStarted));
            EventManager.RegisterClassHandler(typeof(FBFixedGridSplitter), Thumb.DragDeltaEvent, new DragDeltaEventHandler(OnDragDelta));
        }

        /// <summary>
        /// Class handlers receive the splitter instance as sender, so the cast holds. Each static
        /// handler only forwards to the instance method of the same name.
        /// </summary>
        private static void OnDragStarted(object sender, DragStartedEventArgs e)
        {
            FBFixedGridSplitter gridSplitter = (FBFixedGridSplitter)sender;
            gridSplitter.OnDragStarted(e);
        }
        private static void OnDragCompleted(object sender, DragCompletedEventArgs e)
        {
            var gridSplitter = (FBFixedGridSplitter)sender;
            gridSplitter.OnDragCompleted(e);
        }
        private static void OnDragDelta(object sender, DragDeltaEventArgs e)
        {
            var gridSplitter = (FBFixedGridSplitter)sender;
            gridSplitter.OnDragDelta(e);
        }

        /// <summary>
        /// The definition that was not star-sized at drag start. It is non-null only between a
        /// converting drag start and the following drag completion.
        /// </summary>
        private System.Windows.Controls.DefinitionBase definitionTarget;
        private Grid grid;
        private int splitterIndex;
        private int index1;
        private int index2;

        private void OnDragStarted(DragStartedEventArgs e)
        {
            if (!this.InitData())
            {
                return;
            }
            // When both or neither definition is star-sized, nothing is converted and
            // definitionTarget stays null, so drag completion does nothing.
            bool star1 = IsStar(this.definition1);
            bool star2 = IsStar(this.definition2);
            if (star1 && star2)
            {
                return;
            }
            if (star1 || star2)
            {
                // Example: a 200-pixel column beside a star column rendered at 600 pixels becomes
                // 200* next to 600*, keeping their rendered 1 to 3 ratio as star weights.
                this.definitionTarget = !star1 ? this.definition1 : this.definition2;
                DefinitionBase anotherDefinition = star1 ? this.definition1 : this.definition2;
                SetDefinitionLength(this.definitionTarget, new GridLength(GetDefinitionLength(this.definitionTarget), GridUnitType.Star));
                SetDefinitionLength(anotherDefinition, new GridLength(GetDefinitionLength(anotherDefinition), GridUnitType.Star));
            }
        }

        private void OnDragCompleted(DragCompletedEventArgs e)
        {
            if (this.definitionTarget != null)
            {
                // Only the originally fixed definition becomes absolute again, at its rendered
                // size after the drag, for example 250 pixels. The other definition keeps the star
                // weight it was given at drag start.
                SetDefinitionLength(this.definitionTarget, new GridLength(GetDefinitionLength(this.definitionTarget)));
                this.definitionTarget = null;
            }
        }

        private void OnDragDelta(DragDeltaEventArgs e)
        {
            return;
        }

        private GridResizeDirection _resizeDirection;

        private GridResizeBehavior _resizeBehavior;

        /// <summary>
        /// Resolves Auto as follows: a splitter not stretched horizontally resizes columns;
        /// otherwise one not stretched vertically resizes rows; otherwise a splitter no wider than
        /// it is tall resizes columns.
        /// </summary>
        private GridResizeDirection GetEffectiveResizeDirection()
        {
            GridResizeDirection result = this.ResizeDirection;
            if (result == GridResizeDirection.Auto)
            {
                if (this.HorizontalAlignment != HorizontalAlignment.Stretch)
                {
                    result = GridResizeDirection.Columns;
                }
                else if (this.VerticalAlignment != VerticalAlignment.Stretch)
                {
                    result = GridResizeDirection.Rows;
                }
                else if (this.ActualWidth <= this.ActualHeight)
                {
                    result = GridResizeDirection.Columns;
                }
                else
                {
                    result = GridResizeDirection.Rows;
                }
            }
            return result;
        }
        /// <summary>
        /// For a column splitter, Left alignment resizes the previous column and its own, Right
        /// alignment its own and the next, and any other alignment the previous and the next.
        /// </summary>
        private GridResizeBehavior GetEffectiveResizeBehavior(GridResizeDirection direction)
        {
            GridResizeBehavior result = this.ResizeBehavior;
            if (result == GridResizeBehavior.BasedOnAlignment)
            {
                if (direction == GridResizeDirection.Columns)
                {
                    switch (this.HorizontalAlignment)
                    {
                        case HorizontalAlignment.Left: result = GridResizeBehavior.PreviousAndCurrent; break;
                        case HorizontalAlignment.Right: result = GridResizeBehavior.CurrentAndNext; break;
                        default: result = GridResizeBehavior.PreviousAndNext; break;
                    }
                }
                else
                {
                    switch (this.VerticalAlignment)
                    {
                        case VerticalAlignment.Top: result = GridResizeBehavior.PreviousAndCurrent; break;
                        case VerticalAlignment.Bottom: result = GridResizeBehavior.CurrentAndNext; break;
                        default: result = GridResizeBehavior.PreviousAndNext; break;
                    }
                }
            }
            return result;
        }
        private static DefinitionBase GetGridDefinition(Grid grid, int index, GridResizeDirection direction)
        {
            if (direction == GridResizeDirection.Columns)
            {
                return grid.ColumnDefinitions[index];
            }
            return grid.RowDefinitions[index];
        }
        /// <summary>
        /// Any definition that is not a ColumnDefinition is cast to RowDefinition.
        /// </summary>
        private static bool IsStar(System.Windows.Controls.DefinitionBase definition)
        {
            if (definition is ColumnDefinition)
            {
                return ((ColumnDefinition)definition).Width.IsStar;
            }
            return ((RowDefinition)definition).Height.IsStar;
        }
        /// <summary>
        /// Returns the rendered pixel size rather than the declared length; both the star
        /// conversion and the pixel conversion rely on this.
        /// </summary>
        private static double GetDefinitionLength(System.Windows.Controls.DefinitionBase definition)
        {
            if (definition is ColumnDefinition)
                return ((ColumnDefinition)definition).ActualWidth;
            return ((RowDefinition)definition).ActualHeight;
        }
        private static void SetDefinitionLength(System.Windows.Controls.DefinitionBase definition, GridLength length)
        {
            DependencyProperty property = (definition is ColumnDefinition) ? ColumnDefinition.WidthProperty : RowDefinition.HeightProperty;
            definition.SetValue(property, length);
        }
        private static void SetDefinitionMaxLength(System.Windows.Controls.DefinitionBase definition, double length)
        {
            DependencyProperty property = (definition is ColumnDefinition) ? ColumnDefinition.MaxWidthProperty : RowDefinition.MaxHeightProperty;
            definition.SetValue(property, length);
        }

        private System.Windows.Controls.DefinitionBase definition1;
        private System.Windows.Controls.DefinitionBase definition2;

        /// <summary>
        /// Fails when the parent is not a Grid, when the splitter spans more than one row or
        /// column, or when a neighbour index falls outside the definitions.
        /// </summary>
        private bool InitData()
        {
            this.grid = (this.Parent as Grid);
            if (this.grid == null)
            {
                return false;
            }
            this._resizeDirection = this.GetEffectiveResizeDirection();
            this._resizeBehavior = this.GetEffectiveResizeBehavior(this._resizeDirection);
            int num = (int)this.GetValue(this._resizeDirection == GridResizeDirection.Columns ? Grid.ColumnSpanProperty : Grid.RowSpanProperty);
            if (num == 1)
            {
                this.splitterIndex = (int)this.GetValue(this._resizeDirection == GridResizeDirection.Columns ? Grid.ColumnProperty : Grid.RowProperty);
                switch (this._resizeBehavior)
                {
                    // Example: a column splitter in column 2 with PreviousAndNext gives indices 1
                    // and 3, which needs at least four column definitions. In column 0 with
                    // PreviousAndCurrent, index1 is -1, so the check below fails.
                    case GridResizeBehavior.CurrentAndNext: this.index1 = this.splitterIndex; this.index2 = this.splitterIndex + 1; break;
                    case GridResizeBehavior.PreviousAndCurrent: this.index1 = this.splitterIndex - 1; this.index2 = this.splitterIndex; break;
                    default: this.index1 = this.splitterIndex - 1; this.index2 = this.splitterIndex + 1; break;
                }
                int definitionCount = (this._resizeDirection == GridResizeDirection.Columns) ? this.grid.ColumnDefinitions.Count : this.grid.RowDefinitions.Count;
                if (this.index1 >= 0 && this.index2 < definitionCount)
                {
                    this.definition1 = FBFixedGridSplitter.GetGridDefinition(this.grid, this.index1, this._resizeDirection);
                    this.definition2 = FBFixedGridSplitter.GetGridDefinition(this.grid, this.index2, this._resizeDirection);
                    return true;
                }
            }
            return false;
        }

    }
}
