/*
 * Exercises FBStats and CrashStat against real files, with the application name reset to a fresh
 * value for each test instance. FBStats is checked for what it writes to the usage and movie
 * statistics files, and for writing nothing when usage data is not allowed. Two CrashStat
 * instances in one process share the crash file. One leaves states open, and the other reports
 * those states and clears them. The last test leaves the named mutex abandoned before CrashStat
 * runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using FBUtils;
using Newtonsoft.Json;
using Xunit;

namespace FBShared.Tests
{
    /// <summary>Statistics files go to a folder of their own, removed afterwards.</summary>
    public class StatsTests : IDisposable
    {
        readonly string folder;

        public StatsTests()
        {
            // Set before any path is read, so the folder on the next line and every later GetPath
            // call see the same name.
            FBConst.AppNameLongNS = "FBSharedTests_" + Guid.NewGuid().ToString("N");
            folder = Path.GetDirectoryName(FBSettings.GetPath(FBConst.UsageStatFileName));
        }

        public void Dispose()
        {
            // The check allows for tests in which nothing was written.
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }

        static string[] Lines(string file) => File.ReadAllLines(FBSettings.GetPath(file));

        [Fact]
        public void UsageAndMovieStatisticsAreSavedToTheirFiles()
        {
            using (var stats = new FBStats { commonSettings = new FBCommonSettings { UsageDataAllowed = true } })
            {
                stats.AddUsageStat(UsageStatAction.Record);
                stats.AddUsageStat(UsageStatAction.Record);
                // The suffix is appended to the action name, so this entry is stored as
                // "MP4Export_mp4" with its count of 3 given in one call.
                stats.AddUsageStat(UsageStatAction.MP4Export, "_mp4", 3);

                var id = Guid.NewGuid();
                stats.UpdateMovieStat(new FB_UpdateMovieStat(id.ToString()) { Duration = 1500, HasWebcam = true });
                // An id that is not a GUID leaves no line: the movie file is asserted below to
                // hold exactly one.
                stats.UpdateMovieStat(new FB_UpdateMovieStat("not a guid") { Duration = 1 });

                // Single(): all three calls are held in one stored line, and the two Record calls
                // form one entry with count 2.
                var usage = JsonConvert.DeserializeObject<FB_UsageStatsStored>(Lines(FBConst.UsageStatFileName).Single());
                Assert.Equal(2, usage.Stats.Single(x => x.Action == "Record").Count);
                Assert.Equal(3, usage.Stats.Single(x => x.Action == "MP4Export_mp4").Count);

                // The line is a comma-separated run of items, so brackets make it a JSON array;
                // each item carries name n, type t and text value v, with the bool written as
                // "True".
                var movie = JsonConvert.DeserializeObject<RegSysMovieStatItem[]>("[" + Lines(FBConst.MovieStatFileName).Single() + "]");
                Assert.Contains(movie, x => x.n == "Id" && x.t == "guid" && x.v == id.ToString());
                Assert.Contains(movie, x => x.n == "Duration" && x.t == "long" && x.v == "1500");
                Assert.Contains(movie, x => x.n == "HasWebcam" && x.t == "bool" && x.v == "True");
            }
        }

        [Fact]
        public void NothingIsSavedWhenUsageDataIsNotAllowed()
        {
            using (var stats = new FBStats { commonSettings = new FBCommonSettings { UsageDataAllowed = false } })
            {
                stats.AddUsageStat(UsageStatAction.Record);
                stats.UpdateProjectStat(new FB_UpdateProjectStat(Guid.NewGuid().ToString()) { Duration = 1 });
            }
            Assert.False(File.Exists(FBSettings.GetPath(FBConst.UsageStatFileName)));
            Assert.False(File.Exists(FBSettings.GetPath(FBConst.ProjectStatFileName)));
        }

        [Fact]
        public void CrashStatKeepsOpenStatesAndReportsThoseLeftByAnotherRun()
        {
            using (var crashed = new CrashStat())
            using (var running = new CrashStat())
            {
                crashed.BeginState(FBApplication.Editor, FBState.EditorWindowActive);
                crashed.BeginState(FBApplication.Editor, FBState.SettingsWindowActive);
                running.BeginState(FBApplication.Editor, FBState.Recording);
                // Three BeginState calls give two stored items: each instance keeps one Editor
                // item holding its latest state.
                Assert.Equal(2, JsonConvert.DeserializeObject<List<FBCrashItemStored>>(File.ReadAllText(FBSettings.GetPath(FBConst.CrashFileName))).Count);

                // The run that left its states open is reported with the state it was last in.
                var stat = running.GetStat(FBApplication.Editor);
                Assert.Equal(FBState.SettingsWindowActive, stat.Single().State);
                Assert.Empty(running.GetStat(FBApplication.HUB));

                running.ClearStat(stat);
                running.EndState(FBApplication.Editor, FBState.Recording);
                // Once the other run's item is cleared and this run ends its only state, the crash
                // file is left at zero bytes rather than deleted.
                Assert.Equal(0, new FileInfo(FBSettings.GetPath(FBConst.CrashFileName)).Length);
            }
        }

        [Fact]
        public void CrashStatIsKeptAfterAnotherHolderOfItsMutexEndedWithoutReleasingIt()
        {
            // The thread takes the mutex under CrashStat's name and exits without releasing it,
            // leaving it abandoned; in .NET the next WaitOne then throws AbandonedMutexException
            // while still granting ownership.
            var holder = new Thread(() => new Mutex(false, "FBv6 Pro CrashStat Write Mutex").WaitOne());
            holder.Start();
            holder.Join();

            using (var crashed = new CrashStat())
            using (var running = new CrashStat())
            {
                crashed.BeginState(FBApplication.Editor, FBState.Recording);
                Assert.Equal(FBState.Recording, running.GetStat(FBApplication.Editor).Single().State);
            }
        }
    }
}
