/*
 * Tests how settings and the records list persist: values are saved, files are damaged or altered
 * on disk, and Load is checked for what it recovers. The constructor points the app-data and
 * videos variables at a per-test temporary folder before any settings path is resolved. Under Mono
 * it also replaces Json.NET's global default settings with a resolver that can handle
 * FBRecordInfo. Further checks cover change notification between instances, tokens keyed by a
 * hardware id, cache cleanup on load and reading settings written by an older version.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using FBUtils;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Xunit;

namespace FBProSettings.Tests
{
    /// <summary>
    /// Mono has no PresentationCore, and Json.NET's scan of FBRecordInfo's methods for
    /// serialization callbacks meets UpdateThumbnailFromImage(BitmapSource) and crashes the
    /// runtime. The record's contract is therefore built here from its fields and properties only,
    /// as the default resolver does; every other type goes through the default resolver.
    /// </summary>
    class MonoRecordInfoResolver : DefaultContractResolver
    {
        /// <summary>
        /// Types other than FBRecordInfo get the default contract; for FBRecordInfo, DefaultCreator
        /// is set by hand because the contract is built without the base method that would
        /// otherwise supply the creator.
        /// </summary>
        protected override JsonObjectContract CreateObjectContract(Type t)
        {
            if (t != typeof(FBRecordInfo))
                return base.CreateObjectContract(t);
            var c = new JsonObjectContract(t) { DefaultCreator = () => new FBRecordInfo() };
            // OptOut takes every public member not marked ignored, which is what the default
            // resolver picks for a type without DataContract or JsonObject attributes.
            foreach (var p in CreateProperties(t, MemberSerialization.OptOut))
                c.Properties.AddProperty(p);
            return c;
        }
    }

    /// <summary>
    /// Every test gets its own %AppData% (XDG_CONFIG_HOME under Mono) and Videos folder, so the
    /// settings files land in a fresh temporary folder.
    /// </summary>
    public class SettingsTests : IDisposable
    {
        readonly string root = Path.Combine(Path.GetTempPath(), "FBProSettingsTests", Guid.NewGuid().ToString());

        public SettingsTests()
        {
            // The Mono.Runtime type exists only under Mono; DefaultSettings is process-wide, so
            // once set it stays in effect for every later test.
            if (Type.GetType("Mono.Runtime") != null)
                JsonConvert.DefaultSettings = () => new JsonSerializerSettings { ContractResolver = new MonoRecordInfoResolver() };
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "AppData"));
            Environment.SetEnvironmentVariable("APPDATA", Path.Combine(root, "AppData"));
            // Recorder settings fall back to a save path under this Videos folder, as the
            // older-version test checks.
            Environment.SetEnvironmentVariable("XDG_VIDEOS_DIR", Path.Combine(root, "Videos"));
            Directory.CreateDirectory(Path.Combine(root, "Videos"));
        }

        public void Dispose()
        {
            try { Directory.Delete(root, true); } catch { }
        }

        [Fact]
        public void CommonSettings_SaveAndLoadBack()
        {
            var s = FBCommonSettings.Load();
            s.LocalizationCulture = "de";
            s.AutoStart = true;
            s.Save();

            var path = FBSettings.GetPath("CommonSettings.json");
            Assert.StartsWith(root, path);
            Assert.True(File.Exists(path));
            // A plain Save leaves a .bak beside the file and no leftover .tmp.
            Assert.True(File.Exists(Path.ChangeExtension(path, ".bak")));
            Assert.False(File.Exists(Path.ChangeExtension(path, ".tmp")));

            var back = FBCommonSettings.Load();
            Assert.Equal("de", back.LocalizationCulture);
            Assert.True(back.AutoStart);
            // The loaded Version equals the running application's version.
            Assert.Equal(PrideVex.BBUtils.GetApplicationVersion(), back.Version);
        }

        [Fact]
        public void DamagedFile_IsSetAside_AndRestoredFromBak()
        {
            var s = FBCommonSettings.Load();
            s.LocalizationCulture = "fr";
            // Save(true) also writes the .bak that recovery reads back once the main file is
            // damaged.
            s.Save(true);
            var path = FBSettings.GetPath("CommonSettings.json");
            // Only the main file is overwritten with invalid JSON, so Load must fall back to the
            // .bak.
            File.WriteAllText(path, "{ not json");

            var back = FBCommonSettings.Load();

            Assert.Equal("fr", back.LocalizationCulture);
            // Single requires exactly one set-aside copy, named with the CommonSettings 2 prefix,
            // whose text contains "Exception, Message".
            var aside = Directory.GetFiles(Path.GetDirectoryName(path), "CommonSettings 2*.json").Single();
            Assert.Contains("Exception, Message", File.ReadAllText(aside));
        }

        [Fact]
        public void DamagedFileAndBak_GiveDefaults()
        {
            var s = FBCommonSettings.Load();
            s.LocalizationCulture = "fr";
            s.Save(true);
            var path = FBSettings.GetPath("CommonSettings.json");
            File.WriteAllText(path, "{ not json");
            // With both the main file and the .bak unreadable, Load returns defaults rather than
            // the fr saved before.
            File.WriteAllText(Path.ChangeExtension(path, ".bak"), "{ not json");

            Assert.Equal("", FBCommonSettings.Load().LocalizationCulture);
        }

        [Fact]
        public void SaveWithoutCheck_WritesNoBak()
        {
            // Save(false) writes the file but no .bak, unlike Save() in the first test.
            FBCommonSettings.Load().Save(false);

            var path = FBSettings.GetPath("CommonSettings.json");
            Assert.True(File.Exists(path));
            Assert.False(File.Exists(Path.ChangeExtension(path, ".bak")));
        }

        [Fact]
        public void Updated_IsRaised_WhenAnotherInstanceSaves()
        {
            FBCommonSettings.Load().Save();
            var watched = FBCommonSettings.Load();
            FBSettingsUpdatedArgs got = null;
            var raised = new ManualResetEventSlim();
            // The event can arrive after Save returns, so the handler signals a
            // ManualResetEventSlim and the test waits on it for up to 10 seconds.
            watched.Updated += (o, e) => { got = e; raised.Set(); };

            var other = FBCommonSettings.Load();
            other.XCloseOption = 2;
            other.Save();

            Assert.True(raised.Wait(TimeSpan.FromSeconds(10)));
            Assert.True(got.IsInitial);
            Assert.Equal(2, FBCommonSettings.Load().XCloseOption);
            watched.Dispose();
        }

        [Fact]
        public void SecureSettings_TokenRoundTrip_KeyedByHardwareId()
        {
            // The same id is passed to Load and Save; loading with another id, as at the end of
            // this test, gives settings without the token.
            var s = FBSecureSettings.Load("HW-1234");
            s.GoogleYoutubeAuth = new FBAuthToken { Access = "access-token", Refresh = "refresh-token" };
            s.fbcSettings.Email = "user@example.com";
            s.Save("HW-1234");

            // The refresh token must not appear as plain text in SecureSettings.dat.
            Assert.DoesNotContain("refresh-token", File.ReadAllText(FBSettings.GetPath("SecureSettings.dat")));

            var back = FBSecureSettings.Load("HW-1234");
            Assert.Equal("access-token", back.GoogleYoutubeAuth.Access);
            Assert.Equal("refresh-token", back.GoogleYoutubeAuth.Refresh);
            Assert.Equal("user@example.com", back.fbcSettings.Email);

            var otherMachine = FBSecureSettings.Load("HW-9999");
            Assert.Null(otherMachine.GoogleYoutubeAuth);
        }

        [Fact]
        public void RecordsList_AddSaveReload_AndCacheCleanup()
        {
            var list = FBRecordsList.Load();
            var a = new FBRecordInfo(Path.Combine(root, "a.mp4")) { Title = "A", Status = FBRecordStatus.Ready, ThumbId = "ta", WaveId = "wa", SrtId = "sa" };
            var b = new FBRecordInfo(Path.Combine(root, "b.mp4")) { Title = "B" };
            list.Add(a);
            list.Add(b);
            var b2 = (FBRecordInfo)b.Clone();
            b2.Title = "B2";
            // b2 is a clone of b and shares its Id, so Add replaces b instead of appending,
            // leaving two records titled A and B2.
            list.Add(b2);
            Assert.Equal(2, list.Files.Count);
            list.Save();

            // The kept files are those named by record a's ThumbId, WaveId and SrtId; the stray
            // files match no record.
            string[] kept = { Path.Combine(FBRecordsList.GetThumbsPath(), "ta.jpg"), a.GetWavePath(), a.GetSRTPath() };
            string[] stray = { Path.Combine(FBRecordsList.GetThumbsPath(), "old.jpg"), Path.Combine(FBRecordsList.GetWavesPath(), "old.dat"), Path.Combine(FBRecordsList.GetSRTsPath(), "old.srt") };
            foreach (var f in kept.Concat(stray))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(f));
                File.WriteAllText(f, "x");
            }

            // Loading the list deletes the thumbnail, wave and subtitle files that no record
            // refers to and keeps the referenced ones.
            var back = FBRecordsList.Load();
            Assert.Equal(new[] { "A", "B2" }, back.Files.Select(x => x.Title));
            Assert.Equal(a.Id, back.Files[0].Id);
            Assert.Equal(FBRecordStatus.Ready, back.Files[0].Status);
            Assert.All(kept, f => Assert.True(File.Exists(f)));
            Assert.All(stray, f => Assert.False(File.Exists(f)));

            // Remove returns the number of records removed; b's Id now belongs to B2, so exactly
            // one goes.
            Assert.Equal(1, back.Remove(b.Id));
            Assert.Single(back.Files);
        }

        [Fact]
        public void RecordInfo_UpdateSRT_ReplacesTheSubtitleFile()
        {
            var r = new FBRecordInfo(Path.Combine(root, "a.mp4"));
            Directory.CreateDirectory(FBRecordsList.GetSRTsPath());
            // The second call deletes the file of the previous id, and with empty text no new file
            // is written, yet SrtId still becomes s2.
            r.UpdateSRT("s1", "1\n00:00:00,000 --> 00:00:01,000\nHi\n");
            var first = r.GetSRTPath();
            r.UpdateSRT("s2", "");

            Assert.False(File.Exists(first));
            Assert.False(File.Exists(r.GetSRTPath()));
            Assert.Equal("s2", r.SrtId);
        }

        [Fact]
        public void RecordInfo_WaveDataFromFiles_IsAveragedAndNormalized()
        {
            var media = Path.Combine(root, "rec.mp4");
            // Two files of 400 bytes each, all 10 and all 30, average to 20 per value and are then
            // scaled so the peak reaches 255, which makes every value 255.
            File.WriteAllBytes(FBRecordInfo.GetWaveFormFilePath(0, media), Enumerable.Repeat((byte)10, 400).ToArray());
            File.WriteAllBytes(FBRecordInfo.GetWaveFormFilePath(1, media), Enumerable.Repeat((byte)30, 400).ToArray());
            Directory.CreateDirectory(FBRecordsList.GetWavesPath());
            var r = new FBRecordInfo(media) { Duration = 10 };

            // After this call with true, the first source file is gone, and a Duration of 10
            // yields 10000 values.
            Assert.True(r.CreateWaveDataFromFile(true));

            var data = r.GetWaveData();
            Assert.Equal(10000, data.Length);
            Assert.All(data, v => Assert.Equal(255, v));
            Assert.False(File.Exists(FBRecordInfo.GetWaveFormFilePath(0, media)));
        }

        [Fact]
        public void RecorderSettings_FromOlderVersion_ShowsRecordNotification()
        {
            var s = FBRecorderSettings.Load();
            s.ShowRecordNotification = false;
            s.SavePath = Path.Combine(root, "gone");
            s.Save();
            var path = FBSettings.GetPath("RecorderSettings.json");
            // Replacing the quoted version string in the file makes the settings look as if an
            // older version had saved them.
            File.WriteAllText(path, File.ReadAllText(path).Replace("\"" + s.Version + "\"", "\"6.9.0.0\""));

            // On load, the older version moves to PreviousVersion, Version is stamped anew and
            // notifications are switched back on. The missing save path is also replaced by a
            // created folder under Videos.
            var back = FBRecorderSettings.Load();

            Assert.True(back.ShowRecordNotification);
            Assert.Equal("6.9.0.0", back.PreviousVersion);
            Assert.Equal(PrideVex.BBUtils.GetApplicationVersion(), back.Version);
            Assert.StartsWith(Path.Combine(root, "Videos"), back.SavePath);
            Assert.True(Directory.Exists(back.SavePath));
        }

        [Fact]
        public void RecorderSettings_FromCurrentVersion_KeepsNotificationOff()
        {
            var s = FBRecorderSettings.Load();
            s.ShowRecordNotification = false;
            s.Save();

            // The version is unchanged, so the saved false is kept.
            Assert.False(FBRecorderSettings.Load().ShowRecordNotification);
        }

        [Fact]
        public void RecorderSettings_KeepScheduledTasks()
        {
            var s = FBRecorderSettings.Load();
            var task = new FBScheduledTask
            {
                Name = "Daily",
                Repeat = FBScheduledTaskRepeat.MON | FBScheduledTaskRepeat.FRI,
                FinishAction = FBScheduledTaskEnd.ShutdownPC,
                RecordingAreaMode = FBRecordingAreaMode.Window,
                RegionRect = new System.Windows.Int32Rect(10, 20, 640, 480),
            };
            s.ScheduledTasks.Add(task);
            s.Save();

            // Repeat is a flag set: the checks confirm that FRI survived the round trip and that
            // SUN was not added.
            var back = FBRecorderSettings.Load().ScheduledTasks.Single();
            Assert.Equal(task.Id, back.Id);
            Assert.Equal("Daily", back.Name);
            Assert.True(back.Repeat.HasFlag(FBScheduledTaskRepeat.FRI));
            Assert.False(back.Repeat.HasFlag(FBScheduledTaskRepeat.SUN));
            Assert.Equal(FBScheduledTaskEnd.ShutdownPC, back.FinishAction);
            Assert.Equal(new System.Windows.Int32Rect(10, 20, 640, 480), back.RegionRect);
            Assert.Equal(task.StartTime, back.StartTime);
            Assert.Equal(FBScheduledTaskStatus.Active, back.Status);
        }
    }
}
