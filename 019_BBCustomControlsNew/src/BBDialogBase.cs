/*
 * Provides a borderless, transparent WPF dialog window whose title bar and close button come from
 * its template, plus a static list of open dialogs shared by all of them. Show and ShowDialog
 * first call CheckOwner to settle the owner, topmost state, startup position and taskbar
 * visibility. They then push the window onto the shared list and remove it again when it closes or
 * when the modal loop ends. Once loaded, the native window styles are adjusted, and after the
 * content renders the window is brought to the foreground at idle priority.
 */
using PrideVex;
using BBLogLibraryCore;
using FBThirdPartyToolkit;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;

namespace BBCustomControlsNew
{
    public class BBDialogBase : Window
    {
        public static readonly DependencyProperty TitleTemplateProperty = DependencyProperty.Register("TitleTemplate", typeof(DataTemplate), typeof(BBDialogBase), new PropertyMetadata());
        /// <summary>
        /// Holds dialogs in the order they were shown. TopmostDialog returns the last entry even if
        /// it is hidden, while HighlightTopmostDialog skips hidden ones. Remove drops only the
        /// first matching entry.
        /// </summary>
        private static List<System.Windows.Window> dialogStack = new List<System.Windows.Window>();
        private const int WS_SYSMENU = 0x80000;
        private const int WS_EX_TOOLWINDOW = 0x80;
        protected Button btnClose;
        protected Border brdTitle;

        public DataTemplate TitleTemplate
        {
            get { return (DataTemplate)this.GetValue(TitleTemplateProperty); }
            set { this.SetValue(TitleTemplateProperty, value); }
        }
        public static void PushDialog(Window dlg)
        {
            dialogStack.Add(dlg);
        }
        public static void PopDialog(Window dlg)
        {
            dialogStack.Remove(dlg);
        }
        public static bool IsDialogShown
        {
            get { return dialogStack.Count > 0; }
        }
        public static Window TopmostDialog
        {
            get
            {
                if (dialogStack.Count > 0)
                    return dialogStack[dialogStack.Count - 1];
                else
                    return null;
            }
        }
        public static void HighlightTopmostDialog()
        {
            // Searches from the end, so with A, B and C pushed and C hidden, B is brought forward.
            // If no dialog is visible, nothing happens.
            Window dlg = dialogStack.LastOrDefault(x => x.IsVisible);
            if (dlg != null)
            {
                PrideVex.BBUtils.win32SetForegroundWindow(new WindowInteropHelper(dlg).EnsureHandle());
            }
        }
        protected BBDialogBaseOptions BaseOptions { get; set; }

