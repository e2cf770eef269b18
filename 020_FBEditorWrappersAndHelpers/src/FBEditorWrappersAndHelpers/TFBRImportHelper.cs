/*
 * Builds an editor project from a recording container. The helper opens the container and can size
 * an empty project to match its frame rate, length and dimensions. It then exports every recorded
 * element into media files under the project's media folder and inserts each file as a movie
 * object on the project's top scene, timed in audio samples and placed by screen corners. Base
 * tracks get fixed depths, while images, text boxes, blurs, highlights, fades and transitions are
 * stacked by source depth through a nested manager. Call SetupProject on an empty project before
 * Import, because Import throws when the frame rate or duration does not match; Destroy or Dispose
 * releases the container.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using FBEditorCore;
using FBv5UtilitiesCore;
using BBLogLibraryCore;



namespace FBEditorWrappersAndHelpers
{
    /// <summary>
    /// Owns one open recording container for its whole life and turns that container's content into
    /// project objects. It implements IDisposable so that a using block releases the container
    /// through Destroy.
    /// </summary>
    public class TFBRImportHelper : IDisposable
    {
        /// <summary>
        /// Set by the constructor and cleared by Destroy. Once it is null, CanUse returns false,
        /// the property returns null, and any other instance method that reads the container fails
        /// with a NullReferenceException.
        /// </summary>
        private TFBRContainerCore pFBRContainerCore;
        public TFBRContainerCore FBRContainerCore { get { return pFBRContainerCore; } }

        /// <summary>
        /// Opens the container immediately. The player-window flag is passed through to the
        /// container unchanged, and this class never reads it itself.
        /// </summary>
        public TFBRImportHelper(string sFBRFilename, bool bDisplayPlayerWindow)
        {
            using (new AutoLog())
            {
                pFBRContainerCore = new TFBRContainerCore(sFBRFilename, bDisplayPlayerWindow);
            }
        }

        /// <summary>
        /// Delegates to Destroy, so calling Dispose and then Destroy, or either one twice, releases
        /// the container only once.
        /// </summary>
        public void Dispose()
        {
            using (new AutoLog())
            {
                Destroy();
            }
        }

        /// <summary>
        /// The null check makes repeated calls harmless. The field is cleared after the container's
        /// own Destroy so that CanUse reports the helper as unusable from then on.
        /// </summary>
        public void Destroy()
        {
            using (new AutoLog())
            {
                if ( pFBRContainerCore != null )
                {
                    pFBRContainerCore.Destroy();
                    // Clearing the reference here is what makes the next Destroy or Dispose call
                    // skip the container entirely.
                    pFBRContainerCore = null;
                }
            }
        }

        /// <summary>
        /// Returns false after Destroy. While the container is still held, the answer comes
        /// entirely from the container's own CanUse check.
        /// </summary>
        public bool CanUse ( )
        {
            if (pFBRContainerCore == null) return false;
            return pFBRContainerCore.CanUse();
        }

        /// <summary>
        /// Copies the container's timing and size into a project that has no movie objects yet. The
        /// frame rate written here is the value Import later compares against, so this call must
        /// come first.
        /// </summary>
        public void SetupProject(TFBProjectCore pEmptyProject)
        {
            using (new AutoLog())
            {
                // Any existing movie object makes this method throw rather than resize a project
                // that already has content.
                if (pEmptyProject.TopScene.MovieObjects.Count > 0) throw new TNotImplementedException(string.Format("The project is not empty pProject.TopScene.MovieObjects.Count {0} > 0", pEmptyProject.TopScene.MovieObjects.Count));

                // The frame rate is stored as a ratio whose denominator is always 1. Import
                // compares only the first item of this pair against the container's frame rate.
                pEmptyProject.FPS = new Tuple<long, long>( (long)pFBRContainerCore.FPS, 1);                
                BBLog.Info("Set FPS to {0}", pEmptyProject.FPS);

                // The duration in seconds is the frame count divided by the frame rate. For
                // example, 900 frames at 30 fps gives 30.0 seconds.
                double fDuration = (double)pFBRContainerCore.FramesCount / pFBRContainerCore.FPS;
                BBLog.Info("Set duration to {0}", fDuration);
                pEmptyProject.SetDuration(fDuration);
                
                BBLog.Info("Set dimensions {0} x {1}", pFBRContainerCore.Width, pFBRContainerCore.Height);
                pEmptyProject.SetWidthAndHeight(pFBRContainerCore.Width, pFBRContainerCore.Height);
            }
        }

        /// <summary>
        /// Returns true only when every export and insert succeeded. Individual failures are
        /// logged, set the result to false, and let the import continue with the next element. A
        /// frame-rate mismatch, a duration mismatch or an unexpected segment layout throws instead.
        /// Elements are imported in a fixed order: mouse pointers, MPEG4 tracks, webcam tracks,
        /// audio, images, text boxes, simple text boxes, blurs, highlights and transitions. Every
        /// new media file gets a GUID name inside the media folder, and the project stores it by
        /// its relative path.
        /// </summary>
        public bool Import(TFBProjectCore pProject, string sMediaFolderRelativePath)
        {
            using (new AutoLog())
            {
                BBLog.Info("pProject path '{0}', sMediaFolderRelativePath '{1}'", pProject.ProjectFolder, sMediaFolderRelativePath);

                // Every element list is fetched and its count logged before anything is validated
                // or written. This means the log records what the container held even when a later
                // check throws.
                TVideoTrackCore[] aMP4Tracks = pFBRContainerCore.GetMPEG4Tracks();
                BBLog.Info("MPEG4 tracks: {0}", aMP4Tracks.Length);
                TAudioTrackCore[] aAudioTracks = pFBRContainerCore.GetAudioTracks();
                BBLog.Info("Audio tracks: {0}", aAudioTracks.Length);
                TVideoTrackCore[] aWebCamTracks = pFBRContainerCore.GetWebCamTracks();
                BBLog.Info("WebCam tracks: {0}", aWebCamTracks.Length);
                TMousePointerCore[] aMousePointers = pFBRContainerCore.GetMousePointers();
                BBLog.Info("Mouse pointers: {0}", aMousePointers.Length);
                TImageCore[] aImages = pFBRContainerCore.GetImages();
                BBLog.Info("Images: {0}", aImages.Length);
                TTextBoxCore[] aTextBoxes = pFBRContainerCore.GetTextBoxes();
                BBLog.Info("TextBoxes: {0}", aTextBoxes.Length);
                TTextBoxCore[] aSimpleTextBoxes = pFBRContainerCore.GetSimpleTextBoxes();
                BBLog.Info("SimpleTextBoxes: {0}", aSimpleTextBoxes.Length);
                TBlurCore[] aBlurs = pFBRContainerCore.GetBlurs();
                BBLog.Info("aBlurs: {0}", aBlurs.Length);
                THighlightCore[] aHighlights = pFBRContainerCore.GetHighlights();
                BBLog.Info("aHighlights: {0}", aHighlights.Length);
                TTransitionCore[] aTransitions = pFBRContainerCore.GetTransitions();
                BBLog.Info("aTransitions: {0}", aTransitions.Length);

                // Starts as true and is only ever set to false, so a single failure anywhere
                // decides the final result.
                bool bRetVal = true;

                // This check requires SetupProject, or an equivalent setup, to have given the
                // project the same frame-rate numerator as the container.
                if ( pProject.FPS.Item1 != pFBRContainerCore.FPS )
                {
                    throw new TNotImplementedException(string.Format("Project's FPS {0} is not equal FBR's FPS {1}", pProject.FPS.Item1, pFBRContainerCore.FPS));
                }

                // Note: I observed about 2-6 digits difference between these two durations
                double fDurationTollerance = 0.01;
                // Compares the container length with the project length in seconds. For example,
                // 900 frames at 30 fps is 30.0 s, while 1323441 samples at 44100 Hz is about
                // 30.01002 s. That difference of about 0.01002 exceeds the 0.01 tolerance and
                // throws, whereas 1323000 samples would pass.
                double fDurationDiff = Math.Abs( ((double)pFBRContainerCore.FramesCount / pFBRContainerCore.FPS) - (double)pProject.AudioSamplesNumber / pProject.AudioSampleRate );
                if ( fDurationDiff > fDurationTollerance )
                {
                    throw new TNotImplementedException(string.Format("The difference {0} between project's duration {1} and FBR's duration {2} is too much", fDurationDiff, (double)pProject.AudioSamplesNumber / pProject.AudioSampleRate, (double)pFBRContainerCore.FramesCount / pFBRContainerCore.FPS));
                }

                // If the relative path is rooted, Path.Combine returns it unchanged. The files
                // would then be written outside the project folder.
                string sMediaAbsFolder = Path.Combine(pProject.ProjectFolder, sMediaFolderRelativePath);
                BBLog.Info("Media files path: '{0}'", sMediaAbsFolder);

                BBLog.Info("Importing mouse pointers");
                // All mouse pointers are exported together into a single file and become one movie
                // object, not one object per pointer.
                if (aMousePointers.Length > 0)
                {
                    // The GUID name keeps this file from colliding with any other file written
                    // into the media folder during this import.
                    Guid pGuid = Guid.NewGuid();
                    string sTempMousePointersFilename = pGuid.ToString() + ".mousepointers";
                    string sTempMousePointersAbsPath = Path.Combine(sMediaAbsFolder, sTempMousePointersFilename);
                    if (pFBRContainerCore.ExportMouseCursors(sTempMousePointersAbsPath))
                    {
                        // If the export reports success but leaves no file behind, the pointer
                        // step is skipped silently and the result is left unchanged.
                        if (File.Exists(sTempMousePointersAbsPath))
                        {
                            string sMouseCursorsRelativePath = Path.Combine(sMediaFolderRelativePath, sTempMousePointersFilename);
                            BBLog.Info("sMouseCursorsRelativePath '{0}'", sMouseCursorsRelativePath);
                            TFBMovieObjectCore pNewMovieObject = null;

                            // The pointer object spans the whole scene, from sample 0 to the
                            // project's sample count.
                            if ( !pProject.TopScene.InsertMousePointer(0, pProject.AudioSamplesNumber, sMouseCursorsRelativePath, ref pNewMovieObject) )
                            {
                                BBLog.Error("InsertMousePointer error '{0}'", sMouseCursorsRelativePath);
                                bRetVal = false;
                            }
                            else
                            {
                                // Mouse pointers take depth 0, the same depth as audio tracks.
                                // MPEG4 tracks use 1 and webcam tracks use 2, while every overlay
                                // object later receives depths counted from 1000.
                                pNewMovieObject.Depth = 0;
                            }
                        }
                    }
                    else
                    {
                        BBLog.Error("Unable to export mouse pointers as '{0}'", sTempMousePointersAbsPath);
                        bRetVal = false;
                    }
                }

                BBLog.Info("Importing mpeg4 tracks");
                // Each MPEG4 track is written to its own .mp4 file and inserted at position 0. Its
                // recorded clips are then mapped onto the object's first segment.
                foreach (TVideoTrackCore pMPEGTrack in aMP4Tracks)
                {
                    Guid pGuid = Guid.NewGuid();
                    string sTempMP4Filename = pGuid.ToString() + ".mp4";
                    string sTempMP4AbsPath = Path.Combine(sMediaAbsFolder, sTempMP4Filename);
                    // On a failed export the track is skipped. No object is inserted for it, and
                    // the result becomes false.
                    if (!FBRContainerCore.ExportMPEG4TrackAsMP4(pMPEGTrack, sTempMP4AbsPath))
                    {
                        BBLog.Error("Unable to export track '{0}' as '{1}'", pMPEGTrack.Filename, sTempMP4AbsPath);
                        bRetVal = false;
                    }
                    else
                    {
                        TFBMovieObjectCore pMovieObject = null;
                        string sMP4RelativePath = Path.Combine(sMediaFolderRelativePath, sTempMP4Filename);
                        BBLog.Info("sMP4RelativePath '{0}'", sMP4RelativePath);
                        if (!pProject.TopScene.InsertVideoTrack(0, sMP4RelativePath, 0, ref pMovieObject))
                        {
                            BBLog.Error("Unable to insert the exported track '{0}'", sTempMP4Filename);
                            bRetVal = false;
                        }
                        else
                        {
                            // The only layouts accepted are a single segment, or two segments
                            // where the second is Empty. Any other layout throws, because
                            // SetupSegmentsFromClips works from the first segment alone.
                            if (pMovieObject.Segments.Count == 0 || pMovieObject.Segments.Count > 2 || ( pMovieObject.Segments.Count == 2 && !pMovieObject.Segments[1].Empty ) )
                            {
                                throw new System.NotImplementedException(string.Format("Invalid pMovieObject.Segments.Count {0}", pMovieObject.Segments.Count));
                            }

                            // The media type and object type are set only for MPEG4 tracks. The
                            // webcam loop below does not set them.
                            pMovieObject.SetVideoObjectMediaType(TVideoObjectMediaTypeCore.HasVideoNoAudio);
                            pMovieObject.SetVideoObjectType(TFBVideoObjectTypeCore.VideoTrack);
                            // Gives the object its depth before the clips are set up, because
                            // SetupSegmentsFromClips copies this depth onto every segment it
                            // creates.
                            pMovieObject.Depth = 1;

                            // Splits the first segment at each clip's start and marks the
                            // remaining parts Empty. This makes the track show only the recorded
                            // clip ranges.
                            if (!SetupSegmentsFromClips(pProject, pMovieObject, pMovieObject.Segments[0], pMPEGTrack.Clips))
                            {
                                BBLog.Error("pMPEGTrack SetupSegmentsFromClips error");
                                bRetVal = false;
                            }                            
                        }
                    }
                }


                BBLog.Info("Importing webcam tracks");
                // Webcam tracks follow the same export, insert, validate and clip-mapping path as
                // the MPEG4 tracks, except that they are exported as .flv files.
                foreach (TVideoTrackCore pWebCamTrack in aWebCamTracks)
                {
                    Guid pGuid = Guid.NewGuid();
                    // The variable names mention MP4, but the file written here uses the .flv
                    // extension.
                    string sTempMP4Filename = pGuid.ToString() + ".flv";
                    string sTempMP4AbsPath = Path.Combine(sMediaAbsFolder, sTempMP4Filename);
                    if (!FBRContainerCore.ExportWebCamTrackAsFLV(pWebCamTrack, sTempMP4AbsPath))
                    {
                        BBLog.Error("Unable to export video track '{0}' as '{1}'", pWebCamTrack.Filename, sTempMP4AbsPath);
                        bRetVal = false;
                    }
                    else
                    {
                        TFBMovieObjectCore pMovieObject = null;
                        string sMP4RelativePath = Path.Combine(sMediaFolderRelativePath, sTempMP4Filename);
                        BBLog.Info("sMP4RelativePath '{0}'", sMP4RelativePath);
                        if (!pProject.TopScene.InsertVideoTrack(0, sMP4RelativePath, 0, ref pMovieObject))
                        {
                            BBLog.Error("Unable to insert the exported video track '{0}'", sTempMP4Filename);
                            bRetVal = false;
                        }
                        else
                        {
                            if (pMovieObject.Segments.Count == 0 || pMovieObject.Segments.Count > 2 || (pMovieObject.Segments.Count == 2 && !pMovieObject.Segments[1].Empty))
                            {
                                throw new System.NotImplementedException(string.Format("Invalid pMovieObject.Segments.Count {0}", pMovieObject.Segments.Count));
                            }

                            // Depth 2 places webcam objects above the MPEG4 tracks, which use
                            // depth 1.
                            pMovieObject.Depth = 2;

                            if (!SetupSegmentsFromClips(pProject, pMovieObject, pMovieObject.Segments[0], pWebCamTrack.Clips))
                            {
                                BBLog.Error("pMPEGTrack SetupSegmentsFromClips error");
                                bRetVal = false;
                            }
                        }
                    }
                }

                BBLog.Info("Importing audio tracks");
                // The audio format is chosen from the last four characters of the track's file
                // name, compared without regard to case. Only .mp3 and .wav tracks are exported,
                // and any other extension is logged and skipped.
                foreach (TAudioTrackCore pAudioTrack in aAudioTracks)
                {
                    
                    // A file name shorter than four characters makes Substring throw
                    // ArgumentOutOfRangeException, which aborts the whole import.
                    string sAudioFilenameExtension = pAudioTrack.Filename.Substring( pAudioTrack.Filename.Length - 4 ).ToLower();
                    string sTempAudioFilename;
                    if (sAudioFilenameExtension == ".mp3")
                    {
                        Guid pGuid = Guid.NewGuid();
                        sTempAudioFilename = pGuid.ToString() + ".mp3";
                    }
                    else
                    if (sAudioFilenameExtension == ".wav")
                    {
                        Guid pGuid = Guid.NewGuid();
                        sTempAudioFilename = pGuid.ToString() + ".wav";
                    }
                    else
                    {
                        BBLog.Error("Audio with extension '{0}' is not supported", sAudioFilenameExtension);
                        bRetVal = false;
                        continue;
                    }

                    string sTempAudioAbsPath = Path.Combine(sMediaAbsFolder, sTempAudioFilename);
                    // The export call sits inside the condition, so it runs only when the
                    // extension matches. A successful export falls through both checks to the
                    // final else, which inserts the file.
                    if (sAudioFilenameExtension == ".mp3" && !pFBRContainerCore.ExportAudioTrackAsMP3(pAudioTrack, sTempAudioAbsPath))
                    {
                        BBLog.Error("Unable to export mp3 audio track '{0}' as '{1}'", pAudioTrack.Filename, sTempAudioAbsPath);
                        bRetVal = false;
                    }
                    else if (sAudioFilenameExtension == ".wav" && !pFBRContainerCore.ExportAudioTrackAsWAV(pAudioTrack, sTempAudioAbsPath))
                    {
                        BBLog.Error("Unable to export wav audio track '{0}' as '{1}'", pAudioTrack.Filename, sTempAudioAbsPath);
                        bRetVal = false;
                    }
                    else
                    {
                        TFBMovieObjectCore pMovieObject = null;
                        string sAudioRelativePath = Path.Combine(sMediaFolderRelativePath, sTempAudioFilename);
                        BBLog.Info("sAudioRelativePath '{0}'", sAudioRelativePath);
                        if (!pProject.TopScene.InsertAudioTrack(0, sAudioRelativePath, 0, ref pMovieObject))
                        {
                            BBLog.Error("Unable to insert the exported audio track '{0}'", sTempAudioFilename);
                            bRetVal = false;
                        }
                        else
                        {
                            if (pMovieObject.Segments.Count == 0 || pMovieObject.Segments.Count > 2 || (pMovieObject.Segments.Count == 2 && !pMovieObject.Segments[1].Empty))
                            {
                                throw new System.NotImplementedException(string.Format("Invalid pMovieObject.Segments.Count {0}", pMovieObject.Segments.Count));
                            }

                            // Audio objects share depth 0 with the mouse pointer object.
                            pMovieObject.Depth = 0;

                            if (!SetupSegmentsFromClips(pProject, pMovieObject, pMovieObject.Segments[0], pAudioTrack.Clips))
                            {
                                BBLog.Error("pAudioTrack SetupSegmentsFromClips error");
                                bRetVal = false;
                            }
                        }
                    }
                }

                // From this point on, overlay objects receive depths from this manager, starting
                // at 1000. The manager orders them by the depth recorded in the container, so they
                // sit above the track depths of 0 to 2.
                TDepthsManager pDepthsManager = new TDepthsManager(1000);


                BBLog.Info("Importing images");
                // Each image is exported twice, once as a _src bitmap and once as a _final bitmap.
                // Only the _final bitmap is inserted into the project.
                foreach (TImageCore pImageCore in aImages)
                {                    
                    Guid pGuid;
                    pGuid = Guid.NewGuid();
                    // Separate GUIDs are generated for the two bitmaps so that their file names
                    // never collide.
                    string sTempSrcImageFilename = pGuid.ToString() + "_src.bmp";
                    pGuid = Guid.NewGuid();
                    string sTempFinalImageFilename = pGuid.ToString() + "_final.bmp";

                    string sTempSrcImageAbsPath = Path.Combine(sMediaAbsFolder, sTempSrcImageFilename);
                    string sTempFinalImageAbsPath = Path.Combine(sMediaAbsFolder, sTempFinalImageFilename);
                    if (!FBRContainerCore.ExportImage(pImageCore, sTempSrcImageAbsPath, sTempFinalImageAbsPath))
                    {
                        BBLog.Error("Unable to export image '{0}' as '{1}, {2}'", pImageCore.Filename, sTempSrcImageAbsPath, sTempFinalImageAbsPath);
                        bRetVal = false;
                    }
                    else
                    {
                        // The project refers to the _final file through a path relative to the
                        // project folder, not through the absolute path used for the export.
                        string sRelativePath = Path.Combine(sMediaFolderRelativePath, sTempFinalImageFilename );
                        BBLog.Info("sRelativePath '{0}'", sRelativePath);
                        TFBMovieObjectCore pNewMovieObject = null;

                        // Converts frames to scene audio samples as frame × sample rate ÷ fps. For
                        // example, frame 45 at 44100 Hz and 30 fps gives sample 66150. The length
                        // is converted the same way.
                        long iSampleIndex = (long)( (double)pImageCore.StartFrame * pProject.AudioSampleRate / pFBRContainerCore.FPS );
                        long iLengthSamples = (long)((double)pImageCore.FramesLength * pProject.AudioSampleRate / pFBRContainerCore.FPS);
                        if (!pProject.TopScene.InsertImageFile(iSampleIndex, iLengthSamples, sRelativePath, ref pNewMovieObject))
                        {
                            BBLog.Error("Unable to insert image '{0}'", sTempSrcImageFilename);
                            bRetVal = false;
                        }
                        else
                        {
                            // Each new object is registered with the manager right away, so its
                            // depth is final relative to every overlay already inserted.
                            pDepthsManager.Insert(pNewMovieObject, pImageCore.Depth);
                                                        
                            // The four corners describe an axis-aligned rectangle. For example,
                            // DstX 100, DstY 50, width 200 and height 80 give corners (100,50),
                            // (300,50), (300,130) and (100,130).
                            pNewMovieObject.LeftTop = new System.Windows.Point(pImageCore.DstX, pImageCore.DstY);
                            pNewMovieObject.RightTop = new System.Windows.Point(pImageCore.DstX + pImageCore.DstWidth, pImageCore.DstY);
                            pNewMovieObject.RightBottom = new System.Windows.Point(pImageCore.DstX + pImageCore.DstWidth, pImageCore.DstY + pImageCore.DstHeight);
                            pNewMovieObject.LeftBottom = new System.Windows.Point(pImageCore.DstX, pImageCore.DstY + pImageCore.DstHeight);

                            // A fade effect is added only when the fade-in or fade-out time is
                            // positive. The effect covers exactly the same sample range as the
                            // image.
                            if (pImageCore.FadeInMs > 0 || pImageCore.FadeOutMs > 0)
                            {
                                TTransitionVideoEffectParametersCore pEffectParams = new TTransitionVideoEffectParametersCore();

                                pEffectParams.PositionSceneAudioSampleIndex = iSampleIndex;
                                pEffectParams.SceneAudioSamplesLength = iLengthSamples;

                                // Converts milliseconds to samples as ms × rate ÷ 1000. For
                                // example, 500 ms at 44100 Hz gives 22050 samples.
                                pEffectParams.FadeInAudioSamplesLength = pImageCore.FadeInMs * pProject.AudioSampleRate / 1000;
                                pEffectParams.FadeOutAudioSamplesLength = pImageCore.FadeOutMs * pProject.AudioSampleRate / 1000;

                                pEffectParams.TransitionVideoEffectKind = TFBTransitionVideoEffectKindCore.CrossFade;

                                TFBMovieObjectCore pMovieObject = null;
                                if (!pProject.TopScene.InsertVideoEffect(pEffectParams, ref pMovieObject))
                                {
                                    BBLog.Error("pProject.TopScene.InsertVideoEffect error");
                                    bRetVal = false;
                                }
                                else
                                {
                                    // The effect is registered with the image's source depth after
                                    // the image itself. Because the manager places an equal key
                                    // before existing entries with that key, the effect takes the
                                    // image's depth and the image moves up by one.
                                    pDepthsManager.Insert(pMovieObject, pImageCore.Depth);
                                }
                            }
                            
                        }
                    }
                }


                BBLog.Info("Importing textboxes");
                // Text boxes use the same timing, corner and fade steps as images, but each is
                // exported as a single bitmap taken from its Left, Top, Width and Height.
                foreach (TTextBoxCore pTextBoxCore in aTextBoxes)
                {
                    Guid pGuid = Guid.NewGuid();
                    string sTempFilename = pGuid.ToString() + ".bmp";
                    string sTempAbsPath = Path.Combine(sMediaAbsFolder, sTempFilename);
                    // Simple text boxes, in the next loop, go through this same ExportTextBox
                    // call.
                    if (!FBRContainerCore.ExportTextBox(pTextBoxCore, sTempAbsPath))
                    {
                        BBLog.Error("Unable to export textbox '{0}", sTempAbsPath);
                        bRetVal = false;
                    }
                    else
                    {
                        string sRelativePath = Path.Combine(sMediaFolderRelativePath, sTempFilename);
                        BBLog.Info("sRelativePath '{0}'", sRelativePath);
                        TFBMovieObjectCore pNewMovieObject = null;

                        long iSampleIndex = (long)((double)pTextBoxCore.StartFrame * pProject.AudioSampleRate / pFBRContainerCore.FPS);
                        long iLengthSamples = (long)((double)pTextBoxCore.FramesLength * pProject.AudioSampleRate / pFBRContainerCore.FPS);
                        if (!pProject.TopScene.InsertImageFile(iSampleIndex, iLengthSamples, sRelativePath, ref pNewMovieObject))
                        {
                            BBLog.Error("Unable to insert image '{0}'", sTempFilename);
                            bRetVal = false;
                        }
                        else
                        {
                            // Text boxes are stacked in the same manager as images, so the depths
                            // recorded in the container decide how the two kinds interleave.
                            pDepthsManager.Insert(pNewMovieObject, pTextBoxCore.Depth);

                            pNewMovieObject.LeftTop = new System.Windows.Point(pTextBoxCore.Left, pTextBoxCore.Top);
                            pNewMovieObject.RightTop = new System.Windows.Point(pTextBoxCore.Left + pTextBoxCore.Width, pTextBoxCore.Top);
                            pNewMovieObject.RightBottom = new System.Windows.Point(pTextBoxCore.Left + pTextBoxCore.Width, pTextBoxCore.Top + pTextBoxCore.Height);
                            pNewMovieObject.LeftBottom = new System.Windows.Point(pTextBoxCore.Left, pTextBoxCore.Top + pTextBoxCore.Height);

                            // This fade is built exactly like the image fade: it spans the text
                            // box's whole sample range, with fade lengths converted from
                            // milliseconds.
                            if (pTextBoxCore.FadeInMs > 0 || pTextBoxCore.FadeOutMs > 0)
                            {
                                TTransitionVideoEffectParametersCore pEffectParams = new TTransitionVideoEffectParametersCore();

                                pEffectParams.PositionSceneAudioSampleIndex = iSampleIndex;
                                pEffectParams.SceneAudioSamplesLength = iLengthSamples;

                                pEffectParams.FadeInAudioSamplesLength = pTextBoxCore.FadeInMs * pProject.AudioSampleRate / 1000;
                                pEffectParams.FadeOutAudioSamplesLength = pTextBoxCore.FadeOutMs * pProject.AudioSampleRate / 1000;

                                pEffectParams.TransitionVideoEffectKind = TFBTransitionVideoEffectKindCore.CrossFade;

                                TFBMovieObjectCore pMovieObject = null;
                                if ( !pProject.TopScene.InsertVideoEffect(pEffectParams, ref pMovieObject) )
                                {
                                    BBLog.Error( "pProject.TopScene.InsertVideoEffect error" );
                                    bRetVal = false;
                                }
                                else
                                {
                                    pDepthsManager.Insert(pMovieObject, pTextBoxCore.Depth);
                                }
                            }                            
                        }
                    }
                }

                BBLog.Info("Importing simple textboxes");
                // This loop repeats the text-box path step for step, and its results go into the
                // same depth manager.
                foreach (TTextBoxCore pTextBoxCore in aSimpleTextBoxes)
                {
                    Guid pGuid = Guid.NewGuid();
                    string sTempFilename = pGuid.ToString() + ".bmp";
                    string sTempAbsPath = Path.Combine(sMediaAbsFolder, sTempFilename);
                    if (!FBRContainerCore.ExportTextBox(pTextBoxCore, sTempAbsPath))
                    {
                        BBLog.Error("Unable to export textbox '{0}", sTempAbsPath);
                        bRetVal = false;
                    }
                    else
                    {
                        string sRelativePath = Path.Combine(sMediaFolderRelativePath, sTempFilename);
                        BBLog.Info("sRelativePath '{0}'", sRelativePath);
                        TFBMovieObjectCore pNewMovieObject = null;

                        long iSampleIndex = (long)((double)pTextBoxCore.StartFrame * pProject.AudioSampleRate / pFBRContainerCore.FPS);
                        long iLengthSamples = (long)((double)pTextBoxCore.FramesLength * pProject.AudioSampleRate / pFBRContainerCore.FPS);
                        if (!pProject.TopScene.InsertImageFile(iSampleIndex, iLengthSamples, sRelativePath, ref pNewMovieObject))
                        {
                            BBLog.Error("Unable to insert image '{0}'", sTempFilename);
                            bRetVal = false;
                        }
                        else
                        {
                            pDepthsManager.Insert(pNewMovieObject, pTextBoxCore.Depth);

                            pNewMovieObject.LeftTop = new System.Windows.Point(pTextBoxCore.Left, pTextBoxCore.Top);
                            pNewMovieObject.RightTop = new System.Windows.Point(pTextBoxCore.Left + pTextBoxCore.Width, pTextBoxCore.Top);
                            pNewMovieObject.RightBottom = new System.Windows.Point(pTextBoxCore.Left + pTextBoxCore.Width, pTextBoxCore.Top + pTextBoxCore.Height);
                            pNewMovieObject.LeftBottom = new System.Windows.Point(pTextBoxCore.Left, pTextBoxCore.Top + pTextBoxCore.Height);

                            if (pTextBoxCore.FadeInMs > 0 || pTextBoxCore.FadeOutMs > 0)
                            {
                                TTransitionVideoEffectParametersCore pEffectParams = new TTransitionVideoEffectParametersCore();

                                pEffectParams.PositionSceneAudioSampleIndex = iSampleIndex;
                                pEffectParams.SceneAudioSamplesLength = iLengthSamples;

                                pEffectParams.FadeInAudioSamplesLength = pTextBoxCore.FadeInMs * pProject.AudioSampleRate / 1000;
                                pEffectParams.FadeOutAudioSamplesLength = pTextBoxCore.FadeOutMs * pProject.AudioSampleRate / 1000;

                                pEffectParams.TransitionVideoEffectKind = TFBTransitionVideoEffectKindCore.CrossFade;

                                TFBMovieObjectCore pMovieObject = null;
                                if (!pProject.TopScene.InsertVideoEffect(pEffectParams, ref pMovieObject))
                                {
                                    BBLog.Error("pProject.TopScene.InsertVideoEffect error");
                                    bRetVal = false;
                                }
                                else
                                {
                                    pDepthsManager.Insert(pMovieObject, pTextBoxCore.Depth);
                                }
                            }                            
                        }
                    }
                }

                BBLog.Info("Importing blurs");
                // Blurs involve no exported file. Each one is a video effect inserted directly and
                // confined to the blur's rectangle.
                foreach (TBlurCore pBlurCore in aBlurs)
                {
                    TFBMovieObjectCore pMovieObject = null;

                    // Frames are converted to samples exactly as for images, using the project's
                    // sample rate and the container's frame rate.
                    long iSampleIndex = (long)((double)pBlurCore.StartFrame * pProject.AudioSampleRate / pFBRContainerCore.FPS);
                    long iLengthSamples = (long)((double)pBlurCore.FramesLength * pProject.AudioSampleRate / pFBRContainerCore.FPS);

                    TBlurEffectParametersCore pTBlurEffectParametersCoreParams = new TBlurEffectParametersCore();
                    pTBlurEffectParametersCoreParams.PositionSceneAudioSampleIndex = iSampleIndex;
                    pTBlurEffectParametersCoreParams.SceneAudioSamplesLength = iLengthSamples;

                    // Every blur gets these same fixed settings, whatever the recording contains.
                    pTBlurEffectParametersCoreParams.BoxStrength_1_16 = 8;
                    pTBlurEffectParametersCoreParams.BlurAlgorithm = TBlurAlgorithmCore.Gaussian;
                    pTBlurEffectParametersCoreParams.GaussianBlurKernelSize = 15;
                    pTBlurEffectParametersCoreParams.GaussianBlurTwoPasses = true;
                    pTBlurEffectParametersCoreParams.NumberOfTimes = 2;
                    // The sigma is one third of the kernel size, so a kernel of 15 gives a sigma
                    // of 5.0.
                    pTBlurEffectParametersCoreParams.GaussianBlurSigma = (float)pTBlurEffectParametersCoreParams.GaussianBlurKernelSize / 3.0f;

                    // Unlike the other overlays, the rectangle is set only after the insert,
                    // because there is no image file to size beforehand.
                    if (!pProject.TopScene.InsertVideoEffect(pTBlurEffectParametersCoreParams, ref pMovieObject))
                    {
                        BBLog.Error("Unable to insert blur object");
                        bRetVal = false;
                    }
                    else
                    {
                        // Blurs are stacked by source depth in the same manager as images and text
                        // boxes.
                        pDepthsManager.Insert(pMovieObject, pBlurCore.Depth);

                        pMovieObject.LeftTop = new System.Windows.Point(pBlurCore.Left, pBlurCore.Top);
                        pMovieObject.RightTop = new System.Windows.Point(pBlurCore.Left + pBlurCore.Width, pBlurCore.Top);
                        pMovieObject.RightBottom = new System.Windows.Point(pBlurCore.Left + pBlurCore.Width, pBlurCore.Top + pBlurCore.Height);
                        pMovieObject.LeftBottom = new System.Windows.Point(pBlurCore.Left, pBlurCore.Top + pBlurCore.Height);
                    }
                }

                BBLog.Info("Importing highlights");
                // Highlights
                foreach (THighlightCore pHighlightCore in aHighlights)
                {
                    // Highlights are exported through ExportHighlight into a bitmap, then follow
                    // the same image path with fades. The failure message below reuses the
                    // text-box wording.
                    Guid pGuid = Guid.NewGuid();
                    string sTempFilename = pGuid.ToString() + ".bmp";
                    string sTempAbsPath = Path.Combine(sMediaAbsFolder, sTempFilename);
                    // A failed export skips only this highlight; the import goes on with the next
                    // one.
                    if (!FBRContainerCore.ExportHighlight(pHighlightCore, sTempAbsPath))
                    {
                        BBLog.Error("Unable to export textbox '{0}", sTempAbsPath);
                        bRetVal = false;
                    }
                    else
                    {
                        string sRelativePath = Path.Combine(sMediaFolderRelativePath, sTempFilename);
                        BBLog.Info("sRelativePath '{0}'", sRelativePath);
                        TFBMovieObjectCore pNewMovieObject = null;

                        long iSampleIndex = (long)((double)pHighlightCore.StartFrame * pProject.AudioSampleRate / pFBRContainerCore.FPS);
                        long iLengthSamples = (long)((double)pHighlightCore.FramesLength * pProject.AudioSampleRate / pFBRContainerCore.FPS);
                        if (!pProject.TopScene.InsertImageFile(iSampleIndex, iLengthSamples, sRelativePath, ref pNewMovieObject))
                        {
                            BBLog.Error("Unable to insert image '{0}'", sTempFilename);
                            bRetVal = false;
                        }
                        else
                        {
                            pDepthsManager.Insert(pNewMovieObject, pHighlightCore.Depth);

                            pNewMovieObject.LeftTop = new System.Windows.Point(pHighlightCore.Left, pHighlightCore.Top);
                            pNewMovieObject.RightTop = new System.Windows.Point(pHighlightCore.Left + pHighlightCore.Width, pHighlightCore.Top);
                            pNewMovieObject.RightBottom = new System.Windows.Point(pHighlightCore.Left + pHighlightCore.Width, pHighlightCore.Top + pHighlightCore.Height);
                            pNewMovieObject.LeftBottom = new System.Windows.Point(pHighlightCore.Left, pHighlightCore.Top + pHighlightCore.Height);

                            if (pHighlightCore.FadeInMs > 0 || pHighlightCore.FadeOutMs > 0)
                            {
                                TTransitionVideoEffectParametersCore pEffectParams = new TTransitionVideoEffectParametersCore();

                                pEffectParams.PositionSceneAudioSampleIndex = iSampleIndex;
                                pEffectParams.SceneAudioSamplesLength = iLengthSamples;

                                pEffectParams.FadeInAudioSamplesLength = pHighlightCore.FadeInMs * pProject.AudioSampleRate / 1000;
                                pEffectParams.FadeOutAudioSamplesLength = pHighlightCore.FadeOutMs * pProject.AudioSampleRate / 1000;

                                pEffectParams.TransitionVideoEffectKind = TFBTransitionVideoEffectKindCore.CrossFade;

                                TFBMovieObjectCore pMovieObject = null;
                                if (!pProject.TopScene.InsertVideoEffect(pEffectParams, ref pMovieObject))
                                {
                                    BBLog.Error("pProject.TopScene.InsertVideoEffect error");
                                    bRetVal = false;
                                }
                                else
                                {
                                    pDepthsManager.Insert(pMovieObject, pHighlightCore.Depth);
                                }
                            }
                            
                        }
                    }
                }

                // Transitions
                BBLog.Info("Importing transitions");
                // Transitions do not use a source depth. Each one gets manager keys starting at
                // 10000, so they sort after every entry with a smaller key. The counter moves on
                // by 10 only after a transition's effect has been inserted.
                int iTransitionDepthStart = 10000;
                foreach (TTransitionCore pTransitionCore in aTransitions)
                {
                    Guid pGuid;
                    pGuid = Guid.NewGuid();
                    string sTempAbsPathLeftFilename = pGuid.ToString() + ".bmp";
                    pGuid = Guid.NewGuid();
                    string sTempAbsPathRightFilename = pGuid.ToString() + ".bmp";

                    string sTempAbsPathLeft = Path.Combine(sMediaAbsFolder, sTempAbsPathLeftFilename);
                    string sTempAbsPathRight = Path.Combine(sMediaAbsFolder, sTempAbsPathRightFilename);
                    // Every transition produces two bitmaps, a left one and a right one, which are
                    // inserted as two separate image objects.
                    if (!FBRContainerCore.ExportTransition(pTransitionCore, sTempAbsPathLeft, sTempAbsPathRight))
                    {
                        BBLog.Error("Unable to export textbox '{0}' '{1}'", sTempAbsPathLeft, sTempAbsPathRight);
                        bRetVal = false;
                    }
                    else
                    {
                        string sRelativePathLeft = Path.Combine(sMediaFolderRelativePath, sTempAbsPathLeftFilename);
                        BBLog.Info("sRelativePathLeft '{0}'", sRelativePathLeft);

                        string sRelativePathRight = Path.Combine(sMediaFolderRelativePath, sTempAbsPathRightFilename);
                        BBLog.Info("sRelativePathRight '{0}'", sRelativePathRight);

                        TFBMovieObjectCore pNewMovieObjectLeft = null;
                        TFBMovieObjectCore pNewMovieObjectRight = null;

                        // This is the full transition range in samples. The effect always spans
                        // this range, while the two images may each cover only part of it.
                        long iSampleIndex = (long)((double)pTransitionCore.StartFrame * pProject.AudioSampleRate / pFBRContainerCore.FPS);
                        long iLengthSamples = (long)((double)pTransitionCore.FramesLength * pProject.AudioSampleRate / pFBRContainerCore.FPS);

                        long iSampleLeftIndex, iLengthLeftSamples, iSampleRightIndex, iLengthRightSamples;

                        // Decides how the two images share the transition range. The default
                        // branch is written first but still applies to every type other than
                        // CrossFade.
                        switch(pTransitionCore.TransitionType)
                        {
                            default:
                            // Fade through black or Direct Cut
                        {
                            // Splits the range with integer halves, giving the odd sample to the
                            // right image. For example, 44101 samples gives 22050 to the left
                            // image and 22051 to the right, with the right image starting 22050
                            // samples in.
                            long iLeftFade = iLengthSamples / 2;
                            long iRightFade = iLengthSamples - iLeftFade;

                            iSampleLeftIndex = iSampleIndex;
                            iLengthLeftSamples = iLeftFade;

                            iSampleRightIndex = iSampleIndex + iLeftFade;
                            iLengthRightSamples = iRightFade;
                        }
                            break;

                            // In a cross-fade, both images cover the whole range, so both are on
                            // screen for the entire effect.
                            case TTransitionTypeCore.CrossFade:
                        {
                            iSampleLeftIndex = iSampleIndex;
                            iLengthLeftSamples = iLengthSamples;

                            iSampleRightIndex = iSampleIndex;
                            iLengthRightSamples = iLengthSamples;
                        }
                            break;
                        }

                        // The right image is inserted only if the left one succeeded. A failure
                        // leaves the transition without an effect and does not advance the depth
                        // counter.
                        if (!pProject.TopScene.InsertImageFile(iSampleLeftIndex, iLengthLeftSamples, sRelativePathLeft, ref pNewMovieObjectLeft))
                        {
                            BBLog.Error("Unable to insert image '{0}'", sTempAbsPathLeftFilename);
                            bRetVal = false;
                        }
                        else if (!pProject.TopScene.InsertImageFile(iSampleRightIndex, iLengthRightSamples, sRelativePathRight, ref pNewMovieObjectRight))
                        {
                            BBLog.Error("Unable to insert image '{0}'", sTempAbsPathRightFilename);
                            bRetVal = false;
                        }
                        else
                        {
                            // This switch repeats the type test from the timing switch: CrossFade
                            // on one side, every other type on the other.
                            switch (pTransitionCore.TransitionType)
                            {
                                case TTransitionTypeCore.CrossFade:
                                {
                                    // The left image gets key T and the right image gets key T+1,
                                    // so the right image is stacked above the left one.
                                    pDepthsManager.Insert(pNewMovieObjectLeft, iTransitionDepthStart);
                                    pNewMovieObjectLeft.LeftTop = new System.Windows.Point(pTransitionCore.Left, pTransitionCore.Top);
                                    pNewMovieObjectLeft.RightTop = new System.Windows.Point(pTransitionCore.Left + pTransitionCore.LeftWidth, pTransitionCore.Top);
                                    pNewMovieObjectLeft.RightBottom = new System.Windows.Point(pTransitionCore.Left + pTransitionCore.LeftWidth, pTransitionCore.Top + pTransitionCore.LeftHeight);
                                    pNewMovieObjectLeft.LeftBottom = new System.Windows.Point(pTransitionCore.Left, pTransitionCore.Top + pTransitionCore.LeftHeight);

                                    // The right rectangle uses the same Left and Top as the left
                                    // rectangle but its own width and height.
                                    pDepthsManager.Insert(pNewMovieObjectRight, iTransitionDepthStart + 1);
                                    pNewMovieObjectRight.LeftTop = new System.Windows.Point(pTransitionCore.Left, pTransitionCore.Top);
                                    pNewMovieObjectRight.RightTop = new System.Windows.Point(pTransitionCore.Left + pTransitionCore.RightWidth, pTransitionCore.Top);
                                    pNewMovieObjectRight.RightBottom = new System.Windows.Point(pTransitionCore.Left + pTransitionCore.RightWidth, pTransitionCore.Top + pTransitionCore.RightHeight);
                                    pNewMovieObjectRight.LeftBottom = new System.Windows.Point(pTransitionCore.Left, pTransitionCore.Top + pTransitionCore.RightHeight);

                                    TTransitionVideoEffectParametersCore pEffectParams = new TTransitionVideoEffectParametersCore();

                                    pEffectParams.PositionSceneAudioSampleIndex = iSampleIndex;
                                    pEffectParams.SceneAudioSamplesLength = iLengthSamples;

                                    // A cross-fade fades in across the whole range and has no
                                    // fade-out.
                                    pEffectParams.FadeInAudioSamplesLength = iLengthSamples;
                                    pEffectParams.FadeOutAudioSamplesLength = 0;

                                    pEffectParams.TransitionVideoEffectKind = TFBTransitionVideoEffectKindCore.CrossFade;

                                    TFBMovieObjectCore pMovieObject = null;
                                    if (!pProject.TopScene.InsertVideoEffect(pEffectParams, ref pMovieObject))
                                    {
                                        BBLog.Error("pProject.TopScene.InsertVideoEffect error");
                                        bRetVal = false;
                                    }
                                    else
                                    {
                                        // The effect shares key T+1 with the right image, so it
                                        // takes the right image's depth and pushes that image up
                                        // one level. This leaves the effect between the two
                                        // images.
                                        pDepthsManager.Insert(pMovieObject, iTransitionDepthStart + 1);
                                        // The step of 10 keeps each later transition's keys above
                                        // those of the current one.
                                        iTransitionDepthStart += 10;
                                    }
                                }
                                break;

                                default:
                                {
                                    // The left and right images are placed and stacked exactly as
                                    // in the cross-fade branch, with keys T and T+1.
                                    pDepthsManager.Insert(pNewMovieObjectLeft, iTransitionDepthStart);
                                    pNewMovieObjectLeft.LeftTop = new System.Windows.Point(pTransitionCore.Left, pTransitionCore.Top);
                                    pNewMovieObjectLeft.RightTop = new System.Windows.Point(pTransitionCore.Left + pTransitionCore.LeftWidth, pTransitionCore.Top);
                                    pNewMovieObjectLeft.RightBottom = new System.Windows.Point(pTransitionCore.Left + pTransitionCore.LeftWidth, pTransitionCore.Top + pTransitionCore.LeftHeight);
                                    pNewMovieObjectLeft.LeftBottom = new System.Windows.Point(pTransitionCore.Left, pTransitionCore.Top + pTransitionCore.LeftHeight);

                                    pDepthsManager.Insert(pNewMovieObjectRight, iTransitionDepthStart + 1);
                                    pNewMovieObjectRight.LeftTop = new System.Windows.Point(pTransitionCore.Left, pTransitionCore.Top);
                                    pNewMovieObjectRight.RightTop = new System.Windows.Point(pTransitionCore.Left + pTransitionCore.RightWidth, pTransitionCore.Top);
                                    pNewMovieObjectRight.RightBottom = new System.Windows.Point(pTransitionCore.Left + pTransitionCore.RightWidth, pTransitionCore.Top + pTransitionCore.RightHeight);
                                    pNewMovieObjectRight.LeftBottom = new System.Windows.Point(pTransitionCore.Left, pTransitionCore.Top + pTransitionCore.RightHeight );

                                    TTransitionVideoEffectParametersCore pEffectParams = new TTransitionVideoEffectParametersCore();

                                    pEffectParams.PositionSceneAudioSampleIndex = iSampleIndex;
                                    pEffectParams.SceneAudioSamplesLength = iLengthSamples;

                                    // The fade-in and fade-out lengths equal the two halves
                                    // computed earlier, so together they cover the whole range.
                                    pEffectParams.FadeInAudioSamplesLength = iLengthLeftSamples;
                                    pEffectParams.FadeOutAudioSamplesLength = iLengthRightSamples;

                                    // Every type other than CrossFade ends up in this branch and
                                    // uses this effect kind.
                                    pEffectParams.TransitionVideoEffectKind = TFBTransitionVideoEffectKindCore.FBTransitionVideoEffectKindFadeColorSysColorCore;

                                    // The through color is the only setting that differs between
                                    // FadeBlack and the remaining types.
                                    switch (pTransitionCore.TransitionType)
                                    {
                                        // fade through black
                                        case TTransitionTypeCore.FadeBlack:
                                        {                                            
                                            pEffectParams.ThroughColorBGRA = 0xFF000000U;
                                        }
                                        break;

                                        default:
                                        // fade through white
                                        pEffectParams.ThroughColorBGRA = 0xFFFFFFFFU;
                                        break;
                                    }                                                                        

                                    TFBMovieObjectCore pMovieObject = null;
                                    if (!pProject.TopScene.InsertVideoEffect(pEffectParams, ref pMovieObject))
                                    {
                                        BBLog.Error("pProject.TopScene.InsertVideoEffect error");
                                        bRetVal = false;
                                    }
                                    else
                                    {
                                        // The effect is inserted with key T+1, which places it
                                        // between the left and right images, as in the cross-fade
                                        // branch.
                                        pDepthsManager.Insert(pMovieObject, iTransitionDepthStart + 1);
                                        iTransitionDepthStart += 10;
                                    }
                                }
                                break;                                
                            }

                        }                                                
                    }
                }                

                // Reaching this point means nothing threw. The value is false if any single
                // element failed to export or insert.
                return bRetVal;
            }
        }

        /// <summary>
        /// Turns a track's recorded clips into segments of its movie object. The method stretches
        /// the given segment across the whole scene, splits it at each clip start, and then marks
        /// every segment without a clip as Empty. Each segment that has a clip gets that clip's
        /// duration and source sample offset. A failed split stops the splitting, but the Empty and
        /// length steps still run for the segments made so far.
        /// </summary>
        private bool SetupSegmentsFromClips(TFBProjectCore pProject, TFBMovieObjectCore pMovieObject, TFBMovieObjectSegment pCurrentSegment, TClipCore[] pClips)
        {
            using (new AutoLog())
            {
                bool bRetVal = true;

                // The segment's length is the scene's sample count, which can differ from the
                // project's own sample count that Import checked earlier.
                BBLog.Info("Set the segment start to 0 and the length to {0}", pProject.TopScene.AudioSamplesNumber);
                
                // Start at 0 and the length of the empty track is the length of the final movie
                pCurrentSegment.SetStartAndLength(0, pProject.TopScene.AudioSamplesNumber);

                // Maps a segment id to the clip that segment plays. Writing through the indexer
                // means that if two clips resolve to the same id, the later clip replaces the
                // earlier one.
                Dictionary<int, TClipCore> pListOfValids = new Dictionary<int, TClipCore>();
                foreach (TClipCore pClipCore in pClips)
                {
                    // We need this to split the current video
                    long lSplitAtSceneAudioSample = pClipCore.i64StartTimestampIncludingMs * pProject.TopScene.AudioSampleRate / 1000;

                    // A clip starting at or after the end of the scene is skipped with a warning.
                    // For example, a clip starting at 40000 ms in a 30-second scene at 44100 Hz
                    // would split at sample 1764000, which is past the end.
                    if ( lSplitAtSceneAudioSample >= pProject.TopScene.AudioSamplesNumber )
                    {
                        BBLog.Warning("lSplitAtSceneAudioSample {0} >= pProject.TopScene.AudioSamplesNumber {1}", lSplitAtSceneAudioSample, pProject.TopScene.AudioSamplesNumber);
                        continue;
                    }

                    BBLog.Info("Split current segment id {0} at {1} for clip {2}-{3}-{4}", pCurrentSegment.Id, lSplitAtSceneAudioSample, pClipCore.i64StartTimestampIncludingMs, pClipCore.i64EndTimestampIncludingMs, pClipCore.i64StartSampleIndex);

                    // We must remember the new segment so we can setup its values later
                    int iNewId = -1;

                    // A clip starting at sample 0 reuses the current segment, because there is
                    // nothing before it to split off.
                    if ( lSplitAtSceneAudioSample == 0 )
                    {
                        // With no split, the current segment itself becomes the clip's segment. A
                        // second clip starting at 0 would therefore replace the first one in the
                        // map.
                        iNewId = pCurrentSegment.Id;
                    }
                    else
                    if ( !pCurrentSegment.Split( lSplitAtSceneAudioSample, ref iNewId, true ) )
                    {
                        // Leaving the loop here keeps the segments created so far. Those segments
                        // are still processed by the Empty and length steps below.
                        BBLog.Error("pSegment.Split at {0} error", lSplitAtSceneAudioSample);
                        bRetVal = false;
                        break;
                    }

                    BBLog.Info("New segment id {0}", iNewId);

                    // Records the segment created by the split, not the part before it. For
                    // example, a clip starting at 2000 ms at 44100 Hz splits at sample 88200, so
                    // the part before that sample is left out and later marked Empty.
                    pListOfValids[iNewId] = pClipCore;

                    // We need to set this segment valid for these clips

                    pCurrentSegment = pMovieObject.Segments.GetById(iNewId);

                    // Each segment produced by a split is given the object's depth, which Import
                    // set just before calling this method.
                    pCurrentSegment.Depth = pMovieObject.Depth;
                }

                // Any segment not linked to a clip is hidden, which covers the part before the
                // first clip.
                foreach (TFBMovieObjectSegment pMovieObjectSegment in pMovieObject.Segments)
                {
                    if (!pListOfValids.ContainsKey(pMovieObjectSegment.Id))
                    {
                        BBLog.Info("Set Empty flag for segment id {0}", pMovieObjectSegment.Id);
                        pMovieObjectSegment.Empty = true;
                    }
                }

                // Each clip segment keeps its current start, gets the clip's duration as its
                // length, and gets its source offset.
                foreach ( var pItr in pListOfValids )
                {
                    BBLog.Info("Setup length and start sample for segment id {0}", pItr.Key);
                    TFBMovieObjectSegment pSegment = pMovieObject.Segments.GetById(pItr.Key);

                    TClipCore pClipCore = pItr.Value;
                    // The length is the duration in milliseconds converted to samples. For
                    // example, a clip from 2000 to 5000 ms at 44100 Hz gives 3000 × 44100 ÷ 1000 =
                    // 132300 samples.
                    long lRelativeSceneSampleToSet = (pClipCore.i64EndTimestampIncludingMs - pClipCore.i64StartTimestampIncludingMs) * pProject.TopScene.AudioSampleRate / 1000;
                    BBLog.Info("Current segment length {0} should be changed to {1}", pSegment.LengthSceneAudioSamples, lRelativeSceneSampleToSet);

                    // The start comes from the segment's own FromSceneAudioSample, so only the
                    // length changes here.
                    pSegment.SetStartAndLength( pSegment.FromSceneAudioSample, lRelativeSceneSampleToSet );
                    // Setup the offset
                    pSegment.StartObjectSampleIndex = pClipCore.i64StartSampleIndex;
                }
                // Returns false only when a split failed. Skipped late clips produce a warning but
                // do not change the result.
                return bRetVal;
            }
        }

        /// <summary>
        /// Answers directly from the container class, so no helper instance or open container is
        /// needed to read the recording mode.
        /// </summary>
        public static TFBRRecordingModeCore GetFBRRecordingMode( string sFBRFilename )
        {
            using( new AutoLog() )
            {
                return TFBRContainerCore.GetFBRRecordingMode(sFBRFilename);
            }
        }

        /// <summary>
        /// Pairs a movie object with the depth key it was inserted with. TDepthsManager keeps its
        /// list sorted by this key.
        /// </summary>
        private class TMovieObjectDepths
        {
            internal TFBMovieObjectCore pMovieObject;
            /// <summary>
            /// The constructor always overwrites this -1 default.
            /// </summary>
            internal int iOldDepth = -1;

            internal TMovieObjectDepths( TFBMovieObjectCore pMovieObject, int iOldDepth )
            {
                this.pMovieObject = pMovieObject;
                this.iOldDepth = iOldDepth;
            }
        }

        /// <summary>
        /// Gives overlay objects consecutive depths that follow the order of their source depth
        /// keys. Depths start at the base value and have no gaps: after n inserts, the objects hold
        /// depths base to base + n − 1, in list order.
        /// </summary>
        private class TDepthsManager
        {
            /// <summary>
            /// The depth given to the first object inserted. Every later depth is derived from
            /// depths already assigned.
            /// </summary>
            private int iBaseDepth;
            /// <summary>
            /// Kept sorted by iOldDepth in ascending order. The movie objects' depths increase by
            /// one along the list.
            /// </summary>
            private List<TMovieObjectDepths> pListMovieObjects = new List<TMovieObjectDepths>();
            
            internal TDepthsManager(int iBaseDepth)
            {
                using (new AutoLog())
                {
                    this.iBaseDepth = iBaseDepth;
                }
            }

            /// <summary>
            /// Places the object before the first entry whose key is greater than or equal to its
            /// own. It takes that entry's depth and shifts that entry and everything after it up by
            /// one. For example, with base 1000: key 5 gets 1000; then key 3 gets 1000 and the
            /// first object moves to 1001; then another key 5 takes 1001 and pushes the first key-5
            /// object to 1002.
            /// </summary>
            internal void Insert(TFBMovieObjectCore pMovieObject, int iDepth)
            {
                // Ends up as the list count when the new key is greater than every key in the
                // list, which makes this an append.
                int iInsertBefore = 0;
                for ( int i = 0; i < pListMovieObjects.Count; i++ )
                {
                    if ( iDepth <= pListMovieObjects[i].iOldDepth ) break;
                    iInsertBefore++;
                }

                // For an append, the new depth is one above the current last entry.
                if (pListMovieObjects.Count > 0 && iInsertBefore >= pListMovieObjects.Count)
                {
                    pMovieObject.Depth = pListMovieObjects.Last().pMovieObject.Depth + 1;
                }
                else if (pListMovieObjects.Count > 0)
                {
                    // Inserting into the middle takes the depth of the entry being displaced. The
                    // loop below then moves that entry and all later ones up by one.
                    pMovieObject.Depth = pListMovieObjects[iInsertBefore].pMovieObject.Depth;
                }
                else
                {
                    // With the list still empty, the first object starts at the base depth.
                    pMovieObject.Depth = iBaseDepth;
                }

                // Does nothing for an append or an empty list, because the start index already
                // equals the count.
                for ( int i = iInsertBefore; i < pListMovieObjects.Count; i++ )
                {
                    pListMovieObjects[i].pMovieObject.Depth = pListMovieObjects[i].pMovieObject.Depth + 1;
                }

                // Stores the caller's source key, not the assigned depth, so later inserts are
                // compared against the original keys.
                pListMovieObjects.Insert(iInsertBefore, new TMovieObjectDepths( pMovieObject, iDepth ) );
            }
        }
    }
}
