/*
 * Records in a shared JSON file which application states each running session is in, so that
 * entries left behind by a session that never ended its states can later be reported as crashes.
 * BeginState and EndState both go through UpdateState, which keeps one stored entry per instance,
 * identified by lastCrashId, and deletes it once its state list empties. GetStat reads the other
 * entries for an application and reduces each to one state, and ClearStat deletes reported entries
 * by id. Each read-modify-write of the file runs under a named system mutex, so concurrent
 * processes do not interleave.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using PrideVex;
using BBLogLibraryCore;
using Newtonsoft.Json;

namespace FBUtils
{
  public class CrashStat : IDisposable
  {
    bool disposedValue = false;
    /// <summary>
    /// Id of the entry this instance currently owns in the file, with Guid.Empty meaning none. It
    /// is set when the first state is added and reset when the entry's last state is removed.
    /// </summary>
    Guid lastCrashId = Guid.Empty;
    string ProductVersion = BBUtils.GetApplicationVersion();
    /// <summary>
    /// Being named, the mutex is shared by every process on the machine that opens the same name,
    /// not just by this instance. It is created without initial ownership.
    /// </summary>
    Mutex writeMutex = new Mutex(false, "FBv6 Pro CrashStat Write Mutex");

    public CrashStat()
    {
      BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

      // The file itself is created on demand by FileMode.OpenOrCreate in the methods below, so
      // only its folder must exist beforehand.
      Directory.CreateDirectory(Path.GetDirectoryName(FBSettings.GetPath(FBConst.CrashFileName)));

      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
    }

    // This code added to correctly implement the disposable pattern.
    protected virtual void Dispose(bool disposing)
    {
      if (!disposedValue)
      {
        if (disposing)
        {
          writeMutex.Dispose();
        }

        disposedValue = true;
      }
    }

    // This code added to correctly implement the disposable pattern.
    public void Dispose()
    {
      // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this is true for states from HighDetailTimeline up to
    /// but not including LowPriorityBackgroundStateGroup, plus every state at or above
    /// HighPriorityBackgroundStateGroup. It relies on the numeric ordering of the enum values.
    /// </summary>
    public static Boolean IsHigherPriorityState(FBState state)
      => (int)state >= (int)FBState.HighDetailTimeline && state < FBState.LowPriorityBackgroundStateGroup ||
          (int)state >= (int)FBState.HighPriorityBackgroundStateGroup;

    public void BeginState(FBApplication app, FBState state)
    {
      BBLog.Info(MethodBase.GetCurrentMethod(), "Enter {0}", state);

      UpdateState(app, state, true);

      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
    }

    public void EndState(FBApplication app, FBState state)
    {
      BBLog.Info(MethodBase.GetCurrentMethod(), "Enter {0}", state);

      UpdateState(app, state, false);

      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
    }

    public void UpdateState(FBApplication app, FBState state, Boolean add)
    {
      BBLog.Info(MethodBase.GetCurrentMethod(), "Enter {0}, add: {1}", state, add);

      // An abandoned mutex still passes ownership to this thread, so the exception is ignored and
      // the update proceeds.
      try { writeMutex.WaitOne(); } catch (AbandonedMutexException) { }
      try
      {
        using (var file = new FileStream(
          FBSettings.GetPath(FBConst.CrashFileName), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read)
        )
        {
          List<FBCrashItemStored> itemList = null;
          try
          {
            file.Seek(0, SeekOrigin.Begin);

            String fileContents = null;
            // leaveOpen is true so that disposing the reader does not close the FileStream, which
            // is written back below.
            using (var fileReader = new StreamReader(file, Encoding.UTF8, false, 4096, true))
              fileContents = fileReader.ReadToEnd();

            itemList = JsonConvert.DeserializeObject<List<FBCrashItemStored>>(fileContents);
          }
          catch { }

          // Unreadable or empty content is swallowed above and replaced by an empty list, so a
          // corrupt file is overwritten rather than blocking state tracking.
          if (itemList == null)
            itemList = new List<FBCrashItemStored>();

          // The entry for lastCrashId may be missing if a ClearStat call removed it. In that case
          // adding creates a fresh entry with a new id.
          FBCrashItemStored item =
            this.lastCrashId != Guid.Empty ? itemList.Where(x => x.Id == this.lastCrashId).FirstOrDefault() : null;

          if (add)
          {
            if (item == null)
            {
              this.lastCrashId = Guid.NewGuid();

              item = 
                new FBCrashItemStored
                {
                  Id = this.lastCrashId,
                  Application = app,
                  Version = this.ProductVersion,
                  Time = DateTime.UtcNow,
                };

              itemList.Add(item);
            }

            // Removing before appending moves an existing state to the end instead of duplicating
            // it: stack [A, B] plus A gives [B, A].
            item.StateStack.RemoveAll(x => x == state);

            item.StateStack.Add(state);
          }
          else
          {
            if (item != null)
            {
              item.StateStack.RemoveAll(x => x == state);

              // An empty stack means the session left all its states, so the entry is dropped and
              // nothing is reported for it.
              if (item.StateStack.Count == 0)
              {
                this.lastCrashId = Guid.Empty;

                itemList.Remove(item);
              }
            }
          }

          // The file is truncated before writing because the new JSON may be shorter than the old.
          // An empty list leaves a zero-length file.
          file.SetLength(0);
          if (itemList.Count > 0)
          {
            String fileContents = JsonConvert.SerializeObject(itemList);

            using (var fileWriter = new StreamWriter(file, Encoding.UTF8, 4096, true))
              fileWriter.Write(fileContents);
          }
        }
      }
      catch (Exception ex)
      {
        BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
      }
      finally
      {
        writeMutex.ReleaseMutex();
      }


      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
    }

    /// <summary>
    /// Returns one FBCrashItem per leftover entry of app, each carrying a single chosen state. The
    /// file is read here but never rewritten.
    /// </summary>
    public List<FBCrashItem> GetStat(FBApplication app)
    {
      BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

      try { writeMutex.WaitOne(); } catch (AbandonedMutexException) { }
      try
      {
        using (var file = new FileStream(
          FBSettings.GetPath(FBConst.CrashFileName), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read)
        )
        {
          file.Seek(0, SeekOrigin.Begin);

          String fileContents = null;
          using (var fileReader = new StreamReader(file, Encoding.UTF8, false, 4096, true))
            fileContents = fileReader.ReadToEnd();

          var itemList = JsonConvert.DeserializeObject<List<FBCrashItemStored>>(fileContents);

          if (itemList != null)
          {
            itemList = itemList.Where(x => x.Application == app).ToList();

            // The entry still owned by this running instance is not a crash, so it is excluded.
            if (this.lastCrashId != Guid.Empty)
              itemList.RemoveAll(x => x.Id == this.lastCrashId);

            foreach (var item in itemList)
            {
              // Example: stack [A, B, C] with only B high priority becomes [B]. With no
              // high-priority state it stays [A, B, C], and the next step leaves [C], the most
              // recently entered state.
              if (item.StateStack.Any(x => IsHigherPriorityState(x)))
                item.StateStack.RemoveAll(x => !IsHigherPriorityState(x));

              // Only the last element is kept, so StateStack[0] below is the single reported
              // state.
              item.StateStack.RemoveRange(0, item.StateStack.Count - 1);
            }

            var result = 
              itemList
                .Where(x => x.StateStack?.Count > 0)
                .Select(
                  x => 
                    new FBCrashItem
                    { 
                      Id = x.Id, 
                      Version = x.Version, 
                      Time = x.Time, 
                      State = x.StateStack[0], 
                    }
                )
                .ToList();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with collected items");

            return result;
          }
        }
      }
      catch (Exception ex)
      {
        BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
      }
      finally
      {
        writeMutex.ReleaseMutex();
      }

      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with null");

      // Null rather than an empty list is returned when the file held no deserializable list or an
      // exception was logged.
      return null;
    }

    public void ClearStat(List<FBCrashItem> stat)
    {
      BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

      if (stat == null)
      {
        BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, stat == null");

        return;
      }

      try { writeMutex.WaitOne(); } catch (AbandonedMutexException) { }
      try
      {
        using (var file = new FileStream(
          FBSettings.GetPath(FBConst.CrashFileName), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read)
        )
        {
          file.Seek(0, SeekOrigin.Begin);

          String fileContents = null;
          using (var fileReader = new StreamReader(file, Encoding.UTF8, false, 4096, true))
            fileContents = fileReader.ReadToEnd();

          // Unlike UpdateState, empty content is not rewritten here. The file is left as it is and
          // a warning is logged.
          if (!String.IsNullOrEmpty(fileContents))
          {
            var itemList = JsonConvert.DeserializeObject<List<FBCrashItemStored>>(fileContents);

            if (itemList != null)
            {
              // Entries are matched by Id only, so entries added after stat was collected stay in
              // the file.
              itemList.RemoveAll(x => stat.Any(y => y.Id == x.Id));

              file.SetLength(0);
              if (itemList.Count > 0)
              {
                fileContents = JsonConvert.SerializeObject(itemList);

                using (var fileWriter = new StreamWriter(file, Encoding.UTF8, 4096, true))
                  fileWriter.Write(fileContents);
              }
            }
            else
              BBLog.Warning(MethodBase.GetCurrentMethod(), "Failed deserialize FBCrashItemStored");
          }
          else
            BBLog.Warning(MethodBase.GetCurrentMethod(), "Empty content");
        }
      }
      catch (Exception ex)
      {
        BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
      }
      finally
      {
        writeMutex.ReleaseMutex();
      }

      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
    }
  }
}
