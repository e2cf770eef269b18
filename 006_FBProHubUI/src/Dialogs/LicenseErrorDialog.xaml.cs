using System;
using System.Windows;
using BBCustomControlsNew;
using BBLogLibraryCore;
using FBProHubUI.Properties;
using FBUtils;
using CDSLicense = PrideVex.CDSLicense;

namespace FBProHubUI.Dialogs
{
  /// <summary>
  /// Interaction logic for LicenseErrorDialog.xaml.
  /// </summary>
  public partial class LicenseErrorDialog : BBDialogBase
  {
    /// <summary>
    /// Gets the result chosen by the user.
    /// </summary>
    public FBCommon.LicenseErrorDialogResult Result { get; private set; }

    /// <summary>
    /// Gets or sets the mode of the dialog.
    /// </summary>
    public LicenseErrorDialogMode Mode
    {
      get
      {
        return ( LicenseErrorDialogMode )GetValue( ModeProperty );
      }
      set
      {
        SetValue( ModeProperty, value );
      }
    }

    /// <summary>
    /// Identifies the Mode dependency property.
    /// </summary>
    public static readonly DependencyProperty ModeProperty =
      DependencyProperty.Register( "Mode", typeof( LicenseErrorDialogMode ), typeof( LicenseErrorDialog ) );

    // Makes the code a lot cleaner
    App app = ( App )Application.Current;

    /// <summary>
    /// Creates a new LicenseErrorDialog.
    /// </summary>
    public LicenseErrorDialog()
    {
      BBLog.Info( System.Reflection.MethodInfo.GetCurrentMethod(), "Enter" );
      InitializeComponent();

      Topmost = true;

      // The past-due date is formatted once at construction, so the text always shows the value
      // read when the dialog was created.
      lblSubscriptionPastDueText.Text = string.Format( Properties.Resources.Subscription_past_due_date_warning_p, 
        FBUtils.FBCommon.LicensePastDueDate.ToString( "dd MMM yyyy" ) );

      BBLog.Info( System.Reflection.MethodInfo.GetCurrentMethod(), "Exit" );
    }

    /// <summary>
    /// Attaches relevant event handlers for the close button.
    /// </summary>
    public override void OnApplyTemplate()
    {
      base.OnApplyTemplate();

      btnClose.Click += delegate
      {
        DialogResult = false;
      };
    }

    /// <summary>
    /// Handles the closed event
    /// </summary>
    private void BBDialogBase_Closed( object sender, EventArgs e )
    {
      BBLog.Info( System.Reflection.MethodInfo.GetCurrentMethod(), "Enter" );

      // A false or null DialogResult means the user did not choose Continue, for example by using
      // the close button, and that counts as Exit.
      if( !DialogResult ?? true )
        Result = FBCommon.LicenseErrorDialogResult.Exit;

      BBLog.Info( System.Reflection.MethodInfo.GetCurrentMethod(), "Exit" );
    }

    /// <summary>
    /// Handles the Go Pro button
    /// </summary>
    private void btnGoPro_Click( object sender, RoutedEventArgs e )
    {
      // Opens the upgrade link without closing the dialog, so the user still has to choose
      // Continue or close it.
      FBCommon.GoToUpgradeLink( "fbex7dialog" );
    }

    /// <summary>
    /// Handles the continue button
    /// </summary>
    private void btnContinue_Click( object sender, RoutedEventArgs e )
    {
      Result = FBCommon.LicenseErrorDialogResult.Continue;
      DialogResult = true;
    }

    /// <summary>
    /// Shows the dialog only when the license check reports an expired subscription or the payment
    /// is past due, and returns Unhandled without showing anything otherwise.
    /// </summary>
    internal static FBCommon.LicenseErrorDialogResult Show( CDSLicense.VerifyLicenseResult verifyRes, LicenseErrorDialogKind kind )
    {
      BBLog.Info( System.Reflection.MethodInfo.GetCurrentMethod(), "Enter" );

      App app = ( App )Application.Current;

      FBCommon.LicenseErrorDialogResult resultToReturn = FBCommon.LicenseErrorDialogResult.Unhandled;
      LicenseErrorDialogMode? mode = null;
      // Expired takes precedence over past due, so a license that is both shows only the expired
      // panel.
      if( verifyRes == CDSLicense.VerifyLicenseResult.Expired )
        mode = LicenseErrorDialogMode.SubscriptionExpired;
      else if( FBCommon.IsLicensePastDue )
        mode = LicenseErrorDialogMode.SubscriptionPastDue;

      if( mode != null ) {
        LicenseErrorDialog licErrorDialog = new LicenseErrorDialog();

        // Ensure the subscription past due dialog can always be seen by the user. Especially an issue 
        // when the main window is not open.
        if( kind == LicenseErrorDialogKind.Notification || kind == LicenseErrorDialogKind.Error )
          licErrorDialog.BaseOptions.Topmost = true;

        // Setting Mode drives the DataTriggers in the XAML, so exactly one of the two panels
        // becomes visible.
        licErrorDialog.Mode = ( LicenseErrorDialogMode )mode;
        licErrorDialog.ShowDialog();
        // Result is set by Continue, or set to Exit in the Closed handler when the dialog closes
        // any other way.
        resultToReturn = licErrorDialog.Result;
      }

      BBLog.Info( System.Reflection.MethodInfo.GetCurrentMethod(), "Exit with {0}", resultToReturn );
      return resultToReturn;
    }
  }
}
