/*
 * Launches, stops and restarts external programs described by a ProcessDescriptor, keeps them in a
 * shared registry, and can attach a watcher that reports when each program exits. Start launches
 * through the shell, records PID and run state, replaces any registry entry with the same name,
 * and stores a watcher in _processWatchers. Stop removes the registry entry, detaches and disposes
 * that watcher, then kills the process tree. When a setting enables it, an exit event or a Stop on
 * a watched descriptor queues a background log upload. The upload zips log and crash files from
 * the build folder into the temp folder, sends the zip over SFTP, deletes crash folders after a
 * successful upload, and deletes the zip after a configured delay.
 */
using System.Diagnostics;
using System.Management;
using System.Net;
using System.Net.Sockets;
using Agent.Models;
using Agent.Modules.Settings;
using Agent.Modules.SteamVR;
using HTTPProtocol.Helpers;
using static HTTPProtocol.Helpers.SftpDownloader;
using Process = System.Diagnostics.Process;

namespace Agent.Modules;

internal class CommonProcessBehaviour : IProcessBehaviour
{
    /// <summary>
    /// Maps each started descriptor to its exit watcher. Stop looks the watcher up by descriptor to
    /// dispose it, and OnProcessStopped scans the values to find the descriptor that belongs to a
    /// firing watcher.
    /// </summary>
    private readonly Dictionary<ProcessDescriptor, AppProcessWatcher> _processWatchers = new();
    private readonly Serilog.ILogger log = Serilog.Log.ForContext(typeof(CommonProcessBehaviour));
    private readonly ProcessRegistry _registry;
    private readonly SettingsService _settingsService;
    private readonly SteamVRService _vrService;
    private readonly SteamVRProcessInfo _steamVRProcessInfo;
    private readonly ProcessesService _processesService;

    public CommonProcessBehaviour(ProcessRegistry registry, SettingsService settingsService, SteamVRService vrService, SteamVRProcessInfo steamVRProcessInfo, ProcessesService processesService)
    {
        _settingsService = settingsService;
        _registry = registry;
        _vrService = vrService;
        _steamVRProcessInfo = steamVRProcessInfo;
        _processesService = processesService;
    }

    /// <summary>
    /// Starts again only when Stop reports Success with empty error text; otherwise the stop result
    /// is returned and nothing is launched. Kill errors inside Stop are only logged, so they do not
    /// block the restart.
    /// </summary>
    public StartProcessResult Restart(ProcessDescriptor pd)
    {
        var res = Stop(pd);
        if (res.Error == StartProcessError.Success && string.IsNullOrEmpty(res.ErrorText)) return Start(res.ProcessDescriptor, true);
        return res;
    }

    /// <summary>
    /// GetProcessById throws ArgumentException when no process has that id. The returned object is
    /// disposed at once because only its existence matters, so a reused PID also reports true.
    /// </summary>
    public static bool IsRunning(int pid)
    {
        try
        {
            Process.GetProcessById(pid).Dispose();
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
            log.Information($"Prepare to start process {pd.AppName} {pd.Path}");
            var info = new ProcessStartInfo();
            // Shell execution opens the path as the shell would, and the working directory is set
            // to the executable's own folder.
            info.UseShellExecute = true;
            info.WorkingDirectory = Path.GetDirectoryName(pd.Path);
            info.FileName = pd.Path;
            info.Arguments = pd.Args;

            var process = new Process();
            process.StartInfo = info;

            log.Information($"Starting process {pd.AppName} {pd.Path}");
            process.Start();
            log.Information($"Process {pd.AppName} {pd.Path} started with {process.Id} PID");

            pd.PID = process.Id;
            // The process may already have exited by now, in which case IsRun is stored as false
            // even though the launch succeeded.
            pd.IsRun = IsRunning(process.Id);

            // A descriptor that already has a GUID keeps it, so restarts reuse the same identity.
            if (pd.GUID.Equals(Guid.Empty)) pd.GUID = Guid.NewGuid();
            ProcessDescriptor inreg = null;
            // Any exception from ByName is treated as "no entry". A found entry with the same Name
            // is removed before Add, so this code leaves one descriptor per name.
            try
            {
                inreg = _registry.ByName(pd.Name);
            }
            catch (Exception ex)
            {
            }

            if (inreg != null) _registry.Remove(inreg);

            log.Information($"Try add process {pd.AppName} {pd.Path} to registry");
            _registry.Add(pd);
            log.Information($"Process {pd.AppName} {pd.PID} added to registry");
            // Without a watcher there is no exit event, so a program started with startWatcher
            // false never triggers a log upload on its own exit.
            if (startWatcher)
            {
                AppProcessWatcher newWatcher = new(pd.Path);
                newWatcher.OnProcessStopped += OnProcessStopped;
                _processWatchers[pd] = newWatcher;
            }

            return new StartProcessResult { ProcessDescriptor = pd };
        }
        catch (FileNotFoundException e)
        {
            log.Error(e, "error starting process, file " + pd?.Path + " not found");
            return new StartProcessResult { ProcessDescriptor = pd, ErrorText = e.Message, Error = StartProcessError.ProcessNotFound };
        }
        catch (Exception e)
        {
            log.Error(e, "error starting process " + pd?.Path);
            return new StartProcessResult { ProcessDescriptor = pd, ErrorText = e.Message, Error = StartProcessError.Fail };
        }
    }

