/*
 * Keeps six typed lists of segment wrappers (video, audio, image, mouse pointer, effect,
 * subtitles) matched to the non-empty segments held by the movie objects of one scene. Every edit
 * goes through the scene, so the wrappers and the scene change together. Each wrapper records its
 * own id, the id of its base movie object and the id of the movie object that currently holds it.
 * AppendSegment is the one place where wrappers are created, and it files each wrapper by the type
 * of its holding object. Editing methods call Optimize afterwards, which repeatedly drops objects
 * left with only empty segments and moves segments between objects sharing a base until nothing
 * changes. A manager built without first-time initialization has no lists until SetState runs.
 */
using BBLogLibraryCore;
using FBEditorCore;
using FBTypesCore;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Media.Imaging;

namespace FBEditorWrappersAndHelpers
{

    /// <summary>
    /// Every wrapper and every list is built with this manager as its first argument. Besides the
    /// six lists, the scene reference is the only state here, and every scene change these methods
    /// make goes through it.
    /// </summary>
    public class TSegmentsManager
    {
        /// <summary>
        /// Starting size, 10 * 1024 = 10240, passed to Init of the root serializer in GetState and
        /// CopySegmentAsBytes.
        /// </summary>
        private const int INITIAL_SERIALIZED_DATA_SIZE = 10 * 1024;

        /// <summary>
        /// Scene whose movie objects own the raw segments. It is internal so other types in this
        /// assembly can reach it directly, and it is exposed read-only through Scene; nothing here
        /// ever reassigns it.
        /// </summary>
        internal TFBSceneCore pFBSceneCore;
        /// <summary>
        /// One list per segment type. A wrapper sits in the list matching the type its current
        /// movie object had when AppendSegment ran. All six fields are null until InitInternal or
        /// SetState assigns them.
        /// </summary>
        private TSegmentsList pVideoSegmentsList;
        private TSegmentsList pAudioSegmentsList;
        private TSegmentsList pImageSegmentsList;
        private TSegmentsList pFBMousePointerSegmentsList;
        private TSegmentsList pEffectSegmentsList;
        private TSegmentsList pSubtitlesSegmentsList;
        

        /// <summary>
        /// Stores the scene and, only when bFirstTimeInitialization is true, builds wrappers for
        /// every existing non-empty segment. With false the six lists stay null, so SetState must
        /// run before any method that reads them, including CheckIntegrity, GetState and the insert
        /// methods.
        /// </summary>
        public TSegmentsManager(TFBSceneCore pFBSceneCore, bool bFirstTimeInitialization)
        {
            // The using block disposes the AutoLog when the block is left, whether normally or by
            // an exception, so every logged method gets a matching exit.
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                this.pFBSceneCore = pFBSceneCore;
                if (bFirstTimeInitialization)
                {
                    InitInternal();
                }
            }
        }
        
