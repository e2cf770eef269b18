/*
 * Collects usage statistics into local line-per-record files and uploads them from a background
 * thread, plus a one-shot common-statistics upload with machine and install details. Movie and
 * project stats are built from property values into JSON fragments and appended to their files;
 * usage counts are merged into one JSON record per application version. A worker thread wakes on
 * an event and repeatedly drains the files through the REST client until nothing more is sent.
 * Every read, append and rewrite of the stat files happens while holding a named mutex, so other
 * processes using the same mutex name are serialized too.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Media;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

using Microsoft.Win32;

using Newtonsoft.Json;

using PrideVex;
using BBLogLibraryCore;

namespace FBUtils
{
	public class FBStats : RESTClient
	{
		internal FBCommonSettings commonSettings { get; set; }
		internal FBRecorderSettings recorderSettings { get; set; }
		internal PrideVex.LicenceData LicenseDetails { get; set; }
		internal CrashStat crashStat { get; set; }
		/// <summary>
		/// Created by StartStatThread and cleared by StopStatThread; a null value means no worker
		/// is running.
		/// </summary>
		Thread statThread;
		/// <summary>
		/// Replaced with a fresh source when StartStatThread runs after a cancel, so the worker and
		/// REST calls read this field each time rather than holding an old token.
		/// </summary>
		CancellationTokenSource cancelToken = new CancellationTokenSource();
		/// <summary>
		/// Auto-reset, so each Set releases one pass of the worker's outer loop.
		/// </summary>
		AutoResetEvent statWaitHandle;

		/// <summary>
		/// Named, so the lock is machine-wide and shared by any process that opens a mutex with
		/// this name, not just this instance.
		/// </summary>
		System.Threading.Mutex writeMutex = new System.Threading.Mutex(false, "FBv6 Pro FBStat Write Mutex");

		public FBStats()
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
			System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FBSettings.GetPath(FBConst.MovieStatFileName)));
			System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FBSettings.GetPath(FBConst.ProjectStatFileName)));
			System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FBSettings.GetPath(FBConst.UsageStatFileName)));
			// Created signalled so the first WaitOne in the worker returns at once and pending
			// files are drained on start.
			statWaitHandle = new AutoResetEvent(true);
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}

		public override void Dispose()
		{
			base.Dispose();
			StopStatThread();
			writeMutex.Dispose();
		}

		/// <summary>
		/// Cancels first and then signals the event so a worker blocked in WaitOne wakes, sees the
		/// cancel and leaves; Join then blocks until the thread ends.
		/// </summary>
		public void StopStatThread()
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
			cancelToken.Cancel();
			if (statThread != null)
			{
				statWaitHandle.Set();
				statThread.Join();
				statThread = null;
			}
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}

		public void StartStatThread()
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
			if (statThread == null)
			{
				statThread = new Thread(new ThreadStart(() =>
				{
					BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "StatThread enter");
					while (!cancelToken.IsCancellationRequested)
					{
						// Sleeps until ForceProcessStat, StartStatThread or StopStatThread
						// signals.
						statWaitHandle.WaitOne();
						while (!cancelToken.IsCancellationRequested)
						{
							// Short-circuit order means movie stats are retried while they keep
							// returning true, then project, then usage; the inner loop ends only
							// once all three report nothing sent.
							if (!ProcessPerStat(PerStatKind.Movie)
								&& !ProcessPerStat(PerStatKind.Project)	
								&& !ProcessUsageStat())
								break;
						}
					}
					BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "StatThread exit");
				}));
				// The lambda reads the field at run time, so swapping the token here, before
				// Start, lets a restarted worker run instead of exiting immediately.
				if (cancelToken.IsCancellationRequested)
				{
					cancelToken = new CancellationTokenSource();
				}
				statThread.IsBackground = true;
				statWaitHandle.Set();
				statThread.Start();
			}
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}

		/// <summary>
		/// Wakes the worker for one more drain; has no effect on a stopped worker until it is
		/// restarted.
		/// </summary>
		public void ForceProcessStat()
		{
			statWaitHandle.Set();
		}

		private class StatLine
		{
			public string stat;
			public bool sent;
		};

		private enum PerStatKind
		{
			Movie,
			Project
		}

		#region Per stat
		[System.Runtime.InteropServices.DllImport(@"msi")]
		private static extern int MsiEnumRelatedProducts(string productCode, int reserved, int iProductIndex, System.Text.StringBuilder lpProductBuf);

		public void UpdateMovieStat(FB_UpdateMovieStatBase updateStat)
		{
			UpdatePerStat(updateStat, PerStatKind.Movie);
		}

		public void UpdateProjectStat(FB_UpdateProjectStatBase updateStat)
		{
			UpdatePerStat(updateStat, PerStatKind.Project);
		}

		/// <summary>
		/// Stats with an empty Id are dropped. Each public property with a non-null value becomes a
		/// name/value/type item, and the items form one line in the kind's stat file.
		/// </summary>
		private void UpdatePerStat(FB_UpdatePerStatBase updateStat, PerStatKind kind)
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
			if (updateStat.Id == Guid.Empty)
			{
				BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit, stat id is null");
				return;
			}
			var items = new List<RegSysMovieStatItem>();
			foreach (var prop in updateStat.GetType().GetProperties())
			{
				if (prop.GetValue(updateStat) != null)
				{
					var item = new RegSysMovieStatItem();
					item.n = prop.Name;
					item.v = prop.GetValue(updateStat).ToString();
					// The increment type applies only to int and long properties carrying the
					// attribute; the attribute on other types is ignored and the normal type
					// mapping applies.
					if (prop.CustomAttributes.Any((x) => x.AttributeType == typeof(FBIncrementAttribute))
						&& (prop.PropertyType == typeof(int) || prop.PropertyType == typeof(int?) || prop.PropertyType == typeof(long) || prop.PropertyType == typeof(long?)))
					{
						item.t = "increment";
					}
					else if (prop.PropertyType == typeof(Guid) || prop.PropertyType == typeof(Guid?))
					{
						item.t = "guid";
					}
					else if (prop.PropertyType == typeof(double) || prop.PropertyType == typeof(double?))
					{
						item.t = "double";
					}
					else if (prop.PropertyType == typeof(int) || prop.PropertyType == typeof(int?))
					{
						item.t = "int";
					}
					else if (prop.PropertyType == typeof(long) || prop.PropertyType == typeof(long?))
					{
						item.t = "long";
					}
					else if (prop.PropertyType == typeof(bool) || prop.PropertyType == typeof(bool?))
					{
						item.t = "bool";
					}
					else if (prop.PropertyType == typeof(DateTime) || prop.PropertyType == typeof(DateTime?))
					{
						item.t = "datetime";
						// Fixed day-first format with invariant culture, so the stored text does
						// not depend on the user's locale.
						item.v = ((DateTime)prop.GetValue(updateStat)).ToString("dd/MM/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
					}
					else
					{
						item.t = "string";
					}

					items.Add(item);
				}
			}
			if (items.Count > 0)
			{
				// The array brackets are trimmed so a line holds comma-separated objects, e.g.
				// [{"n":"A"},{"n":"B"}] becomes {"n":"A"},{"n":"B"}; SendPerStat adds the brackets
				// back before parsing.
				var newStat = JsonConvert.SerializeObject(items).Trim(new [] {'[', ']'});
				AddPerStat(newStat, kind);
			}
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}

		/// <summary>
		/// Appends one line at the end of the file; write errors are logged and swallowed, and
		/// nothing is written when usage data is not allowed.
		/// </summary>
		private void AddPerStat(string stat, PerStatKind kind)
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
			if (!commonSettings.UsageDataAllowed)
			{
				BBLog.Warning(MethodInfo.GetCurrentMethod(), "Exit, usage data not allowed");
				return;
			}

			// An AbandonedMutexException still grants ownership, so it is ignored and the finally
			// block releases the mutex as usual.
			try { writeMutex.WaitOne(); } catch (AbandonedMutexException) { }
			try
			{
				using (var fs = new System.IO.FileStream(GetStatFilePath(kind), System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, System.IO.FileShare.Read))
				{
					try
					{

						fs.Seek(0, System.IO.SeekOrigin.End);
						using (System.IO.StreamWriter sw = new System.IO.StreamWriter(fs, Encoding.UTF8, 4096, true))
						{
							sw.WriteLine(stat);
						}
					}
					catch (Exception ex)
					{
						BBLog.Exception(MethodInfo.GetCurrentMethod(), ex);
					}
				}
			}
			finally
			{
				writeMutex.ReleaseMutex();
			}
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}

		private static string GetStatFilePath(PerStatKind kind)
		{
			return FBSettings.GetPath(kind == PerStatKind.Movie ? FBConst.MovieStatFileName : FBConst.ProjectStatFileName);
		}

		/// <summary>
		/// Reads all lines under the mutex, uploads them one per request without holding it, then
		/// rewrites the file without the lines that were sent. Returns true only when at least one
		/// line was removed, which keeps the worker's inner loop going.
		/// </summary>
		private bool ProcessPerStat(PerStatKind kind)
		{
			try
			{
				if (!commonSettings.UsageDataAllowed)
				{
					return false;
				}
				var stats = new List<StatLine>();
				try { writeMutex.WaitOne(); } catch (AbandonedMutexException) { }
				try
				{
					using (var fs = new System.IO.FileStream(GetStatFilePath(kind), System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, System.IO.FileShare.Read))
					{
						fs.Seek(0, SeekOrigin.Begin);
						using (System.IO.StreamReader sr = new System.IO.StreamReader(fs, Encoding.UTF8, false, 4096, true))
						{
							while (!sr.EndOfStream)
							{
								stats.Add(new StatLine { stat = sr.ReadLine(), sent = false });
							}
						}
					}
				}
				finally
				{
					writeMutex.ReleaseMutex();
				}
				if (stats.Count == 0)
				{
					return false;
				}
				var counter = 0;
				//send, by 1 per request
				foreach (var stat in stats)
				{
					if (!string.IsNullOrEmpty(stat.stat))
					{
						var res = SendPerStat(stat.stat, kind);
						// A network failure stops the batch; this line and all later ones stay
						// unsent and are retried on a later pass.
						if (res == SendStatRes.NetworkError)
						{
							break;
						}
						// Parse errors count as sent so a broken line is removed instead of
						// blocking the file forever. Empty lines are never marked sent and remain.
						stat.sent = res == SendStatRes.Success || res == SendStatRes.ParseError;
						if (stat.sent)
							counter++;
					}
				}
				if (counter == 0)
				{
					return false;
				}
				// The file is re-read because AddPerStat may have appended while sending was in
				// progress.
				try { writeMutex.WaitOne(); } catch (AbandonedMutexException) { }
				try
				{
					using (var fs = new System.IO.FileStream(GetStatFilePath(kind), System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, System.IO.FileShare.Read))
					{
						fs.Seek(0, SeekOrigin.Begin);
						var saveStats = new List<string>();
						using (System.IO.StreamReader sr = new System.IO.StreamReader(fs, Encoding.UTF8, false, 4096, true))
						{
							var ind = 0;
							while (!sr.EndOfStream)
							{
								var line = sr.ReadLine();
								// Lines are matched by position to the first read, which holds
								// while other writers only append; lines past the original count
								// were added meanwhile and are always kept.
								if (ind >= stats.Count
									|| !stats[ind].sent)
								{
									saveStats.Add(line);
								}
								ind++;
							}
						}
						// The file is truncated and the kept lines written back from the start of
						// the same stream.
						fs.SetLength(0);
						if (saveStats.Count > 0)
						{
							using (var sw = new StreamWriter(fs, Encoding.UTF8, 4096, true))
							{
								foreach (var stat in saveStats)
								{
									sw.WriteLine(stat);
								}
							}
						}
					}
				}
				finally
				{
					writeMutex.ReleaseMutex();
				}
				return true;

			}
			catch (Exception ex)
			{
				BBLog.Exception(MethodInfo.GetCurrentMethod(), ex);
				return false;
			}
		}

		/// <summary>
		/// Returns Success without sending when usage data is disabled or no licence is present, so
		/// the caller removes the line either way.
		/// </summary>
		private SendStatRes SendPerStat(string stat, PerStatKind kind)
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
			if (!commonSettings.UsageDataAllowed)
			{
				BBLog.Warning(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit, usage data not allowed");
				return SendStatRes.Success;
			}
			var version = BBUtils.GetApplicationVersion();
			var msgs = new List<RegSysMovieStat>();
			//Deserealize stat line
			try
			{
				// Restores the brackets trimmed in UpdatePerStat so the line parses as an item
				// array.
				msgs.Add(new RegSysMovieStat { Items = JsonConvert.DeserializeObject<RegSysMovieStatItem[]>("[" + stat + "]").ToList() });
				// A string item named version (any case) overrides the running application
				// version, so a stat keeps the version it was recorded under.
				var versionItem = msgs[0].Items.FirstOrDefault((x) => x.n.ToLower() == "version");
				if (versionItem != null && versionItem.t == "string")
				{
					version = versionItem.v;
				}
			}
			catch (Exception ex)
			{
				BBLog.Error(MethodBase.GetCurrentMethod(), "In parse catch block");
				BBLog.Exception(MethodInfo.GetCurrentMethod(), ex);
				BBLog.ErrorD(MethodInfo.GetCurrentMethod(), "Failed parsing stat: {0}", stat);
				return SendStatRes.ParseError;
			}
			try
			{
				if (LicenseDetails?.LicenceInfo != null)
				{
					using (var rc = new CDSStatRestClient())
					{
						switch (kind)
						{
							case PerStatKind.Movie:
								{
									var res = rc.AddMovieStat(LicenseDetails.LicenceInfo.Key, version, msgs, cancelToken.Token);
									if (res == null || res.Result != AddMovieStatResults.Success)
									{
										return SendStatRes.NetworkError;
									}
									break;
								}
							case PerStatKind.Project:
								{
									var res = rc.AddProjectStat(LicenseDetails.LicenceInfo.Key, version, msgs, cancelToken.Token);
									if (res == null || res.Result != AddProjectStatResults.Success)
									{
										return SendStatRes.NetworkError;
									}
									break;
								}
						}
					}
				}
				else
				{
					BBLog.Warning(MethodInfo.GetCurrentMethod(), "No license");
				}
			}
			catch (Exception ex)
			{
				BBLog.Error(MethodBase.GetCurrentMethod(), "In send catch block");
				BBLog.Exception(MethodInfo.GetCurrentMethod(), ex);
				return SendStatRes.NetworkError;
			}
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with success");
			return SendStatRes.Success;
		}
		#endregion

		#region Usage stat
		/// <summary>
		/// Merges a count into the stored record for the running version: the file keeps one JSON
		/// record per version line, and the action's counter is raised by Count, e.g. two calls
		/// with Count 1 give 2.
		/// </summary>
		public void AddUsageStat(UsageStatAction Action, string suffix = "", int Count = 1)
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
			if (!commonSettings.UsageDataAllowed)
			{
				BBLog.Warning(MethodInfo.GetCurrentMethod(), "Exit, usage data not allowed");
				return;
			}

			try { writeMutex.WaitOne(); } catch (AbandonedMutexException) { }
			try
			{
				using (var fs = new System.IO.FileStream(FBSettings.GetPath(FBConst.UsageStatFileName), System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, System.IO.FileShare.Read))
				{
					try
					{
						var version = BBUtils.GetApplicationVersion();

						//Loadstats
						fs.Seek(0, SeekOrigin.Begin);
						var usageStats = new List<string>();
						using (System.IO.StreamReader sr = new System.IO.StreamReader(fs, Encoding.UTF8, false, 4096, true))
						{
							while (!sr.EndOfStream)
							{
								usageStats.Add(sr.ReadLine());
							}
						}
						//Find stat for current version
						FB_UsageStatsStored mStat = null;
						// Scans from the end, drops null or unparseable lines it passes, and takes
						// out the record for this version so it can be re-added updated; lines
						// before the match are not checked.
						for (int i = usageStats.Count - 1; i >= 0; i--)
						{
							try
							{
								var stat =
									JsonConvert.DeserializeObject<FB_UsageStatsStored>(usageStats[i]);
								if (stat == null)
								{
									usageStats.RemoveAt(i);
									continue;
								}
								if (stat.Version == version)
								{
									mStat = stat;
									usageStats.RemoveAt(i);
									break;
								}
							}
							catch
							{
								BBLog.Error(MethodInfo.GetCurrentMethod(), "Failed deserialize stat: {0}", usageStats[i]);
								usageStats.RemoveAt(i);
								continue;
							}
						}
						if (mStat == null)
						{
							mStat = new FB_UsageStatsStored();
							mStat.Version = version;
						}
						if (mStat.Stats == null)
						{
							mStat.Stats = new List<RegSysUsageStat>();
						}
						// The suffix is appended to the enum name, so one action can keep separate
						// counters per suffix.
						var actionName = Action.ToString() + suffix;
						//update stat
						var stat2 = mStat.Stats.FirstOrDefault((x) => x.Action == actionName);
						if (stat2 == null)
						{
							stat2 = new RegSysUsageStat();
							stat2.Action = actionName;
							mStat.Stats.Add(stat2);
						}
						stat2.Count += Count;

						// The updated record always goes to the end of the file, where the
						// backward search finds it first next time.
						usageStats.Add(JsonConvert.SerializeObject(mStat));

						fs.SetLength(0);
						if (usageStats.Count > 0)
						{
							var sw = new StreamWriter(fs, Encoding.UTF8, 4096, true);
							foreach (var stat in usageStats)
							{
								sw.WriteLine(stat);
							}
							sw.Close();
						}
					}
					catch (Exception ex)
					{
						BBLog.Exception(MethodInfo.GetCurrentMethod(), ex);
					}
				}
			}
			finally
			{
				writeMutex.ReleaseMutex();
			}
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}

		/// <summary>
		/// Empties the usage file under the mutex, uploads each record outside it, then appends the
		/// records not accepted back to the file. Returns false on every path, so it never keeps
		/// the worker's inner loop running.
		/// </summary>
		private bool ProcessUsageStat()
		{
			try
			{
				if (!commonSettings.UsageDataAllowed)
				{
					return false;
				}

				var stats = new List<FB_UsageStatsStored>();
				try { writeMutex.WaitOne(); } catch (AbandonedMutexException) { }
				try
				{
					using (var fs = new System.IO.FileStream(FBSettings.GetPath(FBConst.UsageStatFileName), System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, System.IO.FileShare.Read))
					{
						fs.Seek(0, SeekOrigin.Begin);
						using (System.IO.StreamReader sr = new System.IO.StreamReader(fs, Encoding.UTF8, false, 4096, true))
						{
							while (!sr.EndOfStream)
							{
								var line = sr.ReadLine();
								try
								{
									var stat = JsonConvert.DeserializeObject<FB_UsageStatsStored>(line);
									if (stat != null)
										stats.Add(stat);
								}
								catch
								{
									BBLog.Error(MethodInfo.GetCurrentMethod(), "Failed deserialize stat: {0}", line);
								}
							}
						}
						// Truncating here means records that fail to parse are discarded, and the
						// parsed ones are held only in memory until re-appended below.
						fs.SetLength(0);
					}
				}
				finally
				{
					writeMutex.ReleaseMutex();
				}

				if (stats.Count == 0)
				{
					return false;
				}

				//send, by 1 per request
				if (LicenseDetails?.LicenceInfo != null)
				{
					using (var rc = new CDSStatRestClient())
					{
						// The decrement and increment cancel out, so i stays 0; each accepted
						// record is removed from the front, and the first failure stops the loop
						// with the rest still in the list.
						for (int i = 0; i < stats.Count; i--, i++)
						{
							var res = rc.AddUsageStat(LicenseDetails.LicenceInfo.Key, stats[i].Version, stats[i].Stats, cancelToken.Token);
							//ignore network errors
							if (res == null || res.Result != AddUsageStatResults.Success)
								break;
							stats.RemoveAt(i);
						}
					}
				}
				else
				{
					// Without a licence the records are discarded, since the file was already
					// emptied.
					stats.Clear();
					BBLog.Warning(MethodInfo.GetCurrentMethod(), "No license");
				}
				if (stats.Count == 0)
					return false;

				try { writeMutex.WaitOne(); } catch (AbandonedMutexException) { }
				try
				{
					using (var fs = new System.IO.FileStream(FBSettings.GetPath(FBConst.UsageStatFileName), System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, System.IO.FileShare.Read))
					{
						// Appending at the end keeps any records AddUsageStat wrote while uploads
						// were running.
						fs.Seek(0, SeekOrigin.End);
						using (System.IO.StreamWriter sw = new System.IO.StreamWriter(fs, Encoding.UTF8, 4096, true))
						{
							foreach (var stat in stats)
							{
								sw.WriteLine(JsonConvert.SerializeObject(stat));
							}
						}
					}
				}
				finally
				{
					writeMutex.ReleaseMutex();
				}
			}
			catch (Exception ex)
			{
				BBLog.Exception(MethodInfo.GetCurrentMethod(), ex);
			}
			return false;
		}
		#endregion

		/// <summary>
		/// Sends a single common stat with crash data, installed products and display, memory and
		/// recorder details. Returns true on server success and also when there is no licence,
		/// false on a failed result or an exception.
		/// </summary>
		public bool ProcessCommonStat(FBApplication app)
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
			bool success = false;
			if (LicenseDetails?.LicenceInfo != null)
			{
				try
				{
					using (var rc = new CDSStatRestClient())
					{
						var stat = new RegSysCommonStat(commonSettings.CommonStat);
						stat.crashStats = crashStat.GetStat(app);
						stat.FBInstalledInfo = GetFBInstalledInfo();

						// Falls back to EN when no culture is set.
						stat.LanguageCode = string.IsNullOrEmpty(commonSettings.LocalizationCulture) ? "EN" : commonSettings.LocalizationCulture;
						var netver = BBUtils.GetNETVersions();
						if (!string.IsNullOrEmpty(netver))
						{
							stat.SetExtraInfo("NetVersions", netver);
							// The last entry of the semicolon-separated list is reported as the
							// highest version.
							stat.SetExtraInfo("NetVersionHighest", netver.Split(';').LastOrDefault());
						}
						// Converts DPI to a scale percentage relative to 96, e.g. 144 gives 150.
						stat.SetExtraInfo("DPI", ScreenInterrogatory.GetDpi(Screen.PrimaryScreen).X * 100 / 96);
						stat.SetExtraInfo("MonitorWidth", Screen.PrimaryScreen.Bounds.Width);
						stat.SetExtraInfo("MonitorHeight", Screen.PrimaryScreen.Bounds.Height);
						stat.SetExtraInfo("MonitorsCount", Screen.AllScreens.Length);
						// Bytes divided three times by 1024 give whole gigabytes, e.g. 17179869184
						// gives 16.
						stat.SetExtraInfo("RAM", (int)(BBUtils.GetTotalPhysicalMemory() / 1024 / 1024 / 1024));
						if (recorderSettings != null)
						{
							stat.SetExtraInfo("LastEncoderType", recorderSettings.LastVideoEncoderType != FBTypesCore.TFBVideoEncoderTypeCore.notInited ? recorderSettings.LastVideoEncoderType.ToString() : "");
							stat.SetExtraInfo("LastRecordMode", recorderSettings.LastGDIFallbackUsed ? "GDI" : "DuplicationAPI");
							stat.SetExtraInfo("LastHDWebcam", recorderSettings.VideoCaptureEnableHD);
							stat.SetExtraInfo("LastSeparateAudioTracks", !recorderSettings.MixAudioEndpoints);
						}

						var res = rc.AddCommonStat(LicenseDetails.LicenceInfo.Key, BBUtils.GetApplicationVersion(), stat, cancelToken.Token);
						if (res == null)
						{
							BBLog.Error(MethodInfo.GetCurrentMethod(), "res == null");
						}
						else if (res.Result == AddCommonStatResults.Success)
						{
							// Only the crash stats sent in this request are cleared, and only
							// after the server reports success.
							crashStat.ClearStat(stat.crashStats);
							success = true;
						}
						else
						{
							BBLog.Error(MethodInfo.GetCurrentMethod(), "AddCommonStat returned {0}", res.Result);
						}
					}
				}
				catch (Exception ex)
				{
					BBLog.Exception(MethodInfo.GetCurrentMethod(), ex);
				}
			}
			else
			{
				success = true;
				BBLog.Warning(MethodInfo.GetCurrentMethod(), "No license");
			}
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", success);
			return success;
		}

		/// <summary>
		/// Enumerates product codes for an MSI upgrade code by index until the call returns
		/// non-zero.
		/// </summary>
		static string[] GetRelatedProducts(string upgradeCode)
		{
			var products = new List<string>();
			// Room for a braced GUID product code of 38 characters plus the terminator.
			StringBuilder sb = new StringBuilder(40);
			int i = 0;
			while (MsiEnumRelatedProducts(upgradeCode, 0, i++, sb) == 0)
			{
				products.Add(sb.ToString());
			}
			return products.ToArray();
		}

		/// <summary>
		/// Gathers entries from the 64-bit uninstall keys of the related MSI products and from
		/// 32-bit uninstall keys with the name prefix checked below. A failure on one entry is
		/// logged and that entry skipped.
		/// </summary>
		public static List<FBInstalledInfoItem> GetFBInstalledInfo()
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
			var res = new List<FBInstalledInfoItem>();

				var products = GetRelatedProducts("{7FE4CA6B-BBC7-4763-B10E-3F6DA19EBE0F}");
				using (RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
				{
					using (RegistryKey subkey = rk.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
					{
						foreach (var prod in products)
						{
							using (var key = subkey.OpenSubKey(prod))
							{
								if (key == null)
								{
									continue;
								}
								try
								{
									var newItem = new FBInstalledInfoItem();
									newItem.Name = key.GetValue("DisplayName") as string;
									newItem.Version = key.GetValue("DisplayVersion") as string;
									// Install date is taken from the install folder's creation
									// time, not from the registry.
									var subFolder = new DirectoryInfo(key.GetValue("InstallLocation") as string);
									newItem.InstallDate = subFolder.CreationTime.Date;
									res.Add(newItem);
								}
								catch (Exception ex)
								{
									BBLog.Error(MethodInfo.GetCurrentMethod(), "In catch block reading FBv6 info");
									BBLog.Exception(MethodInfo.GetCurrentMethod(), ex);
								}
							}
						}
					}
				}
				using (RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
				{
				using (RegistryKey subkey = rk.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
				{
					foreach (var key in subkey.GetSubKeyNames())
					{
						if (key.StartsWith("FlashBack"))
						{
							try
							{
								FBInstalledInfoItem newItem = null;
								using (var key2 = subkey.OpenSubKey(key))
								{
									var path = key2.GetValue("InstallLocation") as string;
									// Entries whose install folder is missing are skipped without
									// logging.
									if (Directory.Exists(path))
									{
										var subFolder = new DirectoryInfo(path);
										newItem = new FBInstalledInfoItem();
										newItem.Name = key;
										newItem.Version = key2.GetValue("DisplayVersion") as string;
										newItem.InstallDate = subFolder.CreationTime.Date;
									}
								}
								if (newItem != null)
									res.Add(newItem);
							}
							catch (Exception ex)
							{
								BBLog.Error(MethodInfo.GetCurrentMethod(), "In catch block reading key {0}", key);
								BBLog.Exception(MethodInfo.GetCurrentMethod(), ex);
							}
						}
					}
				}
			}
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
			return res;
		}
	}
}
