/*
 * Status codes for licence lookups, licence state and feature-credit queries and updates. Every
 * member has an explicit number, so reordering members does not change any value.
 */
namespace PrideVex
{
    /// <summary>
    /// Result of CDSRestClient.GetLicenseDetails
    /// </summary>
    public enum LicenceDetailsResults : int
    {
        Success = 0,
        InvalidData = 1,
        LicenceNotFound = 2
    }

    public enum LicenceState : int
    {
        Valid = 0,
        Expired = 1,
        Invalid = 2,
        Missing = 3
    }

    // + 7.14
    public enum UserFeatureCreditsResult : int
    {
        Success = 0,
        IncorrectLicense = 1,
        UnknownType = 2
    }

    /// <summary>
    /// UnknownType is 3 here but 2 in UserFeatureCreditsResult, because NotEnoughCredits takes 2.
    /// Converting one enum into the other by number would therefore mix up the codes.
    /// </summary>
    public enum UpdateFeatureCreditsResult : int
    {
        Success = 0,
        IncorrectLicense = 1,
        NotEnoughCredits = 2,
        UnknownType = 3
    }

    public enum UserFeatureCreditsTypes : int
    {
        AIBackgroundImage = 0,
        Transcriptions = 1
    }
    // - 7.14
}
