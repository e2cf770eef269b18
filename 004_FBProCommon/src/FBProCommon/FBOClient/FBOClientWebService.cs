/*
 * Gives the cloud-account service typed SOAP calls, together with the data shapes of their
 * answers. Each method packs its arguments in parameter order, calls the inherited Invoke and
 * casts element 0 of the result array. A new instance starts with the address from the application
 * settings. Apart from the account-creating, checking and login calls, every operation takes the
 * account's email with a token. LoginUser and the create calls are the shown calls whose answers
 * hold a Token. The completed-event argument classes at the end wrap an asynchronous call's result
 * array and error.
 */
using System;
using System.ComponentModel;
using System.Web.Services;
using System.Web.Services.Protocols;

namespace FBProCommon.FBOClient {
    /// <summary>
    /// SOAP client of the cloud-account service ({FBConnectUrl}/FBOClientWebService.asmx): one method per
    /// operation that FBCClient calls; Url and CookieContainer come from the caller.
    /// </summary>
    [WebServiceBinding(Name = "FBOClientWebServiceSoap", Namespace = Ns)]
    public class FBOClientWebService : SoapHttpClientProtocol {
        /// <summary>
        /// Namespace of each request and response and the prefix of each SOAP action; it must equal
        /// the service's namespace for calls to be matched.
        /// </summary>
        const string Ns = "http://tempuri.org/";

        /// <summary>
        /// Sets a default Url from the generated settings; assigning Url after construction
        /// replaces it.
        /// </summary>
        public FBOClientWebService() {
            Url = Properties.Settings.Default.FBProCommon_FBOClient_FBOClientWebService;
        }

        /// <summary>
        /// Sends an empty argument array because the operation takes no parameters; every detail of
        /// the new account comes back in the CreateAccountData.
        /// </summary>
        [SoapDocumentMethod(Ns + "CreateGuestAccountEx7", RequestNamespace = Ns, ResponseNamespace = Ns)]
        public CreateAccountData CreateGuestAccountEx7() => (CreateAccountData)Invoke("CreateGuestAccountEx7", new object[0])[0];

        /// <summary>
        /// Needs only an email and no token, so it can be called before any login.
        /// </summary>
        [SoapDocumentMethod(Ns + "CheckAccount", RequestNamespace = Ns, ResponseNamespace = Ns)]
        public CheckAccountData CheckAccount(string email) => (CheckAccountData)Invoke("CheckAccount", new object[] { email })[0];

        /// <summary>
        /// The five values go in the order of the method's parameters, and Invoke maps them onto
        /// the request elements by position. Reordering the parameters here therefore changes what
        /// the service receives.
        /// </summary>
        [SoapDocumentMethod(Ns + "ConnectAccountByLicenceViaCDS2", RequestNamespace = Ns, ResponseNamespace = Ns)]
        public CreateAccountData ConnectAccountByLicenceViaCDS2(string login, string password, string email, string licence, string name) =>
            (CreateAccountData)Invoke("ConnectAccountByLicenceViaCDS2", new object[] { login, password, email, licence, name })[0];

        /// <summary>
        /// The only shown call that takes a password; the account calls below take the email with a
        /// token instead.
        /// </summary>
        [SoapDocumentMethod(Ns + "LoginUser", RequestNamespace = Ns, ResponseNamespace = Ns)]
        public LoginUserData LoginUser(string email, string password) => (LoginUserData)Invoke("LoginUser", new object[] { email, password })[0];

        [SoapDocumentMethod(Ns + "AuthenticateUser", RequestNamespace = Ns, ResponseNamespace = Ns)]
        public UserAuthenticateResult AuthenticateUser(string email, string token) => (UserAuthenticateResult)Invoke("AuthenticateUser", new object[] { email, token })[0];

        [SoapDocumentMethod(Ns + "GetUserLicence", RequestNamespace = Ns, ResponseNamespace = Ns)]
        public UserLicenceData GetUserLicence(string email, string token) => (UserLicenceData)Invoke("GetUserLicence", new object[] { email, token })[0];

        [SoapDocumentMethod(Ns + "SetUserLicence", RequestNamespace = Ns, ResponseNamespace = Ns)]
        public SetUserLicenceResult SetUserLicence(string email, string token, string licence) => (SetUserLicenceResult)Invoke("SetUserLicence", new object[] { email, token, licence })[0];

