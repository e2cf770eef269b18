/*
 * Signs the desktop client in to the FBC web service over SOAP, using a license fetched from an
 * IPC hub. Credentials kept in the secure settings are tried first. If there are none or they
 * fail, the client creates or connects an account from the hub's license, or asks the user to log
 * in through a dialog. AuthenticateFBConnect drives the whole flow and runs the blocking web and
 * IPC calls on a worker thread. Every successful sign-in saves the email and token and then
 * reports the product name, key and version to the service.
 */
using PrideVex;
using BBCustomControlsNew;
using BBLogLibraryCore;
using FBProCommon.Dialogs;
using FBProCommon.FBOClient;
using FBProCommon.Properties;
using FBUtils;
using System;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Services.Protocols;
using System.Windows;

namespace FBProCommon.Data
{
    /// <summary>
    /// Holds one web service proxy and the shared settings object, so a single instance keeps its
    /// session cookies and credentials across calls.
    /// </summary>
    public class FBCClient
    {
        #region Members
        // Heleprs
        private BBIPCManagerCore.BBIPCManager ipcManager;
        /// <summary>
        /// Product name, license key and version reported to the service; may be null, in which
        /// case the report is skipped and an error is logged.
        /// </summary>
        private FBIPCFBProductInfo FBProductInfo;
        /// <summary>
        /// Owns the persisted email, token and guest flag that every sign-in path reads and
        /// overwrites; Save is always called with the hardware id string.
        /// </summary>
        private FBSecureSettings secureSettings;

        // Instances
        private FBOClientWebService fboClientWebService;

        /// <summary>
        /// Returns the same object held by secureSettings, so a change made through either is seen
        /// by the other.
        /// </summary>
        public FBCSettings fbcSettings => secureSettings.fbcSettings;       
        #endregion

        #region Constructors
        /// <summary>
        /// The certificate callback is assigned to the static ServicePointManager, so it applies to
        /// every HTTPS request made through that manager in the process, and each new instance
        /// assigns it again.
        /// </summary>
        public FBCClient(BBIPCManagerCore.BBIPCManager ipcManager, FBIPCFBProductInfo fbProductInfo, FBSecureSettings secureSettings)
        {
            this.ipcManager = ipcManager;
            FBProductInfo = fbProductInfo;
            this.secureSettings = secureSettings;

            fboClientWebService = new FBOClientWebService();
            // A CookieContainer is required for the proxy to keep cookies; without one, cookies
            // set by one call are not sent on the next.
            fboClientWebService.CookieContainer = new CookieContainer();
            // The endpoint is the configured base URL with the service page appended.
            fboClientWebService.Url = FBConst.FBConnectUrl + @"/FBOClientWebService.asmx";

            // Accept only valid SSL certificates from the WS
            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback((sender, certificate, chain, errors) => { return errors == SslPolicyErrors.None; });
        }
        #endregion

        #region Authenticate
        /// <summary>
        /// Negative values are outcomes that steer the caller's loop (user cancelled, or a password
        /// login is needed), and positive values are failures that end up as a dialog message.
        /// </summary>
        private enum CheckAndConnectFBCLicenceResult
        {
            // Obviuosly success
            Success = 0,

            // Errors (negative)
            Cancelled = -2,
            /// <summary>
            /// Returned when an FBC account already exists for the license owner, so only the
            /// user's password can give a token.
            /// </summary>
            NeedLogin = -1,

            // Failure reasons
            NoCDSorFBCAccount = 1,
            FailedCreatingAccount,
            GuestAccountFailed,
        }
        /// <summary>
        /// Picks how to get credentials from the hub's license: no license means a new guest
        /// account, an owner with an FBC account means a password login, and an owner with only a
        /// CDS account means a new FBC account linked to the license. The Success paths save fresh
        /// credentials before they return.
        /// </summary>
        private CheckAndConnectFBCLicenceResult CheckAndConnectFBCLicence(CancellationToken cancellationToken)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // Waits up to 5 seconds for the hub; cancellation is checked only after the wait ends.
            var msgReply = ipcManager.Send((int)FBIPCMessageTypes.GetFBCLicense, null, FBConst.IPCHubName, false, TimeSpan.FromSeconds(5));
            if (cancellationToken.IsCancellationRequested)
            {
                return CheckAndConnectFBCLicenceResult.Cancelled;
            }

