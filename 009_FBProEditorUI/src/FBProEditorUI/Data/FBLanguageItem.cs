/*
 * Language choice record whose equality and hash depend only on WindowsCode, so two items with
 * different names but the same code are equal. Because the exact type is compared, a derived type
 * never equals it. Clone gives a shallow member copy.
 */
using System;

namespace FBProEditorUI.Data
{
    public class FBLanguageItem : ICloneable
    {
        public string WindowsCode { get; set; }
        public string AssemblyAICode { get; set; }
        public string Name { get; set; }
        public bool IsEnabled { get; set; } = true;

        public override string ToString() => Name;
        
        public override bool Equals(object obj)
        {
            if (obj != null && obj.GetType() == typeof(FBLanguageItem))
            {
                var item = (FBLanguageItem)obj;
                return WindowsCode == item.WindowsCode;
            }

            return false;
        }

        public override int GetHashCode()
        {
            return WindowsCode?.GetHashCode() ?? 0;
        }

        public object Clone() => MemberwiseClone();
    }
}
