/*
 * Provides fixed English texts for the licence dialogs as read-only static properties that hold no
 * state, so each read returns the same literal and needs no set-up or call order.
 */
namespace PrideVex.Properties
{
    /// <summary>
    /// Texts of the licence dialogs (CDSLicense), which had no resource file here; each value is its
    /// key's own words, with the arguments the callers format in.
    /// </summary>
    internal static class Resources
    {
        internal static string Exit => "Exit";
        internal static string Incorrect_key => "Incorrect key";
        internal static string Invalid_key => "Invalid key";
        internal static string Invalid_license_file => "Invalid license file";
        internal static string Key_already_in_use => "Key already in use";
        internal static string License_blocked => "License blocked";
        internal static string License_has_expired => "License has expired";
        /// <summary>
        /// Texts holding {0} or {1} are composite-format strings; calling string.Format with fewer
        /// arguments than the highest index plus one throws a FormatException.
        /// </summary>
        internal static string License_state_text_abused_p => "This key is already in use. See your account: {0}";
        /// <summary>
        /// Arguments fill in by position: string.Format(this, "X", "Y") yields "Too many trials of
        /// X were requested. Upgrade: Y".
        /// </summary>
        internal static string License_state_text_abused_repeat_p => "Too many trials of {0} were requested. Upgrade: {1}";
        internal static string License_state_text_blocked_p => "This license is blocked. See your account: {0}";
        internal static string License_state_text_connection_problem_p => "{0} got no response from the license server.";
        internal static string License_state_text_expired_p => "Your {0} license has expired. Contact sales: {1}";
        internal static string License_state_text_expired_trial_p => "Your {0} trial has expired.";
        internal static string License_state_text_expired_valid_p => "Your {0} license has expired.";
        /// <summary>
        /// Order matters here: string.Format(this, "A", "B") reads "This key is for A, not for B.",
        /// so swapping the arguments reverses the meaning.
        /// </summary>
        internal static string License_state_text_incorrect_product => "This key is for {0}, not for {1}.";
        internal static string License_state_text_invalid_1_p => "The key is invalid. Help: {0}";
        internal static string License_state_text_invalid_2_p => "The {0} license is invalid. Support: {1}";
        internal static string License_state_text_invalid_file_p => "The {0} license file is invalid. Support: {1}";
        /// <summary>
        /// Texts from here down have no placeholders and can be shown as they are.
        /// </summary>
        internal static string No_response_from_server => "No response from server";
        internal static string Renew_now => "Renew now";
        internal static string Too_many_trials_requested => "Too many trials requested";
        internal static string Try_again => "Try again";
        internal static string Undefined_problem => "Undefined problem";
        internal static string Unknown => "Unknown";
        internal static string Upgrade_now => "Upgrade now";
    }
}
