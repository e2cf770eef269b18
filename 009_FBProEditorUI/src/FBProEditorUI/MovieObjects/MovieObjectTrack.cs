/*
 * Keeps the movie objects that share one timeline track and tells the owning manager about every
 * add and remove. It answers time questions about them: which objects cover a time or range, which
 * objects are neighbours, and where the gaps are. It also works out where a dragged object may
 * land and how far it can be moved or trimmed, taking the limits from the neighbouring objects and
 * from the object's media. The track's position comes from the manager, and index 0 is the top
 * track.
 */
using PrideVex;
using BBLogLibraryCore;
using FBEditorCore;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System;

namespace FBProEditorUI.MovieObjects
{
    public class MovieObjectTrack
    {
        /// <summary>
        /// Owning manager; it gives the track its index and the track count, receives add and
        /// remove notices, and converts samples to times through EditorCore.
        /// </summary>
        protected MOManager moManager;
        /// <summary>
        /// Objects stay in the order they were added, not in time order, so every query below
        /// filters and picks by time instead of relying on list position.
        /// </summary>
        protected List<MovieObject> _Objects { get; private set; } = new List<MovieObject>();

        public IEnumerable<MovieObject> Objects
        {
            get { return _Objects; }
        }

        public int ObjectsCount
        {
            get { return _Objects.Count; }
        }

        public int Index
        {
            get { return moManager.GetTrackIndex(this); }
        }

        public bool IsTopDepth
        {
            get { return Index == 0; }
        }

        public bool IsBottomDepth
        {
            get { return Index == moManager.TracksCount - 1; }
        }

        /// <summary>
        /// An empty track reports None, and a track holding any video object reports Video.
        /// Otherwise the track takes the type of the object added first.
        /// </summary>
        public TFBMovieObjectType MOType
        {
            get
            {
                if (ObjectsCount == 0)
                    return TFBMovieObjectType.None;

                if (_Objects.Any(x => x.MOType == TFBMovieObjectType.Video))
                    return TFBMovieObjectType.Video;

                return _Objects.First().MOType;
            }
        }

        public MovieObjectTrack(MOManager moManager)
        {
            this.moManager = moManager;
        }

        public override string ToString()
        {
            return string.Format("{0}: index: {1}, ObjectsCount: {2}", GetType().Name, Index, ObjectsCount);
        }

        /// <summary>
        /// Contains rejects duplicates: adding an object that is already here returns false and
        /// sends no notification.
        /// </summary>
        public bool AddObject(MovieObject obj)
        {
            if (!_Objects.Contains(obj))
            {
                _Objects.Add(obj);
                moManager.TrackChanged(this, obj, true);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The manager is told only when something was actually removed, so removing an object that
        /// is not here is a silent no-op.
        /// </summary>
        public bool RemoveObject(MovieObject obj)
        {
            var res = _Objects.Remove(obj);
            if (res)
                moManager.TrackChanged(this, obj, false);
            return res;
        }

        /// <summary>
        /// The interval is half-open, [StartTime, EndTime): an object that ends exactly at time is
        /// excluded, and one that starts at time is included.
        /// </summary>
        public IEnumerable<MovieObject> GetObjectsByTime(double time)
        {
            return _Objects.Where(x => x.StartTime <= time && time < x.EndTime);
        }

        /// <summary>
        /// This is an overlap test that ignores objects which only touch the range. For example, an
        /// object at 2–5 and a range of 5–8 give max 5 &lt; min 5, which is false.
        /// </summary>
        public IEnumerable<MovieObject> GetObjectsByTimeRange(double startTime, double endTime)
        {
            return _Objects.Where(x => Math.Max(x.StartTime, startTime) < Math.Min(x.EndTime, endTime));
        }

        /// <summary>
        /// Neighbours are ordered by StartSample with strict comparison, so an object starting on
        /// the same sample as obj is never its next or previous object; ignoreObj is skipped.
        /// </summary>
        public MovieObject GetNextObject(MovieObject obj, MovieObject ignoreObj = null)
        {
            return _Objects.Where(x => x != ignoreObj && x.StartSample > obj.StartSample).MinBy(x => x.StartSample);
        }
        public MovieObject GetNextObject(double time)
        {
            return _Objects.Where(x => x.StartTime > time).MinBy(x => x.StartTime);
        }

        public MovieObject GetPrevObject(MovieObject obj, MovieObject ignoreObj = null)
        {
            return _Objects.Where(x => x != ignoreObj && x.StartSample < obj.StartSample).MaxBy(x => x.StartSample);
        }
        /// <summary>
        /// Only objects that end at or before time qualify, and among them the one with the latest
        /// start wins, not the one with the latest end.
        /// </summary>
        public MovieObject GetPrevObject(double time)
        {
            return _Objects.Where(x => x.EndTime <= time).MaxBy(x => x.StartTime);
        }

        /// <summary>
        /// Returns true only when time falls in a gap that has an object after it. endTime is the
        /// start of the nearest later object, and startTime is the largest end among objects
        /// starting before time, or 0 if there are none. For example, with objects at 0–2 and 5–7,
        /// time 3 gives true, 2 and 5, while time 8 gives false because no later object exists and
        /// the default 0 becomes endTime.
        /// </summary>
        public bool HasEmptySpace(double time, out double startTime, out double endTime)
        {
            startTime = endTime = 0;
            var res = !_Objects.Any(x => x.StartTime <= time && time < x.EndTime);
            if (res)
            {
                endTime = _Objects.Where(x => x.StartTime > time).Select(x => x.StartTime).DefaultIfEmpty().Min();
                if (endTime == 0)
                    res = false;
                else
                    startTime = _Objects.Where(x => x.StartTime < time).Select(x => x.EndTime).DefaultIfEmpty().Max();
            }
            return res;
        }

        /// <summary>
        /// Returns an adjusted start for obj, given its duration and a requested pos; obj itself
        /// never counts as an obstacle. If pos falls inside an object that starts earlier, the
        /// result snaps to that object's end without checking what follows. Otherwise, if the span
        /// overlaps an object, obj is placed to end where that object starts, and if it then
        /// collides on the left it moves to the end of that collision. For example, with object A
        /// at 10–20, pos 8 and duration 5, the span 8–13 hits A, so pos becomes 5, and 5–10 only
        /// touches A, so 5 is kept.
        /// </summary>
        public double FindPlaceToMove(MovieObject obj, double pos, double duration)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter pos: {0}, duration: {1}", pos, duration);

            //find prev object in track
            var intersectsWithTarget = GetObjectsByTime(pos).Where(x => x != obj && x.StartTime < pos).OrderBy(x => x.StartTime).FirstOrDefault();
            if (intersectsWithTarget != null)
            {
                pos = intersectsWithTarget.EndTime;
                BBLog.Info(MethodBase.GetCurrentMethod(), "Found object at pos, update pos to {0}", pos);
            }
            else
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "There's no other objects at pos");

                intersectsWithTarget = GetObjectsByTimeRange(pos, pos + duration).Where(x => x != obj).OrderBy(x => x.StartTime).FirstOrDefault();
                if (intersectsWithTarget != null)
                {
                    pos = intersectsWithTarget.StartTime - duration;
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Found object that intersects with target, place target object prior to it at {0}", pos);

                    //check object to the left
                    var intersectsWithIntersection = GetObjectsByTimeRange(pos, pos + duration).Where(x => x != obj).OrderBy(x => x.StartTime).LastOrDefault();
                    if (intersectsWithIntersection != null)
                    {
                        pos = intersectsWithIntersection.EndTime;
                        BBLog.Info(MethodBase.GetCurrentMethod(), "After moving target left we found another intersection at left, move target to intersection object's end: {0}", pos);
                    }
                    // Placing the object before an obstacle subtracts duration, which can go below
                    // zero, so the start is clamped to the timeline origin.
                    pos = Math.Max(pos, 0);
                }
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", pos);
            return pos;
        }

