using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace Agent.Modules
{
    /// <summary>
    /// Follows an executable, not a PID: about once a second it looks for a process named as the file
    /// without its extension, and raises OnProcessStopped once when the process it had seen is gone.
    /// </summary>
    public class AppProcessWatcher : IDisposable
    {
        public class ProcessModel
        {
            public string ExePath { get; set; }
            public int? ProcessId { get; set; }
        }

        private readonly Timer _timer;
        private readonly object _checkLock = new object();

        public ProcessModel Model { get; }

        public event EventHandler OnProcessStopped;

        public AppProcessWatcher(string exePath)
        {
            Model = new ProcessModel { ExePath = exePath };
            Check();
            _timer = new Timer(_ => Check(), null, 1000, 1000);
        }

        private void Check()
        {
            if (!Monitor.TryEnter(_checkLock)) return;
            try
            {
                var seen = Model.ProcessId;
                // Without a name there is nothing to follow: on Linux an empty name matches every process.
                var name = Path.GetFileNameWithoutExtension(Model.ExePath);
                var processes = string.IsNullOrEmpty(name) ? new Process[0] : Process.GetProcessesByName(name);
                Model.ProcessId = processes.FirstOrDefault()?.Id;
                foreach (var process in processes) process.Dispose();

                if (seen != null && Model.ProcessId == null)
                {
                    OnProcessStopped?.Invoke(this, EventArgs.Empty);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "error watching " + Model.ExePath);
            }
            finally
            {
                Monitor.Exit(_checkLock);
            }
        }

        public void Dispose()
        {
            _timer.Dispose();
        }
    }
}