    /// <summary>
    /// Works depth first: each child's subtree is killed before the child itself, and the parent is
    /// killed last; for A→B→C the order is C, B, A. A child whose id matches the SteamVR watcher's
    /// process is skipped together with its whole subtree. Skipped children are still disposed,
    /// because the using precedes the continue.
    /// </summary>
    private void KillProcessAndChildren(Process process)
    {
        foreach (var proc in GetChildProcesses(process))
        {
            using var child = proc;
            if (proc.Id == _steamVRProcessInfo.Watcher.Model.ProcessId) continue;

            KillProcessAndChildren(proc);
            _processesService.KillProcessById(proc.Id);
        }

        _processesService.KillProcessById(process.Id);
    }

    /// <summary>
    /// Queries WMI for processes whose parent id matches. A child that exits between the query and
    /// GetProcessById makes the lookup throw, and that exception reaches Stop's inner catch.
    /// </summary>
    private static IList<Process> GetChildProcesses(Process process)
    {
        using var searcher = new ManagementObjectSearcher($"Select * From Win32_Process Where ParentProcessID={process.Id}");
        using var children = searcher.Get();
        return children
            .Cast<ManagementObject>()
            .Select(mo => Process.GetProcessById(Convert.ToInt32(mo["ProcessID"])))
            .ToList();
    }

    public StartProcessResult Stop(ProcessDescriptor pd)
    {
        try
        {
            log.Information($"Try to remove descriptor from registry {pd.AppName} {pd.Name} {pd.Path}");
            // The registry entry goes first, so the descriptor is unregistered even if killing
            // fails afterwards.
            _registry.Remove(pd);
            log.Information($"Descriptor from registry removed {pd.AppName} {pd.Name} {pd.Path}");

            // The handler is detached before the kill below, so that exit does not also reach
            // OnProcessStopped and queue a second upload. Here the upload is queued without
            // awaiting and can run while the process tree is still being killed.
            if (_processWatchers.TryGetValue(pd, out var oldWatcher) && oldWatcher != null)
            {
                oldWatcher.OnProcessStopped -= OnProcessStopped;
                oldWatcher.Dispose();
                _processWatchers.Remove(pd);
                if (_settingsService.Settings.Item().EnableFtpLogs)
                    Task.Run(() => CollectAndSendLogs(pd));
            }

            // Failures to find or kill the process are only logged, so Stop still returns success
            // and sets IsRun to false.
            try
            {
                log.Information($"Getting process by ID {pd.PID}");
                using var process = Process.GetProcessById(pd.PID);
                log.Information($"Try to kill process {process.ProcessName} {pd.Name} {pd.Path}");
                KillProcessAndChildren(process);
            }
            catch (Exception e)
            {
                log.Error(e, "error stopping process " + pd?.Path);
            }

            pd.IsRun = false;

            return new StartProcessResult { ProcessDescriptor = pd };
        }
        catch (Exception e)
        {
            log.Error(e, "error starting process " + pd?.Path);
            return new StartProcessResult { ProcessDescriptor = pd, ErrorText = e.Message, Error = StartProcessError.Fail };
        }
    }

    /// <summary>
    /// Finds the descriptor by matching the firing watcher against the dictionary values. The
    /// watcher stays in the dictionary, so a later Stop can still find and dispose it. Registry
    /// update errors are ignored, so the upload is still queued.
    /// </summary>
    private void OnProcessStopped(object sender, EventArgs e)
    {
        if (sender is AppProcessWatcher appProcessInfo)
            if (appProcessInfo.Model?.ExePath != null)
            {
                var pd = _processWatchers.FirstOrDefault(pair => pair.Value == appProcessInfo).Key;

                if (pd != null)
                {
                    try
                    {
                        pd.IsRun = false;
                        _registry.Update(pd);
                    }
                    catch (Exception ex)
                    {
                    }

                    log.Information(DateTime.Now.ToString());

                    if (_settingsService.Settings.Item().EnableFtpLogs)
                        Task.Run(() => CollectAndSendLogs(pd));

                    log.Information(DateTime.Now.ToString());
                }
            }
    }

