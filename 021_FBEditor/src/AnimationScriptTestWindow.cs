/*
 * A test window for per-segment animation scripts. It lists the scene's video and image segments,
 * and for the chosen segment and slot it shows the stored script, its user variables and its
 * enabled flag. Every change to the script text is compiled at once through the editor core, which
 * shows either the error position or the bytecode in hex with its disassembly. The assign, reset
 * and variable buttons write back into the selected segment for the selected slot, then rebuild
 * the player and refresh the editor. Sample scripts come from a JSON list beside the executable
 * and fill the script and variable boxes without touching any segment.
 */
namespace FBEditor
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Windows;
    using System.Windows.Controls;

    using FBEditorControls;
    using FBEditorCore;
    using FBEditorWrappersAndHelpers;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Interaction logic for AnimationScriptTestWindow.xaml
    /// </summary>
    public partial class AnimationScriptTestWindow : Window
    {
        /// <summary>
        /// The owning editor; its EditorCore supplies the scene, the script compiler, player
        /// creation and undo.
        /// </summary>
        private VideoEditor videoEditor;
        private TFBSceneCore pScene;

        /// <summary>
        /// Built over the current scene at construction; cbVisualSegments is filled from its video
        /// and image lists.
        /// </summary>
        private TSegmentsManager pSegmentsManager;

        private TVideoRefreshContextCore pVideoRefreshContextCore;

        private string[] aSysVars;

        /// <summary>
        /// Sample scripts keyed by display name, the same string placed in cbSampleScripts, so a
        /// selected item maps straight back to its entry; a later JSON entry with the same name
        /// replaces the earlier one.
        /// </summary>
        private Dictionary<string,TScript> dictScripts;

        public static string AnimationScriptsPath
        {
            get
            {
                // Every script path hangs off the folder of the executing assembly: for a folder D
                // this gives D\AnimationScripts, the list D\AnimationScripts\AnimationScripts.json
                // and script files under D\AnimationScripts\Scripts.
                return Path.Combine(InstallDir, @"AnimationScripts");
            }
        }

        public static string InstallDir
        {
            get
            {
                return ExecutionFolderPath;
            }
        }

        public static string ExecutionFolderPath
        {
            get
            {
                // Taken from the executing assembly's location, so it follows where that file was
                // loaded from, not the current working directory.
                return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            }
        }

        public static string AnimationScriptsJson
        {
            get
            {
                return Path.Combine(AnimationScriptsPath, "AnimationScripts.json");
            }
        }

        public static string AnimationScriptsCodePath
        {
            get
            {
                return Path.Combine(AnimationScriptsPath, "Scripts");
            }
        }

        /// <summary>
        /// One entry of the JSON list: display name, file name relative to the Scripts folder, and
        /// default variable values put into the user variable box when the sample is chosen.
        /// </summary>
        private class TScript
        {
            internal string sName = "";
            internal string sFileName = "";
            internal Dictionary<string, double> predefinedVars = new Dictionary<string, double>();
        }

        public AnimationScriptTestWindow(VideoEditor videoEditor)
        {
            using (new AutoLog(MethodInfo.GetCurrentMethod()))
            {
                InitializeComponent();

                this.videoEditor = videoEditor;
                pScene = videoEditor.EditorCore.FBSceneCore;
                pSegmentsManager = new TSegmentsManager(pScene, true);

                // The variables the editor sets itself, shown beside the user variables.
                aSysVars = new string[] { "_dAnimationInSecs", "_dAnimationOutSecs" };
                tbSysVars.Text = string.Join("\n", aSysVars);

                // One slot per animation script mode; the slot must be chosen before segments are listed.
                foreach (TFBAnimationScriptMode mode in Enum.GetValues(typeof(TFBAnimationScriptMode)))
                {
                    // Items are the modes' integer values, so cbSlot.SelectedItem later unboxes
                    // directly to the int slot handed to the segment.
                    cbSlot.Items.Add((int)mode);
                }
                // Selecting index 0 raises cbSlot_SelectionChanged and so UpdateScript, which
                // returns early because no segments are listed yet.
                cbSlot.SelectedIndex = 0;

                // The sample scripts listed in AnimationScripts.json next to the program.
                dictScripts = new Dictionary<string, TScript>();
                if (File.Exists(AnimationScriptsJson))
                {
                    // Expects a root object with a "Scripts" array whose items carry "Name",
                    // "File" and optionally "PredefinedVars" as an object of name-number pairs;
                    // without the file the sample list stays empty.
                    foreach (JToken item in JObject.Parse(File.ReadAllText(AnimationScriptsJson))["Scripts"])
                    {
                        TScript script = new TScript { sName = (string)item["Name"], sFileName = (string)item["File"] };
                        // An absent or empty "PredefinedVars" leaves the script with its empty
                        // dictionary.
                        if (item["PredefinedVars"] != null && item["PredefinedVars"].HasValues)
                        {
                            script.predefinedVars = item["PredefinedVars"].ToObject<Dictionary<string, double>>();
                        }
                        dictScripts[script.sName] = script;
                        cbSampleScripts.Items.Add(script.sName);
                    }
                }

                // Filling the list selects the first segment, and that selection change loads its
                // script for the current slot.
                UpdateSegmentsLists();
            }
        }

        private void RefreshEditor()
        {
            // The player is recreated before the editor refresh, so the refresh works with a
            // player built after the segment changes.
            videoEditor.EditorCore.CreateAudioVideoPlayer();
            videoEditor.UpdateEditorForTest();
        }

        private void UpdateSegmentsLists()
        {
            using (new AutoLog(MethodInfo.GetCurrentMethod()))
            {
                // The selection is cleared before the items; video segments are listed first, then
                // image segments.
                cbVisualSegments.SelectedIndex = -1;
                cbVisualSegments.Items.Clear();
                foreach (TSegment pSegment in pSegmentsManager.VideoSegmentsList)
                {
                    cbVisualSegments.Items.Add(pSegment);
                }
                foreach (TSegment pSegment in pSegmentsManager.ImageSegmentsList)
                {
                    cbVisualSegments.Items.Add(pSegment);
                }
                if (cbVisualSegments.Items.Count > 0)
                {
                    cbVisualSegments.SelectedIndex = 0;
                }
            }
        }

        /// <summary>
        /// Loads the selected segment's stored state for the current slot into the controls;
        /// setting tbScript.Text also triggers a compile through tbScript_TextChanged.
        /// </summary>
        private void UpdateScript()
        {
            if(cbVisualSegments.Items.Count == 0)
            {
                return;
            }
            if(cbVisualSegments.SelectedIndex < 0)
            {
                return;
            }
            int slot = (int)cbSlot.SelectedItem;

            TSegment pSegment = (TSegment)cbVisualSegments.SelectedItem;
            tbScript.Text = pSegment.GetAnimationScript(slot);
            tbUserVars.Text = "";
            foreach(KeyValuePair<string,double> pair in pSegment.GetAnimationScriptUserVars(slot))
            {
                // Written as "name = value" in invariant culture, e.g. "speed = 1.5", the same
                // form ParseUserVars reads back.
                tbUserVars.Text += string.Format(CultureInfo.InvariantCulture, "{0} = {1}\n", pair.Key, pair.Value);
            }
            cbEnabled.IsChecked = pSegment.GetAnimationScriptEnabled(slot);
        }

        private void cbVisualSegments_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateScript();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        /// <summary>
        /// Compiles the box text only, storing nothing in a segment; the core fills line and column
        /// on failure, bytecode and disassembly on success.
        /// </summary>
        private void Compile()
        {
            int nLine = 0;
            int nColumn = 0;
            byte[] abyteCode = null;
            string sDisassembled = "";
            string sCompilationError = "";
            if(!videoEditor.EditorCore.FBEditorCore.CompileAnimationScript(tbScript.Text, ref nLine, ref nColumn, ref abyteCode, ref sDisassembled, ref sCompilationError))
            {
                tbStatus.Text = string.Format("Error at line {0}, column {1}: {2}", nLine, nColumn, sCompilationError);
                lbByteCode.Content = "0 bytes";
                tbByteCode.Text = "";
                tbDisassembled.Text = "";
                return;
            }
            {
                tbStatus.Text = "Success";
                lbByteCode.Content = string.Format("{0} bytes", abyteCode.Length);
                // Each byte becomes two uppercase hex digits joined by spaces, e.g. bytes 10 and
                // 255 give "0A FF".
                tbByteCode.Text = string.Join(" ", abyteCode.Select(b => b.ToString("X2")));
                tbDisassembled.Text = sDisassembled;
            }
        }

        /// <summary>
        /// Stores script, user variables and enabled flag for the current slot;
        /// AssignUserVarsToSegment repeats the selection checks and also sets the enabled flag,
        /// which the next line sets again with the same value.
        /// </summary>
        private void btnAssignToSegment_Click(object sender, RoutedEventArgs e)
        {
            if(cbVisualSegments.Items.Count == 0)
            {
                MessageBox.Show("No segments", "Error");
                return;
            }
            if(cbVisualSegments.SelectedIndex < 0)
            {
                MessageBox.Show("A segment must be selected", "Error");
                return;
            }
            int slot = (int)cbSlot.SelectedItem;

            TSegment pSegment = (TSegment)cbVisualSegments.SelectedItem;
            pSegment.SetAnimationScript(slot, tbScript.Text);
            AssignUserVarsToSegment();
            pSegment.SetAnimationScriptEnabled(slot, cbEnabled.IsChecked == true);
            RefreshEditor();
        }

        /// <summary>
        /// Runs on every change, including each keystroke and each programmatic load from a segment
        /// or a sample.
        /// </summary>
        private void tbScript_TextChanged(object sender, TextChangedEventArgs e)
        {
            Compile();
        }

        /// <summary>
        /// Only fills the boxes from the sample file and its predefined variables; the segment
        /// changes only when an assign button is used.
        /// </summary>
        private void cbSampleScripts_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            tbScript.Text = File.ReadAllText(Path.Combine(AnimationScriptsCodePath, dictScripts[(string)cbSampleScripts.SelectedItem].sFileName));
            tbUserVars.Text = "";
            foreach (KeyValuePair<string, double> pair in dictScripts[(string)cbSampleScripts.SelectedItem].predefinedVars)
            {
                tbUserVars.Text += string.Format(CultureInfo.InvariantCulture, "{0} = {1}\n", pair.Key, pair.Value);
            }
        }

        /// <summary>
        /// Clears the script and user variables stored for this slot and the boxes showing them;
        /// the enabled flag is left as it was.
        /// </summary>
        private void btnResetScript_Click(object sender, RoutedEventArgs e)
        {
            if (cbVisualSegments.Items.Count == 0)
            {
                MessageBox.Show("No segments", "Error");
                return;
            }
            if (cbVisualSegments.SelectedIndex < 0)
            {
                MessageBox.Show("A segment must be selected", "Error");
                return;
            }
            int slot = (int)cbSlot.SelectedItem;

            TSegment pSegment = (TSegment)cbVisualSegments.SelectedItem;
            pSegment.SetAnimationScript(slot, "");
            pSegment.SetAnimationScriptUserVars(slot, new Dictionary<string, double>());
            tbScript.Text = "";
            tbUserVars.Text = "";
            RefreshEditor();
        }

        /// <summary>
        /// Each line is split at its first '=' into a trimmed key and an invariant-culture number;
        /// e.g. "a = 1\nb=2.5\nbad\nc = x" yields a=1 and b=2.5, while "bad" (no '=') and "c = x"
        /// (not a number) are dropped. A repeated key keeps its last value.
        /// </summary>
        public static Dictionary<string, double> ParseUserVars(string sUserVars)
        {
            Dictionary<string, double> dict = new Dictionary<string, double>();
            if (string.IsNullOrWhiteSpace(sUserVars))
            {
                return dict;
            }
            foreach (string line in sUserVars.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // With empty entries removed, "=5" and "a=" give one part and are skipped; the
                // limit of 2 keeps any later '=' in the value, which then fails to parse.
                string[] parts = line.Split(new[] { '=' }, 2, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 2)
                {
                    string key = parts[0].Trim();
                    // NumberStyles.Float with invariant culture takes a dot as decimal point and
                    // allows an exponent, so "1e3" gives 1000 and "1,5" is rejected.
                    if (double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                    {

                        dict[key] = value;
                    }
                }
            }
            return dict;
        }

        /// <summary>
        /// Writes the parsed variables and the enabled flag for the slot without refreshing;
        /// callers refresh afterwards.
        /// </summary>
        private void AssignUserVarsToSegment()
        {
            if (cbVisualSegments.Items.Count == 0)
            {
                MessageBox.Show("No segments", "Error");
                return;
            }
            if (cbVisualSegments.SelectedIndex < 0)
            {
                MessageBox.Show("A segment must be selected", "Error");
                return;
            }
            int slot = (int)cbSlot.SelectedItem;

            TSegment pSegment = (TSegment)cbVisualSegments.SelectedItem;
            pSegment.SetAnimationScriptUserVars(slot, ParseUserVars(tbUserVars.Text));
            pSegment.SetAnimationScriptEnabled(slot, cbEnabled.IsChecked == true);
        }

        private void btnAssignUserVarsToSegment_Click(object sender, RoutedEventArgs e)
        {
            AssignUserVarsToSegment();
            RefreshEditor();
        }

        private void cbSlot_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateScript();
        }

        private void SetEnabled()
        {
            if(cbVisualSegments.Items.Count == 0)
            {
                MessageBox.Show("No segments", "Error");
                return;
            }
            if(cbVisualSegments.SelectedIndex < 0)
            {
                MessageBox.Show("A segment must be selected", "Error");
                return;
            }
            int slot = (int)cbSlot.SelectedItem;

            TSegment pSegment = (TSegment)cbVisualSegments.SelectedItem;
            pSegment.SetAnimationScriptEnabled(slot, cbEnabled.IsChecked == true);
            RefreshEditor();
        }

        private void cbEnabled_Checked(object sender, RoutedEventArgs e)
        {

        }

        private void cbEnabled_Unchecked(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Asks the editor core to record an undo step and reports only failure.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            using (new AutoLog(MethodInfo.GetCurrentMethod()))
            {
                if (!videoEditor.EditorCore.CreateUndo())
                {
                    MessageBox.Show("Unable to create undo step", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
    }
}
