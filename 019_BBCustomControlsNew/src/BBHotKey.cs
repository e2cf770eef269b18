/*
 * Records a hotkey in a text box instead of text. Key presses and mouse buttons are turned into a
 * BBKeyGesture stored in the Value dependency property, and the box displays that gesture as
 * upper-case text. Key-down and mouse-down events are swallowed and passed to SetValue(int). That
 * method drops bare modifier keys, clears the value on a bare Delete, and chooses between a
 * modifier combination, a key alone or an empty gesture. Key-up and every change of Value rewrite
 * the displayed text; changes made through the Value setter also raise ValueChanged.
 */
using PrideVex;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace BBCustomControlsNew
{
    public class BBHotKey : TextBox
    {
        public BBHotKey()
        {
            // The transparent caret and zero selection opacity make the box look like a display
            // while it can still take focus. These members go through base because the same names
            // are hidden below.
            base.TextWrapping = TextWrapping.NoWrap;
            base.CaretBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00FFFFFF"));
            base.SelectionOpacity = 0;
            this.Value = new BBKeyGesture();
        }

        /// <summary>
        /// These new members are plain auto-properties. Assigning them through a BBHotKey reference
        /// does not change the underlying TextBox.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public new string Text { get; set; }
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public new TextWrapping TextWrapping { get; set; }
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public new Brush CaretBrush { get; set; }
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public new double SelectionOpacity { get; set; }

        /// <summary>
        /// Keys currently held down. A key is added on its first key-down and removed on key-up, so
        /// auto-repeat key-downs are ignored.
        /// </summary>
        private System.Collections.Generic.List<System.Windows.Input.Key> lockedKeys = new System.Collections.Generic.List<Key>();
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            Key realKey = e.Key == Key.System ? e.SystemKey : e.Key;
            // Tab, Shift+Tab and Shift pressed as the only modifier stay unhandled so that focus
            // can still move to other controls.
            if (realKey == Key.Tab && (Keyboard.Modifiers == ModifierKeys.None || Keyboard.Modifiers == ModifierKeys.Shift))
                return;
            if ((realKey == Key.LeftShift || realKey == Key.RightShift) && Keyboard.Modifiers == ModifierKeys.Shift)
                return;

            e.Handled = true;
            if (lockedKeys.Contains(realKey))
                return;
            lockedKeys.Add(realKey);
            this.SetValue(KeyInterop.VirtualKeyFromKey(realKey));
        }
        protected override void OnPreviewKeyUp(KeyEventArgs e)
        {
            // PrintScreen is recorded on release. Every release also rewrites the text from Value,
            // replacing any modifier prefix shown while keys were held.
            if (e.Key == Key.Snapshot)
                this.SetValue(KeyInterop.VirtualKeyFromKey(e.Key));
            e.Handled = true;
            this.SetHotKeyText();
            lockedKeys.Remove(e.Key == Key.System ? e.SystemKey : e.Key);
        }
        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
            // Only the right button passes through unhandled. Left, middle and all other buttons
            // are captured as the hotkey.
            if (e.ChangedButton == MouseButton.Left && false || e.ChangedButton == MouseButton.Right)
            { return; }
            else
            { e.Handled = true; }
            int vkey = BBKeyGesture.MouseButtonToVirtualKey(e.ChangedButton);
            this.SetValue(vkey);
        }

        private bool IsModifierKey(int vkey)
        {
            bool isKey = false;
            if (vkey == KeyInterop.VirtualKeyFromKey(Key.LeftShift))
                isKey = true;
            if (vkey == KeyInterop.VirtualKeyFromKey(Key.RightShift))
                isKey = true;
            if (vkey == KeyInterop.VirtualKeyFromKey(Key.LeftCtrl))
                isKey = true;
            if (vkey == KeyInterop.VirtualKeyFromKey(Key.RightCtrl))
                isKey = true;
            if (vkey == KeyInterop.VirtualKeyFromKey(Key.LeftAlt))
                isKey = true;
            if (vkey == KeyInterop.VirtualKeyFromKey(Key.RightAlt))
                isKey = true;
            if (vkey == KeyInterop.VirtualKeyFromKey(Key.LWin))
                isKey = true;
            if (vkey == KeyInterop.VirtualKeyFromKey(Key.RWin))
                isKey = true;
            return isKey;
        }
        /// <summary>
        /// Overloads DependencyObject.SetValue with an int parameter. The Value setter still calls
        /// the DependencyObject version. Keyboard.Modifiers is read live at each check.
        /// </summary>
        private void SetValue(int vkey)
        {
            try
            {
                if (this.IsModifierKey(vkey))
                {
                    vkey = 0;
                }
                if (Keyboard.Modifiers == ModifierKeys.None && KeyInterop.KeyFromVirtualKey(vkey) == Key.Delete)
                {
                    vkey = 0;
                }

                // Holding Ctrl and pressing K gives a nonzero vkey with modifiers set, so Value
                // becomes K with Control. If the constructor throws, err makes the block below
                // store an empty gesture.
                bool err = false;
                if (vkey != 0 && Keyboard.Modifiers != ModifierKeys.None)
                {
                    try
                    {
                        this.Value = new BBKeyGesture((int)vkey, Keyboard.Modifiers);
                    }
                    catch
                    {
                        err = true;
                    }
                }
                if (err || vkey == 0 || Keyboard.Modifiers == ModifierKeys.None)
                {
                    this.Value = new BBKeyGesture();
                    // Holding only Ctrl and Alt gives vkey 0 with modifiers set. The empty gesture
                    // is assigned first, because its change callback rewrites the text, and then
                    // the text shows the pending prefix "CTRL + ALT + ".
                    if (err == false && Keyboard.Modifiers != ModifierKeys.None)
                    {
                        base.Text = "";
                        if ((Keyboard.Modifiers & ModifierKeys.Control) != 0) base.Text += "CTRL + ";
                        if ((Keyboard.Modifiers & ModifierKeys.Alt) != 0) base.Text += "ALT + ";
                        if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0) base.Text += "SHIFT + ";
                    }
                    else if (err == false && vkey != 0)
                    {
                        this.Value = new BBKeyGesture((int)vkey, ModifierKeys.None, AllowKeyOnly);
                    }
                }
                else
                {
                    this.Value = new BBKeyGesture((int)vkey, Keyboard.Modifiers);
                }
            }
            catch
            {
                this.Value = new BBKeyGesture();
            }
        }
        protected void SetHotKeyText()
        {
            // A gesture string such as "Ctrl+K" is shown as "CTRL + K".
            base.Text = this.Value.ToString().ToUpper().Replace("+", " + ");
        }

        #region Value ChangedEvent
        // Value illustration.
        [Category("Miscellaneous")]
        [Description("Sets Hotkey value")]
        [DisplayName("Value")]
        public BBKeyGesture Value
        {
            get
            {
                return GetValue(ValueProperty) as BBKeyGesture;
            }
            set
            {
                // Only a missing current value, or a different key or modifier set, stores the
                // value and raises ValueChanged. Once a current value exists, value must not be
                // null because its VKey is read. Bindings set ValueProperty directly and bypass
                // this check and the event.
                if (this.Value == null || value.VKey != this.Value.VKey || value.Modifiers != this.Value.Modifiers)
                {
                    SetValue(BBHotKey.ValueProperty, value);
                    // Raised after the property is set, so DepValueChanged has already refreshed
                    // the text when handlers run.
                    RoutedEventArgs args = new RoutedEventArgs(BBHotKey.ValueChangedEvent);
                    this.RaiseEvent(args);
                }
            }

        }
        // Routed Event illustration
        public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent("ValueChanged",
                RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(BBHotKey));
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Browsable(true), EditorBrowsable(EditorBrowsableState.Always)]
        public event RoutedEventHandler ValueChanged
        {
            add { AddHandler(BBHotKey.ValueChangedEvent, value); }
            remove { RemoveHandler(BBHotKey.ValueChangedEvent, value); }
        }
        #endregion

        #region AllowKeyOnly Property
        /// <summary>
        /// Registered without metadata, so the default is false.
        /// </summary>
        public static readonly DependencyProperty AllowKeyOnlyProperty = DependencyProperty.Register("AllowKeyOnly", typeof(bool), typeof(BBHotKey));
        [Category("Miscellaneous")]
        [Description("Allow Key only")]
        [DisplayName("AllowKeyOnly")]
        public bool AllowKeyOnly
        {
            get
            {
                return (bool)this.GetValue(AllowKeyOnlyProperty);
            }
            set
            {
                SetValue(BBHotKey.AllowKeyOnlyProperty, value);
            }
        }
        #endregion

        #region DependencyProperty 
        // Using a DependencyProperty as the backing store for Value. This enables animation, styling, binding, etc...
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(BBKeyGesture), typeof(BBHotKey),
            new PropertyMetadata(null, new PropertyChangedCallback(DepValueChanged)));
        private static void DepValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var hk = (d as BBHotKey);
            hk.SetHotKeyText();
        }
        #endregion

    }
}