    private async Task CollectAndSendLogs(ProcessDescriptor pd)
    {
        try
        {
            // Descriptor values and settings are read into locals first, then used to build the
            // archive and upload folder names.
            var now = DateTime.Now;
            var exeName = Path.GetFileNameWithoutExtension(pd.Path);
            var appName = pd.AppName;
            var appPath = pd.Path;
            var appVersion = pd.AppVersion;
            var localIP = GetLocalIPAddress();
            var machineName = Environment.MachineName;
            var playgroundId = pd.PlaygroundId;
            var playgroundName = pd.PlaygroundName;
            var sessionStarted = pd.SessionStarted;
            var sessionType = pd.SessionType;

            var logsFilesPaths = GetLogsPaths(appPath, _settingsService.Settings.Item().BuildsPath, appVersion, exeName, out var crashesDirs,
                _settingsService.Settings.Item().IncludeCrashes, _settingsService.Settings.Item().OnlyLatestLogs);

            // Adds " CRASH" to both the file and folder names when at least one crash folder was
            // collected.
            var isCrash = crashesDirs?.Count > 0 ? " CRASH" : string.Empty;

            // The time uses hyphens instead of colons because Windows file names cannot contain
            // colons. The name starts with the local IP, which may be empty.
            var logFileName = $@"{localIP} {machineName} {now:yyyy.MM.dd HH-mm-ss}{isCrash} {pd.Name} {appVersion}.zip";
            // Remote layout groups archives by day, then playground, app, and session start time
            // and type.
            var uploadDir = $@"{_settingsService.Settings.Item().FtpLogsPath}/{now:yyyy.MM.dd}/{playgroundId} {playgroundName}/{appName}/{sessionStarted:HH-mm-ss} {sessionType}{isCrash}/";

            var logFileFullName = Path.Combine(Path.GetTempPath(), logFileName);
            try
            {
                // A compression failure ends the method here, so nothing is uploaded and no crash
                // folder is deleted.
                ZipHelper.CompressFolders(logsFilesPaths, logFileFullName);
            }
            catch (Exception e)
            {
                log.Error(e, "Error compressing logs to zip archive");
                return;
            }

            SftpDownloader sftp = new SftpDownloader(new SftpProperties
            {
                Host = _settingsService.Settings.Item().FtpLogsHost,
                Port = _settingsService.Settings.Item().FtpLogsPort,
                Username = _settingsService.Settings.Item().FtpLogsLogin,
                Password = _settingsService.Settings.Item().FtpLogsPassword
            });

            var cts = new CancellationTokenSource();

            // .Result blocks this thread-pool thread. An upload exception surfaces wrapped in
            // AggregateException and reaches the outer catch, which skips the archive deletion
            // below. The token is never cancelled here.
            var uploadLogs = sftp.UploadFile(uploadDir, logFileName, logFileFullName, cts.Token).Result;
            // Crash folders are deleted only after UploadFile returns true, so crash data from a
            // failed upload stays on disk.
            if (uploadLogs && crashesDirs?.Count > 0)
            {
                log.Information($"Deleting {crashesDirs.Count} crash directories");
                foreach (var crashDir in crashesDirs)
                    try
                    {
                        Directory.Delete(crashDir, true);
                    }
                    catch (Exception e)
                    {
                        log.Error(e, "error deleting crash " + crashDir);
                    }
            }

            // The setting is in seconds and is converted to milliseconds, so 30 waits 30000 ms.
            // This runs whether the upload returned true or false.
            try
            {
                const int second = 1000;
                await Task.Delay(_settingsService.Settings.Item().DelayBeforeRemoveLogArchiveInSeconds * second);
                File.Delete(logFileFullName);
            }
            catch (Exception e)
            {
                log.Error(e, "Error deleting logs archive");
            }
        }
        catch (Exception e)
        {
            log.Error(e, "Error uploading logs to ftp");
        }
    }

