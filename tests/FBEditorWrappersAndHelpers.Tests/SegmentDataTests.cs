/*
 * Checks that a segment's CustomData stream comes through a split, a save and reload of the editor
 * state, and copying and pasting a transition. Positions and lengths are counted in audio samples
 * at Rate per second.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using FBEditorCore;
using FBEditorWrappersAndHelpers;
using FBTypesCore;
using Xunit;

namespace FBEditorWrappersAndHelpers.Tests
{
    public class SegmentDataTests
    {
        const int Rate = 48000;

        /// <summary>Reads the custom data as the editor does (MovieObject.GetStoredSubType, the MOBase getter).</summary>
        static string Read(TSegment pSegment)
        {
            // Disposing the reader also disposes the stream it was given, so the double read in
            // the first test passes only if each get of CustomData yields a readable stream.
            using (StreamReader sr = new StreamReader(pSegment.CustomData, Encoding.UTF8, false))
                return sr.ReadToEnd();
        }

        [Fact]
        public void CustomDataSurvivesSplitAndASavedAndLoadedState()
        {
            // A random folder name keeps each run's project and state file apart, and the folder
            // is deleted at the end.
            string sFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(sFolder);
            TFBEditorCore pEditor = new TFBEditorCore(TFBGraphicsManagerTypeCore.AUTO, IntPtr.Zero);
            Assert.True(pEditor.CreateEmptyProject(sFolder, 640, 480, new Tuple<long, long>(30, 1), 33, 2, Rate));
            TSegmentsManager pManager = new TSegmentsManager(pEditor.Project.TopScene, true);
            TImageSegment pImage = null;
            // 10 * Rate samples is 10 s. A new segment's custom data reads as an empty string.
            pManager.InsertDummyVideoObject(0, 10 * Rate, ref pImage);
            Assert.Equal("", Read(pImage));
            pImage.CustomData = new MemoryStream(Encoding.UTF8.GetBytes("{\"SubType\":\"Text\"}"));
            TSegment pRight = null;
            // Splitting at 4 s leaves two segments. After the reload the test expects both of them
            // to carry the data set before the split.
            Assert.True(pImage.Split(4 * Rate, ref pRight, false));

            Assert.True(pEditor.SaveState(Path.Combine(sFolder, "1.state")));
            Assert.True(pEditor.LoadState(sFolder, Path.Combine(sFolder, "1.state")));

            // Segments are listed through a new manager over the reloaded TopScene, so what is
            // checked comes from the loaded state.
            TSegment[] aLoaded = new TSegmentsManager(pEditor.Project.TopScene, true).ImageSegmentsList.ToArray();
            Assert.Equal(2, aLoaded.Length);
            // Read twice, as the editor does.
            Assert.All(aLoaded, s => Assert.Equal("{\"SubType\":\"Text\"}", Read(s)));
            Assert.All(aLoaded, s => Assert.Equal("{\"SubType\":\"Text\"}", Read(s)));
            Directory.Delete(sFolder, true);
        }

        [Fact]
        public void CopyAndPasteKeepATransitionsParametersAndCustomData()
        {
            TFBEditorCore pEditor = new TFBEditorCore(TFBGraphicsManagerTypeCore.AUTO, IntPtr.Zero);
            Assert.True(pEditor.CreateEmptyProject(Path.GetTempPath(), 640, 480, new Tuple<long, long>(30, 1), 33, 2, Rate));
            TSegmentsManager pManager = new TSegmentsManager(pEditor.Project.TopScene, true);
            TEffectSegment pTransition = null;
            // The transition is Rate samples, 1 s, long, with a through colour and a two-point
            // curve. Both are checked again on the pasted copy.
            Assert.True(pManager.InsertVideoEffect(new TTransitionVideoEffectParametersCore { SceneAudioSamplesLength = Rate, ThroughColorBGRA = 0xFF102030,
                TransitionCurve = new[] { Tuple.Create(0.0, 0.0), Tuple.Create(1.0, 0.5) } }, ref pTransition));
            pTransition.CustomData = new MemoryStream(Encoding.UTF8.GetBytes("{\"SubType\":\"FadeIn\"}"));
            byte[] aData = null;
            TSegment pPasted = null;

            // Copying to bytes and then inserting from those bytes adds a second segment, which is
            // the one inspected below.
            Assert.True(pManager.CopySegmentAsBytes(pTransition, ref aData));
            Assert.True(pManager.InsertSegmentFromBytes(aData, ref pPasted));

            // The parameters are read into a fresh object, so the colour and curve point can only
            // come from the pasted segment.
            TTransitionVideoEffectParametersCore pParameters = new TTransitionVideoEffectParametersCore();
            Assert.True(((TEffectSegment)pPasted).GetVideoEffectParameters(pParameters));
            Assert.Equal(0xFF102030, pParameters.ThroughColorBGRA);
            Assert.Equal(Tuple.Create(1.0, 0.5), pParameters.TransitionCurve[1]);
            Assert.Equal("{\"SubType\":\"FadeIn\"}", Read(pPasted));
        }
    }
}
