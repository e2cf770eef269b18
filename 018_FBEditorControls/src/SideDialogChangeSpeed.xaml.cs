/*
 * Side dialog with OK and Cancel buttons whose radio buttons choose a ratio; GetRatio turns the
 * checked button into a pair of whole numbers.
 */
using System;

using System.Windows;
using System.Windows.Controls;

using System.Runtime.CompilerServices;

using BBLogLibraryCore;
using static BBLogLibraryCore.BBLog;
using static System.Reflection.MethodBase;

using BBCustomControls;

using FBEditorCore;
using FBTypesCore;

namespace FBEditorControls
{
    /// <summary>
    /// Interaction logic for SideDialogChangeSpeed.xaml
    /// </summary>
    public partial class SideDialogChangeSpeed : SideDialogWithButtons
    {
        public SideDialogChangeSpeed()
            : base(SideDialogButtons.OkCancel, null, false)
        {
            Info(GetCurrentMethod(), "Enter");

            InitializeComponent();

            Info(GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Buttons are tested in order and the first checked one wins. rb8xs, rb4xs and rb2xs give
        /// 8:1, 4:1 and 2:1; rb2xf, rb4xf and rb8xf give 1:2, 1:4 and 1:8. If none of these is
        /// checked, the result is 1:1.
        /// </summary>
        public Tuple<long, long> GetRatio()
        {
            // IsChecked is a nullable bool, so comparing it with true treats both unchecked and
            // indeterminate buttons as not chosen.
            if (rb8xs.IsChecked == true)
                return new Tuple<long, long>(8, 1);
            if (rb4xs.IsChecked == true)
                return new Tuple<long, long>(4, 1);
            if (rb2xs.IsChecked == true)
                return new Tuple<long, long>(2, 1);

            if (rb2xf.IsChecked == true)
                return new Tuple<long, long>(1, 2);
            if (rb4xf.IsChecked == true)
                return new Tuple<long, long>(1, 4);
            if (rb8xf.IsChecked == true)
                return new Tuple<long, long>(1, 8);

            return new Tuple<long, long>(1, 1);
        }
    }
}
