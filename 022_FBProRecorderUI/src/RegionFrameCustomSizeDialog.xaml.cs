/*
 * A modal dialog for entering a custom region width and height. The static Show method fills both
 * fields, places the dialog at a given point, and copies the edited values back through the ref
 * parameters only when the user applies.
 */
using BBLogLibraryCore;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace FBProRecorderUI
{
    public partial class RegionFrameCustomSizeDialog : BBCustomControlsNew.BBDialogBase
    {
        private MainWindow mainWindow
        {
            get
            {
                return (Application.Current.MainWindow as MainWindow);
            }
        }

        private App app = (App)Application.Current;

        public RegionFrameCustomSizeDialog()
        {
            InitializeComponent();
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // The close button comes from the base template, so it is connected here after the
            // template is applied and acts like Cancel.
            btnClose.Click += btnCancel_Click;
        }

        private void btnApply_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        public static bool Show(Point pos, ref int width, ref int height)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter width: {0}, height: {1}", width, height);

            RegionFrameCustomSizeDialog dialog = new RegionFrameCustomSizeDialog();
            dialog.edtWidth.Value = width;
            dialog.edtHeight.Value = height;

            // If the resource is missing or is not a Thickness, the position is used as given;
            // otherwise it is shifted by the shadow margin so the dialog's visible edge, not its
            // shadow, lines up with pos.
            Thickness? marginValue = Application.Current.Resources["FBShadowMargin"] as Thickness?;
            if (marginValue != null)
            {
                pos.X -= marginValue.Value.Left;
                pos.Y -= marginValue.Value.Top;
            }
            dialog.Left = pos.X;
            // The extra 8 units place the dialog just below the point; for example, pos (100, 200)
            // with no margin gives Left 100 and Top 208.
            dialog.Top = pos.Y + 8;

            bool res = false;
            if (dialog.ShowDialog() == true)
            {
                // Casting to int drops any fractional part; on cancel or close, width and height
                // keep the caller's values and the method returns false.
                width = (int)dialog.edtWidth.Value;
                height = (int)dialog.edtHeight.Value;
                res = true;
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}, width: {1}, height: {2}", res, width, height);
            return res;
        }
    }
}
