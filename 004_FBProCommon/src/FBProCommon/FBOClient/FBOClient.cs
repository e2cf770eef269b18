using System;
using System.CodeDom.Compiler;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace FBProCommon.FBOClient {
    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    [System.SerializableAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.9221.0")]
    public enum LicenceStatus {
        
        /// <remarks/>
        Valid,
        
        /// <remarks/>
        NotFound,
        
        /// <remarks/>
        Expired,

        NoPlan,
        
        /// <remarks/>
        NotPaid,
        
        /// <remarks/>
        Cancelled,
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    [System.SerializableAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.9221.0")]
    public enum FBCGetLicenceResult {

        /// <remarks/>
        InvalidServer,

        /// <remarks/>
        Valid,

        /// <remarks/>
        NotFound,

        /// <remarks/>
        Expired,

        NoPlan,

        /// <remarks/>
        NotPaid,

        /// <remarks/>
        Cancelled,

        /// <remarks/>
        Exception,
    }
    
    /// <remarks/>
    [GeneratedCodeAttribute("System.Web.Services", "4.8.9221.0")]
    public delegate void ConnectAccountByLicenceCompletedEventHandler(object sender, ConnectAccountByLicenceCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.9221.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public enum UserLoginResult {
        
        /// <remarks/>
        UndefinedError,
        
        /// <remarks/>
        Authenticated,
        
        /// <remarks/>
        IncorrectEmail,
        
        /// <remarks/>
        IncorrectPassword,
        
        /// <remarks/>
        Locked,
        
        /// <remarks/>
        Timeout,
        
        /// <remarks/>
        Blocked,
        
        /// <remarks/>
        Expired,
        
        /// <remarks/>
        AnonymousNotAllowed,

        /// <remarks/>
        OwnerOnOtherLicence,
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.9221.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public enum UserAuthenticateResult {
        
        /// <remarks/>
        Authenticated,
        
        /// <remarks/>
        IncorrectEmail,
        
        /// <remarks/>
        IncorrectToken,
        
        /// <remarks/>
        Locked,
        
        /// <remarks/>
        Timeout,
        
        /// <remarks/>
        Blocked,
        
        /// <remarks/>
        Expired,
        
        /// <remarks/>
        AnonymousNotAllowed,

        /// <remarks/>
        OwnerOnOtherLicence,
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.9221.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public enum CreateAccountResult {
        
        /// <remarks/>
        TooManyRequests,
        
        /// <remarks/>
        UndefinedError,
        
        /// <remarks/>
        Success,
        
        /// <remarks/>
        AuthorizationRequired,
        
        /// <remarks/>
        IncorrectPassword,
        
        /// <remarks/>
        NoLicence,
        
        /// <remarks/>
        NoCDSAccount,
        
        /// <remarks/>
        AccountAlreadyExists, 
        
        /// <remarks/>
        LicenceBlocked,
        
        /// <remarks/>
        LicenceNoSlots,
    }
    
    /// <remarks/>
    [GeneratedCodeAttribute("System.Web.Services", "4.8.9221.0")]
    public delegate void CreateGuestAccountCompletedEventHandler(object sender, CreateGuestAccountCompletedEventArgs e);
    
    /// <remarks/>
    [GeneratedCodeAttribute("System.Web.Services", "4.8.9221.0")]
    public delegate void GetUserDataCompletedEventHandler(object sender, GetUserDataCompletedEventArgs e);
    
    /// <remarks/>
    [GeneratedCodeAttribute("System.Web.Services", "4.8.9221.0")]
    public delegate void GetMoviesByOriginalFileNameCompletedEventHandler(object sender, GetMoviesByOriginalFileNameCompletedEventArgs e);

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.9221.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public enum GetMoviesResult {
        
        /// <remarks/>
        Success,
        
        /// <remarks/>
        Authorization,
        
        /// <remarks/>
        AccountDisabled,
    }

    /// <remarks/>
    [GeneratedCodeAttribute("System.Web.Services", "4.8.9221.0")]
    public delegate void GetMoviesByOriginalFileName2CompletedEventHandler(object sender, GetMoviesByOriginalFileName2CompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.9221.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public enum SetScreenshotTitleByGuidResult {
        
        /// <remarks/>
        Success,
        
        /// <remarks/>
        Authorization,
        
        /// <remarks/>
        AccountDisabled,
        
        /// <remarks/>
        ObjectDoesntExist,
    }
    
    /// <remarks/>
    [GeneratedCodeAttribute("System.Web.Services", "4.8.9221.0")]
    public delegate void SetScreenshotTitleByGuidCompletedEventHandler(object sender, SetScreenshotTitleByGuidCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.9221.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public enum SetUserEmailResult {
        
        /// <remarks/>
        Undefined,
        
        /// <remarks/>
        Success,
        
        /// <remarks/>
        IncorrectLogin,
        
        /// <remarks/>
        Locked,
        
        /// <remarks/>
        IncorrectEmail,
        
        /// <remarks/>
        AccountAlreadyExists,
    }
    
    /// <remarks/>
    [GeneratedCodeAttribute("System.Web.Services", "4.8.9221.0")]
    public delegate void SetUserEmailCompletedEventHandler(object sender, SetUserEmailCompletedEventArgs e);
    
    /// <remarks/>
    [GeneratedCodeAttribute("System.Web.Services", "4.8.9221.0")]
    public delegate void GetMovieSubscriptionLinkCompletedEventHandler(object sender, GetMovieSubscriptionLinkCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.9221.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public enum FBCLicenceTypes {
        
        /// <remarks/>
        Single,
        
        /// <remarks/>
        Multiple,
        
        /// <remarks/>
        Team,
    }
    
    /// <remarks/>
    [GeneratedCodeAttribute("System.Web.Services", "4.8.9221.0")]
    public delegate void GetUserLicenceCompletedEventHandler(object sender, GetUserLicenceCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.9221.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public enum SetUserLicenceResult {
        
        /// <remarks/>
        Success,
        
        /// <remarks/>
        IncorrectLogin,
        
        /// <remarks/>
        Locked,
        
        /// <remarks/>
        NoLicence,
        
        /// <remarks/>
        LicenceBlocked,
        
        /// <remarks/>
        LicenceNoSlots,
    }
    
    /// <remarks/>
    [GeneratedCodeAttribute("System.Web.Services", "4.8.9221.0")]
    public delegate void SetUserLicenceCompletedEventHandler(object sender, SetUserLicenceCompletedEventArgs e);
    
    /// <remarks/>
    [GeneratedCodeAttribute("System.Web.Services", "4.8.9221.0")]
    public delegate void CheckLicenceCompletedEventHandler(object sender, CheckLicenceCompletedEventArgs e);
    
    /// <remarks/>
    [GeneratedCodeAttribute("System.Web.Services", "4.8.9221.0")]
    public delegate void CheckAccountCompletedEventHandler(object sender, CheckAccountCompletedEventArgs e);

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.9221.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public enum SubscriptionResult {
        
        /// <remarks/>
        Success,
        
        /// <remarks/>
        Authorization,
        
        /// <remarks/>
        AccountDisabled,
        
        /// <remarks/>
        ObjectDoesntExist,

        /// <remarks/>
        WrongPublicity,
    }

    /// <remarks/>
    [GeneratedCodeAttribute("System.Web.Services", "4.8.9221.0")]
    public delegate void GetTermsAndConditionsCompletedEventHandler(object sender, GetTermsAndConditionsCompletedEventArgs e);

    /// <remarks/>
    [GeneratedCodeAttribute("System.Web.Services", "4.8.9221.0")]
    public delegate void ConnectAccountByLicenceViaCDSCompletedEventHandler(object sender, ConnectAccountByLicenceViaCDSCompletedEventArgs e);
    
    /// <remarks/>
    [GeneratedCodeAttribute("System.Web.Services", "4.8.9221.0")]
    public delegate void ConnectAccountByLicence2CompletedEventHandler(object sender, ConnectAccountByLicence2CompletedEventArgs e);
    
    /// <remarks/>
    [GeneratedCodeAttribute("System.Web.Services", "4.8.9221.0")]
    public delegate void ConnectAccountByLicenceViaCDS2CompletedEventHandler(object sender, ConnectAccountByLicenceViaCDS2CompletedEventArgs e);
    
    /// <remarks/>
    [GeneratedCodeAttribute("System.Web.Services", "4.8.9221.0")]
    public delegate void UpdateAccountFBProductInfoCompletedEventHandler(object sender, UpdateAccountFBProductInfoCompletedEventArgs e);
    
    /// <remarks/>
    [GeneratedCodeAttribute("System.Web.Services", "4.8.9221.0")]
    public delegate void LoginUserCompletedEventHandler(object sender, LoginUserCompletedEventArgs e);
    
    /// <remarks/>
    [GeneratedCodeAttribute("System.Web.Services", "4.8.9221.0")]
    public delegate void AuthenticateUserCompletedEventHandler(object sender, AuthenticateUserCompletedEventArgs e);
    
    /// <remarks/>
    [GeneratedCodeAttribute("System.Web.Services", "4.8.9221.0")]
    public delegate void LoginByLicenceCompletedEventHandler(object sender, LoginByLicenceCompletedEventArgs e);

    /// <remarks/>
    [GeneratedCodeAttribute("System.Web.Services", "4.8.9221.0")]
    public delegate void CreateGuestAccountEx7CompletedEventHandler(object sender, CreateGuestAccountEx7CompletedEventArgs e);
}
