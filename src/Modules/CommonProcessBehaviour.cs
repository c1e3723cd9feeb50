/*
 * Starts, stops and restarts external application processes, keeping each one's descriptor in the
 * shared ProcessRegistry and, optionally, an AppProcessWatcher keyed by that descriptor. Start
 * launches the executable, assigns a GUID if needed, replaces any entry registered under the same
 * name and attaches a watcher. Stop detaches the watcher before killing the process tree, so a
 * deliberate stop is not also handled as an unexpected exit. When a watched process ends, or is
 * stopped, and FTP log upload is enabled, a background task zips the application's Saved log and
 * crash folders and uploads them over SFTP. Uploaded crash folders are then deleted.
 */
using System.Collections.Generic;
using Agent.Models;
using Agent.Modules;
using HTTPProtocol;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Agent.Web;
using HTTPProtocol.Helpers;
using System.Linq;
using Agent.Modules.Settings;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Threading;
using System.Management;
using System.IO.Compression;

namespace Agent.Modules
{
    // Common behavior of the process
    class CommonProcessBehaviour : IProcessBehaviour
    {
        // observed processes
        private readonly IDictionary<ProcessDescriptor, AppProcessWatcher> _processWatchers
            = new Dictionary<ProcessDescriptor, AppProcessWatcher>();

        /// <summary>
        /// Passed in by ProcessesService; Start, Stop and the exit handler all edit this same
        /// registry.
        /// </summary>
        private readonly ProcessRegistry _registry;

        public CommonProcessBehaviour(ProcessRegistry registry)
        {
            _registry = registry;
        }

        /// <summary>
        /// Start runs only when Stop reports SUCCESS with no error text; otherwise the stop result
        /// is returned as is and nothing is started. Stop returns the very descriptor it was given,
        /// with IsRun cleared, in both its branches.
        /// </summary>
        public StartProcessResult Restart(ProcessDescriptor pd)
        {
            var stopResult = Stop(pd);
            
            if(stopResult.Error == StartProcessError.SUCCESS && string.IsNullOrEmpty(stopResult.ErrorText))
            {
                return Start(stopResult?.ProcessDescriptor); // Passing stop's PD to Start in order to preserve its GUID.
            }

            return stopResult;

        }

        /// <summary>
        /// GetProcessById throws ArgumentException when no process has that id, so the exception is
        /// the not-running signal.
        /// </summary>
        public static bool IsRunning(int pid)
        {
            try
            {
                Process.GetProcessById(pid);
            }
            catch (ArgumentException)
            {
                return false;
            }
            return true;
        }
        