        // Dialogs derived from this one take the window template (title bar, close button,
        // content) from Themes/Generic.xaml.
        static BBDialogBase()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BBDialogBase), new FrameworkPropertyMetadata(typeof(BBDialogBase)));
        }

        public BBDialogBase() : base()
        {
            // WPF requires WindowStyle.None whenever AllowsTransparency is true. BaseOptions is
            // created here so that OnApplyTemplate and CheckOwner can read it later.
            this.AllowsTransparency = true;
            this.WindowStyle = WindowStyle.None;
            BaseOptions = new BBDialogBaseOptions();
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            this.Loaded += BBDialogBase_Loaded;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            btnClose = this.GetTemplateChild("PART_CloseButton") as Button;

            // The template must provide a Border named PART_TitleBorder or the next line throws.
            // The close button is only cast and may be null.
            brdTitle = this.GetTemplateChild("PART_TitleBorder") as Border;
            brdTitle.MouseLeftButtonDown += BrdTitle_MouseLeftButtonDown;

            if (BaseOptions.HideTitle.HasValue && BaseOptions.HideTitle.Value == true)
            {
                brdTitle.Visibility = Visibility.Collapsed;
            }
        }

        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            // Topmost is raised only when the options request it. CheckOwner sets that option when
            // the owner is topmost, so the dialog inherits the owner's state.
            Topmost = false;
            if (BaseOptions.Topmost == true)
            {
                Topmost = true;
            }
            // このウィンドウをアクティベートさせないとモーダルダイアログなのに最後方に行ってしまう、アプリ終了時にDispatcherが無くなったと例外発生するのを回避
            Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    try
                    {
                        PrideVex.BBUtils.win32SetForegroundWindow(new WindowInteropHelper(this).EnsureHandle());
                    }
                    catch
                    {
                        //closeする前にアプリが閉じられたりする
                    }
                })
                , DispatcherPriority.ApplicationIdle);
        }
        private void BBDialogBase_Loaded(object sender, RoutedEventArgs e)
        {
            //最大化最小化ボタンを消してSNAP(Window最大化移動を抑制)無効化する
            var hwnd = new WindowInteropHelper(this).Handle;
            // Each style edit reads the current value, changes one flag and writes the value back,
            // so all other style bits are kept.
            int exStyle = (int)BBUtils.GetWindowLong(hwnd, BBUtils.GetWindowLongFields.GWL_STYLE);
            exStyle = exStyle & ~WS_SYSMENU;
            BBUtils.SetWindowLong(hwnd, BBUtils.GetWindowLongFields.GWL_STYLE, (IntPtr)exStyle);

            //タスクバーに表示させない
            int windowExStyle = (int)BBUtils.GetWindowLong(hwnd, BBUtils.GetWindowLongFields.GWL_EXSTYLE);
            windowExStyle |= WS_EX_TOOLWINDOW;
            BBUtils.SetWindowLong(hwnd, BBUtils.GetWindowLongFields.GWL_EXSTYLE, (IntPtr)windowExStyle);
        }

        protected virtual void BrdTitle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }
        protected virtual void CheckOwner()
        {
            // The owner is chosen in this order: the visible owner from the options, then the
            // visible application main window, unless this dialog is itself the main window.
            if (BaseOptions.Owner != null && BaseOptions.Owner.IsVisible == true)
                Owner = BaseOptions.Owner;
            if (Owner == null && this != Application.Current.MainWindow && Application.Current.MainWindow != null && Application.Current.MainWindow.IsVisible == true)
                Owner = Application.Current.MainWindow;

            if (Owner != null && Owner.Topmost == true)
            {
                BaseOptions.Topmost = true;
            }

            // A manually placed dialog keeps its position; otherwise it is centred on the owner
            // chosen above.
            if (Owner != null && WindowStartupLocation != WindowStartupLocation.Manual)
                WindowStartupLocation = WindowStartupLocation.CenterOwner;

            // Walks up the owner chain. Even if the direct owner is hidden, a visible ancestor
            // that shows in the taskbar hides this dialog from it. Setting KeepShowInTaskbar to
            // true skips the walk.
            if (BaseOptions.KeepShowInTaskbar == false && Owner != null)
            {
                Window o = Owner;
                while (o != null)
                {
                    if (o.IsVisible == true && o.ShowInTaskbar == true)
                    {
                        ShowInTaskbar = false;
                        break;
                    }
                    o = o.Owner;
                }
            }
        }
        /// <summary>
        /// Declared with new, so a call through a Window-typed reference runs Window.Show and skips
        /// both CheckOwner and the dialog list.
        /// </summary>
        public virtual new void Show()
        {
            CheckOwner();
            PushDialog(this);
            this.Closed += (s, e) => { PopDialog(this); };
            base.Show();
        }

        public virtual new bool? ShowDialog()
        {
            CheckOwner();
            if (Owner != null && BaseOptions.SetParentModalDialogVisible == true)
                FBWindow.SetModalDialogVisible(Owner, true);
            PushDialog(this);
            bool? retval = null;
            try
            {
                // Any exception from the modal loop is logged and swallowed, leaving retval null,
                // so the pop and the owner restoration below still run.
                retval = base.ShowDialog();
            }
            catch (Exception e)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), e);
            }
            PopDialog(this);
            if (Owner != null)
            {
                if (BaseOptions.SetParentModalDialogVisible == true)
                    FBWindow.SetModalDialogVisible(Owner, false);
                if (Owner != null && Owner.Topmost == true)
                {
                    // Clearing Topmost and then setting it again re-applies the owner's topmost
                    // state after the modal dialog has gone.
                    Owner.Topmost = false;
                    Owner.Topmost = true;
                }
            }

            return retval;
        }
    }
}
