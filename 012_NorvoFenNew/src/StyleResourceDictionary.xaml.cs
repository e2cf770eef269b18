/*
 * Holds the code-behind for several WPF ResourceDictionary classes whose private handlers adjust
 * focus, keyboard input, selection and tooltip arrows. Button clicks and toggle unchecks queue
 * focus changes on the dispatcher, so they run after the current event finishes. Text box handlers
 * let read-only boxes keep caret movement and copying while blocking edits and selection. Tooltip
 * handlers reset the popup width and pick an arrow side by comparing the corner positions of the
 * tooltip and its target. Popup_Loaded routes a Popup's Opened event into the same placement code.
 */
using PrideVex;
using BBLogLibraryCore;
using FBThirdPartyToolkit;
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace NorvoFenNew
{
    public partial class StyleButtonResourceDictionary : ResourceDictionary
    {
        /// <summary>
        /// InitializeComponent loads the compiled markup for this dictionary; without it the
        /// dictionary stays empty.
        /// </summary>
        public StyleButtonResourceDictionary()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Acts only when the sender has FBButton's ClearFocusOnClick set. BeginInvoke queues the
        /// clear, so it runs after the click has finished routing rather than during it.
        /// </summary>
        private void ClickHandler(object sender, RoutedEventArgs e)
        {
            if (Application.Current != null && FBButton.GetClearFocusOnClick(sender as DependencyObject))
            {
                Application.Current.Dispatcher.BeginInvoke(
                    new Action(() => 
                    {
                        BBUtils.ClearFocus(sender as FrameworkElement);
                    }));
            }
        }
    }


    public partial class StyleTextBoxResourceDictionary : ResourceDictionary
    {
        public StyleTextBoxResourceDictionary()
        {
            InitializeComponent();
        }

        /// <summary>
        /// For boxes flagged IsReadOnlyButCursor, the arrow keys, Home, End, PageUp and PageDown
        /// pass through, as do Ctrl+A and Ctrl+C. Every other key is marked handled, so Backspace
        /// or Ctrl+V never reaches the box.
        /// </summary>
        private void PreviewKeyDownHandler(object sender, KeyEventArgs e)
        {
            if (FBTextBox.GetIsReadOnlyButCursor(sender as DependencyObject))
            {
                if (e.Key != Key.Left && e.Key != Key.Right && e.Key != Key.Up && e.Key != Key.Down && e.Key != Key.Home && e.Key != Key.End && e.Key != Key.PageDown && e.Key != Key.PageUp)
                {
                    // The modifier test only checks that the Control bit is set, so Ctrl+Shift+C
                    // passes too. A plain C without Control falls through and is swallowed.
                    if ((e.Key == Key.A || e.Key == Key.C) && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                    {
                        return;
                    }
                }
                else
                {
                    return;
                }

                e.Handled = true;
            }
        }

        /// <summary>
        /// Collapses any selection in a read-only TextBox to zero length, so the caret can move but
        /// no text is ever highlighted. A sender that is not a TextBox is ignored. Setting
        /// SelectionLength raises this event again; the non-zero check makes that nested call do
        /// nothing more.
        /// </summary>
        private void SelectionChangedHandler(object sender, RoutedEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            if (textBox?.IsReadOnly == true)
            {
                if (textBox.SelectionLength != 0)
                {
                    textBox.SelectionLength = 0;
                }

                e.Handled = true;
            }
        }

    }


    public partial class StyleToggleButtonResourceDictionary : ResourceDictionary
    {
        public StyleToggleButtonResourceDictionary()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The window is looked up immediately, while the sender is still available. The deferred
        /// action clears the window's logical focus and focuses the window itself, or drops
        /// keyboard focus entirely when no visible window was found.
        /// </summary>
        private void UncheckedHandler(object sender, RoutedEventArgs e)
        {
            var parentWindow = Window.GetWindow(sender as FrameworkElement);
            Application.Current.Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    if (parentWindow != null && parentWindow.IsVisible == true)
                    {
                        FocusManager.SetFocusedElement(parentWindow, null);
                        Keyboard.Focus(parentWindow);
                    }
                    else
                    {
                        Keyboard.ClearFocus();
                    }
                }));
        }
    }


    public partial class StyleToolTipResourceDictionary : ResourceDictionary
    {
        public StyleToolTipResourceDictionary()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Treats the ToolTip's parent as its Popup and resets MinWidth to 0, so the popup can
        /// shrink to the tooltip's content.
        /// </summary>
        private void LoadedHandler(object sender, RoutedEventArgs e)
        {
            var popup = (sender as ToolTip).Parent as Popup;
            popup.MinWidth = 0;
        }

        /// <summary>
        /// Accepts either a ToolTip or a Popup whose Child is a ContentControl; any other sender is
        /// only logged as an error.
        /// </summary>
        private void OpenedHandler(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            ContentControl toolTip = sender as ToolTip;

            if (toolTip == null)
            {
                toolTip = (sender as Popup)?.Child as ContentControl;

                if (toolTip != null)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Popup control with ContentControl");
                }
            }
            else
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "ToolTip control");
            }

            if (toolTip != null)
            {
                var targetObject = sender is ToolTip ? (sender as ToolTip).PlacementTarget : (sender as Popup).PlacementTarget;
                var verticalOffset = sender is ToolTip ? (sender as ToolTip).VerticalOffset : (sender as Popup).VerticalOffset;
                var horizontalOffset = sender is ToolTip ? (sender as ToolTip).HorizontalOffset : (sender as Popup).HorizontalOffset;

                FBToolTipArrowPlacement placement = FBToolTipArrowPlacement.Left;
                // adjust is the tooltip's bottom-right corner in target coordinates. For example,
                // with verticalOffset 10 the threshold is -5, and a corner Y of -12 gives Top.
                // With a corner Y of 30 the X test runs next: with horizontalOffset 0 and X of 3,
                // the result is Right.
                Point adjust = toolTip.TranslatePoint(new Point(toolTip.ActualWidth, toolTip.ActualHeight), targetObject);
                BBLog.Info(MethodBase.GetCurrentMethod(), "Target: {0}, name: {1}, vo: {2}, ho: {3}, adjust: {4}", targetObject, (targetObject as FrameworkElement)?.Name,
                    verticalOffset, horizontalOffset, adjust);
                if (adjust.Y <= -verticalOffset + 5)
                {
                    placement = FBToolTipArrowPlacement.Top;
                }
                else if (adjust.X <= -horizontalOffset + 5)
                {
                    placement = FBToolTipArrowPlacement.Right;
                }
                else if (targetObject is FrameworkElement)
                {
                    // This test measures the other way, taking the target's top-right corner in
                    // tooltip coordinates. If that X is at or below -horizontalOffset+5, the
                    // result is Bottom; otherwise Left stays. The 5 is a tolerance.
                    adjust = (targetObject as FrameworkElement).TranslatePoint(new Point((targetObject as FrameworkElement).ActualWidth, 0), toolTip);
                    if (adjust.X <= -horizontalOffset + 5)
                    {
                        placement = FBToolTipArrowPlacement.Bottom;
                    }
                }

                BBLog.Info(MethodBase.GetCurrentMethod(), "Set arrow placement: {0}", placement);
                // The chosen side is stored as an FBToolTip attached value on the content control.
                FBToolTip.SetArrowPlacement(toolTip, placement);
            }
            else
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "Not a compatible control");
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void Popup_Loaded(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            (sender as Popup).Opened += (snd, evt) =>
            {
                OpenedHandler(sender, null);
            };
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

    }


    public partial class StylePasswordBoxResourceDictionary : ResourceDictionary
    {
    }

}