        /// <summary>
        /// Creates one wrapper for pSegment, files it in the list for the type of pCurrentObject
        /// and writes it to the matching ref argument. The other five ref arguments are left as
        /// they were, so callers pass them in as null and test which one became non-null. Base and
        /// current objects are separate parameters so a split or clone can keep an older base while
        /// the segment lives in another object. An empty segment, or an object of a type outside
        /// the six, produces no wrapper, and all outputs stay null.
        /// </summary>
        private void AppendSegment(TFBMovieObjectCore pBaseObject, TFBMovieObjectCore pCurrentObject, TFBMovieObjectSegment pSegment,
            ref TVideoSegment pNewVideoSegment, ref TAudioSegment pNewAudioSegment, ref TImageSegment pNewImageSegment,
            ref TFBMousePointerSegment pNewFBMousePointerSegment, ref TEffectSegment pNewEffectSegment, ref TSubtitlesSegment pNewSubtitlesSegment)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                // Empty raw segments never get a wrapper, and CheckIntegrity and
                // UpdateSegmentsAfterChangingTheDuration ignore them too. This keeps the wrappers
                // one-to-one with the scene's non-empty segments.
                if (pSegment.Empty){
                    BBLog.Info(MethodBase.GetCurrentMethod(), "pSegment {0} is empty -> do not add it to the actual list");
                    return;
                }
                // The type comes from the holding object, not from the segment. Each branch builds
                // its wrapper from the segment id, base id and current id, in that order.
                if (TSegment.GetMovieObjectType(pCurrentObject) == TSegment.TSegmentType.Video)
                {
                    pNewVideoSegment = new TVideoSegment(this, pSegment.Id, pBaseObject.Id, pCurrentObject.Id);
                    pVideoSegmentsList.Add(pNewVideoSegment);
                }else if (TSegment.GetMovieObjectType(pCurrentObject) == TSegment.TSegmentType.Audio)
                {
                    pNewAudioSegment = new TAudioSegment(this, pSegment.Id, pBaseObject.Id, pCurrentObject.Id);
                    pAudioSegmentsList.Add(pNewAudioSegment);
                }else if (TSegment.GetMovieObjectType(pCurrentObject) == TSegment.TSegmentType.Image)
                {
                    pNewImageSegment = new TImageSegment(this, pSegment.Id, pBaseObject.Id, pCurrentObject.Id);
                    pImageSegmentsList.Add(pNewImageSegment);
                }else if (TSegment.GetMovieObjectType(pCurrentObject) == TSegment.TSegmentType.FBMousePointer)
                {
                    pNewFBMousePointerSegment = new TFBMousePointerSegment(this, pSegment.Id, pBaseObject.Id, pCurrentObject.Id);
                    pFBMousePointerSegmentsList.Add(pNewFBMousePointerSegment);
                }else if (TSegment.GetMovieObjectType(pCurrentObject) == TSegment.TSegmentType.Effect)
                {
                    pNewEffectSegment = new TEffectSegment(this, pSegment.Id, pBaseObject.Id, pCurrentObject.Id);
                    pEffectSegmentsList.Add(pNewEffectSegment);
                }else if (TSegment.GetMovieObjectType(pCurrentObject) == TSegment.TSegmentType.Subtitles)
                {
                    pNewSubtitlesSegment = new TSubtitlesSegment(this, pSegment.Id, pBaseObject.Id, pCurrentObject.Id);
                    pSubtitlesSegmentsList.Add(pNewSubtitlesSegment);
                }
            }
        }

        /// <summary>
        /// Wraps every segment of pObject, using pObject as both base and current object, and
        /// collects the new wrappers into whichever output lists are non-null. The wrappers always
        /// go into the manager's own lists; the output lists only report what was added. That is
        /// why InitInternal passes six nulls and each insert method passes only the list it
        /// expects. Example: an object with segments [non-empty, empty, non-empty] of audio type
        /// adds two wrappers to the audio list and to pNewAudioSegmentsList.
        /// </summary>
        private void AppendSegmentsFromObject(TFBMovieObjectCore pObject,
            List<TVideoSegment> pNewVideoSegmentsList, List<TAudioSegment> pNewAudioSegmentsList, List<TImageSegment> pNewImageSegmentsList,
            List<TFBMousePointerSegment> pNewFBMousePointerSegmentsList, List<TEffectSegment> pNewEffectSegmentsList, List<TSubtitlesSegment> pNewSubtitlesSegmentsList)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {

                foreach (TFBMovieObjectSegment pSegment in pObject.Segments)
                {
                    // Fresh nulls for each segment. AppendSegment writes only the output of the
                    // matching type, and the checks below rely on the untouched ones still being
                    // null.
                    TVideoSegment pLocalNewVideoSegment = null;
                    TAudioSegment pLocalNewAudioSegment = null;
                    TImageSegment pLocalNewImageSegment = null;
                    TFBMousePointerSegment pLocalNewFBMousePointerSegment = null;
                    TEffectSegment pLocalNewEffectSegment = null;
                    TSubtitlesSegment pLocalNewSubtitlesSegment = null;
                    AppendSegment(pObject, pObject, pSegment, ref pLocalNewVideoSegment,
                        ref pLocalNewAudioSegment, ref pLocalNewImageSegment, ref pLocalNewFBMousePointerSegment,
                        ref pLocalNewEffectSegment, ref pLocalNewSubtitlesSegment);
                    // A non-null local means a wrapper was created on this pass. A null output
                    // list means the caller did not ask for that type, and the wrapper is recorded
                    // only in the manager's list.
                    if (pLocalNewVideoSegment != null && pNewVideoSegmentsList != null)
                    {
                        pNewVideoSegmentsList.Add(pLocalNewVideoSegment);
                    }
                    if (pLocalNewAudioSegment != null && pNewAudioSegmentsList != null)
                    {
                        pNewAudioSegmentsList.Add(pLocalNewAudioSegment);
                    }
                    if (pLocalNewImageSegment != null && pNewImageSegmentsList != null)
                    {
                        pNewImageSegmentsList.Add(pLocalNewImageSegment);
                    }
                    if (pLocalNewFBMousePointerSegment != null && pNewFBMousePointerSegmentsList != null)
                    {
                        pNewFBMousePointerSegmentsList.Add(pLocalNewFBMousePointerSegment);
                    }
                    if (pLocalNewEffectSegment != null && pNewEffectSegmentsList != null)
                    {
                        pNewEffectSegmentsList.Add(pLocalNewEffectSegment);
                    }
                    if (pLocalNewSubtitlesSegment != null && pNewSubtitlesSegmentsList != null)
                    {
                        pNewSubtitlesSegmentsList.Add(pLocalNewSubtitlesSegment);
                    }
                }
            }
        }

        /// <summary>
        /// Replaces all six lists with empty ones and rebuilds them from the scene's movie objects
        /// in list order. Within each list, wrappers therefore follow the object order first and
        /// then each object's segment order.
        /// </summary>
        private void InitInternal()
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                pVideoSegmentsList = new TSegmentsList(this, TSegment.TSegmentType.Video);
                pAudioSegmentsList = new TSegmentsList(this, TSegment.TSegmentType.Audio);
                pImageSegmentsList = new TSegmentsList(this, TSegment.TSegmentType.Image);
                pFBMousePointerSegmentsList = new TSegmentsList(this, TSegment.TSegmentType.FBMousePointer);
                pEffectSegmentsList = new TSegmentsList(this, TSegment.TSegmentType.Effect);
                pSubtitlesSegmentsList = new TSegmentsList(this, TSegment.TSegmentType.Subtitles);
                for (int i = 0; i < pFBSceneCore.MovieObjects.Count; i++)
                {
                    TFBMovieObjectCore pObject = pFBSceneCore.MovieObjects[i];
                    AppendSegmentsFromObject(pObject, null, null, null, null, null, null);
                }
            }
        }

        /// <summary>
        /// The list getters return the current instances. SetState assigns new instances, so a
        /// reference fetched before a SetState call keeps pointing at the replaced list afterwards.
        /// </summary>
        public TSegmentsList VideoSegmentsList
        {
            get
            {
                return pVideoSegmentsList;
            }
        }

        public TSegmentsList AudioSegmentsList
        {
            get
            {
                return pAudioSegmentsList;
            }
        }

        public TSegmentsList ImageSegmentsList
        {
            get
            {
                return pImageSegmentsList;
            }
        }

        public TSegmentsList FBMousePointerSegmentsList
        {
            get
            {
                return pFBMousePointerSegmentsList;
            }
        }

        public TSegmentsList EffectSegmentsList
        {
            get
            {
                return pEffectSegmentsList;
            }
        }

        public TSegmentsList SubtitlesSegmentsList
        {
            get
            {
                return pSubtitlesSegmentsList;
            }
        }

        /// <summary>
        /// The same scene object that was passed to the constructor.
        /// </summary>
        public TFBSceneCore Scene
        {
            get
            {
                return pFBSceneCore;
            }
        }

        /// <summary>
        /// Serializes the six lists as named children of one serializer, in the fixed order video,
        /// audio, image, mouse pointer, effect, subtitles, and returns the bytes. Integrity is
        /// checked first; a mismatch throws TNotImplementedException instead of returning. If any
        /// list fails to write, the error is logged, later lists are skipped and null is returned,
        /// so callers must test for null. The child names are the ones SetState looks up.
        /// </summary>
        public byte[] GetState()
        {
            byte[] pData = null;
            if (!CheckIntegrity())
            {
                throw new TNotImplementedException(MethodBase.GetCurrentMethod(), String.Format("The integrity of the segments lists is broken."));
            }
            // Each nested else makes the next list's write depend on the previous one succeeding.
            // Only the innermost branch, reached when all six succeed, turns the serializer into
            // bytes.
            TFBSerializerCore pSerializer = new TFBSerializerCore();
            pSerializer.Init(INITIAL_SERIALIZED_DATA_SIZE);
            TFBSerializerCore pSegmentsListVideoSerializer = pSerializer.AddChild("pVideoSegmentsList");
            if (!pVideoSegmentsList.GetState(pSegmentsListVideoSerializer))
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "pVideoSegmentsList.GetState error");
            }else 
            {
                TFBSerializerCore pSegmentListAudioSerializer = pSerializer.AddChild("pAudioSegmentsList");
                if (!pAudioSegmentsList.GetState(pSegmentListAudioSerializer))
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "pAudioSegmentsList.GetState error");
                }
                else
                {
                    TFBSerializerCore pSegmentsListImageSerializer = pSerializer.AddChild("pImageSegmentsList");
                    if (!pImageSegmentsList.GetState(pSegmentsListImageSerializer))
                    {
                        BBLog.Error(MethodBase.GetCurrentMethod(), "pImageSegmentsList.GetState error");
                    }
                    else
                    {
                        TFBSerializerCore pSegmentsListFBMousePointerSerializer = pSerializer.AddChild("pFBMousePointerSegmentsList");
                        if (!pFBMousePointerSegmentsList.GetState(pSegmentsListFBMousePointerSerializer))
                        {
                            BBLog.Error(MethodBase.GetCurrentMethod(), "pFBMousePointerSegmentsList.GetState error");
                        }
                        else
                        {
                            TFBSerializerCore pSegmentsListEffectSerializer = pSerializer.AddChild("pEffectSegmentsList");
                            if (!pEffectSegmentsList.GetState(pSegmentsListEffectSerializer))
                            {
                                BBLog.Error(MethodBase.GetCurrentMethod(), "pEffectSegmentsList.GetState error");
                            }
                            else
                            {
                                TFBSerializerCore pSegmentsListSubtitlesSerializer = pSerializer.AddChild("pSubtitlesSegmentsList");
                                if (!pSubtitlesSegmentsList.GetState(pSegmentsListSubtitlesSerializer))
                                {
                                    BBLog.Error(MethodBase.GetCurrentMethod(), "pSubtitlesSegmentsList.GetState error");
                                }
                                else
                                {
                                    pData = pSerializer.AsBytes();
                                }
                            }
                        }
                    }
                }
            }
            return pData;
        }

        /// <summary>
        /// Restores the six lists from bytes made by GetState and returns true only when every
        /// child is present and loads. Because fresh lists are assigned before parsing, a failure
        /// leaves the lists loaded so far plus empty ones for the rest, never the previous content.
        /// Children are read in the same fixed order they were written; a missing child or failed
        /// load ends the chain with false. After a full load the result is checked against the
        /// scene, and a mismatch throws rather than returning false.
        /// </summary>
        public bool SetState(byte[] aState)
        {
            bool bOverallResult = false;

            //Clear current state at first before doing anything to the input state because it can be wrong
            pVideoSegmentsList = new TSegmentsList(this, TSegment.TSegmentType.Video);
            pAudioSegmentsList = new TSegmentsList(this, TSegment.TSegmentType.Audio);
            pImageSegmentsList = new TSegmentsList(this, TSegment.TSegmentType.Image);
            pFBMousePointerSegmentsList = new TSegmentsList(this, TSegment.TSegmentType.FBMousePointer);
            pEffectSegmentsList = new TSegmentsList(this, TSegment.TSegmentType.Effect);
            pSubtitlesSegmentsList = new TSegmentsList(this, TSegment.TSegmentType.Subtitles);
            
            //Parse the input data
            TFBDeserializerCore pDeserializer = new TFBDeserializerCore();
            // When Init rejects aState, nothing is loaded and all six lists stay empty.
            if (!pDeserializer.Init(aState))
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "pReader.Init error");
            }else if (!pDeserializer.Exists("pVideoSegmentsList"))
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "pReader.Exists pVideoSegmentsList false");
            }
            else
            {
                TFBDeserializerCore pVideoSegmentListDeserializer = pDeserializer.GetChild("pVideoSegmentsList");
                if (!pVideoSegmentsList.SetState(pVideoSegmentListDeserializer))
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "pVideoSegmentsList.SetState error");
                }else if (!pDeserializer.Exists("pAudioSegmentsList"))
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "pReader.Exists pAudioSegmentsList false");
                }
                else
                {
                    TFBDeserializerCore pAudioSegmentListDeserializer = pDeserializer.GetChild("pAudioSegmentsList");
                    if (!pAudioSegmentsList.SetState(pAudioSegmentListDeserializer))
                    {
                        BBLog.Error(MethodBase.GetCurrentMethod(), "pAudioSegmentsList.SetState error");
                    }else if (!pDeserializer.Exists("pImageSegmentsList"))
                    {
                        BBLog.Error(MethodBase.GetCurrentMethod(), "pReader.Exists pImageSegmentsList false");
                    }
                    else
                    {
                        TFBDeserializerCore pImageSegmentListDeserializer = pDeserializer.GetChild("pImageSegmentsList");
                        if (!pImageSegmentsList.SetState(pImageSegmentListDeserializer))
                        {
                            BBLog.Error(MethodBase.GetCurrentMethod(), "pImageSegmentsList.SetState error");
                        }else if (!pDeserializer.Exists("pFBMousePointerSegmentsList"))
                        {
                            BBLog.Error(MethodBase.GetCurrentMethod(), "pReader.Exists pFBMousePointerSegmentsList false");
                        }
                        else
                        {
                            TFBDeserializerCore pFBMousePointerSegmentListDeserializer = pDeserializer.GetChild("pFBMousePointerSegmentsList");
                            if (!pFBMousePointerSegmentsList.SetState(pFBMousePointerSegmentListDeserializer))
                            {
                                BBLog.Error(MethodBase.GetCurrentMethod(), "pFBMousePointerSegmentsList.SetState error");
                            }else if (!pDeserializer.Exists("pEffectSegmentsList"))
                            {
                                BBLog.Error(MethodBase.GetCurrentMethod(), "pReader.Exists pEffectSegmentsList false");
                            }
                            else
                            {
                                TFBDeserializerCore pEffectSegmentListDeserializer = pDeserializer.GetChild("pEffectSegmentsList");
                                if (!pEffectSegmentsList.SetState(pEffectSegmentListDeserializer))
                                {
                                    BBLog.Error(MethodBase.GetCurrentMethod(), "pEffectSegmentsList.SetState error");
                                }else if (!pDeserializer.Exists("pSubtitlesSegmentsList"))
                                {
                                    BBLog.Error(MethodBase.GetCurrentMethod(), "pReader.Exists pSubtitlesSegmentsList false");
                                }
                                else
                                {
                                    TFBDeserializerCore pSubtitlesSegmentListDeserializer = pDeserializer.GetChild("pSubtitlesSegmentsList");
                                    if (!pSubtitlesSegmentsList.SetState(pSubtitlesSegmentListDeserializer))
                                    {
                                        BBLog.Error(MethodBase.GetCurrentMethod(), "pSubtitlesSegmentsList.SetState error");
                                    }
                                    else
                                    {
                                        // Integrity is checked only after all six lists have
                                        // loaded. CheckIntegrity needs a wrapper in some list for
                                        // each non-empty raw segment, so a partial set would fail
                                        // it.
                                        if (!CheckIntegrity())
                                        {
                                            throw new TNotImplementedException(MethodBase.GetCurrentMethod(), String.Format("The integrity of the segments lists is broken."));
                                        }
                                        bOverallResult = true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return bOverallResult;
        }

        /// <summary>
        /// Moves every segment held by the second movie object into the first, but only if none of
        /// them overlaps a segment already in the first. Each object is reached through the first
        /// wrapper of its group, so both groups must be non-empty. The overlap test covers all
        /// segments before any move, so a conflict leaves both objects untouched. Moves continue
        /// after an individual MoveSegment returns false, and the result is true if at least one
        /// move succeeded.
        /// </summary>
        private bool TryToMergeMovieObjects(int iFirstMovieObjectId, int iSecondMovieObjectId, Dictionary<int, List<TSegment>> dictObjectIdSegments) {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                bool bResult = false;
                TFBMovieObjectCore pFirstMovieObject = dictObjectIdSegments[iFirstMovieObjectId][0].CurrentMovieObject;
                List<TSegment> pSegmentsForObjectIdSecond = dictObjectIdSegments[iSecondMovieObjectId];
                TFBMovieObjectCore pSecondMovieObject = pSegmentsForObjectIdSecond[0].CurrentMovieObject;
                foreach (TSegment pSegment in pSegmentsForObjectIdSecond){
                    // The segment's own start and end bounds are tested against the first object,
                    // with -1 as the segment-id argument. Any non-empty result stops the merge for
                    // this pair before anything is moved.
                    if (pFirstMovieObject.GetAllSegmentsIntersections(-1, pSegment.StartIncludingAtSecs, pSegment.EndExcludingAtSecs).Length != 0) {
                        BBLog.Info(MethodBase.GetCurrentMethod(), "mo id {0} has intersections with mo id {1}", iFirstMovieObjectId, iSecondMovieObjectId);
                        return bResult;
                    }
                }
                foreach (TSegment pSegment in pSegmentsForObjectIdSecond)
                {
                    bResult |= MoveSegment(pSegment, iFirstMovieObjectId);
                }
                return bResult;
            }
        }

        /// <summary>
        /// Takes segments that share a base object, groups them by the object currently holding
        /// them, and tries to fold one holder into another, stopping at the first pair that merges.
        /// Example: segments a and b on object 5 and c on object 7 give groups {5: [a, b], 7: [c]}.
        /// The only pair tried is (5, 7), which moves c into object 5 if c overlaps nothing there.
        /// A single segment or a single holder returns false at once.
        /// </summary>
        private bool TryToMergeSegments(List<TSegment> pSegmenstList)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                bool bResult = false;
                if (pSegmenstList.Count > 1) {
                    Dictionary<int, List<TSegment>> dictObjectIdSegments = new Dictionary<int, List<TSegment>>();
                    for (int i = 0; i < pSegmenstList.Count; i++) {
                        if (!dictObjectIdSegments.ContainsKey(pSegmenstList[i].CurrentMovieObjectId)) {
                            dictObjectIdSegments[pSegmenstList[i].CurrentMovieObjectId] = new List<TSegment>();
                        }
                        dictObjectIdSegments[pSegmenstList[i].CurrentMovieObjectId].Add(pSegmenstList[i]);
                    }
                    if (dictObjectIdSegments.Count == 1)
                    {
                        BBLog.Info(MethodBase.GetCurrentMethod(), "All segments have same current mo id {0}", dictObjectIdSegments[dictObjectIdSegments.Keys.First()]);
                    }
                    else {
                        // Keys are copied into an array so the pairs can be indexed. Each
                        // unordered pair is tried once, in the dictionary's enumeration order,
                        // with the earlier key as the destination.
                        int[] aKeys = new int[dictObjectIdSegments.Count];
                        dictObjectIdSegments.Keys.CopyTo(aKeys, 0);
                        for (int i = 0; i < aKeys.Length; i++) {
                            for (int j = i + 1;  j < aKeys.Length; j++)
                            {
                                if (TryToMergeMovieObjects(aKeys[i], aKeys[j], dictObjectIdSegments))
                                {
                                    // Returns right after one merge because moved segments make
                                    // the grouping stale. The next OptimizeStep pass regroups from
                                    // scratch.
                                    bResult = true;
                                    return bResult;
                                }
                            }
                        }
                    }
                }
                return bResult;
            }
        }

        /// <summary>
        /// Splits the list into groups of segments sharing a base object and hands each group to
        /// the list overload, stopping after the first group that merges. The set records segment
        /// ids already placed, so each segment joins exactly one group. Example: segments s0..s3
        /// with bases [3, 4, 3, 3] form groups [s0, s2, s3] and [s1].
        /// </summary>
        private bool TryToMergeSegments(TSegmentsList pSegmenstList)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                bool bResult = false;
                HashSet<int> pBaseObjects = new HashSet<int>();
                // The loop stops one short of the end. A group started by the last segment could
                // hold only that segment, and a single segment is never merged.
                for (int i = 0; i < pSegmenstList.Count - 1; i++)
                {
                    int iBaseObjectId = pSegmenstList[i].BaseMovieObjectId;
                    if (!pBaseObjects.Contains(pSegmenstList[i].Id)) {
                        pBaseObjects.Add(pSegmenstList[i].Id);
                        List<TSegment> pNewSegmentsList = new List<TSegment>();
                        pNewSegmentsList.Add(pSegmenstList[i]);
                        for (int j = i + 1; j < pSegmenstList.Count; j++) {
                            if (!pBaseObjects.Contains(pSegmenstList[j].Id) && pSegmenstList[j].BaseMovieObjectId == iBaseObjectId) {
                                pNewSegmentsList.Add(pSegmenstList[j]);
                                pBaseObjects.Add(pSegmenstList[j].Id);
                            }
                        }
                        BBLog.Info(MethodBase.GetCurrentMethod(), "Found {0} segments with same base mo id {1}", pNewSegmentsList.Count, iBaseObjectId);
                        bResult = TryToMergeSegments(pNewSegmentsList);
                        if (bResult) {
                            BBLog.Info(MethodBase.GetCurrentMethod(), "Segments have been merged -> return true");
                            break;
                        }
                    }
                }
                return bResult;
            }
        }

        /// <summary>
        /// One cleanup pass. It first removes every movie object whose segments are all empty, then
        /// tries one merge in each of the six lists. It returns true if anything changed, so that
        /// Optimize runs another pass. An object with no segments at all counts as all-empty
        /// because the flag starts true.
        /// </summary>
        private bool OptimizeStep()
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                bool bResult = false;
                int i = 0;
                TFBMovieObjectsListCore pMovieObjects = pFBSceneCore.MovieObjects;
                // The index advances only when the object at i is kept. After a successful removal
                // the same index is examined again, and Count is re-read on every test.
                while (i < pMovieObjects.Count)
                {
                    TFBMovieObjectSegmentsList pSegments = pMovieObjects[i].Segments;
                    bool bAllSegmentsAreEmpty = true;
                    foreach(TFBMovieObjectSegment pSegment in pSegments){
                        if (!pSegment.Empty){
                            bAllSegmentsAreEmpty = false;
                            break;
                        }
                    }
                    // An object that RemoveObjectSafe cannot remove is skipped so the loop still
                    // ends. It is tried again only if something else in this pass changed and
                    // another pass runs.
                    if (bAllSegmentsAreEmpty){
                        if (!RemoveObjectSafe(pMovieObjects[i]))
                        {
                            BBLog.Info(MethodBase.GetCurrentMethod(), "RemoveObjectSafe is false -> go to the next object");
                            i++;
                        }else{
                            BBLog.Info(MethodBase.GetCurrentMethod(), "RemoveObjectSafe is true -> do not increase");
                            bResult = true;
                        }
                    }else{
                        BBLog.Info(MethodBase.GetCurrentMethod(), "bAllSegmentsAreEmpty is true -> go to the next object");
                        i++;
                    }
                }

                //Try to optimize via merging of some segments
                bResult |= TryToMergeSegments(pVideoSegmentsList);
                // Every list is tried even if an earlier one merged, and each list merges at most
                // one group per pass. The |= keeps any removal result from above.
                bResult |= TryToMergeSegments(pAudioSegmentsList);
                bResult |= TryToMergeSegments(pImageSegmentsList);
                bResult |= TryToMergeSegments(pFBMousePointerSegmentsList);
                bResult |= TryToMergeSegments(pEffectSegmentsList);
                bResult |= TryToMergeSegments(pSubtitlesSegmentsList);

                return bResult;
            }
        }

        /// <summary>
        /// Runs OptimizeStep until a pass changes nothing. On return, no movie object holding only
        /// empty segments is left unless its removal failed, and no pair the merge search tries can
        /// merge. Callers that optimize after an edit should expect any wrapper they return to sit
        /// in a different movie object by then.
        /// </summary>
        public void Optimize(){
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                while (OptimizeStep()){
                
                }
            }
        }

        /// <summary>
        /// Removes pObject from the scene while keeping base references valid. The six lists are
        /// searched in order for the first segment whose base is pObject. If there is none, the
        /// object is simply removed. Otherwise, once removal succeeds, every segment in every list
        /// with pObject's id as base is given the id of the found segment's current object instead.
        /// Example: object 3 is the base of segment 10, now held by object 8; after object 3 goes,
        /// every segment with base 3 gets base 8. Returns false when the scene refuses the removal.
        /// </summary>
        private bool RemoveObjectSafe(TFBMovieObjectCore pObject)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                bool bResult = false;
                BBLog.Info(MethodBase.GetCurrentMethod(), "pObject id {0}", pObject.Id);
                TSegment pSegmentWithObjectAsBase = null;
                foreach (TSegment pSegment in pVideoSegmentsList)
                {
                    if (pSegment.BaseMovieObject.Id == pObject.Id)
                    {
                        pSegmentWithObjectAsBase = pSegment;
                        break;
                    }
                }
                if (pSegmentWithObjectAsBase == null)
                {
                    foreach (TSegment pSegment in pAudioSegmentsList)
                    {
                        if (pSegment.BaseMovieObject.Id == pObject.Id)
                        {
                            pSegmentWithObjectAsBase = pSegment;
                            break;
                        }
                    }
                }
                if (pSegmentWithObjectAsBase == null)
                {
                    foreach (TSegment pSegment in pImageSegmentsList)
                    {
                        if (pSegment.BaseMovieObject.Id == pObject.Id)
                        {
                            pSegmentWithObjectAsBase = pSegment;
                            break;
                        }
                    }
                }
                if (pSegmentWithObjectAsBase == null)
                {
                    foreach (TSegment pSegment in pFBMousePointerSegmentsList)
                    {
                        if (pSegment.BaseMovieObject.Id == pObject.Id)
                        {
                            pSegmentWithObjectAsBase = pSegment;
                            break;
                        }
                    }
                }
                if (pSegmentWithObjectAsBase == null)
                {
                    foreach (TSegment pSegment in pEffectSegmentsList)
                    {
                        if (pSegment.BaseMovieObject.Id == pObject.Id)
                        {
                            pSegmentWithObjectAsBase = pSegment;
                            break;
                        }
                    }
                }
                if (pSegmentWithObjectAsBase == null)
                {
                    foreach (TSegment pSegment in pSubtitlesSegmentsList)
                    {
                        if (pSegment.BaseMovieObject.Id == pObject.Id)
                        {
                            pSegmentWithObjectAsBase = pSegment;
                            break;
                        }
                    }
                }
                // No segment uses pObject as base, so only the scene object needs removing and no
                // wrapper changes.
                if (pSegmentWithObjectAsBase == null)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "pObject is not a base object of any segment -> can completely remove it");
                    if (pFBSceneCore.RemoveMovieObject(pObject))
                    {
                        bResult = true;
                    }
                    else
                    {
                        BBLog.Error(MethodBase.GetCurrentMethod(), "pFBSceneCore.RemoveMovieObject(pMovieObjects[i]) error");
                    }
                }else{
                    BBLog.Info(MethodBase.GetCurrentMethod(), String.Format("pObject id {0} is a base object of the segment with id {1}", pObject.Id, pSegmentWithObjectAsBase.Id));
                    // Only the first matching segment chooses the replacement id. Segments with
                    // the same base held in other objects are rebased onto that same object too.
                    int iObjectIdToReplace = pObject.Id;
                    int iObjectIdToReplaceWith = pSegmentWithObjectAsBase.CurrentMovieObjectId;
                    if (pFBSceneCore.RemoveMovieObject(pObject))
                    {
                        pVideoSegmentsList.ReplaceBaseMovieObjectIdWith(iObjectIdToReplace, iObjectIdToReplaceWith);
                        pAudioSegmentsList.ReplaceBaseMovieObjectIdWith(iObjectIdToReplace, iObjectIdToReplaceWith);
                        pImageSegmentsList.ReplaceBaseMovieObjectIdWith(iObjectIdToReplace, iObjectIdToReplaceWith);
                        pFBMousePointerSegmentsList.ReplaceBaseMovieObjectIdWith(iObjectIdToReplace, iObjectIdToReplaceWith);
                        pEffectSegmentsList.ReplaceBaseMovieObjectIdWith(iObjectIdToReplace, iObjectIdToReplaceWith);
                        pSubtitlesSegmentsList.ReplaceBaseMovieObjectIdWith(iObjectIdToReplace, iObjectIdToReplaceWith);
                        bResult = true;
                    }
                    else
                    {
                        BBLog.Error(MethodBase.GetCurrentMethod(), "pFBSceneCore.RemoveMovieObject(pMovieObjects[i]) error");
                    }
                }
                return bResult;
            }
        }

        /// <summary>
        /// Asks the scene to insert a media file at a scene audio sample index, which may yield
        /// several movie objects, and wraps every non-empty segment of each. The six ref lists are
        /// always replaced with new lists, even on failure. On success they hold the new wrappers
        /// grouped by type. Returns false only when the scene insert fails.
        /// </summary>
        public bool InsertMediaFile(long i64PositionSceneAudioSampleIndex, string sMediaFilenameRelative,
            ref List<TVideoSegment> listVideoSegments, ref List<TAudioSegment> listAudioSegments, ref List<TImageSegment> listImageSegments,
            ref List<TFBMousePointerSegment> listFBMousePointerSegments, ref List<TEffectSegment> listEffectSegments, ref List<TSubtitlesSegment> listSubtitlesSegments)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "i64PositionSceneAudioSampleIndex {0}, sMediaFilenameRelative {1}", i64PositionSceneAudioSampleIndex, sMediaFilenameRelative);
                bool bResult = false;
                listVideoSegments = new List<TVideoSegment>();
                listAudioSegments = new List<TAudioSegment>();
                listImageSegments = new List<TImageSegment>();
                listFBMousePointerSegments = new List<TFBMousePointerSegment>();
                listEffectSegments = new List<TEffectSegment>();
                listSubtitlesSegments = new List<TSubtitlesSegment>();
                TFBMovieObjectCore[] aFBMovieObjects = null;
                // The scene fills aFBMovieObjects with the objects it created, and that array
                // drives the wrapping loop below.
                if (!pFBSceneCore.InsertMediaFile(i64PositionSceneAudioSampleIndex, sMediaFilenameRelative, ref aFBMovieObjects))
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "pFBSceneCore.InsertMediaFile error");
                }else{ 
                    foreach (TFBMovieObjectCore pObject in aFBMovieObjects)
                    {
                        List<TVideoSegment> pLocalVideoSegmentsList = new List<TVideoSegment>();
                        List<TAudioSegment> pLocalAudioSegmentsList = new List<TAudioSegment>();
                        List<TImageSegment> pLocalImageSegmentsList = new List<TImageSegment>();
                        List<TFBMousePointerSegment> pLocalFBMousePointerSegmentsList = new List<TFBMousePointerSegment>();
                        List<TEffectSegment> pLocalEffectSegmentsList = new List<TEffectSegment>();
                        List<TSubtitlesSegment> pLocalSubtitlesSegmentsList = new List<TSubtitlesSegment>();
                        // Per-object lists are appended with AddRange, so within each type the
                        // wrappers of earlier objects come before those of later ones.
                        AppendSegmentsFromObject(pObject,
                            pLocalVideoSegmentsList, pLocalAudioSegmentsList, pLocalImageSegmentsList,
                            pLocalFBMousePointerSegmentsList, pLocalEffectSegmentsList, pLocalSubtitlesSegmentsList);
                        listVideoSegments.AddRange(pLocalVideoSegmentsList);
                        listAudioSegments.AddRange(pLocalAudioSegmentsList);
                        listImageSegments.AddRange(pLocalImageSegmentsList);
                        listFBMousePointerSegments.AddRange(pLocalFBMousePointerSegmentsList);
                        listEffectSegments.AddRange(pLocalEffectSegmentsList);
                        listSubtitlesSegments.AddRange(pLocalSubtitlesSegmentsList);
                    }
                    bResult = true;
                }

                return bResult;
            }
        }

        /// <summary>
        /// Inserts one track of a media file as a movie object and returns its single wrapper. Both
        /// video and image wrappers are collected, so the result is found whichever of the two
        /// types the new object reports. Exactly one wrapper is required; zero or several gives
        /// false with pVideoSegment null. Any wrappers already created at that point stay in the
        /// manager's lists.
        /// </summary>
        public bool InsertVideoTrack(long i64PositionSceneAudioSampleIndex, string sMediaFilenameRelative, int i32TrackIndex, ref TVideoSegment pVideoSegment)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "i64PositionSceneAudioSampleIndex {0}, sMediaFilenameRelative {1}, i32TrackIndex {2}", i64PositionSceneAudioSampleIndex, sMediaFilenameRelative, i32TrackIndex);
                bool bResult = false;
                pVideoSegment = null;
                TFBMovieObjectCore pFBMovieObject = null;
                if (!pFBSceneCore.InsertVideoTrack(i64PositionSceneAudioSampleIndex, sMediaFilenameRelative, i32TrackIndex, ref pFBMovieObject))
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "pFBSceneCore.InsertVideoTrack error");
                }
                else
                {
                    List<TVideoSegment> listNewVideoSegments = new List<TVideoSegment>();
                    List<TImageSegment> listNewImageSegments = new List<TImageSegment>();
                    AppendSegmentsFromObject(pFBMovieObject, listNewVideoSegments, null, listNewImageSegments, null, null, null);
                    // The image list is appended to the video list. This compiles because
                    // TImageSegment is a TVideoSegment, so the combined list can be counted as
                    // one.
                    listNewVideoSegments.AddRange(listNewImageSegments);
                    if (listNewVideoSegments.Count != 1)
                    {
                        BBLog.Error(MethodBase.GetCurrentMethod(), "listNewVideoSegments.Count is not 1");
                    }
                    else {
                        pVideoSegment = listNewVideoSegments[0];
                        bResult = true;
                    }
                }
                return bResult;
            }
        }

        /// <summary>
        /// Same sequence as InsertVideoTrack, but only mouse pointer wrappers are collected. If the
        /// new object reports any other type, the count is zero and the method returns false.
        /// </summary>
        public bool InsertMousePointerTrack(long i64PositionSceneAudioSampleIndex, string sMediaFilenameRelative, int i32TrackIndex, ref TFBMousePointerSegment pMousePointerSegment)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "i64PositionSceneAudioSampleIndex {0}, sMediaFilenameRelative {1}, i32TrackIndex {2}", i64PositionSceneAudioSampleIndex, sMediaFilenameRelative, i32TrackIndex);
                bool bResult = false;
                pMousePointerSegment = null;
                TFBMovieObjectCore pFBMovieObject = null;
                if (!pFBSceneCore.InsertMousePointerTrack(i64PositionSceneAudioSampleIndex, sMediaFilenameRelative, i32TrackIndex, ref pFBMovieObject))
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "pFBSceneCore.InsertVideoTrack error");
                }
                else
                {
                    List<TFBMousePointerSegment> listNewMousePointerSegments = new List<TFBMousePointerSegment>();
                    AppendSegmentsFromObject(pFBMovieObject, null, null, null, listNewMousePointerSegments, null, null);
                    if (listNewMousePointerSegments.Count != 1)
                    {
                        BBLog.Error(MethodBase.GetCurrentMethod(), "listNewMousePointerSegments.Count is not 1");
                    }
                    else {
                        pMousePointerSegment = listNewMousePointerSegments[0];
                        bResult = true;
                    }
                }
                return bResult;
            }
        }

        /// <summary>
        /// Same sequence as InsertVideoTrack for an audio track, collecting only audio wrappers and
        /// requiring exactly one.
        /// </summary>
        public bool InsertAudioTrack(long i64PositionSceneAudioSampleIndex, string sMediaFilenameRelative, int i32TrackIndex, ref TAudioSegment pAudioSegment)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "i64PositionSceneAudioSampleIndex {0}, sMediaFilenameRelative {1}, i32TrackIndex {2}", i64PositionSceneAudioSampleIndex, sMediaFilenameRelative, i32TrackIndex);
                bool bResult = false;
                pAudioSegment = null;
                TFBMovieObjectCore pFBMovieObject = null;
                if (!pFBSceneCore.InsertAudioTrack(i64PositionSceneAudioSampleIndex, sMediaFilenameRelative, i32TrackIndex, ref pFBMovieObject))
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "pFBSceneCore.InsertAudioTrack error");
                }
                else
                {
                    List<TAudioSegment> listNewAudioSegments = new List<TAudioSegment>();
                    AppendSegmentsFromObject(pFBMovieObject, null, listNewAudioSegments, null, null, null, null);
                    if (listNewAudioSegments.Count != 1)
                    {
                        BBLog.Error(MethodBase.GetCurrentMethod(), "listNewAudioSegments.Count is not 1");
                    }
                    else {
                        pAudioSegment = listNewAudioSegments[0];
                        bResult = true;
                    }
                }
                return bResult;
            }
        }

        /// <summary>
        /// Passes position, length and file name to the scene, then expects the new object to yield
        /// exactly one Image wrapper. An object reported as Video would give zero and return false.
        /// </summary>
        public bool InsertImageFile(long i64PositionSceneAudioSampleIndex, long i64SceneAudioSamplesLength, string sImageFilenameRelative, ref TImageSegment pImageSegment)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "i64PositionSceneAudioSampleIndex {0}, i64SceneAudioSamplesLength {1}, sImageFilenameRelative {2}", i64PositionSceneAudioSampleIndex, i64SceneAudioSamplesLength, sImageFilenameRelative);
                bool bResult = false;
                pImageSegment = null;
                TFBMovieObjectCore pFBMovieObject = null;
                if (!pFBSceneCore.InsertImageFile(i64PositionSceneAudioSampleIndex, i64SceneAudioSamplesLength, sImageFilenameRelative, ref pFBMovieObject))
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "pFBSceneCore.InsertImageFile error");
                }
                else
                {
                    List<TImageSegment> listNewImageSegments = new List<TImageSegment>();
                    AppendSegmentsFromObject(pFBMovieObject, null, null, listNewImageSegments, null, null, null);
                    if (listNewImageSegments.Count != 1)
                    {
                        BBLog.Error(MethodBase.GetCurrentMethod(), "listNewImageSegments.Count is not 1");
                    }
                    else
                    {
                        pImageSegment = listNewImageSegments[0];
                        bResult = true;
                    }
                }
                return bResult;
            }
        }

        /// <summary>
        /// Asks the scene's InsertDummyVisualObject for a new object at the given position and
        /// length and expects exactly one Image wrapper from it. pImageSegment stays null on any
        /// failure.
        /// </summary>
        public bool InsertDummyVideoObject(long i64PositionSceneAudioSampleIndex, long i64SceneAudioSamplesLength, ref TImageSegment pImageSegment)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "i64PositionSceneAudioSampleIndex {0}, i64SceneAudioSamplesLength {1}", i64PositionSceneAudioSampleIndex, i64SceneAudioSamplesLength);
                bool bResult = false;
                pImageSegment = null;
                TFBMovieObjectCore pFBMovieObject = null;
                if (!pFBSceneCore.InsertDummyVisualObject(i64PositionSceneAudioSampleIndex, i64SceneAudioSamplesLength, ref pFBMovieObject))
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "pFBSceneCore.InsertDummyVideoObject error");
                }
                else
                {
                    List<TImageSegment> listNewImageSegments = new List<TImageSegment>();
                    AppendSegmentsFromObject(pFBMovieObject, null, null, listNewImageSegments, null, null, null);
                    if (listNewImageSegments.Count != 1)
                    {
                        BBLog.Error(MethodBase.GetCurrentMethod(), "listNewImageSegments.Count is not 1");
                    }
                    else
                    {
                        pImageSegment = listNewImageSegments[0];
                        bResult = true;
                    }
                }
                return bResult;
            }
        }

        /// <summary>
        /// Creates an effect movie object from the parameters alone; no position is passed, so
        /// placement comes from the parameters or the scene. The single wrapper lands in the effect
        /// list.
        /// </summary>
        public bool InsertVideoEffect(TVideoEffectParametersCore pVideoEffectParameters, ref TEffectSegment pEffectSegment)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                bool bResult = false;
                pEffectSegment = null;
                TFBMovieObjectCore pFBMovieObject = null;
                if (!pFBSceneCore.InsertVideoEffect(pVideoEffectParameters, ref pFBMovieObject))
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "pFBSceneCore.InsertVideoEffect error");
                }
                else
                {
                    List<TEffectSegment> listNewEffectSegments = new List<TEffectSegment>();
                    AppendSegmentsFromObject(pFBMovieObject, null, null, null, null, listNewEffectSegments, null);
                    if (listNewEffectSegments.Count != 1)
                    {
                        BBLog.Error(MethodBase.GetCurrentMethod(), "listNewEffectSegments.Count is not 1");
                    }
                    else
                    {
                        pEffectSegment = listNewEffectSegments[0];
                        bResult = true;
                    }
                }
                return bResult;
            }
        }

        /// <summary>
        /// Mirror of InsertVideoEffect with audio parameters. Its wrapper goes into the same effect
        /// list, so that list holds both kinds of effect.
        /// </summary>
        public bool InsertAudioEffect(TAudioEffectParametersCore pAudioEffectParameters, ref TEffectSegment pEffectSegment)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                bool bResult = false;
                pEffectSegment = null;
                TFBMovieObjectCore pFBMovieObject = null;
                if (!pFBSceneCore.InsertAudioEffect(pAudioEffectParameters, ref pFBMovieObject))
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "pFBSceneCore.InsertAudioEffect error");
                }
                else
                {
                    List<TEffectSegment> listNewEffectSegments = new List<TEffectSegment>();
                    AppendSegmentsFromObject(pFBMovieObject, null, null, null, null, listNewEffectSegments, null);
                    if (listNewEffectSegments.Count != 1)
                    {
                        BBLog.Error(MethodBase.GetCurrentMethod(), "listNewEffectSegments.Count is not 1");
                    }
                    else
                    {
                        pEffectSegment = listNewEffectSegments[0];
                        bResult = true;
                    }
                }
                return bResult;
            }
        }

        /// <summary>
        /// Creates a subtitles movie object from the parameters and requires exactly one Subtitles
        /// wrapper from it.
        /// </summary>
        public bool InsertSubtitles(TSubtitlesParametersCore pSubtitlesParametersCore, ref TSubtitlesSegment pSubtitlesSegment)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                bool bResult = false;
                pSubtitlesSegment = null;
                TFBMovieObjectCore pFBMovieObject = null;
                if (!pFBSceneCore.InsertSubtitlesObject(pSubtitlesParametersCore, ref pFBMovieObject))
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "pFBSceneCore.InsertSubtitlesObject error");
                }
                else
                {
                    List<TSubtitlesSegment> listNewSubtitlesSegments = new List<TSubtitlesSegment>();
                    AppendSegmentsFromObject(pFBMovieObject, null, null, null, null, null, listNewSubtitlesSegments);
                    if (listNewSubtitlesSegments.Count != 1)
                    {
                        BBLog.Error(MethodBase.GetCurrentMethod(), "listNewSubtitlesSegments.Count is not 1");
                    }
                    else
                    {
                        pSubtitlesSegment = listNewSubtitlesSegments[0];
                        bResult = true;
                    }
                }
                return bResult;
            }
        }

        /// <summary>
        /// Splits the wrapper's raw segment at a scene audio sample, wraps the new part and returns
        /// it through pNewSegment. The raw split runs first and yields the new segment's id. For
        /// effect and subtitles, the new part is moved into a clone of the holding object, which
        /// becomes both base and current of the new wrapper. Other types keep the new part in the
        /// same object with the original base. The new wrapper copies the original's visual
        /// properties before Optimize runs. pNewSegment is assigned only on success.
        /// </summary>
        public bool Split(TSegment pSegment, long i64AtSceneAudioSample, ref TSegment pNewSegment, bool bResetStartSampleIndexToZero)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "TSegment {0}, i64AtSceneAudioSample {1}", pSegment.Id, i64AtSceneAudioSample);
                TFBMovieObjectSegment pMovieObjectSegment = pSegment.MovieObjectSegment;
                int iNewSegmentId = -1;
                bool bResult = false;
                if (!pMovieObjectSegment.Split(i64AtSceneAudioSample, ref iNewSegmentId, bResetStartSampleIndexToZero))
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "pMovieObjectSegment.Split error");
                }
                else
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "iNewSegmentId {0}", iNewSegmentId);
                    TVideoSegment newVideoSegment = null;
                    TAudioSegment newAudioSegment = null;
                    TImageSegment newImageSegment = null;
                    TFBMousePointerSegment newFBMousePointerSegment = null;
                    TEffectSegment newEffectSegment = null;
                    TSubtitlesSegment newSubtitlesSegment = null;
                    // Effect clones pass false as the third CloneObjectAndMoveSegment argument and
                    // subtitles pass true. Otherwise the two branches are the same.
                    if (pSegment.SegmentType == TSegment.TSegmentType.Effect) {
                        BBLog.Info(MethodBase.GetCurrentMethod(), "Split for effect should create a new effect movie object");
                        TFBMovieObjectCore pNewMovieObject = null;
                        if (!pFBSceneCore.CloneObjectAndMoveSegment(pSegment.CurrentMovieObject, iNewSegmentId, false, ref pNewMovieObject)) {
                            BBLog.Error(MethodBase.GetCurrentMethod(), "pFBSceneCore.CloneObjectAndMoveSegment error");
                            return bResult;
                        }
                        BBLog.Info(MethodBase.GetCurrentMethod(), "New effect movie object id after split {0}", pNewMovieObject.Id);
                        AppendSegment(pNewMovieObject, pNewMovieObject, pNewMovieObject.Segments.GetById(iNewSegmentId), 
                            ref newVideoSegment, ref newAudioSegment, ref newImageSegment, ref newFBMousePointerSegment, ref newEffectSegment, ref newSubtitlesSegment);
                    } else if (pSegment.SegmentType == TSegment.TSegmentType.Subtitles) {
                        BBLog.Info(MethodBase.GetCurrentMethod(), "Split for subtitles should create a new subtitles movie object");
                        TFBMovieObjectCore pNewMovieObject = null;
                        if (!pFBSceneCore.CloneObjectAndMoveSegment(pSegment.CurrentMovieObject, iNewSegmentId, true, ref pNewMovieObject))
                        {
                            BBLog.Error(MethodBase.GetCurrentMethod(), "pFBSceneCore.CloneObjectAndMoveSegment error");
                            return bResult;
                        }
                        BBLog.Info(MethodBase.GetCurrentMethod(), "New subtitles movie object id after split {0}", pNewMovieObject.Id);
                        AppendSegment(pNewMovieObject, pNewMovieObject, pNewMovieObject.Segments.GetById(iNewSegmentId), 
                            ref newVideoSegment, ref newAudioSegment, ref newImageSegment, ref newFBMousePointerSegment, ref newEffectSegment, ref newSubtitlesSegment);
                    }
                    else {
                        AppendSegment(pSegment.BaseMovieObject, pSegment.CurrentMovieObject, pSegment.CurrentMovieObject.Segments.GetById(iNewSegmentId),
                            ref newVideoSegment, ref newAudioSegment, ref newImageSegment, ref newFBMousePointerSegment, ref newEffectSegment, ref newSubtitlesSegment);
                    }
                    // Covers any case where AppendSegment created no wrapper, such as an empty new
                    // raw segment or a holder of an unknown type.
                    if (newVideoSegment == null && newAudioSegment == null && newImageSegment == null && newFBMousePointerSegment == null && newEffectSegment == null && newSubtitlesSegment == null)
                    {
                        BBLog.Error(MethodBase.GetCurrentMethod(), "pNewVideoSegment == null && pNewAudioSegment == null  && pNewImageSegment == null && pNewFBMousePointerSegment == null && pNewEffectSegment == null && pNewSubtitlesSegment == null");
                    }
                    else
                    {
                        // At most one output is non-null, since AppendSegment fills a single
                        // branch. The chain just picks it as the common TSegment.
                        if (newVideoSegment != null)
                        {
                            pNewSegment = newVideoSegment;
                        }else if (newAudioSegment != null)
                        {
                            pNewSegment = newAudioSegment;
                        }else if (newImageSegment != null)
                        {
                            pNewSegment = newImageSegment;
                        }
                        else if (newFBMousePointerSegment != null)
                        {
                            pNewSegment = newFBMousePointerSegment;
                        }
                        else if (newEffectSegment != null)
                        {
                            pNewSegment = newEffectSegment;
                        }
                        else if (newSubtitlesSegment != null)
                        {
                            pNewSegment = newSubtitlesSegment;
                        }
                        // The new half starts with the same visual settings as the half it was
                        // split from.
                        pNewSegment.CopyVisualProperties(pSegment);
                        BBLog.Info(MethodBase.GetCurrentMethod(), "New TSegment {0}", pNewSegment.Id);
                        Optimize();
                        bResult = true;
                    }
                }
                return bResult;
            }
        }

        /// <summary>
        /// Removes the raw segment first and touches the wrappers only if that succeeds, so a
        /// failed removal leaves both sides as they were. The wrapper is passed to Remove on all
        /// six lists rather than only the one matching its type. Optimize may then delete the
        /// holding object if it now has only empty segments, rebasing any segments that used it as
        /// base.
        /// </summary>
        public bool Remove(TSegment pSegment)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "TSegment {0}", pSegment.Id);
                bool bResult = pSegment.MovieObjectSegment.Remove();
                if (bResult)
                {
                    pVideoSegmentsList.Remove(pSegment);
                    pAudioSegmentsList.Remove(pSegment);
                    pImageSegmentsList.Remove(pSegment);
                    pFBMousePointerSegmentsList.Remove(pSegment);
                    pEffectSegmentsList.Remove(pSegment);
                    pSubtitlesSegmentsList.Remove(pSegment);
                    Optimize();
                }
                return bResult;
            }
        }

        /// <summary>
        /// Linear search over the six lists in fixed order, returning the first wrapper with the
        /// id, or null. CheckIntegrity calls it once per non-empty raw segment, so that check costs
        /// roughly segments times wrappers.
        /// </summary>
        public TSegment GetSegmentById(int iID)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                foreach (TSegment pSegment in pVideoSegmentsList)
                {
                    if (pSegment.Id == iID)
                    {
                        return pSegment;
                    }
                }
                foreach (TSegment pSegment in pAudioSegmentsList)
                {
                    if (pSegment.Id == iID)
                    {
                        return pSegment;
                    }
                }
                foreach (TSegment pSegment in pImageSegmentsList)
                {
                    if (pSegment.Id == iID)
                    {
                        return pSegment;
                    }
                }
                foreach(TSegment pSegment in pFBMousePointerSegmentsList)
                {
                    if (pSegment.Id == iID)
                    {
                        return pSegment;
                    }
                }
                foreach (TSegment pSegment in pEffectSegmentsList)
                {
                    if (pSegment.Id == iID)
                    {
                        return pSegment;
                    }
                }
                foreach (TSegment pSegment in pSubtitlesSegmentsList)
                {
                    if (pSegment.Id == iID)
                    {
                        return pSegment;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Checks each wrapper of one list against the map built by CheckIntegrity, from non-empty
        /// raw segment id to holding object. The id must be in the map, the wrapper's current
        /// object must be non-null with the map entry's id, and its base object must still be among
        /// the scene's movie objects. Every wrapper is checked and each problem logged; the result
        /// is false if any check failed.
        /// </summary>
        private bool CheckListIntegrity(TSegmentsList pSegmentsList, Dictionary<int, TFBMovieObjectCore> pSegmentIdMovieObject)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                bool bResult = true;
                foreach (TSegment pSegment in pSegmentsList)
                {
                    if (!pSegmentIdMovieObject.ContainsKey(pSegment.Id))
                    {
                        BBLog.Error(MethodBase.GetCurrentMethod(), "TFBMovieObjectCore is not found for TSegment {0}", pSegment.Id);
                        bResult = false;
                    }
                    else
                    {
                        TFBMovieObjectCore pFBMovieObjectRef = pSegmentIdMovieObject[pSegment.Id];
                        TFBMovieObjectCore pFBMovieObjectCur = pSegment.CurrentMovieObject;
                        if (pFBMovieObjectCur == null || pFBMovieObjectCur.Id != pFBMovieObjectRef.Id)
                        {
                            BBLog.Error(MethodBase.GetCurrentMethod(), "TSegment {0} has invalid current movie object id {1}, but must be {2}", pSegment.Id, pSegment.CurrentMovieObject?.Id, pFBMovieObjectRef.Id);
                            bResult = false;
                        }
                        else
                        {
                            // The variable is reused to hold the base object found in the scene.
                            // It is still null after the loop when no scene object has the base
                            // id, or when BaseMovieObject itself is null.
                            pFBMovieObjectRef = null;
                            TFBMovieObjectsListCore pFBMovieObjects = pFBSceneCore.MovieObjects;
                            for (int i = 0; i < pFBMovieObjects.Count; i++)
                            {
                                TFBMovieObjectCore pFBMovieObject = pSegment.BaseMovieObject;
                                if (pFBMovieObject != null && pFBMovieObjects[i].Id == pFBMovieObject.Id)
                                {
                                    pFBMovieObjectRef = pFBMovieObjects[i];
                                    break;
                                }
                            }
                            if (pFBMovieObjectRef == null)
                            {
                                BBLog.Error(MethodBase.GetCurrentMethod(), "TSegment {0} has a non-existing base movie object id {1}", pSegment.Id, pSegment.CurrentMovieObject.Id);
                                bResult = false;
                            }
                        }
                    }
                }
                return bResult;
            }
        }

        /// <summary>
        /// Drops wrappers whose id is not a non-empty raw segment in any movie object. Nothing is
        /// added; wrappers missing for existing raw segments are only reported by the caller.
        /// </summary>
        private void RemoveNonExistingSegment(TSegmentsList pSegmentsList, Dictionary<int, TFBMovieObjectCore> pSegmentIdMovieObject)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                // The index advances only for kept wrappers, so after a removal the same index is
                // read again.
                for (int i = 0; i < pSegmentsList.Count;)
                {
                    if (pSegmentIdMovieObject.ContainsKey(pSegmentsList[i].Id))
                    {
                        i++;
                    }else
                    {
                        BBLog.Info(MethodBase.GetCurrentMethod(), "Remove segment {0} because it doesn't belong to any object movie", pSegmentsList[i].Id);
                        pSegmentsList.Remove(pSegmentsList[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Verifies that the wrappers and the scene describe the same segments, in both directions.
        /// The first pass walks every movie object, requires a wrapper for each non-empty raw
        /// segment and builds the map from segment id to holder. The second pass requires each
        /// wrapper of each list to be in that map, with a matching holder and an existing base.
        /// Example: raw segment 12 without a wrapper fails the first pass; a wrapper 12 whose raw
        /// segment became empty fails the second.
        /// </summary>
        public bool CheckIntegrity(){
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                bool bResult = true;
                TFBMovieObjectsListCore pFBMovieObjects = pFBSceneCore.MovieObjects;
                Dictionary<int, TFBMovieObjectCore> pSegmentIdMovieObject = new Dictionary<int, TFBMovieObjectCore>();
                for (int i = 0; i < pFBMovieObjects.Count; i++)
                {
                    TFBMovieObjectSegmentsList pSegments = pFBMovieObjects[i].Segments;
                    for (int j = 0; j < pSegments.Count; j++)
                    {
                        TFBMovieObjectSegment pSegment = pSegments[j];
                        // Empty raw segments are skipped in both checks, matching AppendSegment,
                        // which never wraps them.
                        if (!pSegment.Empty && GetSegmentById(pSegment.Id) == null)
                        {
                            BBLog.Error(MethodBase.GetCurrentMethod(), "TSegment is not found for movie object segment {0}", pSegment.Id);
                            bResult = false;
                        }
                        if (!pSegment.Empty)
                        {
                            if (pSegmentIdMovieObject.ContainsKey(pSegment.Id)) {
                                BBLog.Error(MethodBase.GetCurrentMethod(), "pSegmentIdMovieObject.ContainsKey(pSegment.Id {0})", pSegment.Id);
                            }
                            pSegmentIdMovieObject.Add(pSegment.Id, pFBMovieObjects[i]);
                        }
                    }
                }
                // Each list is checked even after an earlier one fails, so every mismatch reaches
                // the log before false is returned.
                if (!CheckListIntegrity(pVideoSegmentsList, pSegmentIdMovieObject))
                {
                    bResult = false;
                }
                if (!CheckListIntegrity(pAudioSegmentsList, pSegmentIdMovieObject))
                {
                    bResult = false;
                }
                if (!CheckListIntegrity(pImageSegmentsList, pSegmentIdMovieObject))
                {
                    bResult = false;
                }
                if (!CheckListIntegrity(pFBMousePointerSegmentsList, pSegmentIdMovieObject))
                {
                    bResult = false;
                }
                if (!CheckListIntegrity(pEffectSegmentsList, pSegmentIdMovieObject))
                {
                    bResult = false;
                }
                if (!CheckListIntegrity(pSubtitlesSegmentsList, pSegmentIdMovieObject))
                {
                    bResult = false;
                }
                return bResult;
            }
        }

        /// <summary>
        /// Sets a segment to start at i64StartInSceneAudioSamples and run for
        /// i64LengthInSceneAudioSamples samples. Overlap with the holder's other segments is
        /// checked first, leaving the segment itself out by its id. If any overlap exists, the
        /// segment is moved into a clone of the holder first, so the new range never collides
        /// within one object. Integrity is checked before and after Optimize but only logged. Once
        /// past the clone step, the method returns true.
        /// </summary>
        public bool SetStartAndLength(TSegment pSegment, long i64StartInSceneAudioSamples, long i64LengthInSceneAudioSamples){
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                bool bResult = false;
                BBLog.Info(MethodBase.GetCurrentMethod(), "TSegment {0}, i64StartInSceneAudioSamples {1}, i64LengthInSceneAudioSamples {2}", pSegment.Id, i64StartInSceneAudioSamples, i64LengthInSceneAudioSamples);
                // Both bounds go in as a pair of sample index and scene audio sample rate.
                // Example: start 96000, length 48000 and rate 48000 give (96000, 48000) and
                // (144000, 48000).
                TSegmentIntersectionCore[] aSegmentIntersectionCore = pSegment.CurrentMovieObject.GetAllSegmentsIntersections(pSegment.Id,
                    new Tuple<long, long>(i64StartInSceneAudioSamples, pFBSceneCore.AudioSampleRate),
                    new Tuple<long, long>(i64StartInSceneAudioSamples + i64LengthInSceneAudioSamples, pFBSceneCore.AudioSampleRate));
                if (aSegmentIntersectionCore.Length > 0)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "{0} intersections > 0 -> we have to clone object and move the segment", aSegmentIntersectionCore.Length);
                    TFBMovieObjectCore pNewMovieObject = null;
                    if (!pFBSceneCore.CloneObjectAndMoveSegment(pSegment.CurrentMovieObject, pSegment.Id, false, ref pNewMovieObject))
                    {
                        BBLog.Error(MethodBase.GetCurrentMethod(), "pFBSceneCore.CloneObjectAndMoveSegment error");
                        return bResult;
                    }
                    pSegment.ReplaceCurrentObject(pNewMovieObject);
                }else{
                    BBLog.Info(MethodBase.GetCurrentMethod(), "0 intersections -> only change the start and the end");
                }
                // The new range is applied after the possible move, on the wrapper's raw segment.
                pSegment.MovieObjectSegment.SetStartAndLength(i64StartInSceneAudioSamples,  i64LengthInSceneAudioSamples);
                bool bIntergityBeforeOptimize = CheckIntegrity();
                Optimize();
                bool bIntergityAfterOptimize = CheckIntegrity();
                if (!bIntergityBeforeOptimize || !bIntergityAfterOptimize){
                    BBLog.Error(MethodBase.GetCurrentMethod(), "!bIntergityBeforeOptimize {0} || !bIntergityAfterOptimize {1}", bIntergityBeforeOptimize, bIntergityAfterOptimize);
                }
                bResult = true;
                return bResult;
            }
        }

        /// <summary>
        /// Moves a segment into another movie object only when both report the same parent object
        /// id; otherwise it returns false without asking the scene. On success, the wrapper's
        /// current object becomes iDstObjectId while its base stays unchanged. This is what lets
        /// TryToMergeMovieObjects fold objects that share a base.
        /// </summary>
        private bool MoveSegment(TSegment pSegment, int iDstObjectId)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                bool bResult = false;
                BBLog.Info(MethodBase.GetCurrentMethod(), "TSegment {0}, iDstObjectId {1}", pSegment.Id, iDstObjectId);
                // The wrapper's own ParentObjectId is compared with the scene's parent id for the
                // destination object.
                int iSegmentObjectParentId = pSegment.ParentObjectId;
                int iDstObjectParentId = pFBSceneCore.GetParentObjectId(iDstObjectId);
                if (iSegmentObjectParentId != iDstObjectParentId){
                    BBLog.Info(MethodBase.GetCurrentMethod(), "iSegmentObjectParentId {0} != iDstObjectParentId {1}", iSegmentObjectParentId, iDstObjectParentId);
                    return bResult;
                }
                if (!pFBSceneCore.MoveSegment(pSegment.CurrentMovieObjectId, pSegment.Id, iDstObjectId))
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "pFBSceneCore.MoveSegment error");
                    return bResult;
                }
                pSegment.ReplaceCurrentObject(iDstObjectId);
                bResult = true;
                return bResult;
            }
        }

        /// <summary>
        /// Copies a segment into a new clone of its holding object and wraps the copy.
        /// bDuplicateFiles is handed to the scene unchanged. The copy keeps the original's base
        /// object, except for mouse pointer segments. Optimize runs afterwards, so the copy can be
        /// merged into another object with the same base when it overlaps nothing there.
        /// pNewSegment is set only on success.
        /// </summary>
        public bool CloneSegment(TSegment pSegment, bool bDuplicateFiles, ref TSegment pNewSegment)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                bool bResult = false;
                TFBMovieObjectCore pNewMovieObject = null;
                int iNewSegmentId = 0;
                if (!pFBSceneCore.CloneObjectAndCopySegment(pSegment.CurrentMovieObject, pSegment.Id, bDuplicateFiles, ref pNewMovieObject, ref iNewSegmentId))
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "pFBSceneCore.CloneObjectAndCopySegment error");
                    return bResult;
                }
                BBLog.Info(MethodBase.GetCurrentMethod(), "new mo id {0}, s id {1}", pNewMovieObject.Id, iNewSegmentId);
                TFBMovieObjectSegmentsList pSegments = pNewMovieObject.Segments;
                TFBMovieObjectSegment pRawSegmentForId = null;
                // The new raw segment is found by scanning the clone's segments for iNewSegmentId.
                // Not finding it returns false without creating a wrapper.
                foreach (TFBMovieObjectSegment pSeg in pSegments)
                {
                    if (pSeg.Id == iNewSegmentId)
                    {
                        pRawSegmentForId = pSeg;
                        break;
                    }
                }
                if (pRawSegmentForId == null)
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "pRawSegmentForId is null");
                    return bResult;
                }
                TVideoSegment pNewVideoSegment = null;
                TAudioSegment pNewAudioSegment = null;
                TImageSegment pNewImageSegment = null;
                TFBMousePointerSegment pNewFBMousePointerSegment = null;
                TEffectSegment pNewEffectSegment = null;
                TSubtitlesSegment pNewSubtitlesSegment = null;
                TFBMovieObjectCore pBaseMovieObject = pSegment.BaseMovieObject;
                
                // A mouse pointer copy becomes its own base. The merge step groups by base, so it
                // never folds the copy back with the original, and
                // GetMousePointerSegmentsForMovieObjects finds it under the new object's id.
                if (pSegment.SegmentType == TSegment.TSegmentType.FBMousePointer) {
                    pBaseMovieObject = pNewMovieObject;
                }
                AppendSegment(pBaseMovieObject, pNewMovieObject, pRawSegmentForId,
                    ref pNewVideoSegment, ref pNewAudioSegment, ref pNewImageSegment, ref pNewFBMousePointerSegment, ref pNewEffectSegment, ref pNewSubtitlesSegment);
                if (pNewVideoSegment == null && pNewAudioSegment == null && pNewImageSegment == null && pNewFBMousePointerSegment == null && pNewEffectSegment == null && pNewSubtitlesSegment == null)
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "pNewVideoSegment and  pNewAudioSegment and pNewImageSegment and pNewFBMousePointerSegment and pNewEffectSegment and pNewSubtitlesSegment are null");
                    return bResult;
                }
                // These are sequential ifs rather than else-if, but AppendSegment sets at most one
                // output, so the outcome is the same as in Split.
                if (pNewVideoSegment != null)
                {
                    pNewSegment = pNewVideoSegment;
                }
                if (pNewAudioSegment != null)
                {
                    pNewSegment = pNewAudioSegment;
                }
                if (pNewImageSegment != null)
                {
                    pNewSegment = pNewImageSegment;
                }
                if (pNewFBMousePointerSegment != null)
                {
                    pNewSegment = pNewFBMousePointerSegment;
                }
                if (pNewEffectSegment != null)
                {
                    pNewSegment = pNewEffectSegment;
                }
                if (pNewSubtitlesSegment != null)
                {
                    pNewSegment = pNewSubtitlesSegment;
                }
                Optimize();
                bResult = true;
                return bResult;
            }
        }

        /// <summary>
        /// Serializes the whole holding movie object under the child MovieObject and the wrapper's
        /// own state under Segment; InsertSegmentFromBytes reads back those two names. The object
        /// is written with all its segments, not just this one, so the reader has to blank the
        /// others. pData is set only on success.
        /// </summary>
        public bool CopySegmentAsBytes(TSegment pSegment, ref byte[] pData)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                bool bResult = false;
                BBLog.Info(MethodBase.GetCurrentMethod(), "{0}", pSegment.ToString());
                TFBSerializerCore pSerialized = new TFBSerializerCore();
                pSerialized.Init(INITIAL_SERIALIZED_DATA_SIZE);
                TFBSerializerCore pMovieObjectSerializer = pSerialized.AddChild("MovieObject");
                if (!pFBSceneCore.SerializeObject(pSegment.CurrentMovieObject, pMovieObjectSerializer))
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "pFBSceneCore.SerializeObject error");
                    return bResult;
                }
                TFBSerializerCore pSegmentSerializer = pSerialized.AddChild("Segment");
                if (!pSegment.GetState(pSegmentSerializer))
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "pSegment.GetState error");
                    return bResult;
                }
                pData = pSerialized.AsBytes();
                bResult = true;
                return bResult;
            }
        }

        /// <summary>
        /// Pastes a segment made by CopySegmentAsBytes as a new movie object. The wrapper state is
        /// read first into a placeholder to learn the copied segment's id. The movie object is then
        /// rebuilt in the scene, every other non-empty segment in it is set empty, the kept segment
        /// gets a freshly generated id, and empty segments are joined. The result is wrapped with
        /// the new object as base and current, rebased onto an existing object with the same media
        /// where one is found, and optimized.
        /// </summary>
        public bool InsertSegmentFromBytes(byte[] pData, ref TSegment pNewSegment)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                bool bResult = false;
                TFBDeserializerCore pDeserializer = new TFBDeserializerCore();
                if (!pDeserializer.Init(pData)){
                    BBLog.Error(MethodBase.GetCurrentMethod(), "pDeserializer.Init error");
                    return bResult;
                }
                TFBDeserializerCore pSegmentDeserializer = pDeserializer.GetChild("Segment");
                // Placeholder with zero ids. SetState overwrites them from the stream, including
                // the id the segment had when it was copied.
                pNewSegment = new TSegment(this, 0, 0, 0);
                if (!pNewSegment.SetState(pSegmentDeserializer))
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "pNewSegment.SetState error");
                    return bResult;
                }
                // This only logs. The path is the same either way, because the kept segment always
                // gets a new id below.
                if (pNewSegment.Exists())
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "pNewSegment {0}", pNewSegment.ToString());
                }else {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "pNewSegment id {0} doesn't exist perhaps due to the insert operation", pNewSegment.Id);
                }
                TFBDeserializerCore pMovieObjectDeserializer = pDeserializer.GetChild("MovieObject");
                TFBMovieObjectCore pNewMovieObject = null;
                if (!pFBSceneCore.DeserializeObject(pMovieObjectDeserializer, ref pNewMovieObject))
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "pFBSceneCore.DeserializeObject error");
                    return bResult;
                }
                BBLog.Info(MethodBase.GetCurrentMethod(), "pNewMovieObject id {0}", pNewMovieObject.Id);
                int iNewSegmentId = -1;
                bool bLocalFoundIsNotEmpty;
                // Blanks one foreign segment per pass and restarts the enumeration after each
                // change, finishing with a pass that finds none. Example: segments [5, 8, 9] with
                // 8 copied take three passes: 5 is emptied, then 9, then nothing is found.
                do {
                    TFBMovieObjectSegmentsList pNewMovieObjectSegments = pNewMovieObject.Segments;
                    bLocalFoundIsNotEmpty = false;
                    foreach (TFBMovieObjectSegment pMovieObjectSegment in pNewMovieObjectSegments)
                    {
                        if (pMovieObjectSegment.Id != pNewSegment.Id && !pMovieObjectSegment.Empty)
                        {
                            pMovieObjectSegment.Empty = true;
                            bLocalFoundIsNotEmpty = true;
                            break;
                        }
                    }
                }while (bLocalFoundIsNotEmpty);
                TFBMovieObjectSegmentsList pMovieObjectSegments = pNewMovieObject.Segments;
                foreach (TFBMovieObjectSegment pMovieObjectSegment in pMovieObjectSegments)
                {
                    // The new id is generated by the raw segment and written into the wrapper
                    // loaded above, so both sides carry the same new id.
                    if (pMovieObjectSegment.Id == pNewSegment.Id)
                    {
                        iNewSegmentId = pMovieObjectSegment.GenerateNewId();
                        pNewSegment.SetNewId(iNewSegmentId);
                        break;
                    }
                }
                BBLog.Info(MethodBase.GetCurrentMethod(), "iNewSegmentId {0}", iNewSegmentId);
                // -1 is the starting value, so a negative id means no segment in the rebuilt
                // object carried the copied id.
                if (iNewSegmentId < 0)
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "iNewSegmentId < 0");
                    return bResult;
                }
                // Called once all foreign segments are empty. The kept segment is then fetched
                // again by its new id rather than reused from the loop.
                pNewMovieObject.JoinSubsequentEmptySegments();
                TFBMovieObjectSegment pRawSegmentForId = pNewMovieObject.Segments.GetById(iNewSegmentId);

                TVideoSegment pNewVideoSegment = null;
                TAudioSegment pNewAudioSegment = null;
                TImageSegment pNewImageSegment = null;
                TFBMousePointerSegment pNewFBMousePointerSegment = null;
                TEffectSegment pNewEffectSegment = null;
                TSubtitlesSegment pNewSubtitlesSegment = null;
                // Base and current are both the pasted object. Until the rebase below, the copy
                // shares no base with the object it came from.
                AppendSegment(pNewMovieObject, pNewMovieObject, pRawSegmentForId,
                    ref pNewVideoSegment, ref pNewAudioSegment, ref pNewImageSegment, ref pNewFBMousePointerSegment, ref pNewEffectSegment, ref pNewSubtitlesSegment);
                if (pNewVideoSegment == null && pNewAudioSegment == null && pNewImageSegment == null && pNewFBMousePointerSegment == null && pNewEffectSegment == null && pNewSubtitlesSegment == null)
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "pNewVideoSegment == null && pNewAudioSegment == null && pNewImageSegment == null && pNewFBMousePointerSegment == null && pNewEffectSegment == null && pNewSubtitlesSegment == null");
                    return bResult;
                }
                if (pNewVideoSegment != null)
                {
                    pNewSegment = pNewVideoSegment;
                }
                if (pNewAudioSegment != null)
                {
                    pNewSegment = pNewAudioSegment;
                }
                if (pNewImageSegment != null)
                {
                    pNewSegment = pNewImageSegment;
                }
                if (pNewFBMousePointerSegment != null)
                {
                    pNewSegment = pNewFBMousePointerSegment;
                }
                if (pNewEffectSegment != null)
                {
                    pNewSegment = pNewEffectSegment;
                }
                if (pNewSubtitlesSegment != null)
                {
                    pNewSegment = pNewSubtitlesSegment;
                }
                // Runs before Optimize so that the merge step, which groups by base, can see a
                // shared base and fold the pasted segment into an existing object.
                FindSameBaseMovieObjectsUsingFilenamesForSegment(pNewSegment);
                Optimize();
                bResult = true;
                return bResult;
            }
        }

        /// <summary>
        /// Visits every unordered pair of segments in the list and calls HasSameMedia on their base
        /// objects. Three segments give the pairs (0,1), (0,2) and (1,2).
        /// </summary>
        private void FindSameBaseMovieObjectsUsingFilenamesForSegment(TSegmentsList pSegmentsList)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                for (int i = 0; i < pSegmentsList.Count; i++) {
                    for (int j = i + 1; j < pSegmentsList.Count; j++)
                    {
                        TFBMovieObjectCore pMovieObject1 = pSegmentsList[i].BaseMovieObject;
                        TFBMovieObjectCore pMovieObject2 = pSegmentsList[j].BaseMovieObject;
                        pMovieObject1.HasSameMedia(pMovieObject2);
                    }
                }
            }
        }

        /// <summary>
        /// Applies the pairwise pass to each of the six lists in turn.
        /// </summary>
        private void FindSameBaseMovieObjectsUsingFilenamesForSegments()
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                FindSameBaseMovieObjectsUsingFilenamesForSegment(pVideoSegmentsList);
                FindSameBaseMovieObjectsUsingFilenamesForSegment(pAudioSegmentsList);
                FindSameBaseMovieObjectsUsingFilenamesForSegment(pImageSegmentsList);
                FindSameBaseMovieObjectsUsingFilenamesForSegment(pFBMousePointerSegmentsList);
                FindSameBaseMovieObjectsUsingFilenamesForSegment(pEffectSegmentsList);
                FindSameBaseMovieObjectsUsingFilenamesForSegment(pSubtitlesSegmentsList);
            }
        }

        /// <summary>
        /// Gives pSegment the base object most used by the other segments of its list, among those
        /// with the same media. It counts how many other wrappers use each base id, orders the ids
        /// by count from most to least, and rebases onto the first whose object HasSameMedia as the
        /// segment's current base. Example: base 4 is used three times and base 9 once, so 4 is
        /// tried first. The segment itself is left out of the counts and is picked out of the list
        /// by id.
        /// </summary>
        private void FindSameBaseMovieObjectsUsingFilenamesForSegment(TSegment pSegment, TSegmentsList pSegmentsList)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                Dictionary<int, int> dictMovieObjectIdCounters = new Dictionary<int, int>();
                TSegment pSegmentWithMaxCountRef = null;
                foreach (TSegment pSegmentRef in pSegmentsList)
                {
                    if (pSegmentRef.Id == pSegment.Id)
                    {
                        pSegmentWithMaxCountRef = pSegmentRef;
                        continue;
                    }
                    if (!dictMovieObjectIdCounters.ContainsKey(pSegmentRef.BaseMovieObject.Id))
                    {
                        dictMovieObjectIdCounters[pSegmentRef.BaseMovieObject.Id] = 1;
                    }
                    else
                    {
                        dictMovieObjectIdCounters[pSegmentRef.BaseMovieObject.Id]++;
                    }
                }
                List<KeyValuePair<int, int>> movieObjectIdCounters = new List<KeyValuePair<int, int>>();
                // Insertion sort: each pair goes before the first entry with a strictly smaller
                // count, so ties keep the dictionary's enumeration order. Example: counts 2, 5, 2
                // end up as 5, 2, 2.
                foreach (KeyValuePair<int, int> pair in dictMovieObjectIdCounters)
                {
                    int index = movieObjectIdCounters.Count;
                    for (int i = 0; i < movieObjectIdCounters.Count; i++)
                    {
                        if (pair.Value > movieObjectIdCounters[i].Value)
                        {
                            index = i;
                            break;
                        }
                    }
                    movieObjectIdCounters.Insert(index, pair);
                }

                // Builds one log line such as [mo id 4 refs 3][mo id 9 refs 1] from the sorted
                // counts.
                string sDebugStringWithMoIdCount = "";
                foreach (KeyValuePair<int, int> pair in movieObjectIdCounters)
                {
                    sDebugStringWithMoIdCount += String.Format("[mo id {0} refs {1}]", pair.Key, pair.Value);
                }
                BBLog.Info(MethodBase.GetCurrentMethod(), sDebugStringWithMoIdCount);
                // Walks the ids from most to least used. The first object with matching media
                // wins, and later ones are not checked.
                for (int i = 0; i < movieObjectIdCounters.Count; i++)
                {
                    TFBMovieObjectCore pFBMovieObject = pFBSceneCore.GetMovieObjectById(movieObjectIdCounters[i].Key);
                    if (pFBMovieObject.HasSameMedia(pSegmentWithMaxCountRef.BaseMovieObject)){
                        pSegmentWithMaxCountRef.ReplaceBaseMovieObjectIdIfEqual(pSegmentWithMaxCountRef.BaseMovieObjectId, pFBMovieObject.Id);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Picks the list for the segment's type. Effect segments are never rebased, and a type
        /// outside the six throws TNotImplementedException.
        /// </summary>
        private void FindSameBaseMovieObjectsUsingFilenamesForSegment(TSegment pSegment)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                if (pSegment.SegmentType == TSegment.TSegmentType.Video)
                {
                    FindSameBaseMovieObjectsUsingFilenamesForSegment(pSegment, pVideoSegmentsList);
                }else if (pSegment.SegmentType == TSegment.TSegmentType.Audio)
                {
                    FindSameBaseMovieObjectsUsingFilenamesForSegment(pSegment, pAudioSegmentsList);
                }else if (pSegment.SegmentType == TSegment.TSegmentType.Image)
                {
                    FindSameBaseMovieObjectsUsingFilenamesForSegment(pSegment, pImageSegmentsList);
                }else if (pSegment.SegmentType == TSegment.TSegmentType.FBMousePointer)
                {
                    FindSameBaseMovieObjectsUsingFilenamesForSegment(pSegment, pFBMousePointerSegmentsList);
                }else if (pSegment.SegmentType == TSegment.TSegmentType.Effect)
                {
                    return;
                }
                else if (pSegment.SegmentType == TSegment.TSegmentType.Subtitles)
                {
                    FindSameBaseMovieObjectsUsingFilenamesForSegment(pSegment, pSubtitlesSegmentsList);
                }else{
                    throw new TNotImplementedException(MethodBase.GetCurrentMethod(), String.Format("Function is not implemented for the segment type '{0}'", pSegment.SegmentType.ToString()));
                }
            }
        }

        /// <summary>
        /// Replaces the image file of one image segment without affecting other segments. Only
        /// Image segments whose base and current objects have the same media are accepted. If the
        /// holder has other non-empty segments, this one is first moved into a clone so the new
        /// file reaches only it. In both branches the segment's base becomes its holder's id, so it
        /// no longer shares a base with segments still showing the old file. Optimize follows.
        /// </summary>
        public bool ReplaceImageFile(TSegment pSegment, String sNewMediaFilenameRelative)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                bool bResult = false;
                BBLog.Info("file '{0}'", sNewMediaFilenameRelative);
                if (pSegment.SegmentType != TSegment.TSegmentType.Image){
                    BBLog.Error("pSegment.SegmentType {0} != TSegment.TSegmentType.Image", pSegment.SegmentType);
                    return bResult;
                }
                if (!pSegment.BaseMovieObject.HasSameMedia(pSegment.CurrentMovieObject))
                {
                    BBLog.Error("Sources are different pSegment.BaseMovieObject [{0}] pSegment.CurrentMovieObject [{1}]", pSegment.BaseMovieObject.FilenamesRelative, pSegment.CurrentMovieObject.FilenamesRelative);
                    return bResult;
                }
                // HasMoreNonEmptySegmentsExcept decides whether the holder is shared with other
                // visible segments and so needs cloning first.
                if (pSegment.CurrentMovieObject.HasMoreNonEmptySegmentsExcept(pSegment.Id))
                {
                    BBLog.Info("multiple non empty segments in the CurrentMovieObject");
                    TFBMovieObjectCore pNewMovieObject = null;
                    if (!pFBSceneCore.CloneObjectAndMoveSegment(pSegment.CurrentMovieObject, pSegment.Id, false, ref pNewMovieObject))
                    {
                        BBLog.Error(MethodBase.GetCurrentMethod(), "pFBSceneCore.CloneObjectAndMoveSegment error");
                        return bResult;
                    }
                    pSegment.ReplaceCurrentObject(pNewMovieObject);
                    // Here the rebase comes before the image update, while the single-segment
                    // branch rebases after it. In both, the base ends up as the holder's id.
                    pSegment.ReplaceBaseMovieObjectIdIfEqual(pSegment.BaseMovieObjectId, pSegment.CurrentMovieObjectId);
                    if (!pSegment.CurrentMovieObject.UpdateImageObject(sNewMediaFilenameRelative))
                    {
                        BBLog.Error("pSegment.CurrentMovieObject.ReplaceImageFile error");
                        return bResult;
                    }
                }else {
                    BBLog.Info("only a single segment in the CurrentMovieObject");
                    if (!pSegment.CurrentMovieObject.UpdateImageObject(sNewMediaFilenameRelative))
                    {
                        BBLog.Error("pSegment.CurrentMovieObject.ReplaceImageFile error");
                        return bResult;
                    }
                    pSegment.ReplaceBaseMovieObjectIdIfEqual(pSegment.BaseMovieObjectId, pSegment.CurrentMovieObjectId);
                }
                Optimize();
                bResult = true;
                return bResult;
            }
        }

        /// <summary>
        /// Passes a bitmap for an image segment to the scene, addressed by holder id and segment
        /// id; non-image segments return false. Unlike ReplaceImageFile, it does no clone, rebase
        /// or Optimize.
        /// </summary>
        public bool UpdateImageInRefreshContext(TSegment pSegment, BitmapSource pBitmap, TVideoRefreshContextCore pVideoRefreshContextCore)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                bool bResult = false;
                if (pSegment.SegmentType != TSegment.TSegmentType.Image)
                {
                    BBLog.Error("pSegment.SegmentType {0} != TSegment.TSegmentType.Image", pSegment.SegmentType);
                    return bResult;
                }
                if (!pFBSceneCore.UpdateImageInRefreshContext(pSegment.CurrentMovieObjectId, pSegment.Id, pBitmap, pVideoRefreshContextCore))
                {
                    BBLog.Error("pFBSceneCore.UpdateImageInRefreshContext error");
                    return bResult;
                }
                bResult = true;
                return bResult;
            }
        }

        /// <summary>
        /// Video effect parameters are written on the holding object, not per segment, so every
        /// segment in that object shares them. Split gives each effect part its own object.
        /// </summary>
        public bool UpdateVideoEffectParameters(TSegment pSegment, TVideoEffectParametersCore pVideoEffectParameters)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                return pSegment.CurrentMovieObject.UpdateVideoEffectParameters(pVideoEffectParameters);
            }
        }

        /// <summary>
        /// Reads the video effect parameters of the holding object into the caller's
        /// pVideoEffectParameters instance.
        /// </summary>
        public bool GetVideoEffectParameters(TSegment pSegment, TVideoEffectParametersCore pVideoEffectParameters)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                return pSegment.CurrentMovieObject.GetVideoEffectParameters(pVideoEffectParameters);
            }
        }

        /// <summary>
        /// The effect type also belongs to the holding object, not to the individual segment.
        /// </summary>
        public TVideoEffectTypeCore GetVideoEffectType(TSegment pSegment)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                return pSegment.CurrentMovieObject.GetVideoEffectType();
            }
        }

        /// <summary>
        /// Audio effect parameters are written on the holding object and shared by every segment it
        /// holds.
        /// </summary>
        public bool UpdateAudioEffectParameters(TSegment pSegment, TAudioEffectParametersCore pAudioEffectParameters)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                return pSegment.CurrentMovieObject.UpdateAudioEffectParameters(pAudioEffectParameters);
            }
        }

        /// <summary>
        /// Reads the holding object's audio effect parameters into the caller's instance.
        /// </summary>
        public bool GetAudioEffectParameters(TSegment pSegment, TAudioEffectParametersCore pAudioEffectParameters)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                return pSegment.CurrentMovieObject.GetAudioEffectParameters(pAudioEffectParameters);
            }
        }

        /// <summary>
        /// Returns the audio effect type of the holding object.
        /// </summary>
        public TAudioEffectTypeCore GetAudioEffectType(TSegment pSegment)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                return pSegment.CurrentMovieObject.GetAudioEffectType();
            }
        }

        /// <summary>
        /// Forwards the holder id, segment id, offset and frame position type to the scene, which
        /// produces the bitmap.
        /// </summary>
        public BitmapSource GetFrameImageFromMovieObjectSegment(TSegment pSegment, long i64OffsetInSegmentInSceneAudioSamples, TFramePositionTypeCore FramePositionTypeCore)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                return pFBSceneCore.GetFrameImageFromMovieObjectSegment(pSegment.CurrentMovieObjectId, pSegment.Id, i64OffsetInSegmentInSceneAudioSamples, FramePositionTypeCore);
            }
        }

        /// <summary>
        /// Brings the wrappers back in line after the project duration changed. It builds the map
        /// of non-empty raw segment ids to holders, logs any raw segment without a wrapper, and
        /// removes from every list the wrappers whose raw segment is gone or empty. Missing
        /// wrappers are not created, and the result is false if any raw segment lacked one. Unlike
        /// most methods here, it writes no AutoLog entry.
        /// </summary>
        private bool UpdateSegmentsAfterChangingTheDuration()
        {
            bool bResult = true;
            TFBMovieObjectsListCore pFBMovieObjects = pFBSceneCore.MovieObjects;
            Dictionary<int, TFBMovieObjectCore> pSegmentIdMovieObject = new Dictionary<int, TFBMovieObjectCore>();
            for (int i = 0; i < pFBMovieObjects.Count; i++)
            {
                TFBMovieObjectSegmentsList pSegments = pFBMovieObjects[i].Segments;
                for (int j = 0; j < pSegments.Count; j++)
                {
                    TFBMovieObjectSegment pSegment = pSegments[j];
                    if (!pSegment.Empty && GetSegmentById(pSegment.Id) == null)
                    {
                        BBLog.Error(MethodBase.GetCurrentMethod(), "TSegment is not found for movie object segment {0}", pSegment.Id);
                        bResult = false;
                    }
                    if (!pSegment.Empty)
                    {
                        pSegmentIdMovieObject.Add(pSegment.Id, pFBMovieObjects[i]);
                    }
                }
            }
            RemoveNonExistingSegment(pVideoSegmentsList, pSegmentIdMovieObject);
            RemoveNonExistingSegment(pAudioSegmentsList, pSegmentIdMovieObject);
            RemoveNonExistingSegment(pImageSegmentsList, pSegmentIdMovieObject);
            RemoveNonExistingSegment(pFBMousePointerSegmentsList, pSegmentIdMovieObject);
            RemoveNonExistingSegment(pEffectSegmentsList, pSegmentIdMovieObject);
            RemoveNonExistingSegment(pSubtitlesSegmentsList, pSegmentIdMovieObject);
            return bResult;
        }

        /// <summary>
        /// Requires integrity first, so the pruning afterwards only removes wrappers that the
        /// duration change itself affected. i64MovieDurationMs goes to the project's SetDuration
        /// unchanged.
        /// </summary>
        public bool SetProjectDuration(long i64MovieDurationMs)
        {
            bool bResult = false;
            if (!CheckIntegrity())
            {
                BBLog.Error("CheckIntegrity error");
            }
            else
            {
                pFBSceneCore.FBProjectCore.SetDuration(i64MovieDurationMs);
                bResult = UpdateSegmentsAfterChangingTheDuration();
            }
            return bResult;
        }

        /// <summary>
        /// Same sequence with a double duration, using the double overload of the project's
        /// SetDuration.
        /// </summary>
        public bool SetProjectDuration(double dMovieDurationSecs)
        {
            bool bResult = false;
            if (!CheckIntegrity())
            {
                BBLog.Error("CheckIntegrity error");
            }
            else
            {
                pFBSceneCore.FBProjectCore.SetDuration(dMovieDurationSecs);
                bResult = UpdateSegmentsAfterChangingTheDuration();
            }
            return bResult;
        }

        /// <summary>
        /// Subtitles parameters live on the holding object. Split gives each subtitles part its own
        /// object, so each part can hold its own parameters.
        /// </summary>
        public bool UpdateSubtitlesParameters(TSegment pSegment, TSubtitlesParametersCore pSubtitlesParametersCore)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                return pSegment.CurrentMovieObject.UpdateSubtitlesParameters(pSubtitlesParametersCore);
            }
        }
        
        /// <summary>
        /// Returns the parameters object the holder provides.
        /// </summary>
        public TSubtitlesParametersCore GetSubtitlesParameters(TSegment pSegment)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                return pSegment.CurrentMovieObject.GetSubtitlesParameters();
            }
        }

        /// <summary>
        /// Calls ReplaceSubtitlesFilenameDontReload on the holder; nothing here reloads, rebases or
        /// optimizes.
        /// </summary>
        public void ReplaceSubtitlesFilenameDontReload(TSegment pSegment, String sNewFilenameRelative)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                pSegment.CurrentMovieObject.ReplaceSubtitlesFilenameDontReload(sNewFilenameRelative);
            }
        }

        /// <summary>
        /// Unlike effect and subtitles parameters, mouse pointer parameters are addressed by
        /// segment id within the holder, so segments sharing one object can differ.
        /// </summary>
        public bool UpdateMousePointerParameters(TSegment pSegment, TMousePointerParametersCore pMousePointerParametersCore)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                return pSegment.CurrentMovieObject.UpdateMousePointerParameters(pSegment.Id, pMousePointerParametersCore);
            }
        }

        /// <summary>
        /// Reads the parameters for this segment id from the holding object.
        /// </summary>
        public TMousePointerParametersCore GetMousePointerParameters(TSegment pSegment)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                return pSegment.CurrentMovieObject.GetMousePointerParameters(pSegment.Id);
            }
        }

        /// <summary>
        /// Collects mouse pointer wrappers whose base id is in aMovieObjectsIds, grouped in the
        /// order of the ids. A repeated id yields its wrappers twice. Example: ids [7, 3] return
        /// the base-7 wrappers first, then the base-3 ones.
        /// </summary>
        public TSegment[] GetMousePointerSegmentsForMovieObjects(int[] aMovieObjectsIds)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                List<TSegment> pSegments = new List<TSegment>();
                for (int i = 0; i < aMovieObjectsIds.Length; i++) {
                    foreach (TSegment segment in pFBMousePointerSegmentsList)
                    {
                        if (segment.BaseMovieObjectId == aMovieObjectsIds[i]) {
                            pSegments.Add(segment);
                        }
                    }
                }
                return pSegments.ToArray();
            }
        }

        /// <summary>
        /// Forwards holder id, segment id and refresh context to the scene, which returns the
        /// region bitmap.
        /// </summary>
        public BitmapSource GetSourceImageRegion(TSegment pSegment, TVideoRefreshContextCore pVideoRefreshContextCore)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                return pFBSceneCore.GetSourceImageRegion(pSegment.CurrentMovieObjectId, pSegment.Id, pVideoRefreshContextCore);
            }
        }

        /// <summary>
        /// Delegates to the scene and does not look at the wrapper lists, unlike CheckIntegrity.
        /// </summary>
        public bool CheckChildParentIntegrity()
        {
            return pFBSceneCore.CheckChildParentIntegrity();
        }

        /// <summary>
        /// Fetches the raw segment from the holder by id and passes both ref values through. On
        /// failure only an info line is logged, and the refs hold whatever the raw call left in
        /// them.
        /// </summary>
        public bool GetMediaLimits(TSegment pSegment, ref long i64StartOfSourceMediaOnTheSceneInSceneAudioSamples, ref long i64LengthOfSourceMediaOnTheSceneInSceneAudioSamples, bool bApplySpeedRatio)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                bool bResult = pSegment.CurrentMovieObject.Segments.GetById(pSegment.Id).GetMediaLimits(ref i64StartOfSourceMediaOnTheSceneInSceneAudioSamples, ref i64LengthOfSourceMediaOnTheSceneInSceneAudioSamples, bApplySpeedRatio);
                if (!bResult) {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "pUnderlyingSegment.GetMediaLimits error");
                }
                return bResult;
            }
        }

        /// <summary>
        /// Parent of the holding object, the same kind of value MoveSegment compares before
        /// allowing a move.
        /// </summary>
        public int GetSegmentParentObjectId(TSegment pSegment)
        {
            return pFBSceneCore.GetParentObjectId(pSegment.CurrentMovieObjectId);
        }

        /// <summary>
        /// Parses lines of the form name = value into a dictionary, the reverse of the text
        /// SetAnimationScriptUserVars writes. Null, empty or whitespace input gives an empty
        /// dictionary. Lines are split on CR or LF with blank lines dropped. Malformed lines are
        /// skipped, and a repeated name keeps its last value. Example: "a = 1.5\nb=2\r\nc\nd=x"
        /// gives {a: 1.5, b: 2}.
        /// </summary>
        public static Dictionary<string, double> ParseUserVars(string sUserVars)
        {
            Dictionary<string, double> dictResult = new Dictionary<string, double>();
            if (string.IsNullOrWhiteSpace(sUserVars))
            {
                return dictResult;
            }

            string[] aLines = sUserVars.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < aLines.Length; i++)
            {
                // The limit of two parts keeps any later '=' in the value, so "k=1=2" gives the
                // value "1=2", which then fails to parse. With empty entries removed, "=5" and
                // "a=" leave one part and are skipped.
                string[] aParts = aLines[i].Split(new char[] { '=' }, 2, StringSplitOptions.RemoveEmptyEntries);
                if (aParts.Length != 2)
                {
                    continue;
                }
                string sName = aParts[0].Trim();
                double dValue;
                // Float style allows a sign, decimal point and exponent but no thousands
                // separator. Invariant culture fixes '.' as the decimal point, so "1e3" parses to
                // 1000 while "1,000" is skipped.
                if (double.TryParse(aParts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out dValue))
                {
                    dictResult[sName] = dValue;
                }
            }

            return dictResult;
        }

        /// <summary>
        /// Scripts are addressed by holder id, segment id and slot id, and the string passes
        /// through unchanged.
        /// </summary>
        public string GetAnimationScript(TSegment pSegment, int iSlotId)
        {
            return pFBSceneCore.GetAnimationScript(pSegment.CurrentMovieObjectId, pSegment.Id, iSlotId);
        }

        /// <summary>
        /// Forwards the script text for the slot to the scene and returns its result.
        /// </summary>
        public bool SetAnimationScript(TSegment pSegment, int iSlotId, string sValue)
        {
            return pFBSceneCore.SetAnimationScript(pSegment.CurrentMovieObjectId, pSegment.Id, iSlotId, sValue);
        }

        /// <summary>
        /// The scene returns the user variables as text, which ParseUserVars turns into a
        /// dictionary.
        /// </summary>
        public Dictionary<string, double> GetAnimationScriptUserVars(TSegment pSegment, int iSlotId)
        {
            string sUserVars = pFBSceneCore.GetAnimationScriptUserVars(pSegment.CurrentMovieObjectId, pSegment.Id, iSlotId);
            return ParseUserVars(sUserVars);
        }

        /// <summary>
        /// Writes one line of name = value per entry with invariant culture, so ParseUserVars reads
        /// it back. {speed: 1.5} becomes "speed = 1.5\n", and an empty dictionary sends an empty
        /// string. Names are written as they are, so a name containing '=' or a line break would
        /// not parse back the same.
        /// </summary>
        public bool SetAnimationScriptUserVars(TSegment pSegment, int iSlotId, Dictionary<string, double> dictValue)
        {
            string sUserVars = "";
            foreach (KeyValuePair<string, double> pair in dictValue)
            {
                sUserVars += String.Format(CultureInfo.InvariantCulture, "{0} = {1}\n", pair.Key, pair.Value);
            }
            return pFBSceneCore.SetAnimationScriptUserVars(pSegment.CurrentMovieObjectId, pSegment.Id, iSlotId, sUserVars);
        }

        /// <summary>
        /// The enabled flag is addressed by holder id, segment id and slot id, like the script
        /// text.
        /// </summary>
        public bool GetAnimationScriptEnabled(TSegment pSegment, int iSlotId)
        {
            return pFBSceneCore.GetAnimationScriptEnabled(pSegment.CurrentMovieObjectId, pSegment.Id, iSlotId);
        }

        /// <summary>
        /// Sets the enabled flag for the slot and returns the scene's result.
        /// </summary>
        public bool SetAnimationScriptEnabled(TSegment pSegment, int iSlotId, bool bValue)
        {
            return pFBSceneCore.SetAnimationScriptEnabled(pSegment.CurrentMovieObjectId, pSegment.Id, iSlotId, bValue);
        }

        /// <summary>
        /// Static mouse pointer data is set per holding object, not per segment, so it applies to
        /// every segment that object holds.
        /// </summary>
        public bool SetStaticMousePointerData(TSegment pSegment, byte[] aStaticMousePointerData)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                return pFBSceneCore.SetStaticMousePointerData(pSegment.CurrentMovieObjectId, aStaticMousePointerData);
            }
        }

        /// <summary>
        /// Resets the static data of the whole holding object, again without a segment id.
        /// </summary>
        public bool ResetStaticMousePointerData(TSegment pSegment)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                return pFBSceneCore.ResetStaticMousePointerData(pSegment.CurrentMovieObjectId);
            }
        }
    }
    
}
