// Stands in for MaterialDesignThemes.Wpf.PopupBox: a toggle showing ToggleContent that opens a popup
// with PopupContent below it (template in Themes/Generic.xaml). A click outside closes the popup;
// unless StaysOpen, so does a click inside it.
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;

namespace MaterialDesignThemes.Wpf
{
    [ContentProperty("PopupContent")]
    [TemplatePart(Name = "PART_Toggle", Type = typeof(UIElement))]
    [TemplatePart(Name = "PART_PopupContent", Type = typeof(UIElement))]
    public class PopupBox : Control
    {
        public static readonly DependencyProperty ToggleContentProperty =
            DependencyProperty.Register("ToggleContent", typeof(object), typeof(PopupBox), new PropertyMetadata(null, LogicalContentChanged));

        public static readonly DependencyProperty PopupContentProperty =
            DependencyProperty.Register("PopupContent", typeof(object), typeof(PopupBox), new PropertyMetadata(null, LogicalContentChanged));

        public static readonly DependencyProperty IsPopupOpenProperty =
            DependencyProperty.Register("IsPopupOpen", typeof(bool), typeof(PopupBox),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((PopupBox)d).OnIsPopupOpenChanged((bool)e.NewValue)));

        public static readonly DependencyProperty StaysOpenProperty =
            DependencyProperty.Register("StaysOpen", typeof(bool), typeof(PopupBox), new PropertyMetadata(false));

        public static readonly RoutedEvent OpenedEvent =
            EventManager.RegisterRoutedEvent("Opened", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(PopupBox));

        private UIElement toggle;

        static PopupBox()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(PopupBox), new FrameworkPropertyMetadata(typeof(PopupBox)));
        }

        public object ToggleContent { get { return GetValue(ToggleContentProperty); } set { SetValue(ToggleContentProperty, value); } }
        public object PopupContent { get { return GetValue(PopupContentProperty); } set { SetValue(PopupContentProperty, value); } }
        public bool IsPopupOpen { get { return (bool)GetValue(IsPopupOpenProperty); } set { SetValue(IsPopupOpenProperty, value); } }
        public bool StaysOpen { get { return (bool)GetValue(StaysOpenProperty); } set { SetValue(StaysOpenProperty, value); } }

        public event RoutedEventHandler Opened
        {
            add { AddHandler(OpenedEvent, value); }
            remove { RemoveHandler(OpenedEvent, value); }
        }

        // Both contents are logical children, so names and ElementName bindings in them resolve
        // in the window that declares them.
        private static void LogicalContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var box = (PopupBox)d;
            box.RemoveLogicalChild(e.OldValue);
            box.AddLogicalChild(e.NewValue);
        }

        protected override IEnumerator LogicalChildren
        {
            get { return new List<object> { ToggleContent, PopupContent }.FindAll(x => x != null).GetEnumerator(); }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            toggle = GetTemplateChild("PART_Toggle") as UIElement;
            if (GetTemplateChild("PART_PopupContent") is UIElement content)
                content.AddHandler(MouseLeftButtonUpEvent, new MouseButtonEventHandler((s, e) => { if (!StaysOpen) IsPopupOpen = false; }), true);
        }

        private void OnIsPopupOpenChanged(bool open)
        {
            // While open, the toggle ignores the mouse: the click outside that closes the popup
            // must not open it again.
            if (toggle != null)
                toggle.IsHitTestVisible = !open;
            // Only opening raises an event in this stub; MaterialDesign's PopupBox also raises
            // Closed when the popup closes.
            if (open)
                RaiseEvent(new RoutedEventArgs(OpenedEvent, this));
        }
    }
}
