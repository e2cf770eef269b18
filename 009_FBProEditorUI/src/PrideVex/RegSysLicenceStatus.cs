/*
 * Licence status codes: Unknown is -1 and the remaining ten run from 0 to 9.
 */
namespace PrideVex
{
    public enum RegSysLicenceStatus
    {
        Unknown = -1,
        Valid = 0,
        ValidBeta = 1,
        ValidGuest = 2,
        ValidGuest2 = 3,
        ValidGuest3 = 4,
        Expired = 5,
        Cancelled = 6,
        Abused = 7,
        AbusedRepeat = 8,
        Blocked = 9
    }
}