        /// <summary>
        /// Outputs the span obj can occupy: left is bounded by the sibling that starts earlier and
        /// ends latest, and right by the nearest sibling that starts at or after obj's end. Both
        /// start from obj's own limit times. leftLimit starts equal to right. Unless
        /// ignoreMediaLimits is set, each bound is narrowed further by the media limits from the
        /// static overload, and only then does minDuration become non-zero.
        /// </summary>
        public void GetObjectMovementEdges(MovieObject obj, out double left, out double leftLimit, out double right, out double minDuration, bool ignoreMediaLimits = false)
        {
            //default edges at track
            left = obj.LeftLimitTime;
            right = obj.RightLimitTime;
            minDuration = 0;

            //find prev sibling in track
            var prevTargetInTrack = _Objects.Where(x => x != obj && x.StartTime < obj.StartTime).MaxBy(x => x.EndTime);
            if (prevTargetInTrack != null)
                left = prevTargetInTrack.EndTime;

            //find next sibling in track
            var nextTargetInTrack = _Objects.Where(x => x != obj && x.StartTime >= obj.EndTime).MinBy(x => x.StartTime);
            if (nextTargetInTrack != null)
                right = nextTargetInTrack.StartTime;

            leftLimit = right;

            if (!ignoreMediaLimits)
            {
                double leftMediaLimitsTime, leftMediaLimitsTimeLimit, rightMediaLimitsTime;
                GetObjectMovementEdges(moManager, obj, out leftMediaLimitsTime, out leftMediaLimitsTimeLimit, out rightMediaLimitsTime, out minDuration);

                left = Math.Max(left, leftMediaLimitsTime);
                right = Math.Min(right, rightMediaLimitsTime);
                leftLimit = Math.Min(leftLimit, leftMediaLimitsTimeLimit);
            }
        }

        /// <summary>
        /// Converts the media window, given in samples by GetMediaLimits, into times and clips it
        /// to obj's own limit times. left is the later of the media start and LeftLimitTime,
        /// leftLimit is the earlier of the time of the last media sample and RightLimitTime, and
        /// right is the earlier of the media end and RightLimitTime.
        /// </summary>
        public static void GetObjectMovementEdges(MOManager moManager, MovieObject obj, out double left, out double leftLimit, out double right, out double minDuration)
        {
            long mediaFrom;
            long mediaLength;
            obj.GetMediaLimits(out mediaFrom, out mediaLength, out minDuration);

            long mediaTo = mediaFrom + mediaLength;
            // Looped media has no end, so only RightLimitTime bounds right; leftLimit still uses
            // the real last sample.
            if (obj.MOBase.Loop)
                mediaTo = long.MaxValue;

            left = Math.Max(moManager.EditorCore.GetSampleTime(mediaFrom), obj.LeftLimitTime);
            leftLimit = Math.Min(moManager.EditorCore.GetSampleTime(mediaFrom + mediaLength - 1), obj.RightLimitTime);
            right = Math.Min(moManager.EditorCore.GetSampleTime(mediaTo), obj.RightLimitTime);
        }
    }
}
