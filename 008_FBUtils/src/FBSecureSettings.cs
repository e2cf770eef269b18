/*
 * Holds sign-in token pairs for four services plus account settings, stored in SecureSettings.dat
 * through the FBSettings base. Here the base receives the hardware id, where the records list
 * passes null. The constructor calls Reset, so a fresh instance has every token null and an empty
 * FBCSettings. Load returns the base result cast to FBSecureSettings.
 */
using BBLogLibraryCore;
using System;
using System.Reflection;

namespace FBUtils
{
    [Serializable]
    public class FBAuthToken
    {
        public string Access;

        public string Refresh;
    }

    [Serializable]
    public class FBCSettings
    {
        public string Email;
        public string Token;
        public bool IsGuest;
        public bool TACAgreed;
    }


    [Serializable]
    public class FBSecureSettings : FBSettings
    {
        /// <summary>
        /// Each service's token pair may be null; Reset sets all four back to null.
        /// </summary>
        public FBAuthToken GoogleYoutubeAuth;
        public FBAuthToken GoogleDriveAuth;
        public FBAuthToken DropboxAuth;
        public FBAuthToken MicrosoftAuth;

        public FBCSettings fbcSettings;
        
        public FBSecureSettings() : base()
        {
            Reset();
        }

        public void Reset()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            GoogleYoutubeAuth = null;
            GoogleDriveAuth = null;
            DropboxAuth = null;
            MicrosoftAuth = null;

            fbcSettings = new FBCSettings();

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// The file is encrypted with the hardware id as password, so it opens only on this
        /// machine; a wrong id reads as a damaged file.
        /// </summary>
        public void Save(string hardwareId, bool checkLoad = true)
        {
            Save("SecureSettings.dat", this, hardwareId, checkLoad);
        }

        public static FBSecureSettings Load(string hardwareId)
        {
            return (FBSecureSettings)Load("SecureSettings.dat", typeof(FBSecureSettings), hardwareId);
        }
    }
}
