using System;
using System.IO;
using System.Linq;
using System.Threading;
using FBRecorderCore;
using FBTypesCore;
using FBUtils;
using Xunit;

namespace FBProRecorderUI.Tests
{
    /// <summary>
    /// A recording as the recorder's main window drives the capture engine (that window's own code
    /// loads WPF): settings with the default microphone and system sound, start, pause, continue,
    /// stop. The file is then read as FBRecordInfo.CreateCache reads a recording; CreateCache itself
    /// can't be compiled under Mono, as its FBR branch names WPF's BitmapImage.
    /// </summary>
    public class RecordingTests : IDisposable
    {
        readonly string root = Path.Combine(Path.GetTempPath(), "FBProRecorderUITests", Guid.NewGuid().ToString());

        public RecordingTests()
        {
            Directory.CreateDirectory(root);
        }

        public void Dispose()
        {
            try { Directory.Delete(root, true); } catch { }
        }

        [Fact]
        public void AudioRecordingReadsBackItsUnpausedLength()
        {
            var settings = new TFBRecorderSettingsCore { OutputFormat = TFBVideoAudioExportTypeCore.TFBVideoAudioExportTypeAAC, sRecordingFilename = Path.Combine(root, "Recording.aac"), bCreateTrackPerAudioOutput = true };
            settings.FBRecorderAudioSettingsCore.vecFBRecorderAudioDevices.AddRange(TFBRecorderCore.EnumerateAudioOutputs().Where(x => x.bDefault).Select(x => x.Clone()));
            var recorder = new TFBRecorderCore(null); // the engine's global data holds WPF images, which Mono lacks
            Assert.True(recorder.InitRecording(settings) && recorder.StartRecording());
            Thread.Sleep(300);
            Assert.True(recorder.PauseRecording());
            Thread.Sleep(1000);
            Assert.True(recorder.ContinueRecording());
            Thread.Sleep(300);
            Assert.True(recorder.StopRecording());

            var media = new FBMediaFileInfo(settings.sRecordingFilename);
            Assert.Equal(FBMediaFileType.Audio, media.Type);
            Assert.InRange(media.Duration, 0.55, 1.5);
        }
    }
}
