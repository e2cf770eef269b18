/*
 * Runs a sliding tool panel that lets the user pick a drawing shape, a stroke thickness and a
 * color, and reports each pick through the UpdateDrawMode, UpdateThickness and UpdateColor events.
 * The current choices live in _mode, _thickness, _color and _sender. Showing the panel through
 * SetVisible re-raises all three events so subscribers resync with those choices.
 * SetAtLeftPosition moves the panel's layout to the left side, and SetVisible then picks the
 * matching slide storyboards. A triangle marker follows the selected shape button, and key presses
 * are forwarded to the main window's region frame.
 */
using PrideVex;
using BBLogLibraryCore;
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using System.Windows.Input;
using static PrideVex.BBUtils;

namespace FBProRecorderUI {
    /// <summary>
    /// Interaction logic for SidePanelTools.xaml
    /// </summary>
    public partial class SidePanelTools : Window {
        public event Action<Color> UpdateColor;
        public event Action<double> UpdateThickness;
        public event Action<RegionFrame.DrawMode> UpdateDrawMode;

        private RegionFrame.DrawMode[] _modes;
        private RegionFrame.DrawMode _mode;
        private Color _color;
        private double _thickness = 12;
        private double[] _thicknesses;
        private object _sender;

        MainWindow mainWindow => Application.Current.MainWindow as MainWindow;
        private App app = (App)App.Current;

        private bool curPositionAtLeft;