            // A null reply, such as a timeout, is treated like a missing license and leads to a
            // guest account.
            var lic = msgReply?.MessageAs<FBIPCFBCLicense>();
            if (lic == null)
            {
                BBLog.Info(MethodInfo.GetCurrentMethod(), "No FBC license was found, create guest FBC account");

                // A null response and a non-Success result both give GuestAccountFailed.
                var res = fboClientWebService.CreateGuestAccountEx7();
                if (res?.Result != CreateAccountResult.Success)
                {
                    BBLog.Error(MethodInfo.GetCurrentMethod(), "Exit with false, failed creating guest account: {0}", res?.Result);
                    return CheckAndConnectFBCLicenceResult.GuestAccountFailed;
                }

                secureSettings.fbcSettings.Email = res.Email;
                secureSettings.fbcSettings.Token = res.Token;
                secureSettings.fbcSettings.IsGuest = true;
                // Credentials are saved before the product info report, so they are kept even if
                // that report fails.
                secureSettings.Save(BBHardwareId.Value.ToString());

                // Finally update account
                UpdateAccountFBProductInfo();

                BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with success, FBC account: {0}", secureSettings.fbcSettings.Email);
                return CheckAndConnectFBCLicenceResult.Success;
            }
            else
            {
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Found FBC license for: {0}", lic.OwnerEmail);
            }

            // The owner email from the hub license decides which of the three branches below
            // applies.
            var checkAccountRes = fboClientWebService.CheckAccount(lic.OwnerEmail);
            if (!checkAccountRes.HasCDSAccount && !checkAccountRes.HasFBCAccount)
            {
                BBLog.Error(MethodInfo.GetCurrentMethod(), "Exit with false, no CDS or FBC account");
                return CheckAndConnectFBCLicenceResult.NoCDSorFBCAccount;
            }
            if (cancellationToken.IsCancellationRequested)
            {
                return CheckAndConnectFBCLicenceResult.Cancelled;
            }

            // An existing FBC account cannot be taken over with the license key alone, so the
            // caller must ask for the password.
            if (checkAccountRes.HasFBCAccount)
            {
                BBLog.Warning(MethodInfo.GetCurrentMethod(), "Exit with false, need login to FBC account");
                return CheckAndConnectFBCLicenceResult.NeedLogin;
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "No FBC account, create one");
            // Only the owner email and license key are passed; the other three arguments are empty
            // strings.
            var licCreateAcc = fboClientWebService.ConnectAccountByLicenceViaCDS2(string.Empty, string.Empty, lic.OwnerEmail, lic.Key, string.Empty);
            if (licCreateAcc.Result != CreateAccountResult.Success)
            {
                BBLog.Error(MethodInfo.GetCurrentMethod(), "Exit with false, ConnectAccountByLicenceViaCDS2 returned {0}", licCreateAcc.Result);
                return CheckAndConnectFBCLicenceResult.FailedCreatingAccount;
            }

            // FBC account created. save to settings
            secureSettings.fbcSettings.Email = lic.OwnerEmail;
            secureSettings.fbcSettings.Token = licCreateAcc.Token;
            secureSettings.fbcSettings.IsGuest = false;
            secureSettings.Save(BBHardwareId.Value.ToString());

            // Finally update account
            UpdateAccountFBProductInfo();

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with success, FBC account: {0}", secureSettings.fbcSettings.Email);
            return CheckAndConnectFBCLicenceResult.Success;
        }

        /// <summary>
        /// Only an Authenticated result replaces the saved email and token (and clears the guest
        /// flag); any other result is returned with the settings unchanged.
        /// </summary>
        internal UserLoginResult Login(string email, string password)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter email: {0}", email);

