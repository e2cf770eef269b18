// Stands in for the maker's FBThirdPartyToolkit.EyeDropperWindow: a see-through window over all
// screens; a click picks the colour of the screen pixel under the mouse, Escape cancels.
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace FBThirdPartyToolkit
{
    public class EyeDropperWindow : Window
    {
        [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr hWnd);
        [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);
        [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT point);
        [DllImport("gdi32.dll")] private static extern uint GetPixel(IntPtr hDC, int x, int y);

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT { public int X; public int Y; }

        /// <summary>The picked colour, valid when ShowDialog returned true.</summary>
        public Color SelectedColor { get; private set; }

        public EyeDropperWindow()
        {
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            // Almost transparent, so the screen shows through but the window still gets the clicks.
            Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0));
            ShowInTaskbar = false;
            Topmost = true;
            Cursor = Cursors.Cross;
            Left = SystemParameters.VirtualScreenLeft;
            Top = SystemParameters.VirtualScreenTop;
            Width = SystemParameters.VirtualScreenWidth;
            Height = SystemParameters.VirtualScreenHeight;
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            SelectedColor = ColorUnderCursor();
            DialogResult = true;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Key == Key.Escape)
                DialogResult = false;
        }

        private static Color ColorUnderCursor()
        {
            GetCursorPos(out POINT pt);
            IntPtr hdc = GetDC(IntPtr.Zero);
            uint colorRef = GetPixel(hdc, pt.X, pt.Y);
            ReleaseDC(IntPtr.Zero, hdc);
            // COLORREF is 0x00BBGGRR.
            return Color.FromRgb((byte)colorRef, (byte)(colorRef >> 8), (byte)(colorRef >> 16));
        }
    }
}