        [SoapDocumentMethod(Ns + "SetUserEmail", RequestNamespace = Ns, ResponseNamespace = Ns)]
        public SetUserEmailResult SetUserEmail(string email, string token, string newEmail) => (SetUserEmailResult)Invoke("SetUserEmail", new object[] { email, token, newEmail })[0];

        /// <summary>
        /// Returns only a bool, so no reason for a false answer reaches the caller.
        /// </summary>
        [SoapDocumentMethod(Ns + "UpdateAccountFBProductInfo", RequestNamespace = Ns, ResponseNamespace = Ns)]
        public bool UpdateAccountFBProductInfo(string email, string token, string productName, string licenceKey, string productVersion) =>
            (bool)Invoke("UpdateAccountFBProductInfo", new object[] { email, token, productName, licenceKey, productVersion })[0];

        /// <summary>
        /// One call yields licence state, the guest flag and the storage and video limits together,
        /// each read from the element whose name matches an FBOUserData property.
        /// </summary>
        [SoapDocumentMethod(Ns + "GetUserData", RequestNamespace = Ns, ResponseNamespace = Ns)]
        public FBOUserData GetUserData(string email, string token) => (FBOUserData)Invoke("GetUserData", new object[] { email, token })[0];
    }

    /// <summary>
    /// Answer of account creation (guest or by licence); a guest account also gets its email here.
    /// </summary>
    public class CreateAccountData {
        /// <summary>
        /// Each property is filled from the response element of the same name; an absent string
        /// element leaves its property null.
        /// </summary>
        public CreateAccountResult Result { get; set; }
        public string Email { get; set; }
        public string Token { get; set; }
    }

    public class CheckAccountData {
        /// <summary>
        /// Two separate flags, so an email can report either account, both or neither.
        /// </summary>
        public bool HasCDSAccount { get; set; }
        public bool HasFBCAccount { get; set; }
    }

    public class LoginUserData {
        public UserLoginResult Result { get; set; }
        public string Token { get; set; }
    }

    /// <summary>
    /// Licence is null when the account has none.
    /// </summary>
    public class UserLicenceData {
        public FBCLicence Licence { get; set; }
    }

    public class FBCLicence {
        public string Key { get; set; }
    }

    public class FBOUserData {
        /// <summary>
        /// All seven properties are filled by name from the response; a missing element leaves its
        /// default, such as 0 or false.
        /// </summary>
        public LicenceStatus LicenceStatus { get; set; }
        public bool Guest { get; set; }
        public bool StorageQuotaExceeded { get; set; }
        /// <summary>
        /// StorageLeft and MaxVideoDuration are 64-bit, so values beyond the int range arrive
        /// intact.
        /// </summary>
        public long StorageLeft { get; set; }
        public int VideosAllowed { get; set; }
        public int VideosUsed { get; set; }
        public long MaxVideoDuration { get; set; }
    }

    /// <summary>
    /// Completed-event arguments of the service's asynchronous calls: Result is the call's answer.
    /// </summary>
    public class FBOClientCompletedEventArgs : AsyncCompletedEventArgs {
        /// <summary>
        /// The raw result array of the finished call; element 0 is the operation's return value.
        /// </summary>
        private readonly object[] results;

        /// <summary>
        /// Internal, so only this assembly creates these arguments, passing the call's results with
        /// its error, cancel flag and user state.
        /// </summary>
        internal FBOClientCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
            this.results = results;
        }