            var loginRes = fboClientWebService.LoginUser(email, password);
            if (loginRes.Result == UserLoginResult.Authenticated)
            {
                // Login successfull, save email/token
                secureSettings.fbcSettings.Email = email;
                secureSettings.fbcSettings.Token = loginRes.Token;
                secureSettings.fbcSettings.IsGuest = false;
                secureSettings.Save(BBHardwareId.Value.ToString());

                // Finally update account
                UpdateAccountFBProductInfo();
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}, FBC account: {1}", loginRes.Result, secureSettings.fbcSettings.Email);
            return loginRes.Result;
        }

        /// <summary>
        /// Remove all hiphens and spaces then do a NOCASE string comparison
        /// </summary>
        /// <param name="lic1"></param>
        /// <param name="lic2"></param>
        /// <returns></returns>
        static private bool IsLicencesEqual(string lic1, string lic2)
        {
            // Only hyphens are removed and only outer whitespace is trimmed, so "ab-cd " equals
            // "ABCD" but "ab cd" does not; a null argument throws NullReferenceException.
            lic1 = lic1.Replace("-", "").Trim();
            lic2 = lic2.Replace("-", "").Trim();
            return string.Equals(lic1, lic2, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Let FBOClient know which product and key are used
        /// This allows FBC to control other products functionality in the future for this user
        /// 
        /// WARNING: this might change license string, which will later require license to be updated in the client and will break local HTML
        /// Call this method ONLY once when loading main window and this should fix it
        /// </summary>
        private void UpdateAccountFBProductInfo()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // Without a token there is nothing to authenticate the report with, so the method only
            // logs. Failures are logged and not thrown, so callers go on as if it succeeded.
            if (!string.IsNullOrEmpty(secureSettings.fbcSettings.Token))
            {
                if (FBProductInfo == null)
                {
                    BBLog.Error(MethodInfo.GetCurrentMethod(), "GetFBProductInfo returned null");
                }
                else if (!fboClientWebService.UpdateAccountFBProductInfo(secureSettings.fbcSettings.Email, secureSettings.fbcSettings.Token, FBProductInfo.Name, FBProductInfo.LicenseKey, FBProductInfo.Version))
                {
                    BBLog.Error(MethodInfo.GetCurrentMethod(), "fboClientWebService.UpdateAccountFBProductInfo returned false");
                }
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Check if license is new and need to be updated on FBC account
        /// </summary>
        /// <returns></returns>
        private void CheckAndUpdateFBCLicence(out bool needReconnect, CancellationToken cancellationToken)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // Set before any early return so callers always read a defined value; it becomes true
            // only when the guest email change finds an existing account.
            needReconnect = false;

            if (!string.IsNullOrEmpty(secureSettings.fbcSettings.Token))
            {
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Token exists");

                // Runs only when a token is saved, meaning a sign-in already happened in this
                // flow.
                var msgReply = ipcManager.Send((int)FBIPCMessageTypes.GetFBCLicense, null, FBConst.IPCHubName, false, TimeSpan.FromSeconds(5));
                // A timed-out hub request ends the method without the product info report at the
                // end.
                if (msgReply == null)
                {
                    BBLog.Error(MethodInfo.GetCurrentMethod(), "Exit with false, timeout on IPC GetFBCLicense");
                    return;
                }
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                var lic = msgReply.MessageAs<FBIPCFBCLicense>();
                // With no hub license the license comparison is skipped, but the product info
                // report below still runs.
                if (lic != null)
                {
                    BBLog.Info(MethodInfo.GetCurrentMethod(), "Found FBC license for: {0}", lic.OwnerEmail);

                    // Any result other than Authenticated skips the license sync and goes straight
                    // to the product info report.
                    var authRes = fboClientWebService.AuthenticateUser(secureSettings.fbcSettings.Email, secureSettings.fbcSettings.Token);
                    if (authRes == UserAuthenticateResult.Authenticated)
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            return;
                        }

                        bool needConnect = false;

                        // Compare license
                        var fbcLic = fboClientWebService.GetUserLicence(secureSettings.fbcSettings.Email, secureSettings.fbcSettings.Token);
                        if (cancellationToken.IsCancellationRequested)
                        {
                            return;
                        }
                        // The account has no license on the server. A guest account is first
                        // renamed to the license owner's email, so that the email check below
                        // passes and the key can be attached.
                        if (fbcLic?.Licence == null)
                        {
                            needConnect = true;

                            // Update guest account?
                            if (secureSettings.fbcSettings.IsGuest)
                            {
                                BBLog.Info(MethodInfo.GetCurrentMethod(), "Guest account, update it");
                                var setUserEmailRes = UpdateGuestAccount(lic.OwnerEmail);
                                if (setUserEmailRes != SetUserEmailResult.Success)
                                {
                                    // If failed because account with lic.OwnerEmail already exists, continue with old email and token
                                    if (setUserEmailRes == SetUserEmailResult.AccountAlreadyExists)
                                    {
                                        // Credentials are cleared so the next authentication
                                        // attempt finds no email and falls into the connect and
                                        // login path instead of reusing the guest token.
                                        secureSettings.fbcSettings.Email = null;
                                        secureSettings.fbcSettings.Token = null;
                                        secureSettings.fbcSettings.IsGuest = false;
                                        secureSettings.Save(BBHardwareId.Value.ToString());

                                        // May request login dialog to re-authenticate
                                        needReconnect = true;

                                        BBLog.Warning(MethodInfo.GetCurrentMethod(), "Exit, account for {0} already exists, reconnect to it (warning, user will lost access to his guest account)", lic.OwnerEmail);
                                        return;
                                    }

                                    BBLog.Error(MethodInfo.GetCurrentMethod(), "Exit, failed updating guest account");
                                    // Any other rename failure leaves the guest credentials as
                                    // they were and skips the product info report.
                                    return;
                                }
                            }
                        }
                        else if (!IsLicencesEqual(lic.Key, fbcLic.Licence.Key))
                        {
                            // The server holds a different key, for example after a license change
                            // on this machine.
                            needConnect = true;
                        }

                        // The key is attached only when the signed-in email matches the license
                        // owner, ignoring case. For example, a guest renamed above now has the
                        // owner's email and passes, while a user signed in under another address
                        // keeps the server's license.
                        if (needConnect)
                        {
                            // Check FBC account email = WMI account name
                            if (string.Compare(secureSettings.fbcSettings.Email, lic.OwnerEmail, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                BBLog.Info(MethodInfo.GetCurrentMethod(), "Need update FBC license");
                                // A failure here is only logged; the method goes on to the product
                                // info report.
                                var setUserLicenceRes = fboClientWebService.SetUserLicence(secureSettings.fbcSettings.Email, secureSettings.fbcSettings.Token, lic.Key);
                                if (setUserLicenceRes == SetUserLicenceResult.Success)
                                {
                                    BBLog.Info(MethodInfo.GetCurrentMethod(), "License updated correctly");
                                }
                                else
                                {
                                    BBLog.Error(MethodInfo.GetCurrentMethod(), "SetUserLicence returned {0}", setUserLicenceRes);
                                    // Failure, continiue using existing license
                                }
                            }
                            else
                            {
                                BBLog.Warning(MethodInfo.GetCurrentMethod(), "Need update FBC license, but login email: {0} doesn't equal to license email: {1}", secureSettings.fbcSettings.Email, lic.OwnerEmail);
                                // continiue using existing license
                            }
                        }
                    }
                }

                // Finally update account
                if (!needReconnect)
                {
                    // Reached only when needReconnect is still false, so cleared credentials are
                    // never used for the report.
                    UpdateAccountFBProductInfo();
                }

            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Renames the current account to newEmail and clears the guest flag. Only Success changes
        /// and saves the settings; every other result is returned so the caller can tell
        /// AccountAlreadyExists apart from other failures.
        /// </summary>
        private SetUserEmailResult UpdateGuestAccount(string newEmail)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter, newEmail: {0}", newEmail);
            var setEmailRes = fboClientWebService.SetUserEmail(secureSettings.fbcSettings.Email, secureSettings.fbcSettings.Token, newEmail);
            if (setEmailRes == SetUserEmailResult.Success)
            {
                secureSettings.fbcSettings.Email = newEmail;
                secureSettings.fbcSettings.IsGuest = false;
                secureSettings.Save(BBHardwareId.Value.ToString());

                // Finally update account
                UpdateAccountFBProductInfo();
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}, FBC account: {1}", setEmailRes, secureSettings.fbcSettings.Email);
            return setEmailRes;
        }

        /// <summary>
        /// Success is the only value that lets sign-in count as complete; Undefined means no user
        /// data came back.
        /// </summary>
        private enum CheckUserResult
        { 
            Success = 0,
            Undefined,
            SubscriberAccount,
            LicenseExpired,
            QuotaExceeded,
        }
        /// <summary>
        /// Maps the server's user data to one result. The data is returned through userData even
        /// when the result is a failure, so the caller can still fill in the quota properties.
        /// </summary>
        private CheckUserResult CheckUser(out FBOUserData userData)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            var res = CheckUserResult.Undefined;
            // Uses the saved credentials directly; the caller invokes this only after they
            // authenticate.
            userData = fboClientWebService.GetUserData(fbcSettings.Email, fbcSettings.Token);
            if (userData != null)
            {
                res = CheckUserResult.Success;

                switch (userData.LicenceStatus)
                {
                    // Normal account
                    case LicenceStatus.Valid:
                        // do nothing
                        break;

                    // Subscriber account (a non DIRECT i.e. App, Plugins etc. account)
                    // Disable upload action (and downloads in online files)
                    case LicenceStatus.NotFound:
                        // A guest account with no license is still Success; only a non-guest
                        // account becomes SubscriberAccount.
                        if (!userData.Guest)
                        {
                            res = CheckUserResult.SubscriberAccount;
                        }
                        break;

                    default:
                        // Any status other than Valid or NotFound counts as expired.
                        res = CheckUserResult.LicenseExpired;
                        break;
                }

                // All users can Download, even if they exceeded their quota
                // Only upload should be blocked in this case
                if (res == CheckUserResult.Success)
                {
                    // Quota is checked only when no license problem was found, so an expired
                    // license reports LicenseExpired even if the quota is also exceeded.
                    if (userData.StorageQuotaExceeded)
                    {
                        res = CheckUserResult.QuotaExceeded;
                    }
                }
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}, storageLeft: {1}, videosAllowed: {2}, videosUsed: {3}", res, userData?.StorageLeft, userData?.VideosAllowed, userData?.VideosUsed, userData?.MaxVideoDuration);
            return res;
        }
        #endregion

        #region Public properties

        /// <summary>
        /// Snapshot of the user data from the last AuthenticateFBConnect call; each value falls
        /// back to 0 when no user data was fetched.
        /// </summary>
        public long StorageQuotaAvailable { get; private set; } = 0;
        public int VideosAllowed { get; private set; } = 0;
        public int VideosUsed { get; private set; } = 0;
        public long MaxVideoDuration { get; private set; } = 0;
        #endregion

        #region AuthenticateFBConnect
        /// <summary>
        /// Returns true only when the credentials authenticate and CheckUser returns Success. The
        /// outer loop repeats when the user picks the login button on an error dialog. The inner
        /// work runs on a worker thread, so IPC and web calls do not block the UI; dialogs are
        /// marshalled back through the dispatcher. Cancellation leads to false with no error
        /// dialog.
        /// </summary>
        async public Task<bool> AuthenticateFBConnect(Window owner = null, CancellationToken cancellationToken = default)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            bool reloginRequested = false;
            bool authSuccess = false;
            FBOUserData userData = null;
            // Each pass first resets authSuccess; reloginRequested carries the user's choice from
            // the previous pass's error dialog.
            do
            {
                authSuccess = false;

                UserAuthenticateResult authRes = UserAuthenticateResult.IncorrectEmail;
                CheckUserResult userRes = CheckUserResult.Success;
                CheckAndConnectFBCLicenceResult connectRes = CheckAndConnectFBCLicenceResult.Success;
                bool checkAndConnectDone = false;
                bool exception = false;
                // The flags declared above are written inside the worker and read after the await,
                // which is how its outcome reaches the dialog logic.
                await Task.Run(() =>
                {
                    try
                    {
                        bool needReconnect;
                        // Repeats the whole sign-in when the license sync clears credentials and
                        // asks for a reconnect.
                        do
                        {
                            while (!authSuccess && !cancellationToken.IsCancellationRequested)
                            {
                                authRes = UserAuthenticateResult.IncorrectEmail;
                                userRes = CheckUserResult.Success;
                                connectRes = CheckAndConnectFBCLicenceResult.Success;

                                // Token login is skipped when no email or token is saved or a
                                // relogin was asked for. authRes then keeps its default
                                // IncorrectEmail, which sends the flow into the connect branch
                                // below.
                                if (!reloginRequested && !string.IsNullOrEmpty(fbcSettings.Email) && !string.IsNullOrEmpty(fbcSettings.Token))
                                {
                                    authRes = fboClientWebService.AuthenticateUser(fbcSettings.Email, fbcSettings.Token);
                                    if (authRes == UserAuthenticateResult.Authenticated)
                                    {
                                        userRes = CheckUser(out userData);
                                    }
                                    // An authenticated user whose CheckUser fails is still a
                                    // failure. authRes is Authenticated in that case, so the else
                                    // branch below ends the loop and the user-state dialog is
                                    // shown.
                                    authSuccess = authRes == UserAuthenticateResult.Authenticated && userRes == CheckUserResult.Success;
                                }

                                // Auth fail because of incorrect email, connect to Hub and see if there's FBC account
                                if (!authSuccess && (authRes == UserAuthenticateResult.IncorrectEmail || authRes == UserAuthenticateResult.IncorrectToken))
                                {
                                    // This actually happened, where flow was: email/pass -> FBC login error -> hub ok -> create guest account -> authenticate ok
                                    // This way was wrong, because flow should have been: email/pass -> FBC login error -> create guest account
                                    if (checkAndConnectDone)
                                    {
                                        // Guards against an endless loop: one connect per pass is
                                        // allowed. The flag is not reset when needReconnect
                                        // repeats the work, so a second connect in the same pass
                                        // also stops here.
                                        BBLog.Error(MethodInfo.GetCurrentMethod(), "Incorrect login after correct CheckAndConnectFBCLicence, this shouldn't happen!!!");
                                        break;
                                    }

                                    // After the user picks the login button, the hub check is
                                    // skipped and the login dialog is shown straight away.
                                    connectRes = reloginRequested ? CheckAndConnectFBCLicenceResult.NeedLogin : CheckAndConnectFBCLicence(cancellationToken);

                                    if (cancellationToken.IsCancellationRequested)
                                    {
                                        break;
                                    }

                                    // Cleared once used, so later iterations try the saved token
                                    // again.
                                    reloginRequested = false;

                                    // Need login, popup dialog
                                    if (connectRes == CheckAndConnectFBCLicenceResult.NeedLogin)
                                    {
                                        connectRes = CheckAndConnectFBCLicenceResult.Cancelled;
                                        // Dispatcher.Invoke blocks this worker until the modal
                                        // dialog closes. Closing it without a successful login
                                        // leaves connectRes as Cancelled, and no error dialog
                                        // follows.
                                        Application.Current.Dispatcher.Invoke(() =>
                                        {
                                            if (FBCLoginDialog.Show(owner, this))
                                            {
                                                connectRes = CheckAndConnectFBCLicenceResult.Success;
                                            }
                                        });
                                    }

                                    if (connectRes != CheckAndConnectFBCLicenceResult.Success)
                                    {
                                        break;
                                    }
                                    // With new credentials saved, the loop repeats to authenticate
                                    // them and fetch user data.
                                    checkAndConnectDone = true;
                                }
                                else
                                {
                                    // Locked, Timeout and other results cannot be fixed by
                                    // connecting, so the loop stops and the matching dialog is
                                    // shown.
                                    break;
                                }
                            }

                            needReconnect = false;

                            // If logged in, update FBC license in case it was changed
                            if (authSuccess)
                            {
                                // Runs only after a successful sign-in, to push a changed local
                                // license to the account.
                                CheckAndUpdateFBCLicence(out needReconnect, cancellationToken);

                                // If needed, request login dialog to re-authenticate
                                if (needReconnect)
                                {
                                    // Resetting authSuccess makes the inner while run again. The
                                    // saved credentials were cleared, so it goes to the connect
                                    // branch.
                                    reloginRequested = false;
                                    authSuccess = false;
                                }
                            }
                        } while (needReconnect);
                    }
                    catch (Exception e)
                    {
                        exception = true;
                        BBLog.Exception(MethodInfo.GetCurrentMethod(), e);
                    }
                });
                // A cancel during the worker turns any result into Cancelled, which suppresses the
                // error dialogs below.
                if (cancellationToken.IsCancellationRequested)
                {
                    connectRes = CheckAndConnectFBCLicenceResult.Cancelled;
                }

                if (exception)
                {
                    BBLog.Warning(MethodInfo.GetCurrentMethod(), "Failed connecting to Flashback Connect");
                }
                else if (connectRes == CheckAndConnectFBCLicenceResult.Cancelled)
                {
                    BBLog.Info(MethodInfo.GetCurrentMethod(), "Authenticate cancelled");
                }
                else
                {
                    BBLog.Info(MethodInfo.GetCurrentMethod(), "Authenticate result, authSuccess: {0}, authRes: {1}, userRes: {2}, connectRes: {3}", authSuccess, authRes, userRes, connectRes);
                }

                reloginRequested = false;
                // Each dialog is OK/Cancel with OK labelled as login; OK sets reloginRequested,
                // which repeats the outer loop and goes straight to the login dialog.
                if (!authSuccess && connectRes != CheckAndConnectFBCLicenceResult.Cancelled)
                {
                    var message = new BBDialogOptions
                    {
                        Caption = Resources.Flashback_Connect,
                        Buttons = BBMessageBoxButtons.OKCancel,
                        Button1Name = Resources.Login,
                        Icon = BBMessageBoxIcon.Warning
                    };

                    // Exception
                    if (exception)
                    {
                        // Connection exceptions get an OK-only dialog and end the loop without
                        // retry.
                        BBDialog.Show(Resources.Unable_to_connect_to_Flashback_Connect_server, Resources.Flashback_Connect, BBMessageBoxButtons.OK, BBMessageBoxIcon.Warning, null);
                        break;
                    }

                    // Connect error
                    if (connectRes != CheckAndConnectFBCLicenceResult.Success)
                    {
                        // GuestAccountFailed has no case here, so no dialog is shown,
                        // reloginRequested stays false and the loop ends.
                        switch (connectRes)
                        {
                            case CheckAndConnectFBCLicenceResult.NoCDSorFBCAccount:
                                message.Text = Resources.Couldnt_find_your_Blueberry_Flashback_account;
                                reloginRequested = BBDialog.Show(message) == BBDialogResult.OK;
                                break;

                            case CheckAndConnectFBCLicenceResult.FailedCreatingAccount:
                                message.Text = Resources.Failed_creating_Flashback_Connect_account;
                                reloginRequested = BBDialog.Show(message) == BBDialogResult.OK;
                                break;
                        }
                        // Inside a do-while, continue jumps to the reloginRequested check, so the
                        // later auth and user-state checks are skipped.
                        continue;
                    }

                    // Auth error
                    if (authRes != UserAuthenticateResult.Authenticated)
                    {
                        // IncorrectEmail and IncorrectToken share one message. A relogin then
                        // shows the login dialog and replaces the saved credentials.
                        switch (authRes)
                        {
                            case UserAuthenticateResult.IncorrectEmail:
                            case UserAuthenticateResult.IncorrectToken:
                                message.Text = Resources.Incorrect_email_or_password;
                                reloginRequested = BBDialog.Show(message) == BBDialogResult.OK;
                                break;

                            case UserAuthenticateResult.Locked:
                                message.Text = Resources.Your_Flashback_Connect_account_has_been_disabled;
                                reloginRequested = BBDialog.Show(message) == BBDialogResult.OK;
                                break;

                            case UserAuthenticateResult.Timeout:
                                message.Text = Resources.Too_many_incorrect_login_attempts;
                                reloginRequested = BBDialog.Show(message) == BBDialogResult.OK;
                                break;

                            default:
                                message.Text = Resources.Undefined_error;
                                reloginRequested = BBDialog.Show(message) == BBDialogResult.OK;
                                break;
                        }
                        continue;
                    }

                    // User state error
                    if (userRes != CheckUserResult.Success)
                    {
                        // Reached only when authentication passed but CheckUser did not. A relogin
                        // lets the user sign in with a different account.
                        switch (userRes)
                        {
                            case CheckUserResult.LicenseExpired:
                                message.Text = Resources.Flashback_Connect_license_has_expired;
                                reloginRequested = BBDialog.Show(message) == BBDialogResult.OK;
                                break;

                            case CheckUserResult.QuotaExceeded:
                                message.Text = Resources.Youve_exceeded_your_storage_quota;
                                reloginRequested = BBDialog.Show(message) == BBDialogResult.OK;
                                break;

                            case CheckUserResult.SubscriberAccount:
                                message.Text = Resources.You_cannot_upload_to_a_Flashback_Connect_Subscriber_account;
                                reloginRequested = BBDialog.Show(message) == BBDialogResult.OK;
                                break;

                            default:
                                message.Text = Resources.Undefined_error;
                                reloginRequested = BBDialog.Show(message) == BBDialogResult.OK;
                                break;
                        }
                        continue;
                    }
                }
            } while (reloginRequested);

            // Update properties
            StorageQuotaAvailable = userData?.StorageLeft ?? 0;
            // userData comes from the last CheckUser call, even a failed one, so these values can
            // be set when the method returns false.
            VideosAllowed = userData?.VideosAllowed ?? 0;
            VideosUsed = userData?.VideosUsed ?? 0;
            MaxVideoDuration = userData?.MaxVideoDuration ?? 0;

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", authSuccess);
            return authSuccess;
        }
        #endregion
    }
}