    /// <summary>
    /// Returns pairs of (folder inside the archive, full file path) and, through crashesDirs, the
    /// crash folders to delete after upload. With buildsPath C:\B and an exe named
    /// ProjServer-Win64-Shipping, the name becomes ProjServer, then isServer is set and the name
    /// becomes Proj. The server folder is then
    /// C:\B\&lt;first&gt;\&lt;second&gt;\WindowsServer\Proj\Saved.
    /// </summary>
    private static List<Tuple<string, string>> GetLogsPaths(string appPath, string buildsPath, string version, string exeName,
        out List<string> crashesDirs,
        bool includeCrashes = true, bool onlyLatestLogs = true)
    {
        crashesDirs = new List<string>();
        var logsDir = @"Logs";
        var crashesDir = @"Crashes";
        var savedDir = @"Saved";
        var serverPath = @"WindowsServer";
        var clientPath = @"WindowsNoEditor";
        var logPaths = new List<Tuple<string, string>>();

        // appPath must lie under buildsPath followed by a backslash and have at least two more
        // segments; otherwise the index access throws, which the caller's outer catch logs.
        var appPathChunks = appPath.Replace(buildsPath + "\\", "").Split('\\');
        var company = appPathChunks[0];
        var project = appPathChunks[1];
        var projectDir = Path.Combine(buildsPath, company, project);

        var shippingPostfix = "-Win64-Shipping";
        exeName = exeName.Replace(shippingPostfix, "");

        var isServer = exeName.EndsWith("Server");
        // Replace removes "Server" everywhere in the name, not only at the end.
        if (isServer)
            exeName = exeName.Replace("Server", "");

        var serverDir = Path.Combine(projectDir, serverPath, exeName, savedDir);
        var clientDir = Path.Combine(projectDir, clientPath, exeName, savedDir);
        var serverLogsPath = Path.Combine(serverDir, logsDir);
        var clientLogsPath = Path.Combine(clientDir, logsDir);

        // Logs are gathered from both the server and the client Logs folders whatever isServer is,
        // and only top-level files are taken.
        var serverLogsDir = new DirectoryInfo(serverLogsPath);
        if (serverLogsDir.Exists)
        {
            var serverLogs = serverLogsDir.GetFiles();
            if (serverLogs.Length > 0)
            {
                if (onlyLatestLogs)
                {
                    // Keeps only the file with the newest LastWriteTime and archives it under
                    // WindowsServer\Logs.
                    var serverLastLog = serverLogs.OrderByDescending(f => f.LastWriteTime).First();
                    logPaths.Add(new Tuple<string, string>($"{serverPath}\\{logsDir}", serverLastLog.FullName));
                }
                else
                    foreach (var logFile in serverLogs)
                        logPaths.Add(new Tuple<string, string>($"{serverPath}\\{logsDir}", logFile.FullName));
            }
        }

        var clientLogsDir = new DirectoryInfo(clientLogsPath);
        if (clientLogsDir.Exists)
        {
            var clientLogs = clientLogsDir.GetFiles();
            if (clientLogs.Length > 0)
            {
                if (onlyLatestLogs)
                {
                    var clientLastLog = clientLogs.OrderByDescending(f => f.LastWriteTime).First();
                    logPaths.Add(new Tuple<string, string>($"{clientPath}\\{logsDir}", clientLastLog.FullName));
                }
                else
                    foreach (var logFile in clientLogs)
                        logPaths.Add(new Tuple<string, string>($"{clientPath}\\{logsDir}", logFile.FullName));
            }
        }

        // Crash folders come only from the side matching isServer. Each crash subfolder is
        // recorded for deletion, and its top-level files are archived under, for example,
        // WindowsNoEditor\Crashes\<folder name>.
        if (includeCrashes)
        {
            var serverCrashesDir = Path.Combine(serverDir, crashesDir);
            var clientCrashesDir = Path.Combine(clientDir, crashesDir);

            if (isServer)
            {
                var serverCrashesDirInfo = new DirectoryInfo(serverCrashesDir);
                if (serverCrashesDirInfo.Exists)
                    foreach (var crashDir in serverCrashesDirInfo.EnumerateDirectories())
                    {
                        crashesDirs.Add(crashDir.FullName);
                        foreach (var crashLog in crashDir.GetFiles())
                            logPaths.Add(new(@$"{serverPath}\{crashesDir}\{crashDir.Name}", crashLog.FullName));
                    }
            }
            else
            {
                var clientCrashesDirInfo = new DirectoryInfo(clientCrashesDir);
                if (clientCrashesDirInfo.Exists)
                    foreach (var crashDir in clientCrashesDirInfo.EnumerateDirectories())
                    {
                        crashesDirs.Add(crashDir.FullName);
                        foreach (var crashLog in crashDir.GetFiles())
                            logPaths.Add(new(@$"{clientPath}\{crashesDir}\{crashDir.Name}", crashLog.FullName));
                    }
            }
        }

        return logPaths;
    }

    /// <summary>
    /// Returns the first IPv4 address in the host's DNS entry, in resolver order, or an empty
    /// string when there is none.
    /// </summary>
    private static string GetLocalIPAddress()
    {
        var host = Dns.GetHostEntry(Dns.GetHostName());
        foreach (var ip in host.AddressList)
            if (ip.AddressFamily == AddressFamily.InterNetwork)
                return ip.ToString();
        return string.Empty;
    }
}
