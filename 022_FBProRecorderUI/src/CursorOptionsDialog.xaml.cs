/*
 * Holds a modal dialog for the cursor recording options, backed by the shared app.recorderSettings
 * object. The constructor builds the XAML controls and then copies the stored values into them
 * through LoadSettings. When the dialog closes, BBDialogBase_Closed runs SaveSettings, which
 * copies the toggles and the colour back into the same settings object. As a result, closing the
 * dialog in any way stores whatever the controls show at that moment. The static Show method is
 * the usual entry point: it builds the dialog for an owner window and blocks until the dialog is
 * closed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using PrideVex;
using BBCustomControlsNew;
using BBLogLibraryCore;
using FBThirdPartyToolkit;
using System.Reflection;
using Microsoft.Win32;
using System.Resources;
using System.Runtime.CompilerServices;
using BBAudioCore;
using System.Windows.Threading;
using FBProRecorderUI.Data;
using static System.Windows.Controls.Primitives.StatusBar;
using System.Windows.Interop;
using System.Management;

namespace FBProRecorderUI
{
    /// <summary>
    /// Interaction logic for CursorOptionsDialog.xaml
    /// </summary>
    public partial class CursorOptionsDialog : BBDialogBase
    {
        /// <summary>
        /// These wrappers read Application.Current on every access. MainParams works only while the
        /// application's main window is a MainWindow; otherwise the cast gives null.
        /// </summary>
        private App app { get { return (App)Application.Current; } }
        private MainWindow mainWindow { get { return app.MainWindow as MainWindow; } }
        public MainParams MainParams { get { return mainWindow.MainParams; } }

        /// <summary>
        /// The colour is kept as a dependency property so XAML bindings can read and change it.
        /// LoadSettings parses it from the stored string and SaveSettings writes its ToString form
        /// back.
        /// </summary>
        public static readonly DependencyProperty HighlightCursorColorProperty = DependencyProperty.Register("HighlightCursorColor", typeof(BBColor), typeof(CursorOptionsDialog));
        public BBColor HighlightCursorColor
        {
            get { return (BBColor)GetValue(HighlightCursorColorProperty); }
            set { SetValue(HighlightCursorColorProperty, value); }
        }

        public CursorOptionsDialog(Window owner)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // InitializeComponent must run first, because LoadSettings writes into named controls
            // that exist only after it.
            InitializeComponent();
            Owner = owner;
            LoadSettings();

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // The Close button only closes the dialog; saving happens in the Closed handler.
            btnClose.Click += (sender, e) => { Close(); };
        }

        private void BBDialogBase_Closed(object sender, EventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // Saving on Closed rather than in the button handler means changes are kept however
            // the window is dismissed.
            SaveSettings();

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        #region 加载配置和保存设置

        private void LoadSettings()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            tbRecordMouseCursor.IsChecked = app.recorderSettings.RecordMouseCursor;
            tbShowHighlightCursor.IsChecked = app.recorderSettings.ShowHighlightCursor;
            HighlightCursorColor = BBColor.ColorFromString(app.recorderSettings.HighlightCursorColor);
            tbShowCursorClicks.IsChecked = app.recorderSettings.ShowCursorClicks;
            // When MultiTrackCursor is off, the options grid is only disabled. Its values are
            // still loaded, and they are still written back on close.
            if (!app.recorderSettings.MultiTrackCursor)
            {
                gridOptions.IsEnabled = false;
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void SaveSettings()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            app.recorderSettings.RecordMouseCursor = tbRecordMouseCursor.IsChecked.Value;
            app.recorderSettings.ShowHighlightCursor = tbShowHighlightCursor.IsChecked.Value;
            app.recorderSettings.HighlightCursorColor = HighlightCursorColor.ToString();
            // Click display is stored as on only when highlighting is also on. For example,
            // highlight off with clicks checked saves false.
            app.recorderSettings.ShowCursorClicks = tbShowHighlightCursor.IsChecked.Value && tbShowCursorClicks.IsChecked.Value;
            // The click colour is not edited on its own; it always takes the highlight colour.
            app.recorderSettings.CursorClicksColor = HighlightCursorColor.ToString();

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        #endregion

        public static void Show(Window owner)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // ShowDialog blocks, so by the Exit log the dialog has closed and its settings are
            // saved.
            new CursorOptionsDialog(owner).ShowDialog();

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
    }
}
