/*
 * One lazily built instance owns the ProcessRegistry and picks an IProcessBehaviour per descriptor
 * name, falling back to CommonProcessBehaviour. Start and restart results are written to
 * LastProcessResult<Name>.json files under the config root. ProcessRegistry reads those files back
 * on construction to re-adopt processes that are still running. The service also restarts the
 * agent or machine, launches files confined to the builds folder, and kills processes by name or
 * id.
 */
using Agent.Models;
using Agent.Modules.Processes;
using Agent.Modules.Settings;
using HTTPProtocol.Helpers;
using Newtonsoft.Json;
using Swan;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace Agent.Modules
{
    public class ProcessesService
    {
        // Singleton

        private static ProcessesService _instance = null;
        private static object _instanceLock = new object();
        /// <summary>
        /// Double-checked lock so the service and its registry are built once.
        /// </summary>
        public static ProcessesService Instance 
        { 
            get
            {
                if (_instance == null)
                {
                    lock (_instanceLock)
                    {
                        if (_instance == null)
                        {
                            _instance = new ProcessesService();
                        }
                    }
                }
                return _instance;
            }
        }

        // Registry with all ProcessDescriptors
        private readonly ProcessRegistry _registry = new ProcessRegistry();

        // Behaviors for individual applications, e.g. web apps might need a special Start/Stop approach
        private readonly IDictionary<string, IProcessBehaviour> _behaviors
            = new Dictionary<string, IProcessBehaviour>();
        /// <summary>
        /// Built on the shared registry, so start, stop and exit handling all edit the same maps.
        /// </summary>
        private readonly IProcessBehaviour _defaultBehaviour;

        
        private ProcessesService()
        {
            _defaultBehaviour = new CommonProcessBehaviour(_registry);
        }

        public event EventHandler RestartRequired;

        /// <summary>
        /// Behaviours are looked up by descriptor name; a name with no entry uses the common
        /// behaviour.
        /// </summary>
        private IProcessBehaviour GetProcessBehaviour(ProcessDescriptor pd)
            => _behaviors.GetValueOrDefault(pd.Name, _defaultBehaviour);

        public ProcessDescriptor ByName(string name) => _registry.ByName(name);
        public ProcessDescriptor ByGUID(Guid guid) => _registry.ByGUID(guid);

        /// <summary>
        /// ArgumentException from GetProcessById means no process has that id.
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
        // Get all processes as dictionary
        public IDictionary<Guid, ProcessDescriptor> Processes => _registry.Processes;
        public StartProcessResult StartProcess(ProcessDescriptor pd, bool startWatcher = true)
        {
            var res = GetProcessBehaviour(pd).Start(pd, startWatcher);
            // The result is saved even when the start failed. The registry's constructor re-adopts
            // a saved descriptor only if its PID still runs under the same executable name.
            SaveProcessDescriptor(res);
            ProcessLogger.LogProcess("StartProcess", res);
            return res;
        }

        private void SaveProcessDescriptor(StartProcessResult res)
        {
            string json = JsonConvert.SerializeObject(res.ProcessDescriptor, Formatting.Indented);
            // There is one file per name, overwritten on each save; the name must contain
            // "LastProcessResult" for ProcessRegistry to load it.
            var writer = new StreamWriter(Path.Combine(SettingsService.Instance.ConfigRoot,
                    "LastProcessResult" + res.ProcessDescriptor.Name + ".json"));
            writer.Write(json);
            writer.Close();
        }

        /// <summary>
        /// Stop does not rewrite the saved file, which keeps the last started state; on the next
        /// agent start the registry skips it unless that PID is still alive.
        /// </summary>
        public StartProcessResult StopProcess(ProcessDescriptor pd)
            => GetProcessBehaviour(pd).Stop(pd);

        /// <summary>
        /// startWatcher is ignored here; Restart always starts with the watcher, and the result is
        /// saved to disk as StartProcess saves it.
        /// </summary>
        public StartProcessResult RestartProcess(ProcessDescriptor pd, bool startWatcher = true)
        {
            var res = GetProcessBehaviour(pd).Restart(pd);
            SaveProcessDescriptor(res);
            ProcessLogger.LogProcess("RestartProcess", res);
            return res;
        }

        internal void RestartAgent()
        {
            // Subscribers run first; then a new copy is started by the app domain's friendly name,
            // and this process exits with code 0.
            RestartRequired?.Invoke(this, EventArgs.Empty);

            Process.Start(AppDomain.CurrentDomain.FriendlyName);
            Environment.Exit(0);
        }

        internal void RestartMachine()
        {
            // -f forces applications to close, -r reboots, and -t 0 removes the delay.
            Process.Start("shutdown.exe", "-f -r -t 0");
        }

        internal void ShutDown()
        {
            Process.Start("shutdown", "/s /t 0");
        }

        public void StartGameByPath(string path)
        {
            string buildRoot = SettingsService.Instance.Settings.Item().BuildsPath;
            // For example, "Game*Run.exe" under builds root D:\B becomes D:\B\Game\Run.exe.
            path = path.Replace("*", "/");

            // GetFullPath resolves ".." before the check, so "Game*..*..*x.exe" becomes D:\x.exe
            // and is rejected. A rooted path replaces buildRoot in Combine and passes only if it
            // lies under the root.
            string target = Path.GetFullPath(Path.Combine(buildRoot, path));
            if (!IsInsideFolder(buildRoot, target))
            {
                throw new UnauthorizedAccessException($"path {path} is outside of the builds folder");
            }

            Process.Start(new ProcessStartInfo
            {
                FileName = target
            });
        }

        private static bool IsInsideFolder(string baseFolder, string fullPath)
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            // The trailing separator stops a sibling such as D:\B2\x.exe from matching root D:\B.
            // An empty base means the current directory, and the comparison ignores case.
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()) && !root.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only the first process with exactly that name is killed; null means success, otherwise
        /// the exception message or a not-found message is returned.
        /// </summary>
        public string KillProcessByName(string name)
        {
            var processes = Process.GetProcesses();
            foreach (Process process in processes)
            {
                if (process.ProcessName == name)
                {
                    try
                    {
                        process.Kill();
                        return null;
                    }
                    catch (Exception e)
                    {
                        return e.Message;
                    }
                }
            }

            return $"process {name} not found";
        }

        private static readonly String TaskKillPath = Path.Combine(Environment.SystemDirectory, "taskkill.exe");


        /// <summary>
        /// The kill runs on a background task, so the method returns before it happens and gives
        /// the caller no result. If Process.Kill fails, taskkill /F /T force-kills the id and its
        /// child tree; both errors are logged only when that fallback also fails.
        /// </summary>
        public void KillProcessById(int processId)
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    using (var process = Process.GetProcessById(processId)) process.Kill();
                }
                catch (Exception e)
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo(TaskKillPath, $"/F /pid {processId} /T")
                        {
                            WindowStyle = ProcessWindowStyle.Hidden
                        })?.Dispose();
                    }
                    catch (Exception e1)
                    {
                        Log.Error(e);
                        Log.Error(e1);
                    }
                }
            });
        }

    }
}
