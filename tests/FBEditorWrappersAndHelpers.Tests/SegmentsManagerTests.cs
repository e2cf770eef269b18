/*
 * Tests how segment edits change the timeline layout and the segments' movie objects: splitting,
 * moving, cloning, removing, and the object kinds after a reload. NewManagerWithImage gives each
 * test a fresh project with one 10 s dummy segment at 0. Layout turns the segments into start and
 * length pairs in samples. Most tests end with CheckIntegrity after the edit.
 */
using System;
using System.IO;
using System.Linq;
using FBEditorCore;
using FBEditorWrappersAndHelpers;
using FBTypesCore;
using Xunit;

namespace FBEditorWrappersAndHelpers.Tests
{
    public class SegmentsManagerTests
    {
        const int Rate = 48000;

        /// <summary>
        /// A new editor and project are built on each call, so no test sees another's segments.
        /// </summary>
        static TSegmentsManager NewManagerWithImage(out TSegment pImage)
        {
            TFBEditorCore pEditor = new TFBEditorCore(TFBGraphicsManagerTypeCore.AUTO, IntPtr.Zero);
            Assert.True(pEditor.CreateEmptyProject(Path.GetTempPath(), 640, 480, new Tuple<long, long>(30, 1), 33, 2, Rate));
            TSegmentsManager pManager = new TSegmentsManager(pEditor.Project.TopScene, true);
            TImageSegment pImageSegment = null;
            Assert.True(pManager.InsertDummyVideoObject(0, 10 * Rate, ref pImageSegment));
            pImage = pImageSegment;
            return pManager;
        }

        /// <summary>
        /// The pairs are sorted by start sample, so the comparison does not depend on the order of
        /// ImageSegmentsList.
        /// </summary>
        static long[][] Layout(TSegmentsManager pManager)
        {
            return pManager.ImageSegmentsList.OrderBy(s => s.FromSceneAudioSample).Select(s => new[] { s.FromSceneAudioSample, s.LengthSceneAudioSamples }).ToArray();
        }

        [Fact]
        public void SplitCutsTheSegmentInTwoInOrder()
        {
            TSegmentsManager pManager = NewManagerWithImage(out TSegment pLeft);
            TSegment pRight = null;

            // Cutting the 0 to 10 s segment at 4 s leaves 0 to 4 s on the left and a 6 s piece
            // from 4 s on the right, both on the same movie object.
            Assert.True(pLeft.Split(4 * Rate, ref pRight, false));

            Assert.Equal(new[] { pLeft, pRight }, pManager.ImageSegmentsList.ToArray());
            Assert.Equal(new[] { new long[] { 0, 4 * Rate }, new long[] { 4 * Rate, 6 * Rate } }, Layout(pManager));
            Assert.Equal(pLeft.CurrentMovieObjectId, pRight.CurrentMovieObjectId);
            Assert.True(pManager.CheckIntegrity());
        }

        [Fact]
        public void SplitOutsideTheSegmentFails()
        {
            TSegmentsManager pManager = NewManagerWithImage(out TSegment pImage);
            TSegment pNew = null;

            // 12 s lies past the segment's 10 s end, so Split returns false and the list still
            // holds one segment.
            Assert.False(pImage.Split(12 * Rate, ref pNew, false));
            Assert.Single(pManager.ImageSegmentsList);
        }

        [Fact]
        public void MovingOntoAnotherSegmentPutsItOnItsOwnObjectAndMovingAwayMergesItBack()
        {
            TSegmentsManager pManager = NewManagerWithImage(out TSegment pLeft);
            TSegment pRight = null;
            pLeft.Split(4 * Rate, ref pRight, false);

            // Moving the right piece to 1 s for 2 s puts it inside the left piece's 0 to 4 s, and
            // the test expects it to get a movie object of its own.
            pRight.SetStartAndLength(Rate, 2 * Rate);
            Assert.NotEqual(pLeft.CurrentMovieObjectId, pRight.CurrentMovieObjectId);
            Assert.Equal(new[] { new long[] { 0, 4 * Rate }, new long[] { Rate, 2 * Rate } }, Layout(pManager));

            // At 6 s the piece no longer overlaps, so it is expected back on the left piece's
            // object, leaving a single movie object in the scene.
            pRight.SetStartAndLength(6 * Rate, 2 * Rate);
            Assert.Equal(pLeft.CurrentMovieObjectId, pRight.CurrentMovieObjectId);
            Assert.Equal(new[] { new long[] { 0, 4 * Rate }, new long[] { 6 * Rate, 2 * Rate } }, Layout(pManager));
            Assert.Single(pManager.Scene.MovieObjects);
            Assert.True(pManager.CheckIntegrity());
        }

