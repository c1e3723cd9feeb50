/*
 * Controls an OBS process for streaming. Launch closes running OBS instances found by process
 * name, then starts a new one in the configured folder with a scene chosen by ShowNameOnStream and
 * remembers its id. Close waits, then kills that id through ProcessesService.
 */
using Agent.Modules.Settings;
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Agent.Modules.OBS
{
    class OBS
    {
        #region singleton
        private static OBS _instance = null;

        private static object _instanceLock = new object();
        public static OBS Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_instanceLock)
                    {
                        if (_instance == null)
                        {
                            _instance = new OBS();
                        }
                    }

                }
                return _instance;
            }
        }
        #endregion

        /// <summary>
        /// These settings are read once, when the singleton is created, so later changes are not
        /// picked up; ShowNameOnStream, in contrast, is read on every Launch.
        /// </summary>
        string _path = SettingsService.Instance.Settings.Item().ObsPath;
        string _obsFilename = SettingsService.Instance.Settings.Item().ObsFilename;
        string _args = SettingsService.Instance.Settings.Item().ObsArgs;
        string _withNameScene = SettingsService.Instance.Settings.Item().WithNameSceneName;
        string _withoutNameScene = SettingsService.Instance.Settings.Item().WithoutNameSceneName;

        int _processId;
        public OBS() { }
        public async Task<string> Launch()
        {
            // KillProcessById queues each kill on a task and returns at once, so an old instance
            // may still be exiting when the new one starts.
            KillCurrentOBS();
            using Process obsProcess = new Process();
            var sceneName = SettingsService.Instance.Settings.Item().ShowNameOnStream ? _withNameScene : _withoutNameScene;
            // For example, args "--startstreaming" and scene "Live" give --startstreaming --scene
            // "Live".
            var args = _args + " --scene \"" + sceneName + "\"";
            try
            {

                obsProcess.StartInfo.WorkingDirectory = _path;
                obsProcess.StartInfo.FileName = _obsFilename;
                obsProcess.StartInfo.Arguments = args;
                obsProcess.Start();
                // Disposing the Process object at the end of the method releases only the handle;
                // OBS keeps running and is later found by this stored id.
                _processId = obsProcess.Id;
                return "OBS started";
            }
            catch (Exception e)
            {
                Log.Error(e, "OBS start error");
                return "OBS start error";
            }
        }

        public async Task<string> Close()
        {
            // The kill is queued after the 3-second wait, so "OBS stopped" is returned before the
            // process is actually gone.
            await Task.Delay(3000);
            try
            {
                // No OBS launched yet: id 0 would kill the agent's own process group on Linux.
                if (_processId != 0) ProcessesService.Instance.KillProcessById(_processId);
                return "OBS stopped";
            }
            catch (Exception e)
            {
                Log.Error(e, "OBS start error");
                return "OBS stop error";
            }
        }

        private void KillCurrentOBS()
        {
            Process[] procs = Process.GetProcessesByName(SettingsService.Instance.Settings.Item().ObsProcName);
            foreach (var p in procs)
            {
                ProcessesService.Instance.KillProcessById(p.Id);
                p.Dispose();
            }
        }


    }
}
