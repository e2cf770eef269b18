/*
 * Runs the filler-word remover against shell scripts written into a per-test temporary folder
 * under the tool names it launches, so each test decides what the tool writes and how it exits.
 * xUnit creates a class instance for every test, so each test gets its own folder, which Dispose
 * deletes with its contents. ProcessAudio is checked for the volume filter it builds and for
 * failure on a nonzero exit. SeparateAudio is checked for its stem paths, the MODEL_PATH it sets,
 * Cleanup and a null result on failure.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using FBProEditorUI.Dialogs;
using PrideVex.Social;
using Xunit;

namespace FBProEditorUI.Tests
{
    // The external tools are fakes: shell scripts under the names the code runs (Mono runs them).
    public class FillerWordsRemoverTests : IDisposable
    {
        /// <summary>
        /// The GUID in N format gives 32 hex digits without dashes, so two test instances do not
        /// share scripts or outputs.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "fwr-" + Guid.NewGuid().ToString("N"));

        public FillerWordsRemoverTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Returns the folder rather than the script path, because FillerWordsRemover receives tool
        /// folders; chmod is waited for so the script is executable before a test runs it.
        /// </summary>
        string Tool(string name, string script)
        {
            var path = Path.Combine(folder, name);
            File.WriteAllText(path, "#!/bin/sh\n" + script + "\n");
            System.Diagnostics.Process.Start("chmod", "+x " + path).WaitForExit();
            return folder;
        }

        [Fact]
        public async Task ProcessAudio_MutesOnlyTheFillerWords()
        {
            // The fake ffmpeg writes its arguments into the output file (its last argument).
            var ffmpeg = Tool("ffmpeg.exe", "for a; do out=\"$a\"; done; echo \"$@\" > \"$out\"");
            var output = Path.Combine(folder, "out.mp3");
            // "Um," must match despite its case and trailing comma, and "umbrella" must not match
            // as a prefix; milliseconds become seconds (1500 to 1.5, 2250 to 2.25), and the
            // intervals are joined with +.
            var words = new[]
            {
                new TranscribeWord { start = 0, end = 500, text = "Hello" },
                new TranscribeWord { start = 1000, end = 1500, text = "Um," },
                new TranscribeWord { start = 2000, end = 2250, text = "uh" },
                new TranscribeWord { start = 3000, end = 3500, text = "umbrella" },
            };

            var res = await new FillerWordsRemover(folder, ffmpeg).ProcessAudio("v.wav", "a.wav", output, words, CancellationToken.None);

            Assert.True(res);
            var args = File.ReadAllText(output);
            Assert.Contains("volume=enable='between(t,1,1.5)+between(t,2,2.25)':volume=0", args);
            Assert.DoesNotContain("between(t,0,", args);
            Assert.DoesNotContain("between(t,3,", args);
        }

        [Fact]
        public async Task ProcessAudio_FailsWhenFfmpegFails()
        {
            var ffmpeg = Tool("ffmpeg.exe", "exit 1");

            var res = await new FillerWordsRemover(folder, ffmpeg).ProcessAudio("v.wav", "a.wav", Path.Combine(folder, "out.mp3"), new TranscribeWord[0], CancellationToken.None);

            Assert.False(res);
        }

        [Fact]
        public async Task SeparateAudio_ReturnsTheTwoStems()
        {
            // The fake spleeter writes vocals and accompaniment into <-o folder>/<file name>/.
            var spleeter = Tool("spleeter.exe", "mkdir -p \"$5/speech\" && echo \"$MODEL_PATH\" > \"$5/speech/vocals.wav\" && touch \"$5/speech/accompaniment.wav\"");
            // Both folders are the temp folder; the first argument is where spleeter.exe lives,
            // and its models subfolder is expected in MODEL_PATH.
            var remover = new FillerWordsRemover(spleeter, folder);

            var res = await remover.SeparateAudio("/media/speech.mp3", CancellationToken.None);

            Assert.NotNull(res);
            Assert.Equal(Path.Combine(spleeter, "models"), File.ReadAllText(res.VocalsPath).Trim());
            Assert.True(File.Exists(res.AccompanimentPath));
            // Cleanup deletes the separated files, so the vocals path no longer exists afterwards.
            remover.Cleanup();
            Assert.False(File.Exists(res.VocalsPath));
        }

        [Fact]
        public async Task SeparateAudio_NullWhenSpleeterFails()
        {
            var spleeter = Tool("spleeter.exe", "exit 2");

            Assert.Null(await new FillerWordsRemover(spleeter, folder).SeparateAudio("/media/speech.mp3", CancellationToken.None));
        }
    }
}