        [Fact]
        public void CloneCopiesTheSegmentOntoANewObject()
        {
            TSegmentsManager pManager = NewManagerWithImage(out TSegment pImage);
            TSegment pCopy = null;

            // The clone gets a new Id and a new movie object but the same span, so two 0 to 10 s
            // entries are expected to overlap.
            Assert.True(pImage.Clone(ref pCopy));

            Assert.NotEqual(pImage.Id, pCopy.Id);
            Assert.NotEqual(pImage.CurrentMovieObjectId, pCopy.CurrentMovieObjectId);
            Assert.Equal(new[] { new long[] { 0, 10 * Rate }, new long[] { 0, 10 * Rate } }, Layout(pManager));
            Assert.True(pManager.CheckIntegrity());
        }

        [Fact]
        public void RemoveDeletesOnlyThatSegment()
        {
            TSegmentsManager pManager = NewManagerWithImage(out TSegment pLeft);
            TSegment pMiddle = null, pRight = null;
            // Cuts at 4 s and 7 s give 0 to 4, 4 to 7 and 7 to 10 s. Removing the middle leaves a
            // gap, because the right piece keeps its 7 s start.
            pLeft.Split(4 * Rate, ref pMiddle, false);
            pMiddle.Split(7 * Rate, ref pRight, false);

            Assert.True(pMiddle.Remove());

            Assert.Equal(new[] { pLeft, pRight }, pManager.ImageSegmentsList.ToArray());
            Assert.Equal(new[] { new long[] { 0, 4 * Rate }, new long[] { 7 * Rate, 3 * Rate } }, Layout(pManager));
            Assert.True(pManager.CheckIntegrity());
        }

        /// <summary>As the editor puts in a rendered text or shape (a PNG as a video track) and a title (a dummy object).</summary>
        [Fact]
        public void AnImageInsertedAsAVideoTrackAndADummyObjectStayImageSegmentsOfTheirKindsAfterAReload()
        {
            string sFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(sFolder);
            // The PNG is written into the project folder and then inserted by its bare file name.
            File.WriteAllBytes(Path.Combine(sFolder, "image.png"), Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg=="));
            TFBEditorCore pEditor = new TFBEditorCore(TFBGraphicsManagerTypeCore.AUTO, IntPtr.Zero);
            Assert.True(pEditor.CreateEmptyProject(sFolder, 640, 480, new Tuple<long, long>(30, 1), 33, 2, Rate));
            TSegmentsManager pManager = new TSegmentsManager(pEditor.Project.TopScene, true);
            TVideoSegment pImage = null;
            TImageSegment pDummy = null;

            Assert.True(pManager.InsertVideoTrack(0, "image.png", 0, ref pImage));
            Assert.True(pManager.InsertDummyVideoObject(0, 10 * Rate, ref pDummy));

            // The image track is expected as TextImage and the dummy as Filler. Both count as
            // image segments, listed in the order they were inserted, and each must keep its kind
            // after a save and reload.
            Assert.Equal(TFBMovieObjectType.TextImage, pImage.CurrentMovieObject.Type);
            Assert.Equal(TFBMovieObjectType.Filler, pDummy.CurrentMovieObject.Type);
            Assert.Equal(new[] { pImage, pDummy }, pManager.ImageSegmentsList.ToArray());
            Assert.True(pEditor.SaveState(Path.Combine(sFolder, "1.state")));
            Assert.True(pEditor.LoadState(sFolder, Path.Combine(sFolder, "1.state")));
            Assert.Equal(new[] { TFBMovieObjectType.TextImage, TFBMovieObjectType.Filler },
                new TSegmentsManager(pEditor.Project.TopScene, true).ImageSegmentsList.Select(s => s.CurrentMovieObject.Type).ToArray());
            Directory.Delete(sFolder, true);
        }

        [Fact]
        public void RemovingTheLastSegmentRemovesItsObject()
        {
            TSegmentsManager pManager = NewManagerWithImage(out TSegment pImage);

            // Removing the only segment must also remove its movie object, leaving the scene with
            // none.
            Assert.True(pImage.Remove());

            Assert.Empty(pManager.ImageSegmentsList);
            Assert.Empty(pManager.Scene.MovieObjects);
        }
    }
}
