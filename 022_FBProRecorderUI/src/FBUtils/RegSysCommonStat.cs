/*
 * Data shapes for common statistics: installed-product entries, typed extra-info pairs, and
 * RegSysCommonStat, which extends FBCommonStatBase with crash statistics, installed info, a
 * language code and extra info. RegSysCommonStatsParams bundles one such stat with a licence key,
 * hardware id and version, and AddCommonStatResult wraps a result value.
 */
using FBRecorderCore.Recorder;
using FBRecorderCore.Utils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Security.Policy;

namespace FBUtils
{
    public class FBInstalledInfoItem
    {
        public string Name { get; set; }
        public string Version { get; set; }
        public DateTime InstallDate { get; set; }
    }

    public class ExtraInfoItem
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string Value { get; set; }
    }

    public class RegSysCommonStat : FBCommonStatBase
    {
        public List<FBRecorderCore.Utils.FBCrashItem> crashStats { get; set; }
        public List<FBInstalledInfoItem> FBInstalledInfo { get; set; }
        public string LanguageCode { get; set; }

        public List<ExtraInfoItem> ExtraInfoItems { get; set; }

        /// <summary>
        /// Adds or updates an entry by name, matching names case-insensitively with the invariant
        /// culture, and creates the list on first use. The value is stored as its ToString text
        /// with a type tag of int, bool or string. Any other type throws NotSupportedException, but
        /// only after the entry has been added and given its name and value. A null value throws
        /// when ToString is called.
        /// </summary>
        public void SetExtraInfo(string name, object value)
        {
            if (ExtraInfoItems == null)
            {
                ExtraInfoItems = new List<ExtraInfoItem>();
            }

            var item = ExtraInfoItems.FirstOrDefault(x => string.Compare(x.Name, name, true, System.Globalization.CultureInfo.InvariantCulture) == 0);
            if (item == null)
            {
                item = new ExtraInfoItem();
                ExtraInfoItems.Add(item);
            }
            item.Name = name;
            item.Value = value.ToString();

            if (value is int)
            {
                item.Type = "int";
            }
            else if (value is bool)
            {
                item.Type = "bool";
            }
            else if (value is string)
            {
                item.Type = "string";
            }
            else
            {
                throw new NotSupportedException(string.Format("The type {0} is not supported", value.GetType()));
            }
        }

        /// <summary>
        /// Copies every property whose name matches between this type and the runtime type of
        /// srcObj, using TypeDescriptor. Properties that srcObj lacks keep their defaults. Each
        /// destination property scans all source properties, so the cost grows with the product of
        /// the two counts.
        /// </summary>
        public RegSysCommonStat(FBCommonStatBase srcObj)
        {
            var srcProps =TypeDescriptor.GetProperties(srcObj);
            var destProps = TypeDescriptor.GetProperties(this);

            foreach (PropertyDescriptor destProp in destProps)
            {
                foreach (PropertyDescriptor srcProp in srcProps)
                {
                    if (destProp.Name == srcProp.Name)
                    {
                        destProp.SetValue(this, srcProp.GetValue(srcObj));
                    }
                }
            }
        }
    }

    public class RegSysCommonStatsParams
    {
        public string LicenceKey { get; set; }
        public string HardwareId { get; set; }
        public string Version { get; set; }
        public RegSysCommonStat CommonStat { get; set; }
    }

    public class AddCommonStatResult
    {
        public AddCommonStatResults Result { get; set; }
    }
}
