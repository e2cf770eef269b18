/*
 * Plain data classes carried as IPC payloads; each constructor sets every property, and the
 * setters stay public.
 */
using System;
using System.Dynamic;

namespace FBUtils
{
    public class FBIPCAppStart {
        public FBApplication App { get; set; }
        public int ProcessId { get; set; }

        public FBIPCAppStart(FBApplication app, int processId)
        {
            App = app;
            ProcessId = processId;
        }
    }

    public class FBIPCAppExit
    {
        public int ProcessId { get; set; }

        public FBIPCAppExit( int processId)
        {
            ProcessId = processId;
        }
    }

    public class FBIPCAppStarted {
        public FBApplication App { get; set; }
        public int ProcessId { get; set; }
        
        public FBIPCAppStarted(FBApplication app, int processId)
        {
            App = app;
            ProcessId = processId;
        }
    }

    /// <summary>
    /// FTSUploadManager treats any non-null instance returned by the hub as a license being
    /// present, without reading Key or OwnerEmail.
    /// </summary>
    public class FBIPCFBCLicense
    {
        public string Key { get; set; }
        public string OwnerEmail { get; set; }

        public FBIPCFBCLicense(string key, string ownerEmail)
        {
            Key = key;
            OwnerEmail = ownerEmail;
        }
    }

    /// <summary>
    /// ShowUploadErrorMessage uses IsLicenseLimited to pick the upgrade store link over the account
    /// link, and it passes LicenseKey along, appended only when it is not empty.
    /// </summary>
    public class FBIPCFBProductInfo
    {
        public string Name { get; set; }
        public string LicenseKey { get; set; }
        public bool IsLicenseLimited { get; set; }
        public string Version { get; set; }

        public FBIPCFBProductInfo(string name, string licenseKey, bool isLicenseLimited, string version)
        {
            Name = name;
            LicenseKey = licenseKey;
            IsLicenseLimited = isLicenseLimited;
            Version = version;
        }
    }
}
