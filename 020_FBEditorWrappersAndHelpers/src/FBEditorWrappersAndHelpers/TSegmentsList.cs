/*
 * Holds the TSegment objects of one segment type, tied to one TSegmentsManager, and passes the
 * list operations through to an inner list while adding state save and restore. GetState writes
 * Count, then SegmentType, then each segment into a child named by its index, and finishes with
 * SaveChild. SetState reads these back in the same order, rejects data stored with a different
 * segment type, and builds fresh segments through CreateEmpty with the shared manager.
 * ReplaceBaseMovieObjectIdWith passes an id swap to each segment in the list.
 */
using BBLogLibraryCore;
using FBTypesCore;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace FBEditorWrappersAndHelpers
{
  public class TSegmentsList : IList<TSegment>, ICollection<TSegment>, IEnumerable<TSegment>, IEnumerable
  {
    private TSegmentsManager pSegmentsManager;
    private TSegment.TSegmentType SegmentType;
    /// <summary>
    /// SetState swaps this reference for a newly built list, so code must not hold on to the old
    /// inner list.
    /// </summary>
    private IList<TSegment> pList = new List<TSegment>();

    /// <summary>
    /// The segment type fixed here is the one SetState demands from stored data and the one it
    /// gives new segments.
    /// </summary>
    public TSegmentsList(TSegmentsManager pSegmentsManager, TSegment.TSegmentType SegmentType)
    {
      using (new AutoLog(MethodBase.GetCurrentMethod()))
      {
        this.pSegmentsManager = pSegmentsManager;
        this.SegmentType = SegmentType;
      }
    }

    public TSegment this[int index]
    {
      get
      {
        return this.pList[index];
      }
      set
      {
        this.pList[index] = value;
      }
    }

    public int Count
    {
      get
      {
        return this.pList.Count;
      }
    }

    bool ICollection<TSegment>.IsReadOnly
    {
      get
      {
        return this.pList.IsReadOnly;
      }
    }

    /// <summary>
    /// Added items are not checked against SegmentType or the manager.
    /// </summary>
    public void Add(TSegment item)
    {
      this.pList.Add(item);
    }

    void ICollection<TSegment>.Clear()
    {
      this.pList.Clear();
    }

    bool ICollection<TSegment>.Contains(TSegment item)
    {
      return this.pList.Contains(item);
    }

    void ICollection<TSegment>.CopyTo(TSegment[] array, int arrayIndex)
    {
      this.pList.CopyTo(array, arrayIndex);
    }

    IEnumerator<TSegment> IEnumerable<TSegment>.GetEnumerator()
    {
      return this.pList.GetEnumerator();
    }

    public IEnumerator<TSegment> GetEnumerator()
    {
      return this.pList.GetEnumerator();
    }

    int IList<TSegment>.IndexOf(TSegment item)
    {
      return this.pList.IndexOf(item);
    }

    void IList<TSegment>.Insert(int index, TSegment item)
    {
      this.pList.Insert(index, item);
    }

    public bool Remove(TSegment item)
    {
      using (new AutoLog(MethodBase.GetCurrentMethod()))
      {
        // An item that is not in the list gives false here, before Remove is called.
        if (this.pList.IndexOf(item) == -1)
          return false;
        return this.pList.Remove(item);
      }
    }

    void IList<TSegment>.RemoveAt(int index)
    {
      this.pList.RemoveAt(index);
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
      return this.pList.GetEnumerator();
    }

    public void ReplaceBaseMovieObjectIdWith(int iBaseMovieObjectId, int iNewBaseMovieObjectId)
    {
      using (new AutoLog(MethodBase.GetCurrentMethod()))
      {
        foreach (TSegment segment in this.pList)
          segment.ReplaceBaseMovieObjectIdIfEqual(iBaseMovieObjectId, iNewBaseMovieObjectId);
      }
    }

    internal bool GetState(TFBSerializerCore pWriter)
    {
      bool result = false;
      // Count goes first so that SetState knows how many indexed children to read back.
      if (!pWriter.WriteInt("Count", this.pList.Count))
        BBLog.Error(MethodBase.GetCurrentMethod(), "pWriter.WriteInt Count error");
      else if (!pWriter.WriteInt("SegmentType", (int) this.SegmentType))
      {
        BBLog.Error(MethodBase.GetCurrentMethod(), "pWriter.WriteInt SegmentType error");
      }
      else
      {
        for (int index = 0; index < this.pList.Count; ++index)
        {
          TSegment segment = this.pList[index];
          // Children are named "0", "1", "2" and so on, the same names SetState passes to Exists
          // and GetChild.
          TFBSerializerCore childWriter = pWriter.AddChild(index.ToString());
          if (!segment.GetState(childWriter))
          {
            BBLog.Error(MethodBase.GetCurrentMethod(), "pSegment.GetState error");
            // The first failing segment ends the save with false, and SaveChild is not called.
            return result;
          }
        }
        // SaveChild is called once, after all the segment children have been written.
        if (!pWriter.SaveChild())
          BBLog.Error(MethodBase.GetCurrentMethod(), "pWriter.SaveChild error");
        else
          result = true;
      }
      return result;
    }

    internal bool SetState(TFBDeserializerCore pReader)
    {
      bool result = false;
      int count = 0;
      pReader.CreateMembersMap();
      if (!pReader.ReadInt("Count", ref count))
      {
        BBLog.Error(MethodBase.GetCurrentMethod(), "pReader.ReadInt Count error");
      }
      else
      {
        int segmentTypeValue = 0;
        if (!pReader.ReadInt("SegmentType", ref segmentTypeValue))
        {
          BBLog.Error(MethodBase.GetCurrentMethod(), "pReader.ReadInt SegmentType error");
        }
        else
        {
          TSegment.TSegmentType segmentType = (TSegment.TSegmentType) segmentTypeValue;
          // The stored integer is cast back to the enum and compared. A mismatch logs both values
          // and returns false, leaving the current list as it was.
          if (segmentType != this.SegmentType)
          {
            BBLog.Error(MethodBase.GetCurrentMethod(), "TempSegmentType {0} != SegmentType {1}", segmentType, this.SegmentType);
          }
          else
          {
            // Segments are collected here first. For example, with Count 3 and segment "1"
            // failing, the one finished segment is dropped and pList stays as it was.
            IList<TSegment> segments = new List<TSegment>();
            // A Count of zero or below skips the loop, so the current contents are replaced by an
            // empty list.
            for (int index = 0; index < count; ++index)
            {
              TSegment segment = TSegment.CreateEmpty(this.pSegmentsManager, this.SegmentType);
              if (!pReader.Exists(index.ToString()))
              {
                BBLog.Error(MethodBase.GetCurrentMethod(), "pReader.Exists {0} false", index);
                return result;
              }
              else
              {
                TFBDeserializerCore childReader = pReader.GetChild(index.ToString());
                if (!segment.SetState(childReader))
                {
                  BBLog.Error(MethodBase.GetCurrentMethod(), "pSegment.SetState error");
                  return result;
                }
                else
                  segments.Add(segment);
              }
            }
            // The inner list is replaced only after every segment has been read back.
            this.pList = segments;
            result = true;
          }
        }
      }
      return result;
    }
  }
}
