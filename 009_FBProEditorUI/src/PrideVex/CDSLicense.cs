/*
 * Checks product licences that arrive either as a short key typed by the user or as a signed JSON
 * document, which may be wrapped in Base64 between '####' marker lines. CheckLicense sorts the
 * input into one of these forms and normalises it. The caller then passes the formatted text and
 * the offline flag to CheckLicenseOnServer, which verifies an offline document locally, asks the
 * licence server for current details through CDSRestClient, and hands the resulting data and raw
 * text to VerifyLicense. VerifyLicense checks the RSA signature, the product identity, the expiry
 * field and the status string. Its VerifyLicenseResult drives the wording of
 * ShowLicenseErrorMessage, while LoadLicense, SaveLicense and DeleteLicense keep the licence text
 * on disk.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using Newtonsoft.Json;
using BBCustomControlsNew;
using BBLogLibraryCore;
using System.Collections.Generic;
using System.Globalization;

namespace PrideVex
{
    /// <summary>
    /// Only static members; the RSA public key below is the only shared state.
    /// </summary>
    internal class CDSLicense
    {
        /// <summary>
        /// Outcome of every licence check here. Valid is the only value that
        /// ShowLicenseErrorMessage lets through without a dialog. Missing is not produced by any
        /// method in this class, but the dialog treats it like Invalid.
        /// </summary>
        internal enum VerifyLicenseResult
        {
            Valid,
            Invalid,
            InvalidProduct,
            Expired,
            Cancelled,
            Blocked,
            Abused,
            AbusedRepeat,
            ConnectionProblem,
            Missing
        }

        /// <summary>
        /// Public key used only for signature verification. It is imported into a provider with
        /// PersistKeyInCsp off, so it is never stored in a key container.
        /// </summary>
        private static RSAParameters rsaParams = new RSAParameters
        {
            Modulus = Convert.FromBase64String("mEyjXm13vLR6iNqhKBqDCJiP8s9j829rutjU4v2xl4rVL7TB7zAimaQH7Qy31u0pyGTYo9QoiOzPQCC5YnkgZpOKfQ+T2obCPxwdFXC0IuOKySRc608X33Pk1r/Mf+FLSGBR1iZezXASUzYVzUzwWZuphn4rFAVkASjAZtUBbP8=")
            , Exponent = Convert.FromBase64String("AQAB")
        };
        /// <summary>
        /// Canonical form used for length checks: trims, strips every dash and space, and
        /// lowercases, so ' ABCD-EFGH ijkl' becomes 'abcdefghijkl'. Null passes through as null.
        /// </summary>
        public static string UnformatLicenseKey(string license)
        {
            if (license == null)
                return null;
            return license.Trim().Replace("-", "").Replace(" ", "").ToLower();
        }

        /// <summary>
        /// Display form: unformats first, so input with or without dashes gives the same result,
        /// then groups by four and uppercases.
        /// </summary>
        public static string FormatLicenseKey(string license)
        {
            if (license == null)
                return null;

            license = UnformatLicenseKey(license);
            // The index steps by 5 to skip the dash just inserted, and the bound uses the growing
            // length. For 16 characters a dash goes in at 4, 9 and 14, giving
            // 'ABCD-EFGH-IJKL-MNOP'. The next index, 19, equals the new length, so no trailing
            // dash is added.
            for (int i = 4; i < license.Length; i += 5)
            {
                license = license.Insert(i, "-");
            }
            return license.ToUpper();
        }

        /// <summary>
        /// Verifies the signature over the exact licence text rather than over a re-serialised
        /// object, so the whitespace and field order of the text matter. Empty input, or any
        /// exception while parsing or verifying, gives false.
        /// </summary>
        private static bool VerifyLicenseSignature(string licenseText)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (string.IsNullOrEmpty(licenseText))
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with false, license is empty");
                return false;
            }
            
            bool res = false;

            try
            {
                string signatureStr = @"""Signature"":";
                // Finds the first "Signature": key, then the opening and closing quotes of its
                // value; the characters between them are the Base64 signature.
                int signatureIndex = licenseText.IndexOf(signatureStr) + signatureStr.Length;
                signatureIndex = licenseText.IndexOf('"', signatureIndex);
                int lastSignatureIndex = licenseText.IndexOf('"', signatureIndex + 1);
                byte[] sig = Convert.FromBase64String(licenseText.Substring(signatureIndex + 1, lastSignatureIndex - signatureIndex - 1));
                // Both quotes are removed together with the value, and the JSON literal null is
                // inserted in their place. So {"Signature":"abc="} becomes {"Signature":null},
                // which is the form whose hash the signature must match.
                licenseText = licenseText.Remove(signatureIndex, lastSignatureIndex - signatureIndex + 1);
                licenseText = licenseText.Insert(signatureIndex, "null");

                // Encoding.Unicode is UTF-16 little-endian, so the hash covers those bytes and not
                // a UTF-8 encoding of the same text.
                byte[] data = Encoding.Unicode.GetBytes(licenseText);

                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider() { PersistKeyInCsp = false })
                {
                    rsa.ImportParameters(rsaParams);
                    byte[] hash = SHA1.Create().ComputeHash(data);
                    res = rsa.VerifyHash(hash, "SHA1", sig);
                }
            }
            catch (Exception ex)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", res);
            return res;
        }

        /// <summary>
        /// Turns a pasted Base64 licence block back into JSON text. Returns null on any failure,
        /// such as null input or invalid Base64.
        /// </summary>
        internal static string GetLicenseFromBase64(string base64str)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            string res = null;

            try
            {
                List<string> lines = new List<string>();
                using (StringReader sr = new StringReader(base64str))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                        lines.Add(line.Trim());
                }

                // By default the whole trimmed input is the body. The marker scan below can narrow
                // it to the lines between an opening and a closing '####'.
                int firstStart = 0, lastEnd = lines.Count - 1;

                for (int i = 0; i < lines.Count; i++)
                {
                    // A '####' line followed by a non-empty line opens the body on the next line.
                    // If several markers qualify, the last one wins.
                    if (lines[i]== "####" && i + 1 < lines.Count && lines[i+1].Length > 0)
                        firstStart = i + 1;

                    // A '####' line that is last, or is followed by an empty line, closes the body
                    // on the line before it. Again the last qualifying marker wins.
                    if (lines[i] == "####")
                        if (i + 1 == lines.Count || lines[i + 1].Length == 0)
                            lastEnd = i - 1;
                }

                // Lines are joined only when the end is strictly after the start. For
                // ['####','QUJD','REVG','####'] the start is 1 and the end is 2, so 'QUJDREVG' is
                // used. With only one body line, start equals end, and the original input is kept;
                // the '#' filtering below still strips the markers.
                if (lastEnd > firstStart)
                {
                    base64str = "";
                    for (int i = firstStart; i <= lastEnd; i++)
                        base64str += lines[i];
                }

                res = "";
                // Drops every '#', CR and LF, so stray markers and line breaks do not break Base64
                // decoding. Spaces are not removed here.
                for (int i = 0; i < base64str.Length; i++)
                {
                    if (base64str[i] != '#' && base64str[i] != '\r' && base64str[i] != '\n')

                        res += base64str[i];
                }

                byte[] b = Convert.FromBase64String(res);

                // The decoded bytes are read as UTF-16, matching the encoding that
                // VerifyLicenseSignature hashes.
                res = Encoding.Unicode.GetString(b);
            }
            catch (Exception ex)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
                res = null;
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
            return res;
        }

        /// <summary>
        /// Builds a name such as 'Editor Pro 5 (en)' from Name, Edition, Version and Language,
        /// leaving out any empty part. Without product data it returns the localised Unknown text.
        /// </summary>
        private static string GetProductFullName(LicenceData licenseData)
        {
            string res = Properties.Resources.Unknown;
            if (licenseData?.Product != null)
            {
                res = licenseData?.Product.Name;
                if (!string.IsNullOrEmpty(licenseData?.Product.Edition))
                    res += " " + licenseData?.Product.Edition;
                if (!string.IsNullOrEmpty(licenseData?.Product.Version))
                    res += " " + licenseData?.Product.Version;
                if (!string.IsNullOrEmpty(licenseData?.Product.Language))
                    res += " (" + licenseData?.Product.Language + ")";
            }

            return res;
        }

        /// <summary>
        /// Shows one message describing a failed check and returns the dialog result. For Valid it
        /// shows nothing and returns Continue. isOnEnterlicense switches between wording for a key
        /// the user has just entered and wording for a stored licence. isLicenseFile further picks
        /// file-specific text for Invalid, Cancelled and Missing.
        /// </summary>
        internal static BBDialogResult ShowLicenseErrorMessage(System.Windows.Window owner, CDSLicense.VerifyLicenseResult error,
            string productFriendlyName, string productName, string supportUrl, string licenseHelpUrl, string accountUrl, 
            string salesUrl, string upgradeUrl, LicenceData licenseData, bool isOnEnterlicense, bool isLicenseFile = false)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, error {0}", error);

            if (error == CDSLicense.VerifyLicenseResult.Valid)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, valid license");
                return BBDialogResult.Continue;
            }

            var options = new BBDialogOptions();
            options.Owner = owner;
            // Without an owner window the dialog is made topmost so that it is not left behind
            // other windows.
            if (owner == null)
                options.Topmost = true;

            options.Caption = productFriendlyName;
            options.Buttons = BBMessageBoxButtons.OK;
            options.Button1Style = BBMessageBoxButtonStyle.Normal;

            // Every listed case sets its own caption, so the product's friendly name remains the
            // caption only in the default case. Most texts are format strings filled with the
            // product name and one of the passed URLs.
            switch (error)
            {
                case CDSLicense.VerifyLicenseResult.ConnectionProblem:
                    options.Caption = Properties.Resources.No_response_from_server;
                    options.Text = string.Format(Properties.Resources.License_state_text_connection_problem_p, productFriendlyName);
                    break;
                case CDSLicense.VerifyLicenseResult.Invalid:
                case CDSLicense.VerifyLicenseResult.Cancelled:
                case CDSLicense.VerifyLicenseResult.Missing:
                    // Invalid, Cancelled and Missing share the same wording. A freshly typed key
                    // gets a Try again button, while a licence file gets a gray OK button and the
                    // file-specific caption.
                    options.Icon = BBMessageBoxIcon.Question;
                    options.Caption = Properties.Resources.Invalid_key;
                    if (isOnEnterlicense)
                    {
                        if (isLicenseFile)
                        {
                            options.Text = string.Format(Properties.Resources.License_state_text_invalid_file_p, productFriendlyName, supportUrl);
                            options.Caption = Properties.Resources.Invalid_license_file;
                            options.Button1Style = BBMessageBoxButtonStyle.Gray;
                        }
                        else
                        {
                            options.Text = string.Format(Properties.Resources.License_state_text_invalid_1_p, licenseHelpUrl);
                            options.Button1Name = Properties.Resources.Try_again;
                        }
                    }
                    else
                    {
                        options.Text = string.Format(Properties.Resources.License_state_text_invalid_2_p, productFriendlyName, supportUrl);
                    }

                    break;
                case CDSLicense.VerifyLicenseResult.InvalidProduct:
                    options.Caption = Properties.Resources.Incorrect_key;
                    options.Text = string.Format(Properties.Resources.License_state_text_incorrect_product, GetProductFullName(licenseData), productName);
                    options.Button1Name = Properties.Resources.Try_again;
                    break;
                case CDSLicense.VerifyLicenseResult.Blocked:
                    options.Caption = Properties.Resources.License_blocked;
                    options.Text = string.Format(Properties.Resources.License_state_text_blocked_p, accountUrl);
                    break;
                case CDSLicense.VerifyLicenseResult.Abused:
                    options.Caption = Properties.Resources.Key_already_in_use;
                    options.Text = string.Format(Properties.Resources.License_state_text_abused_p, accountUrl);
                    break;
                case CDSLicense.VerifyLicenseResult.AbusedRepeat:
                    options.Caption = Properties.Resources.Too_many_trials_requested;
                    options.Text = string.Format(Properties.Resources.License_state_text_abused_repeat_p, productFriendlyName, upgradeUrl);
                    break;
                case CDSLicense.VerifyLicenseResult.Expired:
                    options.Caption = Properties.Resources.License_has_expired;
                    if (isOnEnterlicense)
                    {
                        options.Text = string.Format(Properties.Resources.License_state_text_expired_p, productFriendlyName, salesUrl);
                    }
                    else
                    {
                        // An expired stored licence gets two buttons: the first offers renewal or
                        // upgrade, and the second is labelled Exit. The caller tells them apart
                        // through the returned result.
                        options.Buttons = BBMessageBoxButtons.OKCancel;
                        options.Button1Style = BBMessageBoxButtonStyle.Gray;
                        options.Button2Style = BBMessageBoxButtonStyle.Gray;
                        options.Button2Name = Properties.Resources.Exit;

                        // Comparison is on invariant-culture uppercase, so 'valid' and 'Trial'
                        // match. A VALID status in TRIAL mode gets the upgrade wording; any other
                        // status or mode, including null, gets the renew wording.
                        if (licenseData?.LicenceInfo?.Status?.ToUpper(CultureInfo.InvariantCulture) == "VALID")
                        {
                            if (licenseData?.LicenceInfo?.Mode?.ToUpper(CultureInfo.InvariantCulture) == "TRIAL")
                            {
                                options.Text = string.Format(Properties.Resources.License_state_text_expired_trial_p, productFriendlyName);
                                options.Button1Name = Properties.Resources.Upgrade_now;
                            }
                            else
                            {
                                options.Text = string.Format(Properties.Resources.License_state_text_expired_valid_p, productFriendlyName);
                                options.Button1Name = Properties.Resources.Renew_now;
                            }
                        }
                        else
                        {
                            options.Text = string.Format(Properties.Resources.License_state_text_expired_valid_p, productFriendlyName);
                            options.Button1Name = Properties.Resources.Renew_now;
                        }
                    }

                    break;
                default:
                    options.Text = Properties.Resources.Undefined_problem;
                    break;
            }

            var res = BBDialog.Show(options);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", res);
            return res;
        }

        /// <summary>
        /// Sorts input into a typed key or an offline licence without contacting the server. Null
        /// or unrecognised input returns false with an empty formattedLicense and isOfflineLicense
        /// false.
        /// </summary>
        internal static bool CheckLicense(string license, out string formattedLicense, out bool isOfflineLicense)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            bool res = false;
            formattedLicense = "";
            isOfflineLicense = false;

            if (license != null)
            {
                // Inputs under 30 characters are treated as typed keys. A key is accepted only if
                // exactly 16 characters remain after unformatting: 'abcd-efgh ijkl-mnop' has 19
                // characters, becomes 16, and is returned as 'ABCD-EFGH-IJKL-MNOP'.
                if (license.Length < 30)
                {
                    license = CDSLicense.UnformatLicenseKey(license);

                    if (license.Length == 16)
                    {
                        formattedLicense = CDSLicense.FormatLicenseKey(license);
                        res = true;
                    }
                }
                else
                {
                    LicenceData licenseData = null;

                    try
                    {
                        // Longer input is first tried as raw JSON. JSON that parses but has no
                        // licence key counts as not a licence, so the Base64 path is tried next.
                        // Parse exceptions are swallowed on purpose.
                        licenseData = JsonConvert.DeserializeObject<LicenceData>(license);
                        if (string.IsNullOrEmpty(licenseData?.LicenceInfo?.Key))
                            licenseData = null;
                    }
                    catch
                    {
                    }

                    if (licenseData == null)
                    {
                        // If decoding fails, license becomes null and the parse below cannot
                        // produce data, so the input is rejected.
                        license = GetLicenseFromBase64(license);

                        try
                        {
                            licenseData = JsonConvert.DeserializeObject<LicenceData>(license);
                            if (string.IsNullOrEmpty(licenseData?.LicenceInfo?.Key))
                                licenseData = null;
                        }
                        catch
                        {
                        }
                    }

                    // formattedLicense receives the JSON text, which is the decoded text when the
                    // Base64 path succeeded. That text is what CheckLicenseOnServer later parses
                    // and verifies.
                    if (licenseData != null)
                    {
                        formattedLicense = license;
                        isOfflineLicense = true;
                        res = true;
                    }
                }
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", res);
            return res;
        }

        /// <summary>
        /// For an offline licence, the document is verified locally and only its key is sent to the
        /// server; a typed key is sent as is. A successful server reply replaces the local data and
        /// text. With no reply, a typed key yields ConnectionProblem, while an offline licence
        /// falls back to its own data. In both cases the final data goes through VerifyLicense.
        /// </summary>
        internal static CDSLicense.VerifyLicenseResult CheckLicenseOnServer(string cdsUrl, string license, bool isOfflineLicense, string productName, string appVersion, string appLang, out LicenceData licenseData, out string licenseText, out ExtraLicenceDetails extraDetails)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, isOfflineLicense: {0}, productName: {1}, appVersion: {2}, appLang: {3}", isOfflineLicense, productName, appVersion, appLang);

            // The out values start null, so every early return leaves them defined.
            licenseText = null;
            licenseData = null;
            extraDetails = null;

            string theKey = license;

            if (isOfflineLicense)
            {
                theKey = null;

                try
                {
                    // parsing offline license
                    licenseText = license;
                    licenseData = JsonConvert.DeserializeObject<LicenceData>(license);

                    // checking license signature
                    var res = VerifyLicense(licenseData, license, productName, appVersion, appLang, out RegSysLicenceStatus licenseStatus);

                    // Only Invalid stops the offline path here. Results such as Expired or
                    // InvalidProduct still lead to the server request, and the final verification
                    // decides the outcome.
                    if (res == CDSLicense.VerifyLicenseResult.Invalid)
                    {
                        BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, offline license is invalid");
                        return res;
                    }

                    // set license key to check on server
                    theKey = licenseData?.LicenceInfo?.Key;
                }
                catch (Exception ex)
                {
                    BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, failed parsing offline license");
                    return CDSLicense.VerifyLicenseResult.Invalid;
                }
            }

            // request server
            string newLicText = null;
            // The request runs on a thread-pool task, and .Result blocks the caller until it
            // finishes. newLicText is filled by the out argument inside the lambda.
            var res2 = Task.Run(() =>
            {
                using (var client = new CDSRestClient(cdsUrl))
                {
                    return client.GetLicenseDetails(theKey, out newLicText);
                }
            }).Result;

            // A null reply means no usable answer. For an offline licence, licenseData and
            // licenseText still hold the local document and are verified below.
            if (res2 == null)
            {
                if (!isOfflineLicense)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with ConnectionProblem");
                    return CDSLicense.VerifyLicenseResult.ConnectionProblem;
                }
            }
            else
            {
                // Result is stored as an int, so it is compared with the enum cast to int. Any
                // non-success code yields Invalid without further checks.
                if (res2.Result != (int)LicenceDetailsResults.Success)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with Invalid, GetLicenseDetails returned: {0}", (LicenceDetailsResults)res2.Result);
                    return CDSLicense.VerifyLicenseResult.Invalid;
                }

                licenseText = newLicText;
                licenseData = res2?.ProductLicence;
                extraDetails = res2?.ExtraDetails;
            }

            if (licenseData == null)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with Invalid, null data");
                return CDSLicense.VerifyLicenseResult.Invalid;
            }
            
            // This covers the server's data, or the local document when an offline licence got no
            // reply. The status out value is not passed on.
            var verifyResult = VerifyLicense(licenseData, licenseText, productName, appVersion, appLang, out RegSysLicenceStatus licenseStatus2);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", verifyResult);
            return verifyResult;
        }

        /// <summary>
        /// Runs checks in a fixed order and returns at the first failure. It first checks the
        /// signature, then that product and licence info are present, that key and mode are
        /// non-empty and that the issue date is set. Next it compares the product name and language
        /// case-insensitively and the version exactly, then checks the expiry field. Only after all
        /// of these does the status string choose the result. licenseStatus stays Unknown on every
        /// early return.
        /// </summary>
        internal static CDSLicense.VerifyLicenseResult VerifyLicense(LicenceData licenseData, string licenseText, string productName, string appVersion, string appLang, out RegSysLicenceStatus licenseStatus)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            licenseStatus = RegSysLicenceStatus.Unknown;

            // check signature
            if (string.IsNullOrEmpty(licenseData.Signature))
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no signature");
                return CDSLicense.VerifyLicenseResult.Invalid;
            }

            // The signature is checked on the raw text, while the fields below come from
            // licenseData. The caller must pass the text that licenseData was parsed from.
            if (!VerifyLicenseSignature(licenseText))
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, signature validation failed");
                return CDSLicense.VerifyLicenseResult.Invalid;
            }

            // check product
            if (licenseData.Product == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no product info");
                return CDSLicense.VerifyLicenseResult.Invalid;
            }

            // check license info
            if (licenseData.LicenceInfo == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no license info");
                return CDSLicense.VerifyLicenseResult.Invalid;
            }

            if (string.IsNullOrEmpty(licenseData.LicenceInfo.Key))
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no license key");
                return CDSLicense.VerifyLicenseResult.Invalid;
            }

            if (string.IsNullOrEmpty(licenseData.LicenceInfo.Mode))
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no license mode");
                return CDSLicense.VerifyLicenseResult.Invalid;
            }

            // A missing issue date deserialises to default(DateTime), so it is rejected here.
            if (licenseData.LicenceInfo.IssuedOn == default(DateTime))
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, incorrect license issued on");
                return CDSLicense.VerifyLicenseResult.Invalid;
            }

            if (licenseData.Product.Name.ToLower() != productName.ToLower())
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, incorrect product name");
                return CDSLicense.VerifyLicenseResult.InvalidProduct;
            }

            // Version must match appVersion exactly, including case; it gives InvalidProduct just
            // like a name or language mismatch.
            if (licenseData.Product.Version != appVersion)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, incorrect product version");
                return CDSLicense.VerifyLicenseResult.InvalidProduct;
            }

            if (licenseData.Product.Language.ToLower() != appLang.ToLower())
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, incorrect product language");
                return CDSLicense.VerifyLicenseResult.InvalidProduct;
            }

            
            var licExpDate = DateTime.MaxValue;
            // ExpiredOn must be NEVER in any letter case, which leaves licExpDate at MaxValue, or
            // a date that parses with the invariant culture. An unparsable date, or one equal to
            // default(DateTime), is Invalid. The date is not compared with the current time here;
            // only the status decides expiry.
            if (licenseData.LicenceInfo.ExpiredOn.ToUpper() != "NEVER" &&
                (!DateTime.TryParse(licenseData.LicenceInfo.ExpiredOn, CultureInfo.InvariantCulture, DateTimeStyles.None, out licExpDate) || licExpDate == default(DateTime)))
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, incorrect license expired on: {0}", licenseData.LicenceInfo.ExpiredOn);
                return CDSLicense.VerifyLicenseResult.Invalid;
            }

            var res = CDSLicense.VerifyLicenseResult.Valid;
            
            string licStatus = licenseData.LicenceInfo.Status.ToUpper(CultureInfo.InvariantCulture);
            BBLog.Info(MethodBase.GetCurrentMethod(), "License status: {0}", licStatus);

            // The status is matched after invariant-culture uppercasing. PASTDUE counts as valid,
            // each guest level maps to its own status, and any unlisted value gives Invalid with
            // status Unknown.
            switch (licStatus)
            {
                case "VALID":
                case "PASTDUE":
                    licenseStatus = RegSysLicenceStatus.Valid;
                    BBLog.Info(MethodBase.GetCurrentMethod(), "License status Valid");
                    break;
                case "BETA":
                    licenseStatus = RegSysLicenceStatus.ValidBeta;
                    BBLog.Info(MethodBase.GetCurrentMethod(), "License status ValidBeta");
                    break;
                case "GUEST":
                    licenseStatus = RegSysLicenceStatus.ValidGuest;
                    BBLog.Info(MethodBase.GetCurrentMethod(), "License status ValidGuest");
                    break;
                case "GUEST2":
                    licenseStatus = RegSysLicenceStatus.ValidGuest2;
                    BBLog.Info(MethodBase.GetCurrentMethod(), "License status ValidGuest2");
                    break;
                case "GUEST3":
                    licenseStatus = RegSysLicenceStatus.ValidGuest3;
                    BBLog.Info(MethodBase.GetCurrentMethod(), "License status ValidGuest3");
                    break;
                case "EXPIRED":
                    licenseStatus = RegSysLicenceStatus.Expired;
                    res = CDSLicense.VerifyLicenseResult.Expired;
                    // For an EXPIRED status whose expiry date is still in the future, including
                    // NEVER, licExpDate is moved to one day before now.
                    if (licExpDate >= DateTime.Now)
                        licExpDate = DateTime.Now.AddDays(-1);
                    BBLog.Info(MethodBase.GetCurrentMethod(), "License status Expired");
                    break;
                case "CANCELLED":
                    licenseStatus = RegSysLicenceStatus.Cancelled;
                    res = CDSLicense.VerifyLicenseResult.Cancelled;
                    BBLog.Info(MethodBase.GetCurrentMethod(), "License status Cancelled");
                    break;
                case "ABUSED":
                    licenseStatus = RegSysLicenceStatus.Abused;
                    res = CDSLicense.VerifyLicenseResult.Abused;
                    BBLog.Info(MethodBase.GetCurrentMethod(), "License status Abused");
                    break;
                case "ABUSEDREPEAT":
                    licenseStatus = RegSysLicenceStatus.AbusedRepeat;
                    res = CDSLicense.VerifyLicenseResult.AbusedRepeat;
                    BBLog.Info(MethodBase.GetCurrentMethod(), "License status AbusedRepeat");
                    break;
                case "BLOCKED":
                    licenseStatus = RegSysLicenceStatus.Blocked;
                    res = CDSLicense.VerifyLicenseResult.Blocked;
                    BBLog.Info(MethodBase.GetCurrentMethod(), "License status Blocked");
                    break;
                default:
                    licenseStatus = RegSysLicenceStatus.Unknown;
                    res = CDSLicense.VerifyLicenseResult.Invalid;
                    BBLog.Warning(MethodBase.GetCurrentMethod(), "Unknown license status: {0}", licStatus);
                    break;
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "License status: {0}", licenseStatus);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", res);
            return res;
        }

        /// <summary>
        /// Returns the deserialised licence together with the raw text it came from, which
        /// VerifyLicense needs for the signature check. A missing file, or a read or parse failure,
        /// returns null. If reading succeeded but parsing failed, licenseText is still set.
        /// </summary>
        internal static LicenceData LoadLicense(string licensePath, out string licenseText)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            LicenceData res = null;
            licenseText = null;

            if (File.Exists(licensePath))
            {
                try
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "File exists, load license");
                    // Byte-order-mark detection is turned off, so the file is always decoded as
                    // UTF-8.
                    StreamReader sr = new StreamReader(licensePath, Encoding.UTF8, false);

                    var lt = sr.ReadToEnd();
                    sr.Close();

                    licenseText = lt;
                    res = JsonConvert.DeserializeObject<LicenceData>(lt);
                }
                catch (Exception ex)
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Failed loading license from file");
                    BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
                }
            }
            
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", res != null);
            return res;
        }

        /// <summary>
        /// Writes the licence text as UTF-8, replacing any existing file. A missing folder is
        /// created first and passed to BBUtils.SetEverybodyPathAccess, and the file is passed to it
        /// after writing. Failures are logged and not thrown, so the caller gets no signal that
        /// saving failed.
        /// </summary>
        internal static void SaveLicense(string licenseData, string licensePath)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            try
            {
                var folder = Path.GetDirectoryName(licensePath);
                if (!Directory.Exists(folder))
                {
                    BBUtils.TryCreateDirectory(folder);
                    BBUtils.SetEverybodyPathAccess(folder);
                }

                StreamWriter sw = new StreamWriter(licensePath, false, Encoding.UTF8);
                sw.Write(licenseData);
                sw.Flush();
                sw.Close();

                BBUtils.SetEverybodyPathAccess(licensePath);
            }
            catch (Exception ex)
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "Failed saving license to file");
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Delegates entirely to BBUtils.TryDeleteFile; this method reports no outcome to the
        /// caller.
        /// </summary>
        internal static void DeleteLicense(string licensePath)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            BBUtils.TryDeleteFile(licensePath);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
    }
}