        /// <summary>
        /// Returned as object, so each handler casts it to the operation's answer type, e.g.
        /// CreateAccountData for CreateGuestAccountEx7.
        /// </summary>
        public object Result {
            get {
                // Throws InvalidOperationException if the call was cancelled, or a
                // TargetInvocationException wrapping Error if it failed. The results array is
                // therefore read only for calls that finished normally.
                RaiseExceptionIfNecessary();
                return results[0];
            }
        }
    }

    /// <summary>
    /// Each subclass adds nothing but a constructor that hands its four arguments to the base
    /// class. Separate types give each operation's completed event its own argument type.
    /// </summary>
    public class ConnectAccountByLicenceCompletedEventArgs : FBOClientCompletedEventArgs { internal ConnectAccountByLicenceCompletedEventArgs(object[] r, Exception e, bool c, object s) : base(r, e, c, s) { } }
    public class ConnectAccountByLicence2CompletedEventArgs : FBOClientCompletedEventArgs { internal ConnectAccountByLicence2CompletedEventArgs(object[] r, Exception e, bool c, object s) : base(r, e, c, s) { } }
    public class ConnectAccountByLicenceViaCDSCompletedEventArgs : FBOClientCompletedEventArgs { internal ConnectAccountByLicenceViaCDSCompletedEventArgs(object[] r, Exception e, bool c, object s) : base(r, e, c, s) { } }
    public class ConnectAccountByLicenceViaCDS2CompletedEventArgs : FBOClientCompletedEventArgs { internal ConnectAccountByLicenceViaCDS2CompletedEventArgs(object[] r, Exception e, bool c, object s) : base(r, e, c, s) { } }
    public class CreateGuestAccountCompletedEventArgs : FBOClientCompletedEventArgs { internal CreateGuestAccountCompletedEventArgs(object[] r, Exception e, bool c, object s) : base(r, e, c, s) { } }
    public class CreateGuestAccountEx7CompletedEventArgs : FBOClientCompletedEventArgs { internal CreateGuestAccountEx7CompletedEventArgs(object[] r, Exception e, bool c, object s) : base(r, e, c, s) { } }
    public class GetUserDataCompletedEventArgs : FBOClientCompletedEventArgs { internal GetUserDataCompletedEventArgs(object[] r, Exception e, bool c, object s) : base(r, e, c, s) { } }
    public class GetMoviesByOriginalFileNameCompletedEventArgs : FBOClientCompletedEventArgs { internal GetMoviesByOriginalFileNameCompletedEventArgs(object[] r, Exception e, bool c, object s) : base(r, e, c, s) { } }
    public class GetMoviesByOriginalFileName2CompletedEventArgs : FBOClientCompletedEventArgs { internal GetMoviesByOriginalFileName2CompletedEventArgs(object[] r, Exception e, bool c, object s) : base(r, e, c, s) { } }
    public class SetScreenshotTitleByGuidCompletedEventArgs : FBOClientCompletedEventArgs { internal SetScreenshotTitleByGuidCompletedEventArgs(object[] r, Exception e, bool c, object s) : base(r, e, c, s) { } }
    public class SetUserEmailCompletedEventArgs : FBOClientCompletedEventArgs { internal SetUserEmailCompletedEventArgs(object[] r, Exception e, bool c, object s) : base(r, e, c, s) { } }
    public class GetMovieSubscriptionLinkCompletedEventArgs : FBOClientCompletedEventArgs { internal GetMovieSubscriptionLinkCompletedEventArgs(object[] r, Exception e, bool c, object s) : base(r, e, c, s) { } }
    public class GetUserLicenceCompletedEventArgs : FBOClientCompletedEventArgs { internal GetUserLicenceCompletedEventArgs(object[] r, Exception e, bool c, object s) : base(r, e, c, s) { } }
    public class SetUserLicenceCompletedEventArgs : FBOClientCompletedEventArgs { internal SetUserLicenceCompletedEventArgs(object[] r, Exception e, bool c, object s) : base(r, e, c, s) { } }
    public class CheckLicenceCompletedEventArgs : FBOClientCompletedEventArgs { internal CheckLicenceCompletedEventArgs(object[] r, Exception e, bool c, object s) : base(r, e, c, s) { } }
    public class CheckAccountCompletedEventArgs : FBOClientCompletedEventArgs { internal CheckAccountCompletedEventArgs(object[] r, Exception e, bool c, object s) : base(r, e, c, s) { } }
    public class GetTermsAndConditionsCompletedEventArgs : FBOClientCompletedEventArgs { internal GetTermsAndConditionsCompletedEventArgs(object[] r, Exception e, bool c, object s) : base(r, e, c, s) { } }
    public class UpdateAccountFBProductInfoCompletedEventArgs : FBOClientCompletedEventArgs { internal UpdateAccountFBProductInfoCompletedEventArgs(object[] r, Exception e, bool c, object s) : base(r, e, c, s) { } }
    public class LoginUserCompletedEventArgs : FBOClientCompletedEventArgs { internal LoginUserCompletedEventArgs(object[] r, Exception e, bool c, object s) : base(r, e, c, s) { } }
    public class AuthenticateUserCompletedEventArgs : FBOClientCompletedEventArgs { internal AuthenticateUserCompletedEventArgs(object[] r, Exception e, bool c, object s) : base(r, e, c, s) { } }
    public class LoginByLicenceCompletedEventArgs : FBOClientCompletedEventArgs { internal LoginByLicenceCompletedEventArgs(object[] r, Exception e, bool c, object s) : base(r, e, c, s) { } }
}
