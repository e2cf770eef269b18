/*
 * Four result codes with fixed explicit values from 0 to 3.
 */
namespace FBUtils
{
    public enum AddCommonStatResults
    {
        Success = 0,
        InvalidData = 1,
        LicenceNotFound = 2,
        Error = 3
    }
}