        public StartProcessResult Start(ProcessDescriptor pd, bool startWatcher = true)
        {
            try
            {
                // The PID and IsRun are read right after launch, so a process that exits at once
                // can already show IsRun false.
                var proc = Process.Start(pd.Path, pd.Args);
                pd.PID = proc.Id;
                pd.IsRun = CommonProcessBehaviour.IsRunning(proc.Id);
                // A GUID is created only for a new descriptor; a descriptor coming back from Stop
                // during Restart keeps its GUID and therefore its registry key.
                if (pd.GUID.Equals(Guid.Empty))
                {
                    pd.GUID = Guid.NewGuid();
                }

                ProcessDescriptor alreadyRegistered = null; // If app has already been registered, its entry is replaced.
                try
                {
                    // ByName indexes a dictionary and throws when the name is unknown, so the
                    // empty catch just means the name is not registered yet.
                    alreadyRegistered = _registry.ByName(pd.Name);
                }
                catch (Exception)
                {

                }

                if (alreadyRegistered != null)
                {
                    _registry.Remove(alreadyRegistered);
                    // Its watcher goes too, so it raises no stale stop for the replaced entry.
                    if (_processWatchers.TryGetValue(alreadyRegistered, out var stale))
                    {
                        stale.OnProcessStopped -= OnProcessStopped;
                        stale.Dispose();
                        _processWatchers.Remove(alreadyRegistered);
                    }
                }
                // Add throws on a duplicate name; the removal above frees the name, and any
                // exception from here on reaches the generic catch after the process has already
                // been started.
                _registry.Add(pd);

                if (startWatcher)
                {
                    // The watcher is built from the executable path and keyed by the descriptor
                    // object; OnProcessStopped later finds the descriptor again by scanning for
                    // this watcher.
                    var watcher = new AppProcessWatcher(pd.Path);
                    watcher.OnProcessStopped += OnProcessStopped;
                    _processWatchers[pd] = watcher;
                }
                return new StartProcessResult
                {
                    ProcessDescriptor = pd
                };
            }
            // Process.Start reports a missing file as a Win32Exception with code 2 (ENOENT on Linux).
            catch (Exception ex) when (ex is FileNotFoundException || ex is Win32Exception { NativeErrorCode: 2 })
            {
                Log.Error(ex, "error starting process, file " + pd?.Path + " not found");
                return new StartProcessResult
                {
                    ProcessDescriptor = pd,
                    ErrorText = ex.Message,
                    Error = StartProcessError.APP_NOT_FOUND
                };
            }
            catch (Exception e)
            {
                Log.Error(e, "error starting process " + pd?.Path);
                return new StartProcessResult()
                {
                    ProcessDescriptor = pd,
                    ErrorText = e.Message,
                    Error = StartProcessError.UNKNOWN_ERROR
                };
            }
        }

        // Recursively kills process and its children.
        private static void KillProcessAndChildren(int pid)
        {
            // WMI lists the direct children of pid, and recursing into each before killing pid
            // kills the tree bottom-up: parent 100 with child 200 and grandchild 300 dies in the
            // order 300, 200, 100.
            var processSearcher = new ManagementObjectSearcher
            ("Select * From Win32_Process Where ParentProcessID="
            + pid);
            var processCollection = processSearcher.Get();

            foreach (var mo in processCollection)
            {
                KillProcessAndChildren(Convert.ToInt32(mo["ProcessID"]));
            }
            try
            {
                Process proc = Process.GetProcessById(pid);
                proc.Kill();
            }
            catch (ArgumentException)
            {
                // GetProcessById throws ArgumentException for an id with no process; in that case
                // SteamVRController.StopSteamVRProc is called instead of a kill.
                SteamVRController.StopSteamVRProc();
                // Process already exited.
            }
        }

        /// <summary>
        /// The descriptor leaves the registry before the kill. A failed kill is only logged and
        /// sets no error in the result; only exceptions from the registry or watcher steps produce
        /// UNKNOWN_ERROR.
        /// </summary>
        public StartProcessResult Stop(ProcessDescriptor pd)
        {
            try
            {
                _registry.Remove(pd);
                // Unsubscribing before the kill keeps OnProcessStopped from firing for this
                // deliberate stop, so log collection is triggered here instead.
                if (_processWatchers.TryGetValue(pd, out var watcher)&& watcher != null)
                {
                    watcher.OnProcessStopped -= OnProcessStopped;
                    watcher.Dispose();
                    _processWatchers.Remove(pd);

                    // Copy logs
                    Log.Info(DateTime.Now.ToString());
                    // The upload runs on a thread-pool task that is not awaited, so Stop returns
                    // before zipping and uploading finish; the two timestamps only bracket the
                    // scheduling.
                    if (SettingsService.Instance.Settings.Item().EnableFtpLogs)
                        Task.Run(() =>
                        {
                            return CollectAndSendLogs(pd);
                        });
                    

                    Log.Info(DateTime.Now.ToString());
                }

                try
                {
                    // GetProcessById throws if the PID is gone; the inner catch logs it and IsRun
                    // is still cleared below.
                    KillProcessAndChildren(Process.GetProcessById(pd.PID).Id);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "error stopping process " + pd?.Path);
                }
                pd.IsRun = false;

                return new StartProcessResult
                {
                    ProcessDescriptor = pd
                };
            }
            catch (Exception e)
            {
                Log.Error(e, "error starting process " + pd?.Path);
                return new StartProcessResult()
                {
                    ProcessDescriptor = pd,
                    ErrorText = e.Message,
                    Error = StartProcessError.UNKNOWN_ERROR
                };
            }
        }

