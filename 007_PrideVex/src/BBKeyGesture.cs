using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace PrideVex
{
    /// <summary>
    /// A hotkey: a virtual key with modifiers, stored as text such as "CTRL+VK_F12".
    /// </summary>
    public class BBKeyGesture
    {
        /// <summary>
        /// 0 means no key; such a gesture is empty.
        /// </summary>
        public int VKey { get; private set; }
        public ModifierKeys Modifiers { get; private set; }

        // Virtual keys of the mouse buttons, which have no WPF Key.
        private static readonly Dictionary<int, string> MouseKeyNames = new Dictionary<int, string>
        {
            { 0x01, "LBUTTON" }, { 0x02, "RBUTTON" }, { 0x04, "MBUTTON" }, { 0x05, "XBUTTON1" }, { 0x06, "XBUTTON2" }
        };

        public BBKeyGesture()
        {
        }

        /// <summary>
        /// A key without modifiers is refused (NotSupportedException) unless allowKeyOnly.
        /// </summary>
        public BBKeyGesture(int vkey, ModifierKeys modifiers, bool allowKeyOnly = false)
        {
            // vkey 0 passes without a modifier, giving an empty gesture.
            if (vkey != 0 && modifiers == ModifierKeys.None && !allowKeyOnly)
                throw new NotSupportedException("A hotkey needs a modifier");
            VKey = vkey;
            Modifiers = modifiers;
        }

        public static int MouseButtonToVirtualKey(MouseButton button)
        {
            switch (button)
            {
                case MouseButton.Left: return 0x01;
                case MouseButton.Right: return 0x02;
                case MouseButton.Middle: return 0x04;
                case MouseButton.XButton1: return 0x05;
                // Everything else, XButton2 included, maps to 0x06.
                default: return 0x06;
            }
        }

        public override string ToString()
        {
            // An empty gesture gives "", which StringToKeyGesture reads back as empty.
            if (VKey == 0)
                return "";
            var parts = new List<string>();
            // Modifiers are always written in the order CTRL, ALT, SHIFT, and ModifierKeys.Windows
            // is not written. Control|Shift with F12 gives "CTRL+SHIFT+VK_F12".
            if (Modifiers.HasFlag(ModifierKeys.Control)) parts.Add("CTRL");
            if (Modifiers.HasFlag(ModifierKeys.Alt)) parts.Add("ALT");
            if (Modifiers.HasFlag(ModifierKeys.Shift)) parts.Add("SHIFT");
            // Mouse names are looked up first because KeyFromVirtualKey has no Key for them.
            parts.Add("VK_" + (MouseKeyNames.TryGetValue(VKey, out string name) ? name : KeyInterop.KeyFromVirtualKey(VKey).ToString().ToUpperInvariant()));
            return string.Join("+", parts);
        }

        public static string KeyGestureToString(BBKeyGesture gesture)
        {
            return gesture?.ToString() ?? "";
        }

        /// <summary>
        /// Reads "CTRL+ALT+SHIFT+VK_KEY" text; empty or unknown text gives an empty gesture.
        /// </summary>
        public static BBKeyGesture StringToKeyGesture(string text)
        {
            // Properties are set directly, so the constructor's modifier rule does not apply to
            // parsed text.
            var gesture = new BBKeyGesture();
            if (string.IsNullOrWhiteSpace(text))
                return gesture;
            // Order and case are free, so " shift+ctrl+vk_a" parses. A later VK_ part replaces an
            // earlier one.
            foreach (var part in text.Split('+').Select(p => p.Trim().ToUpperInvariant()))
            {
                if (part == "CTRL") gesture.Modifiers |= ModifierKeys.Control;
                else if (part == "ALT") gesture.Modifiers |= ModifierKeys.Alt;
                else if (part == "SHIFT") gesture.Modifiers |= ModifierKeys.Shift;
                else if (part.StartsWith("VK_"))
                {
                    string name = part.Substring(3);
                    var mouse = MouseKeyNames.FirstOrDefault(k => k.Value == name);
                    // FirstOrDefault gives a pair with a null Value when no mouse name matches. An
                    // unknown name leaves VKey at 0, so the gesture prints as "" even when
                    // modifiers were read.
                    if (mouse.Value != null)
                        gesture.VKey = mouse.Key;
                    else if (Enum.TryParse(name, true, out Key key))
                        gesture.VKey = KeyInterop.VirtualKeyFromKey(key);
                }
            }
            return gesture;
        }
    }
}
