// Stands in for the maker's older BBCustomControls message box: a plain modal window with the text,
// a system icon and one button per choice.
using System;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace BBCustomControls
{
    public enum BBDialogResult
    {
        None,
        OK,
        Cancel,
        Yes,
        No,
        Close
    }

    public enum BBMessageBoxButtons
    {
        OK,
        OKCancel,
        YesNo,
        Close
    }

    public enum BBMessageBoxIcon
    {
        None,
        Information,
        Question,
        Exclamation,
        Error
    }

    /// <summary>Called when a button is pressed; setting cancelAction keeps the dialog open.</summary>
    public delegate void BBDialogBeforeActionHandler(BBDialogResult kind, out bool cancelAction);

    public class BBDialogOptions
    {
        public string Text = "";
        public string Caption = "";
        public BBMessageBoxButtons Buttons = BBMessageBoxButtons.OK;
        public BBMessageBoxIcon Icon = BBMessageBoxIcon.None;
        /// <summary>Captions for the buttons in order, in place of the standard ones.</summary>
        public string[] ButtonNames;
    }

    public class BBDialog : Window
    {
        public event BBDialogBeforeActionHandler BeforeActionEvent;

        /// <summary>The button that closed the dialog; the last (cancelling) choice when it was closed otherwise.</summary>
        public BBDialogResult ModalResult { get; private set; }

        private BBDialog(BBDialogOptions options)
        {
            Title = options.Caption;
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(x => x.IsActive);
            WindowStartupLocation = Owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;

            BBDialogResult[] results =
                options.Buttons == BBMessageBoxButtons.OKCancel ? new[] { BBDialogResult.OK, BBDialogResult.Cancel } :
                options.Buttons == BBMessageBoxButtons.YesNo ? new[] { BBDialogResult.Yes, BBDialogResult.No } :
                options.Buttons == BBMessageBoxButtons.Close ? new[] { BBDialogResult.Close } :
                new[] { BBDialogResult.OK };
            ModalResult = results.Last();

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(12) };
            for (int i = 0; i < results.Length; i++)
            {
                BBDialogResult result = results[i];
                var button = new Button { Content = options.ButtonNames != null && i < options.ButtonNames.Length ? options.ButtonNames[i] : result.ToString(), MinWidth = 80, Margin = new Thickness(6, 0, 0, 0), IsDefault = i == 0, IsCancel = i == results.Length - 1 };
                button.Click += (s, e) => OnButton(result);
                buttons.Children.Add(button);
            }

            var panel = new DockPanel();
            DockPanel.SetDock(buttons, Dock.Bottom);
            panel.Children.Add(buttons);
            Icon icon = options.Icon == BBMessageBoxIcon.Information ? SystemIcons.Information :
                options.Icon == BBMessageBoxIcon.Question ? SystemIcons.Question :
                options.Icon == BBMessageBoxIcon.Exclamation ? SystemIcons.Exclamation :
                options.Icon == BBMessageBoxIcon.Error ? SystemIcons.Error : null;
            if (icon != null)
            {
                var image = new System.Windows.Controls.Image { Source = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions()), Width = 32, Height = 32, Margin = new Thickness(12, 12, 0, 0), VerticalAlignment = VerticalAlignment.Top };
                DockPanel.SetDock(image, Dock.Left);
                panel.Children.Add(image);
            }
            panel.Children.Add(new TextBlock { Text = options.Text, TextWrapping = TextWrapping.Wrap, MaxWidth = 480, Margin = new Thickness(12, 12, 12, 0) });
            Content = panel;
        }

        private void OnButton(BBDialogResult result)
        {
            bool cancelAction = false;
            BeforeActionEvent?.Invoke(result, out cancelAction);
            if (cancelAction)
                return;
            ModalResult = result;
            Close();
        }

        public static BBDialog Create(BBDialogOptions options)
        {
            return new BBDialog(options);
        }

        public static BBDialogResult Show(string text, string caption = "", BBMessageBoxButtons buttons = BBMessageBoxButtons.OK, BBMessageBoxIcon icon = BBMessageBoxIcon.None)
        {
            BBDialog dialog = Create(new BBDialogOptions { Text = text, Caption = caption, Buttons = buttons, Icon = icon });
            dialog.ShowDialog();
            return dialog.ModalResult;
        }
    }
}
