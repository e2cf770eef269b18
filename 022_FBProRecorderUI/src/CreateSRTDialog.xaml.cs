/*
 * Shows a modal language picker and, on Generate, exposes the chosen language's AssemblyAICode
 * through LangCode. A static table pairs each culture-style WindowsCode with an AssemblyAICode and
 * a localized name. The constructor uses that table to fill the combo box and preselect the entry
 * closest to the current UI culture. GetLanguageTitleByCode uses the same table in reverse,
 * turning a stored code back into its display name.
 */
using FBProRecorderUI.Properties;
using System;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace FBProRecorderUI
{
    /// <summary>
    /// Interaction logic for CreateSRTDialog.xaml
    /// </summary>
    public partial class CreateSRTDialog : BBCustomControlsNew.BBDialogBase
    {
        /// <summary>
        /// ToString returns Name, so the combo box shows the localized name without an item
        /// template.
        /// </summary>
        private class LangItem
        {
            public string WindowsCode { get; set; }

            public string AssemblyAICode { get; set; }

            public string Name { get; set; }

            public override string ToString()
            {
                return Name;
            }
        }

        public static string GetLanguageTitleByCode(string code)
        {
            // The match ignores case, so "EN_UK" finds British English. An unknown code, or null,
            // matches nothing and yields null.
            LangItem l = languages.FirstOrDefault(x=>x.AssemblyAICode.Equals(code, StringComparison.InvariantCultureIgnoreCase));
            return l?.Name;
        }

        /// <summary>
        /// Entries are searched with FirstOrDefault, so order decides ties. "en" must stay in the
        /// table because the constructor falls back to it. Names are read from resources once, when
        /// the class is first used.
        /// </summary>
        private static LangItem[] languages = new LangItem[]
        {
            new LangItem() { WindowsCode = "en", AssemblyAICode = "en", Name = Properties.Resources.Global_English},
            new LangItem() { WindowsCode = "en-AU", AssemblyAICode = "en_au", Name = Properties.Resources.Australian_English},
            new LangItem() { WindowsCode = "en-GB", AssemblyAICode = "en_uk", Name = Properties.Resources.British_English},
            new LangItem() { WindowsCode = "en-US", AssemblyAICode = "en_us", Name = Properties.Resources.US_English},
            new LangItem() { WindowsCode = "es", AssemblyAICode = "es", Name = Properties.Resources.Spanish},
            new LangItem() { WindowsCode = "fr", AssemblyAICode = "fr", Name = Properties.Resources.French},
            new LangItem() { WindowsCode = "de", AssemblyAICode = "de", Name = Properties.Resources.German},
            new LangItem() { WindowsCode = "it", AssemblyAICode = "it", Name = Properties.Resources.Italian},
            new LangItem() { WindowsCode = "pt", AssemblyAICode = "pt", Name = Properties.Resources.Portuguese},
            new LangItem() { WindowsCode = "nl", AssemblyAICode = "nl", Name = Properties.Resources.Dutch},
            new LangItem() { WindowsCode = "hi", AssemblyAICode = "hi", Name = Properties.Resources.Hindi},
            new LangItem() { WindowsCode = "ja", AssemblyAICode = "ja", Name = Properties.Resources.Japanese},
        };

        /// <summary>
        /// This is set only by Generate, so after Cancel or Close it keeps its previous value.
        /// </summary>
        public string LangCode { get; private set; }

        public CreateSRTDialog(Window owner)
        {
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            InitializeComponent();
            this.Owner = owner;

            System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.CurrentUICulture;
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "CurrentUICulture is {0}, {1}", ci.Name, ci.TwoLetterISOLanguageName);

            // Lookup runs from exact to loose. "en-GB" matches directly. "fr-CA" has no entry and
            // falls to the two-letter "fr". "sv-SE" matches neither step and ends at "en".
            LangItem li = languages.FirstOrDefault(x => x.WindowsCode.Equals(ci.Name, StringComparison.InvariantCultureIgnoreCase));
            if (li == null)
            {
                li = languages.FirstOrDefault(x => x.WindowsCode.Equals(ci.TwoLetterISOLanguageName, StringComparison.InvariantCultureIgnoreCase));
            }
            if (li == null)
            {
                li = languages.FirstOrDefault(x => x.WindowsCode.Equals("en", StringComparison.InvariantCultureIgnoreCase));
            }
            // SelectedItem is an instance taken from the same array, so the combo box selects it
            // by reference.
            cbxLanguage.ItemsSource = languages;
            cbxLanguage.SelectedItem = li;

            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            btnClose.Click += (s, e) =>
            {
                // Closing without setting DialogResult makes ShowDialog return false, and LangCode
                // is not set.
                this.Close();
            };
        }

        private void BBDialogBase_Closed(object sender, EventArgs e)
        {
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void btnGenerate_Click(object sender, RoutedEventArgs e)
        {
            // The cast relies on an item being selected, which the constructor always arranges.
            LangCode = (cbxLanguage.SelectedItem as LangItem).AssemblyAICode;
            DialogResult = true;
        }
    }
}