        /// <summary>
        /// The constructor reads modes[0] and thicknesses[0] to [2], so modes needs at least one
        /// entry and thicknesses at least three; the third shape button also reads modes[2].
        /// </summary>
        public SidePanelTools(Window owner, RegionFrame.DrawMode[] modes, double[] thicknesses, bool usefonticons = false) {
            InitializeComponent();
            _thicknesses = thicknesses;
            _modes = modes;
            Owner = owner;
            Visibility = Visibility.Hidden;
            _color = Color.FromRgb(247, 107, 21);
            _thickness = _thicknesses[1];
            _mode = modes[0];

            // With one mode or fewer, the shape column is collapsed and the window and sub-panel
            // both shrink by 60 units to drop its space.
            stToolsPanel.Visibility = modes.Length <= 1 ? Visibility.Collapsed : Visibility.Visible;
            if (stToolsPanel.Visibility != Visibility.Visible) {
                Width -= 60;
                cnSubPanel.Width -= 60;
            }

            rbFirst.IsChecked = true;
            // _sender remembers the last checked color button so SetVisible can check it again
            // when the panel is shown.
            _sender = rbFirst;

            // Parks the sub-panel one window width to the left, out of view, until a show
            // storyboard slides it in.
            Canvas.SetLeft(gridSubPanel, -Width);

            tbStrokeChoice1.ToolTip = _thicknesses[0];
            tbStrokeChoice2.ToolTip = _thicknesses[1];
            tbStrokeChoice3.ToolTip = _thicknesses[2];
            // The middle stroke button starts checked to match _thickness, which was taken from
            // thicknesses[1].
            tbStrokeChoice2.IsChecked = true;

            if (usefonticons) {
                tbStrokeChoice1.Content = new NorvoFenNew.FBPackIcon { Kind = NorvoFenNew.FBPackIconKind.DrawPenThin, Width = 24, Height = 24 };
                tbStrokeChoice2.Content = new NorvoFenNew.FBPackIcon { Kind = NorvoFenNew.FBPackIconKind.DrawPenMedium, Width = 24, Height = 24 };
                tbStrokeChoice3.Content = new NorvoFenNew.FBPackIcon { Kind = NorvoFenNew.FBPackIconKind.DrawPenThick, Width = 24, Height = 24 };
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            var windowHandle = new WindowInteropHelper(this).Handle;
            var windowStyle = (int)GetWindowLong(windowHandle, GetWindowLongFields.GWL_STYLE);
            windowStyle &= ~(int)WindowsStyles.WS_SYSMENU;
            SetWindowLong(windowHandle, GetWindowLongFields.GWL_STYLE, new IntPtr(windowStyle));
            var style = (int)GetWindowLong(windowHandle, GetWindowLongFields.GWL_EXSTYLE);
            style |= (int)WindowsStyles.WS_EX_TOOLWINDOW;
            SetWindowLong(windowHandle, GetWindowLongFields.GWL_EXSTYLE, new IntPtr(style));
            // Centers the triangle when the shape column is hidden; otherwise it lines up with the
            // first shape button.
            SetTrianglePosition(stToolsPanel.Visibility == Visibility.Visible ? tbShapeChoice1 : null);
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
        private void SetTrianglePosition(ToggleButton button) {
            double top;
            if (button == null) {
                // With no button, the triangle is centered vertically in its parent canvas.
                top = (vbTriangle.Parent as Canvas).Height / 2 - vbTriangle.Height / 2;
            } else {
                // Aligns the triangle's middle with the button's middle in window coordinates. For
                // example, a button top of 40 and height of 32 with a triangle height of 16 gives
                // a top of 48.
                top = button.TranslatePoint(new Point(0, 0), this).Y + button.Height / 2 - vbTriangle.Height / 2;
            }
            Canvas.SetTop(vbTriangle, top);
        }
        public void SetVisible(bool visible) {
            // Requests that match the current Visibility are ignored, so repeated show or hide
            // calls do nothing.
            if (visible && Visibility == Visibility.Visible) return;
            if (!visible && Visibility != Visibility.Visible) return;
            if (visible) {
                // Places the sub-panel off the side it slides in from: one width to the right when
                // the panel is on the left, one width to the left otherwise.
                Canvas.SetLeft(gridSubPanel, curPositionAtLeft ? Width : -Width);
                Visibility = Visibility.Visible;
                BBUtils.win32SetForegroundWindow(new WindowInteropHelper(this).Handle);
                Show();
                (_sender as RadioButton).IsChecked = true;
                UpdateColor?.Invoke(_color);
                UpdateThickness?.Invoke(_thickness);
                UpdateDrawMode?.Invoke(_mode);
                if (curPositionAtLeft) {
                    (Resources["ShowSlideAtLeft"] as Storyboard).Begin();
                } else {
                    (Resources["ShowSlide"] as Storyboard).Begin();
                }
            } else {
                // Hiding only starts a storyboard; Visibility stays Visible until
                // DoubleAnimation_Completed sets it to Hidden.
                if (curPositionAtLeft) {
                    (Resources["HideSlideAtLeft"] as Storyboard).Begin();
                } else {
                    (Resources["HideSlide"] as Storyboard).Begin();
                }
            }
        }

        private void DoubleAnimation_Completed(object sender, EventArgs e) {
            Visibility = Visibility.Hidden;
        }
        private void tbShapeChoice1_Click(object sender, RoutedEventArgs e) {
            (sender as ToggleButton).IsChecked = true;
            tbShapeChoice2.IsChecked = false;
            tbShapeChoice3.IsChecked = false;
            _mode = _modes[0];
            UpdateDrawMode?.Invoke(_mode);
            SetTrianglePosition(sender as ToggleButton);
        }

        private void tbShapeChoice2_Click(object sender, RoutedEventArgs e) {
            (sender as ToggleButton).IsChecked = true;
            tbShapeChoice1.IsChecked = false;
            tbShapeChoice3.IsChecked = false;
            _mode = _modes[1];
            UpdateDrawMode?.Invoke(_mode);
            SetTrianglePosition(sender as ToggleButton);
        }

        private void tbShapeChoice3_Click(object sender, RoutedEventArgs e) {
            (sender as ToggleButton).IsChecked = true;
            tbShapeChoice1.IsChecked = false;
            tbShapeChoice2.IsChecked = false;
            _mode = _modes[2];
            UpdateDrawMode?.Invoke(_mode);
            SetTrianglePosition(sender as ToggleButton);
        }
        private void tbStrokeChoice1_Click(object sender, RoutedEventArgs e) {
            (sender as ToggleButton).IsChecked = true;
            tbStrokeChoice2.IsChecked = false;
            tbStrokeChoice3.IsChecked = false;
            _thickness = _thicknesses[0];
            UpdateThickness?.Invoke(_thickness);
        }
        private void tbStrokeChoice2_Click(object sender, RoutedEventArgs e) {
            (sender as ToggleButton).IsChecked = true;
            tbStrokeChoice1.IsChecked = false;
            tbStrokeChoice3.IsChecked = false;
            _thickness = _thicknesses[1];
            UpdateThickness?.Invoke(_thickness);
        }

        private void tbStrokeChoice3_Click(object sender, RoutedEventArgs e) {
            (sender as ToggleButton).IsChecked = true;
            tbStrokeChoice1.IsChecked = false;
            tbStrokeChoice2.IsChecked = false;
            _thickness = _thicknesses[2];
            UpdateThickness?.Invoke(_thickness);
        }

        private void RadioButton_Checked(object sender, RoutedEventArgs e) {
            // Reads the color from the button's Foreground, so each color radio button needs a
            // SolidColorBrush foreground.
            SolidColorBrush br = (sender as RadioButton).Foreground as SolidColorBrush;
            _color = br.Color;
            _sender = sender as RadioButton;
            UpdateColor?.Invoke(_color);
        }
        /// <summary>
        /// Позитция панели свойств
        /// </summary>
        /// <param name="atLeft">true - слева, false - справа</param>
        public void SetAtLeftPosition(bool atLeft) {
            // Returns early when the side is unchanged, so the transform and columns are rebuilt
            // only on a real switch.
            if (curPositionAtLeft == atLeft) return;
            curPositionAtLeft = atLeft;
            if (atLeft) {
                // Mirrors the triangle horizontally and swaps columns 0 and 2 so the main tools
                // and the shape column trade sides.
                gridTrianlge.RenderTransform = new ScaleTransform(-1, 1);
                Grid.SetColumn(brdMainTools, 0);
                Grid.SetColumn(stToolsPanel, 2);
            } else {
                gridTrianlge.RenderTransform = null;
                Grid.SetColumn(stToolsPanel, 0);
                Grid.SetColumn(brdMainTools, 2);
            }
        }
        private void Window_KeyDown(object sender, KeyEventArgs e) {
            // Forwards the key so the region frame's key handling still runs while this panel has
            // keyboard focus.
            mainWindow.regionFrame.Window_KeyDown(sender, e);
        }
        private void Window_KeyUp(object sender, KeyEventArgs e) {
            mainWindow.regionFrame.Window_KeyUp(sender, e);
        }
    }
}
