// Stands in for the maker's FBThirdPartyToolkit attached properties (FBButton, FBTextBox, FBToolTip,
// FBWindow): plain values that the styles' code-behind and templates read.
using System.Windows;
using System.Windows.Media;

namespace FBThirdPartyToolkit
{
    public static class FBButton
    {
        /// <summary>Asks the button style to clear keyboard focus after a click.</summary>
        public static readonly DependencyProperty ClearFocusOnClickProperty =
            DependencyProperty.RegisterAttached("ClearFocusOnClick", typeof(bool), typeof(FBButton), new PropertyMetadata(false));

        public static bool GetClearFocusOnClick(DependencyObject obj) { return obj != null && (bool)obj.GetValue(ClearFocusOnClickProperty); }
        public static void SetClearFocusOnClick(DependencyObject obj, bool value) { obj.SetValue(ClearFocusOnClickProperty, value); }

        /// <summary>Background a button template shows while the button is pressed.</summary>
        public static readonly DependencyProperty PressedBackgroundProperty =
            DependencyProperty.RegisterAttached("PressedBackground", typeof(Brush), typeof(FBButton), new PropertyMetadata(null));

        public static Brush GetPressedBackground(DependencyObject obj) { return (Brush)obj.GetValue(PressedBackgroundProperty); }
        public static void SetPressedBackground(DependencyObject obj, Brush value) { obj.SetValue(PressedBackgroundProperty, value); }
    }

    public static class FBTextBox
    {
        /// <summary>A text box that can't be edited but still shows a caret and lets text be selected and copied.</summary>
        public static readonly DependencyProperty IsReadOnlyButCursorProperty =
            DependencyProperty.RegisterAttached("IsReadOnlyButCursor", typeof(bool), typeof(FBTextBox), new PropertyMetadata(false));

        public static bool GetIsReadOnlyButCursor(DependencyObject obj) { return obj != null && (bool)obj.GetValue(IsReadOnlyButCursorProperty); }
        public static void SetIsReadOnlyButCursor(DependencyObject obj, bool value) { obj.SetValue(IsReadOnlyButCursorProperty, value); }
    }

    /// <summary>Side of the tooltip on which its arrow points at the target.</summary>
    public enum FBToolTipArrowPlacement
    {
        Left,
        Top,
        Right,
        Bottom
    }

    public static class FBToolTip
    {
        public static readonly DependencyProperty ArrowPlacementProperty =
            DependencyProperty.RegisterAttached("ArrowPlacement", typeof(FBToolTipArrowPlacement), typeof(FBToolTip), new PropertyMetadata(FBToolTipArrowPlacement.Left));

        public static FBToolTipArrowPlacement GetArrowPlacement(DependencyObject obj) { return (FBToolTipArrowPlacement)obj.GetValue(ArrowPlacementProperty); }
        public static void SetArrowPlacement(DependencyObject obj, FBToolTipArrowPlacement value) { obj.SetValue(ArrowPlacementProperty, value); }
    }

    public static class FBWindow
    {
        /// <summary>Set on a window while one of its modal dialogs is shown, so its template can dim it.</summary>
        public static readonly DependencyProperty ModalDialogVisibleProperty =
            DependencyProperty.RegisterAttached("ModalDialogVisible", typeof(bool), typeof(FBWindow), new PropertyMetadata(false));

        public static bool GetModalDialogVisible(Window obj) { return (bool)obj.GetValue(ModalDialogVisibleProperty); }
        public static void SetModalDialogVisible(Window obj, bool value) { obj.SetValue(ModalDialogVisibleProperty, value); }
    }
}
