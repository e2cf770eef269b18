/*
 * Plain data classes for licence information, with public settable properties so that
 * Newtonsoft.Json can fill them. CDSLicense deserialises LicenceData from licence files and pasted
 * text, receives it inside LicenceDetailsResult from the server, and checks its LicenceInfo,
 * Product and Signature. The remaining classes hold key, hardware-id and result fields.
 */
using System;
using System.Collections.Generic;

namespace PrideVex
{
    public class RegSysGuestLicenceData
    {
        public string ProductName { get; set; }
        public string HardwareId { get; set; }
    }

    public class RegSysLicenceDetailsParams
    {
        public string LicenceKey { get; set; }
        public string HardwareId { get; set; }
        public string ComputerName { get; set; }
    }

    public class GuestLicenceResult
    {
        /// <summary>
        /// Numeric result code, compared against LicenceDetailsResults.
        /// </summary>
        public int Result { get; set; }
        public string LicenceKey { get; set; }
    }

    public class LicenceDetailsResult
    {
        // LicenceDetailsResults
        public int Result { get; set; }
        /// <summary>
        /// CDSLicense reads the licence and the extra details only when Result equals success.
        /// </summary>
        public LicenceData ProductLicence { get; set; }
        public ExtraLicenceDetails ExtraDetails { get; set; }
    }

    /// <summary>
    /// Signed licence document. The signed text, not this object, is what the signature covers, so
    /// a re-serialised copy need not verify.
    /// </summary>
    public class LicenceData : ICloneable
    {
        public MainLicenceInfo LicenceInfo { get; set; }
        public RegSysProductInfo Product { get; set; }
        public ContactInfo Contact { get; set; }
        public List<LinkedLicence> LinkedLicences { get; set; }
        public string LocalizeNote { get; set; }
        public string Signature { get; set; }
        public object Clone()
        {
            // MemberwiseClone is shallow: the copy shares LicenceInfo, Product, Contact and the
            // same LinkedLicences list with the original.
            return this.MemberwiseClone();
        }
    }

    public class ExtraLicenceDetails
    {
        public bool AllowAlphaUpdates { get; set; }
    }

    public class MainLicenceInfo : ICloneable
    {
        /// <summary>
        /// Every member is a string or a value type, so the shallow Clone below shares no mutable
        /// state.
        /// </summary>
        public int GracePeriod { get; set; }
        public string Key { get; set; }
        /// <summary>
        /// Kept as a string because it may hold NEVER as well as a date; VerifyLicense parses it
        /// with the invariant culture.
        /// </summary>
        public string ExpiredOn { get; set; }
        public string IssuedBy { get; set; }
        /// <summary>
        /// Left at default(DateTime) when absent, which VerifyLicense rejects.
        /// </summary>
        public DateTime IssuedOn { get; set; }
        public string Source { get; set; }
        public string Owner { get; set; }
        public string Type { get; set; }
        public string Subscription { get; set; }
        /// <summary>
        /// Must be non-empty to pass VerifyLicense; the expired-licence dialog treats TRIAL
        /// specially.
        /// </summary>
        public string Mode { get; set; }
        public string OrderNumber { get; set; }
        public string OwnerEmail { get; set; }
        public DateTime? PaidTill { get; set; }
        public string TeamName { get; set; }
        public bool Verified { get; set; }
        /// <summary>
        /// Matched after invariant-culture uppercasing against values such as VALID, EXPIRED and
        /// BLOCKED.
        /// </summary>
        public string Status { get; set; }
        public bool IsCompany { get; set; }

        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }

    public class RegSysProductInfo : ICloneable
    {
        /// <summary>
        /// Name and Language are compared case-insensitively, while Version must match the
        /// application version exactly.
        /// </summary>
        public string Name { get; set; }
        public string Version { get; set; }
        public string Edition { get; set; }
        public string Language { get; set; }

        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }

    public class ContactInfo : ICloneable
    {
        public string HomeUrl { get; set; }
        public string SupportUrl { get; set; }
        public string SupportEmail { get; set; }
        public string SupportPhone { get; set; }
        public string SalesEmail { get; set; }

        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }

    public class LinkedLicence : ICloneable
    {
        public LinkedLicenceInfo Licence { get; set; }
        public RegSysProductInfo Product { get; set; }

        /// <summary>
        /// Shallow copy: the clone shares its Licence and Product objects with the original.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }

    public class LinkedLicenceInfo : ICloneable
    {
        public string Key { get; set; }
        public string ExpiredOn { get; set; }
        public string IssuedBy { get; set; }
        public DateTime IssuedOn { get; set; }
        public string Source { get; set; }
        public string Owner { get; set; }
        public string Type { get; set; }
        public string Mode { get; set; }
        public string OrderNumber { get; set; }
        public string Server { get; set; }

        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }
}
