/*
 * A client for licence endpoints under the "/api/" path of the given base address. Each public
 * method builds a request object with the caller's key, this machine's name and
 * BBHardwareId.LongValue as a decimal string. It posts that object through the inherited
 * PostAsync, blocks on .Result, and returns the typed response. Every exception is logged and
 * swallowed, so a null return means the call failed, and callers must check for null before
 * reading Result. The first of these calls in a process also triggers the WMI hardware-id
 * computation.
 */
using Newtonsoft.Json;

using BBLogLibraryCore;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Principal;

namespace PrideVex
{
    // + 7.14
    public class UserFeatureCreditsParams
    {
        /// <summary>
        /// Request payload for the credit-balance query, filled in by GetUserFeatureCredits and
        /// passed to PostAsync.
        /// </summary>
        public string LicenceKey { get; set; }
        public string HardwareId { get; set; }
        public string ComputerName { get; set; }
        public UserFeatureCreditsTypes CreditType { get; set; }
    }

    public class UserFeatureCreditsResponse
    {
        /// <summary>
        /// Typed reply to the credit query: a status code plus the balance as an unsigned count.
        /// </summary>
        public UserFeatureCreditsResult Result { get; set; }
        public uint CreditsCount { get; set; }
    }

    public class UpdateFeatureCreditsParams
    {
        public string LicenceKey { get; set; }
        public string HardwareId { get; set; }
        public string ComputerName { get; set; }
        public UserFeatureCreditsTypes CreditType { get; set; }
        /// <summary>
        /// This is the only field not in UserFeatureCreditsParams; it carries the creditsCount
        /// argument of UpdateUserFeatureCredits.
        /// </summary>
        public uint CreditsCount { get; set; }
    }

    public class UpdateFeatureCreditsResponse
    {
        /// <summary>
        /// Holds only a status code; its numbers differ from UserFeatureCreditsResult past Success
        /// and IncorrectLicense.
        /// </summary>
        public UpdateFeatureCreditsResult Result { get; set; }
    }
    // - 7.14

    public class CDSRestClient : RESTClient
    {
        public CDSRestClient(string baseUrl)
        {
            // The trailing slash makes relative paths resolve under "api": base B plus
            // "licence/getlicence" gives B/api/licence/getlicence. Without the slash, Uri
            // resolution would replace the "api" segment. A baseUrl that already ends in '/'
            // produces "//api/". An invalid or relative baseUrl makes new Uri throw here, outside
            // any try.
            httpClient.BaseAddress = new Uri(baseUrl + "/api/");
        }

        public GuestLicenceResult CreateGuestLicense(string productFingerPrint)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            GuestLicenceResult result = null;
            try
            {
                // HardwareId is a signed long printed in decimal, so it can start with '-'.
                RegSysGuestLicenceData data = new RegSysGuestLicenceData
                {
                    ProductName = productFingerPrint,
                    HardwareId = BBHardwareId.LongValue.ToString()
                };
                // .Result blocks until the request finishes; a faulted task surfaces as
                // AggregateException, which the catch below logs, leaving result null.
                result = PostAsync<GuestLicenceResult>("licence/createguestlicence", data).Result;
            }
            catch (Exception e)
            {
                BBLog.Exception(MethodInfo.GetCurrentMethod(), e);
            }
            // The ?. keeps this exit log from throwing when the call failed and result is null.
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with result: {0}", result?.Result);
            return result;
        }

        /// <summary>
        /// Returns the parsed details, and through licenseText the ProductLicence part of the same
        /// reply as JSON text. Both are null if the request or the typed parse fails.
        /// </summary>
        public LicenceDetailsResult GetLicenseDetails(string licenseKey, out string licenseText)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            LicenceDetailsResult result = null;
            // An out parameter must be assigned on every exit path, including the catch paths, so
            // it starts as null here.
            licenseText = null;
            try
            {
                RegSysLicenceDetailsParams data = new RegSysLicenceDetailsParams
                {
                    LicenceKey = licenseKey,
                    HardwareId = BBHardwareId.LongValue.ToString(),
                    ComputerName = Environment.MachineName
                };

                // Get as string first in order to retrieve license text
                string resultStr = PostAsync<string>("licence/getlicence", data).Result;
                // The typed parse comes first; if it throws, the outer catch leaves both result
                // and licenseText null.
                result = JsonConvert.DeserializeObject<LicenceDetailsResult>(resultStr);
                // This separate try means a failure while extracting the text is logged but keeps
                // the already parsed result.
                try
                {
                    // We need to set license text because the parsing of json string
                    // that might be in different case than required type definition
                    // so that it will never be compatible.
                    // https://stackoverflow.com/questions/7177238/deserialize-a-csharp-object-with-lowercase-properties
                    dynamic json = JsonConvert.DeserializeObject(resultStr);
                    // Re-serializes only the ProductLicence member of the raw reply, so
                    // licenseText is JSON text for that member alone.
                    licenseText = JsonConvert.SerializeObject(json.ProductLicence);
                }
                catch (Exception e)
                {
                    BBLog.Error(MethodInfo.GetCurrentMethod(), "Failed getting license text");
                    BBLog.Exception(MethodInfo.GetCurrentMethod(), e);
                }
            }
            catch (Exception e)
            {
                BBLog.Exception(MethodInfo.GetCurrentMethod(), e);
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with result: {0}", result?.Result);
            return result;
        }

        // + 7.14
        public UserFeatureCreditsResponse GetUserFeatureCredits(string licenceKey, UserFeatureCreditsTypes creditType)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Null when the request or parse fails; otherwise the server's status and credit count
            // for the requested type.
            UserFeatureCreditsResponse result = null;
            try
            {
                UserFeatureCreditsParams data = new UserFeatureCreditsParams
                {
                    LicenceKey = licenceKey,
                    ComputerName = Environment.MachineName,
                    HardwareId = BBHardwareId.LongValue.ToString(),
                    CreditType = creditType
                };
                result = PostAsync<UserFeatureCreditsResponse>("licence/getuserfeaturecredits", data).Result;
            }
            catch (Exception e)
            {
                BBLog.Exception(MethodInfo.GetCurrentMethod(), e);
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with result: {0}", result?.Result);
            return result;
        }

        /// <summary>
        /// Sends creditsCount with the same identity fields as the query. The outcome comes back in
        /// Result (for example NotEnoughCredits), or the method returns null if the request itself
        /// failed.
        /// </summary>
        public UpdateFeatureCreditsResponse UpdateUserFeatureCredits(string licenceKey, UserFeatureCreditsTypes creditType, uint creditsCount)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            UpdateFeatureCreditsResponse result = null;
            try
            {
                UpdateFeatureCreditsParams data = new UpdateFeatureCreditsParams
                {
                    LicenceKey = licenceKey,
                    ComputerName = Environment.MachineName,
                    HardwareId = BBHardwareId.LongValue.ToString(),
                    CreditType = creditType,
                    CreditsCount = creditsCount
                };
                result = PostAsync<UpdateFeatureCreditsResponse>("licence/updateuserfeaturecredits", data).Result;
            }
            catch (Exception e)
            {
                BBLog.Exception(MethodInfo.GetCurrentMethod(), e);
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with result: {0}", result?.Result);
            return result;
        }
        // - 7.14
    }
}
