/*
 * Exports a 2 s scene and reads the output back to check its size, frame rate, audio and length
 * for each format and setting. The constructor gives each test a new folder, a 1280x720 30 fps 48
 * kHz project and an image at 0. NewParams wraps the scene in ExportParams, with an optional range
 * and the output name "clip". Export first checks the unique file name, then exports and reads
 * back the media information.
 */
using FBEditorCore;
using FBMediaInfoCore;
using FBProCommon.Data;
using FBTypesCore;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace FBProCommon.Tests
{
    /// <summary>
    /// Exports of a 1280x720, 30 fps, 48 kHz scene holding 2 s of content, through the engine stand-in,
    /// which writes the size, rate and audio it was asked for into the output file.
    /// </summary>
    public class ExportParamsTests : IDisposable
    {
        /// <summary>
        /// A GUID folder name keeps each test's outputs apart.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "FBProCommonTests", Guid.NewGuid().ToString("N"));
        readonly TFBEditorCore editor = new TFBEditorCore(TFBGraphicsManagerTypeCore.AUTO, IntPtr.Zero);
        readonly TFBSceneCore scene;

        public ExportParamsTests()
        {
            Directory.CreateDirectory(folder);
            editor.CreateEmptyProject(folder, 1280, 720, new Tuple<long, long>(30, 1), 33, 2, 48000);
            scene = editor.Project.TopScene;
            TFBMovieObjectCore image = null;
            // 96000 samples at 48000 per second is 2 s of content.
            scene.InsertImageFile(0, 96000, "title.png", ref image);
        }

        public void Dispose()
        {
            // Deletion can fail with an IOException while a file is still held. That is ignored so
            // cleanup does not fail the test.
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }

        ExportParams NewParams(bool exportAudioOnly, double startPos = 0, double endPos = 0)
        {
            // The start and end positions are in seconds, as the range test shows: 0.5 to 1.5
            // gives an ExportDuration of 1.0.
            var exportParams = new ExportParams(false, false, 1, scene, new TFBVideoAudioPlayerCore(scene, null), startPos, endPos);
            exportParams.SetSourceParams(folder, null, false, "clip", 1280, 720, true, exportAudioOnly);
            return exportParams;
        }

        static TFBMediaInformationCore Export(ExportParams exportParams, string expectedName)
        {
            string path = exportParams.UniqueFilePath;
            Assert.Equal(expectedName, Path.GetFileName(path));
            Assert.True(exportParams.Export(path, CancellationToken.None));
            return TFBMediaInformationCore.ReadMediaInformation(path, TMediaReaderProviderCore.TMediaReaderProviderBest);
        }

        [Fact]
        public void Mp4_GetsTheChosenHeight_SourceAspect_FrameRate_AndAudio()
        {
            var exportParams = NewParams(false);
            // Low gives a height of 480. The test expects a width of 852, an even value near 480 ×
            // 1280 / 720 ≈ 853.3, and the scene's own size and frame rate must stay unchanged
            // afterwards.
            exportParams.VideoResolution = ExportParamsVideoResolution.Low;
            exportParams.VideoFPS = ExportParamsVideoFPS.FPS_24;

            var info = Export(exportParams, "clip.mp4");

            var video = Assert.Single(info.VideoTracks).Video;
            Assert.Equal(852, video.i32Width);
            Assert.Equal(480, video.i32Height);
            Assert.Equal(new Tuple<long, long>(24, 1), video.tFPS);
            Assert.Single(info.AudioTracks);
            Assert.Equal(1280, scene.Width);
            Assert.Equal(new Tuple<long, long>(30, 1), scene.FPS);
        }

        [Fact]
        public void Gif_TakesItsFrameRateFromItsSize_AndHasNoAudio()
        {
            var exportParams = NewParams(false);
            exportParams.VideoFormat = ExportParamsVideoFormat.GIF;
            // GIF Low is expected at 640x360 and 10 fps, with no audio track.
            exportParams.GifVideoResolution = ExportParamsGifVideoResolution.Low;

            var info = Export(exportParams, "clip.gif");

            var video = Assert.Single(info.VideoTracks).Video;
            Assert.Equal(640, video.i32Width);
            Assert.Equal(360, video.i32Height);
            Assert.Equal(new Tuple<long, long>(10, 1), video.tFPS);
            Assert.Empty(info.AudioTracks);
        }

        [Fact]
        public void CustomSize_StartsAtTheSourceSize()
        {
            var exportParams = NewParams(false);
            // Custom resolution starts at the 1280x720 passed to SetSourceParams.
            exportParams.VideoResolution = ExportParamsVideoResolution.Custom;

            var info = Export(exportParams, "clip.mp4");

            var video = Assert.Single(info.VideoTracks).Video;
            Assert.Equal(1280, video.i32Width);
            Assert.Equal(720, video.i32Height);
        }

        [Fact]
        public void AudioOnly_HasNoVideo_AndTheEncodersExtension()
        {
            var exportParams = NewParams(true);
            // Single throws unless the list holds exactly one MP3 encoder. The output must then
            // use .mp3, have no video and carry all 96000 samples.
            exportParams.AudioEncoder = exportParams.AudioEncodersList.Single(x => x.Encoder == ExportParamsAudioEncoder.MP3);

            var info = Export(exportParams, "clip.mp3");

            Assert.Empty(info.VideoTracks);
            Assert.Equal(96000, Assert.Single(info.AudioTracks).i64SamplesNumber);
        }

        [Fact]
        public void UniqueFilePath_SkipsTakenNames()
        {
            // With clip.mp4 and clip (1).mp4 already present, the next free name is clip (2).mp4.
            File.WriteAllText(Path.Combine(folder, "clip.mp4"), "");
            File.WriteAllText(Path.Combine(folder, "clip (1).mp4"), "");

            Assert.Equal(Path.Combine(folder, "clip (2).mp4"), NewParams(false).UniqueFilePath);
        }

        [Fact]
        public void Range_ExportsOnlyFromStartToEnd()
        {
            var exportParams = NewParams(false, 0.5, 1.5);

            var info = Export(exportParams, "clip.mp4");

            Assert.Equal(1.0, exportParams.ExportDuration);
            // The track length is a rational number, 1000/1000, which is 1 s and matches the 0.5
            // to 1.5 s range.
            Assert.Equal(new Tuple<long, long>(1000, 1000), info.VideoTracks[0].tTrackLengthSecs);
        }

        [Fact]
        public void CancelledExport_Fails()
        {
            var exportParams = NewParams(false);

            // With an already-cancelled token, Export must return false.
            Assert.False(exportParams.Export(exportParams.UniqueFilePath, new CancellationToken(true)));
        }

        [Fact]
        public void FrameRate_IsShownWithItsNumber()
        {
            // The enum's type converter is expected to give "24 fps" as display text instead of
            // the member name FPS_24.
            Assert.Equal("24 fps", TypeDescriptor.GetConverter(typeof(ExportParamsVideoFPS)).ConvertToString(ExportParamsVideoFPS.FPS_24));
        }
    }
}
