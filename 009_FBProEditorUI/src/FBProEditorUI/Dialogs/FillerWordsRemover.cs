/*
 * Removes filler words from audio by running two external tools as child processes that share one
 * temporary work folder. SeparateAudio runs spleeter to split a file into two stems. The caller
 * then passes those stem paths, together with timed words from a transcription, to ProcessAudio.
 * ProcessAudio has ffmpeg silence the filler-word spans in the vocals and mix both stems into the
 * output. Cleanup deletes the work folder, so call it only after ProcessAudio has finished with
 * the stems.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using BBLogLibraryCore;
using PrideVex.Social;

namespace FBProEditorUI.Dialogs
{
    /// <summary>
    /// AI filler-word removal with the local tools MainParams.UpdateFillerWordsRemovalTools puts in
    /// place: spleeter splits the audio into vocals and accompaniment, then ffmpeg mutes the filler
    /// words of the transcribed vocals and mixes them back with the accompaniment, so the result
    /// keeps the length of the source.
    /// </summary>
    public class FillerWordsRemover
    {
        public class SeparateAudioResult
        {
            public string VocalsPath { get; set; }
            public string AccompanimentPath { get; set; }
        }

        /// <summary>
        /// Each word is compared using only its letters, lowercased, so "Um," and "UH" match but
        /// "umbrella" does not.
        /// </summary>
        static readonly string[] FillerWords = { "um", "umm", "uh", "uhm", "uhh", "er", "erm", "ah", "hmm", "mm" };

        readonly string spleeterFolder;
        readonly string ffmpegFolder;
        /// <summary>
        /// Set once per instance; both tools write under this folder and Cleanup deletes it.
        /// </summary>
        readonly string workFolder = PrideVex.BBUtils.GetTempDirectory("fillerwords");

        public FillerWordsRemover(string spleeterFolder, string ffmpegFolder)
        {
            this.spleeterFolder = spleeterFolder;
            this.ffmpegFolder = ffmpegFolder;
        }

        /// <summary>Returns null when spleeter fails or is cancelled.</summary>
        public async Task<SeparateAudioResult> SeparateAudio(string path, CancellationToken ct)
        {
            // The -o folder is where spleeter writes a subfolder named after the input file, and
            // that is where the code looks for the stems afterwards.
            var psi = new ProcessStartInfo(Path.Combine(spleeterFolder, "spleeter.exe"), $"separate -p spleeter:2stems -o \"{workFolder}\" \"{path}\"");
            // MODEL_PATH is set only in the child's environment and points to the models folder
            // inside spleeterFolder.
            psi.EnvironmentVariables["MODEL_PATH"] = Path.Combine(spleeterFolder, "models");
            if (!await Run(psi, ct))
                return null;
            // For example, an input named talk.mp3 gives workFolder\talk\vocals.wav, so two inputs
            // with the same base name share one subfolder.
            var outFolder = Path.Combine(workFolder, Path.GetFileNameWithoutExtension(path));
            var res = new SeparateAudioResult() { VocalsPath = Path.Combine(outFolder, "vocals.wav"), AccompanimentPath = Path.Combine(outFolder, "accompaniment.wav") };
            // A zero exit code is not enough: both stems must exist, otherwise the result is null,
            // the same as on failure.
            return File.Exists(res.VocalsPath) && File.Exists(res.AccompanimentPath) ? res : null;
        }

        public async Task<bool> ProcessAudio(string vocalsPath, string accompanimentPath, string outputPath, TranscribeWord[] words, CancellationToken ct)
        {
            // Non-letters are stripped before lowercasing, and each word's text must not be null.
            var fillers = words.Where(x => FillerWords.Contains(new string(x.text.Where(char.IsLetter).ToArray()).ToLowerInvariant())).ToArray();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, words: {0}, fillers: {1}", words.Length, fillers.Length);
            // Times are in milliseconds, so a filler from 1500 to 1820 becomes
            // between(t,1.5,1.82). The terms are joined with "+" so the volume is 0 inside any of
            // the spans. Invariant formatting keeps "." as the decimal separator. With no fillers
            // the string is empty and the vocals pass through anull unchanged.
            var mute = fillers.Length == 0 ? "" : "volume=enable='" + string.Join("+", fillers.Select(x => FormattableString.Invariant($"between(t,{x.start / 1000.0},{x.end / 1000.0})"))) + "':volume=0,";
            var psi = new ProcessStartInfo(Path.Combine(ffmpegFolder, "ffmpeg.exe"),
                $"-y -i \"{vocalsPath}\" -i \"{accompanimentPath}\" -filter_complex \"[0:a]{mute}anull[v];[v][1:a]amix=inputs=2:duration=longest,volume=2[out]\" -map \"[out]\" \"{outputPath}\"");
            // Success needs a clean exit that was not cancelled, and the output file must exist.
            return await Run(psi, ct) && File.Exists(outputPath);
        }

        public void Cleanup()
        {
            PrideVex.BBUtils.TryDeleteDirectory(workFolder);
        }

        static async Task<bool> Run(ProcessStartInfo psi, CancellationToken ct)
        {
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            BBLog.Info(MethodBase.GetCurrentMethod(), "{0} {1}", psi.FileName, psi.Arguments);
            // The cancellation registration kills the process, and any exception from Kill, such
            // as when the process has already exited, is swallowed.
            using (var process = Process.Start(psi))
            using (ct.Register(() => { try { process.Kill(); } catch (Exception) { } }))
            {
                // WaitForExit blocks, so it runs on a pool thread to keep the calling thread free.
                await Task.Run(() => process.WaitForExit());
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit code {0}", process.ExitCode);
                // A cancelled run returns false even if the killed process reported exit code 0.
                return !ct.IsCancellationRequested && process.ExitCode == 0;
            }
        }
    }
}