        /// <summary>
        /// The watcher is matched to its descriptor by a linear scan of _processWatchers; with no
        /// match, FirstOrDefault yields a default pair whose Key is null, and nothing happens. The
        /// watcher stays in the dictionary, so a later Stop on this descriptor still unsubscribes
        /// and disposes it.
        /// </summary>
        private void OnProcessStopped(object sender, EventArgs e)
        {
            if (sender is AppProcessWatcher watcher)
            {
                if (watcher.Model?.ExePath != null)
                {
                    var pd = _processWatchers.FirstOrDefault(pair => pair.Value == watcher)
                        .Key;
                    if (pd != null)
                    {
                        try
                        {
                            // Registry errors are swallowed so the log upload below still runs.
                            pd.IsRun = false;
                            _registry.Update(pd);
                        }
                        catch (Exception)
                        {
                        }


                        Log.Info(DateTime.Now.ToString());
                        if (SettingsService.Instance.Settings.Item().EnableFtpLogs)
                            Task.Run(() =>
                            {
                                return CollectAndSendLogs(pd);
                            });


                        Log.Info(DateTime.Now.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Runs on an unawaited background task and catches everything itself, logging failures.
        /// Order: collect paths, zip to the temp folder, upload, delete crash folders only after a
        /// successful upload, then delete the temp archive in every case that got past zipping.
        /// </summary>
        private static async Task CollectAndSendLogs(ProcessDescriptor pd)
        { 
            try
            {
                // Logs Zipping
                var now = DateTime.Now;
                var exeName = Path.GetFileNameWithoutExtension(pd.Path);
                var appName = pd.AppName;
                var exePath = pd.Path;
                var ver = pd.AppVersion;
                var ip = GetLocalIPAddress();
                var pcId = Environment.MachineName;
                var playgroundId = pd.PlaygroundId;
                var playgroundName = pd.PlaygroundName;
                var sessionId = pd.SessionStarted;
                var sessionType = pd.SessionType;

                List<string> crashesDirs;
                // crashesDirs receives every crash folder whose files were added, so those folders
                // can be deleted once the archive is uploaded.
                var logsPaths = GetLogsPaths(exePath, SettingsService.Instance.Settings.Item().BuildsPath, ver, exeName, out crashesDirs, SettingsService.Instance.Settings.Item().IncludeCrashes, SettingsService.Instance.Settings.Item().OnlyLatestLogs);

                // Any crash folder marks both the archive name and the remote session folder with
                // " CRASH".
                var crashMark = crashesDirs?.Count > 0 ? " CRASH" : string.Empty;

                // The name is built from the local IPv4 address, machine name, timestamp, optional
                // crash mark, descriptor name and version. The time uses hyphens because colons
                // are not allowed in Windows file names.
                var archiveName = $"{ip} {pcId} {now:yyyy.MM.dd HH-mm-ss}{crashMark} {pd.Name} {ver}.zip";
                // Remote layout groups archives by day, playground, application, and session start
                // time plus session type.
                var remoteDirectory = $"{SettingsService.Instance.Settings.Item().FtpLogsPath}/{now:yyyy.MM.dd}/{playgroundId} {playgroundName}/{appName}/{sessionId:HH-mm-ss} {sessionType}{crashMark}/";
                var localArchivePath = Path.Combine(Path.GetTempPath(), archiveName);

                try
                {
                    // On a compression error the method returns before any upload, leaving the
                    // crash folders in place.
                    ZipHelper.CompressFolders(logsPaths, localArchivePath, CompressionLevel.Optimal);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error compressing logs to zip archive");
                    return;
                }

                var sftpDownloader = new SftpDownloader(new SftpProperties()
                {
                    Host = SettingsService.Instance.Settings.Item().FtpLogsHost,
                    Port = SettingsService.Instance.Settings.Item().FtpLogsPort,
                    Username = SettingsService.Instance.Settings.Item().FtpLogsLogin,
                    Password = SettingsService.Instance.Settings.Item().FtpLogsPassword
                });
                var cancellationTokenSource = new CancellationTokenSource();
                
                // The token source is never cancelled, and .Result blocks this background thread
                // until the upload completes.
                var success = sftpDownloader.UploadFile(remoteDirectory, archiveName, localArchivePath, 
                    cancellationTokenSource.Token).Result;
                
                if (success)
                {
                    // Crash folders are deleted only after a successful upload, so after a failed
                    // upload they remain and a later collection includes them again.
                    if (crashesDirs?.Count > 0)
                    {
                        Log.Info($"Deleting {crashesDirs.Count} crash directories");
                        foreach (var crash in crashesDirs)
                        {
                            try
                            {
                                Directory.Delete(crash, true);
                            }
                            catch (Exception ex)
                            {
                                Log.Error(ex, "error deleting crash " + crash);
                            }
                        }
                    }
                }
                try
                {
                    File.Delete(localArchivePath);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error deleting logs archive");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error uploading logs to ftp");
            }
        }

        /// <summary>
        /// Builds (folder inside the archive, file path) pairs for ZipHelper from the build layout
        /// under buildsPath, and fills crashesDirs with the crash folders it includes.
        /// </summary>
        private static List<Tuple<string, string>> GetLogsPaths(string appPath, string buildsPath, string version, string exeName, out List<string> crashesDirs, bool includeCrashes = true, bool onlyLatestLogs=true)
        {
            crashesDirs = new List<string>();

            var logsDir = "Logs";
            var crashesDir = "Crashes";
            var savedDir = "Saved";
            var serverDir = "WindowsServer";
            var clientDir = "WindowsNoEditor";

            //Tuple<fileFolderPathInArchive, fileOrFolderPath>
            var paths = new List<Tuple<string, string>>();

            // appPath must lie under buildsPath plus a backslash, with at least two further
            // segments; otherwise indexing [1] throws and the caller's catch logs it. For example,
            // buildsPath D:\B and appPath D:\B\Game\Indev\... give buildName Game, buildApp Indev
            // and appRootPath D:\B\Game\Indev.
            var buildPath = appPath.Replace(buildsPath + "\\", "").Split('\\');
            var buildName = buildPath[0];
            var buildApp = buildPath[1];
            var appRootPath = Path.Combine(buildsPath, buildName, buildApp);

            var exeNameReplacement = "-Win64-Shipping";
            // For example, XServer-Win64-Shipping loses the suffix, ends in Server so isServer is
            // true, and becomes X. Replace removes every "Server" in the name, not only the last
            // one.
            exeName = exeName.Replace(exeNameReplacement, "");
            var isServer = exeName.EndsWith("Server");
            if (isServer)
                exeName = exeName.Replace("Server", "");

            var serverSaved = Path.Combine(appRootPath, serverDir, exeName, savedDir); //D:\PC_CVR_BUILDS\AR_Session_UL\Indev\WindowsServer\AR_TESTENVIRONMENTServer\Saved
            var clientSaved = Path.Combine(appRootPath, clientDir, exeName, savedDir); //D:\PC_CVR_BUILDS\AR_Session_UL\Indev\WindowsNoEditor\AR_TESTENVIRONMENT\Saved

            var serverLogsDir = Path.Combine(serverSaved, logsDir); //D:\PC_CVR_BUILDS\AR_Session_UL\Indev\WindowsServer\AR_TESTENVIRONMENTServer\Saved\Logs
            var clientLogsDir = Path.Combine(clientSaved, logsDir);//D:\PC_CVR_BUILDS\AR_Session_UL\Indev\WindowsNoEditor\AR_TESTENVIRONMENT\Saved\Logs

            DirectoryInfo serverLogsDirInfo = new DirectoryInfo(serverLogsDir);

            // Server and client logs are both collected whatever isServer is; a missing or empty
            // Logs folder adds nothing.
            if (serverLogsDirInfo.Exists)
            {
                var serverLogs = serverLogsDirInfo.GetFiles();
                if (serverLogs.Length != 0)
                {
                    if (onlyLatestLogs)
                    {
                        // With onlyLatestLogs, only the file with the newest LastWriteTime is
                        // taken; otherwise every file in the folder is.
                        paths.Add(new Tuple<string, string>(serverDir + @"\" + logsDir, serverLogs.OrderByDescending(f => f.LastWriteTime).First().FullName));
                    }
                    else
                    {
                        foreach (var log in serverLogs)
                        {
                            paths.Add(new Tuple<string, string>(serverDir + @"\" + logsDir, log.FullName));
                        }
                    }
                }
            }

            DirectoryInfo clientLogsDirInfo = new DirectoryInfo(clientLogsDir);

            if (clientLogsDirInfo.Exists)
            {
                var clientLogs = clientLogsDirInfo.GetFiles();
                if (clientLogs.Length != 0)
                {
                    if (onlyLatestLogs)
                    {
                        paths.Add(new Tuple<string, string>(clientDir + @"\" + logsDir, clientLogs.OrderByDescending(f => f.LastWriteTime).First().FullName));
                    }
                    else
                    {

                        foreach (var log in clientLogs)
                        {
                            paths.Add(new Tuple<string, string>(clientDir + @"\" + logsDir, log.FullName));
                        }
                    }
                }
            }
            
            // Crashes come only from the side that matches isServer; each crash subfolder's files
            // go into an archive folder named after that subfolder.
            if (includeCrashes)
            {

                var serverCrashesDir = Path.Combine(serverSaved, crashesDir);
                var clientCrashesDir = Path.Combine(clientSaved, crashesDir);

                if (isServer)
                {
                    var serverCrashesDirInfo = new DirectoryInfo(serverCrashesDir);
                    if (serverCrashesDirInfo.Exists)
                    {
                        var serverCrashFolders = serverCrashesDirInfo.EnumerateDirectories();
                        foreach (var crashFolder in serverCrashFolders)
                        {
                            crashesDirs.Add(crashFolder.FullName);

                            var crashLogs = crashFolder.GetFiles();
                            foreach (var log in crashLogs)
                            {
                                paths.Add(new Tuple<string, string>(serverDir + @"\" + crashesDir + @"\" + crashFolder.Name, log.FullName));
                            }
                        }
                    }
                }
                else
                {
                    var clientCrashesDirInfo = new DirectoryInfo(clientCrashesDir);
                    if (clientCrashesDirInfo.Exists)
                    {
                        var clientCrashFolders = clientCrashesDirInfo.EnumerateDirectories();
                        foreach (var crashFolder in clientCrashFolders)
                        {
                            crashesDirs.Add(crashFolder.FullName);

                            var crashLogs = crashFolder.GetFiles();
                            foreach (var log in crashLogs)
                            {
                                paths.Add(new Tuple<string, string>(clientDir + @"\" + crashesDir + @"\" + crashFolder.Name, log.FullName));
                            }
                        }
                    }
                }

            }

            return paths;
        }

        /// <summary>
        /// Returns the first IPv4 address DNS reports for this host, or an empty string when there
        /// is none.
        /// </summary>
        private static string GetLocalIPAddress()
        {
            var host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (var ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    return ip.ToString();
                }
            }
            return String.Empty;
        }
    }
}
