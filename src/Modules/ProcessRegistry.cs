using Agent.Models;
using Agent.Modules.Settings;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Agent.Modules
{
    /// <summary>
    /// Tracks descriptors by GUID with a name index; both maps must stay in step, so names are
    /// unique among registered entries.
    /// </summary>
    class ProcessRegistry
    {
        // The registry itself; callers enumerate it while other threads add and remove
        public IDictionary<Guid, ProcessDescriptor> Processes { get; } = new ConcurrentDictionary<Guid, ProcessDescriptor>();

        // The registry is now thread safe
        private readonly object _registryLock = new object();

        // Helper dictionary for faster search by Name
        private readonly IDictionary<string, ProcessDescriptor> _processesByName
            = new Dictionary<string, ProcessDescriptor>();

        /// <summary>
        /// Reloads descriptors saved by earlier runs, keeping only those whose PID is still alive
        /// under the same executable name.
        /// </summary>
        public ProcessRegistry()
        {
            foreach(var proc in FindPdInSavedFiles())
            {
                // A second saved file with a GUID or name already loaded (a renamed descriptor) is
                // skipped, as Add would throw on it.
                if (CheckProcessIsActive(proc.PID, proc.Path) && !Processes.ContainsKey(proc.GUID) && !_processesByName.ContainsKey(proc.Name))
                {
                    Processes.Add(proc.GUID, proc);
                    _processesByName.Add(proc.Name, proc);
                }
            }
        }

        // Add new process to Registry
        public void Add(ProcessDescriptor pd)
        {
            // A duplicate name throws before either map changes, so the two stay in step.
            lock (_registryLock)
            {
                if (_processesByName.ContainsKey(pd.Name))
                    throw new ArgumentException("An item with the same name has already been added. Key: " + pd.Name);
                Processes.Add(pd.GUID, pd);
                _processesByName.Add(pd.Name, pd);
            }
        }

        // Remove process from Registry
        public void Remove(ProcessDescriptor pd)
        {
            lock (_registryLock)
            {
                Processes.Remove(pd.GUID);
                _processesByName.Remove(pd.Name);
            }
        }

        /// <summary>
        /// Upserts by both keys; if the name changed, the old name entry is removed.
        /// </summary>
        public void Update(ProcessDescriptor pd)
        {
            lock (_registryLock)
            {
                if (Processes.TryGetValue(pd.GUID, out var old) && old.Name != pd.Name)
                    _processesByName.Remove(old.Name);
                _processesByName[pd.Name] = pd;
                Processes[pd.GUID] = pd;
            }
        }

        // Get Process Descriptor by name and GUID
        public ProcessDescriptor ByName(string name) { lock (_registryLock) return _processesByName[name]; }
        public ProcessDescriptor ByGUID(Guid guid) { lock (_registryLock) return Processes[guid]; }

        private List<ProcessDescriptor> FindPdInSavedFiles()
        {
            var files = Directory.GetFiles(SettingsService.Instance.ConfigRoot);
            var descriptors = new List<ProcessDescriptor>();
            foreach (var file in files)
            {
                // Matches any file containing the marker, as written by SaveProcessDescriptor;
                // unparsable files are logged and skipped.
                if (file.Contains("LastProcessResult"))
                {
                    string json;
                    using (var reader = new StreamReader(file))
                    {
                        json = reader.ReadToEnd();
                    }
                    try
                    {
                        var res = JsonConvert.DeserializeObject<ProcessDescriptor>(json);
                        // An empty file or a JSON null gives no descriptor.
                        if (res != null) descriptors.Add(res);
                    }
                    catch(Exception ex)
                    {
                        Log.Error(ex);
                    }
                }
            }

            return descriptors;
        }

        private bool CheckProcessIsActive(int pid, string path)
        {
            var exeName = Path.GetFileNameWithoutExtension(path);
            var processes = System.Diagnostics.Process.GetProcesses();
            foreach (var proc in processes)
            {
                // The name check guards against Windows reusing the PID for an unrelated process
                // after a reboot.
                if (proc.Id == pid && proc.ProcessName == exeName) 
                    return true;
            }
            return false;
        }

    }
}
