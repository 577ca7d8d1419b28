using System.Diagnostics;

namespace Agent.Modules;

/// <summary>
/// Polls about once a second for a process whose main module is ExePath, and raises
/// OnProcessStopped once each time the process it saw is gone.
/// </summary>
public class AppProcessWatcher : IDisposable
{
    private readonly CancellationTokenSource _cts = new();

    public AppProcessWatcher(string exePath)
    {
        Model = new AppProcessModel { ExePath = exePath };
        new Thread(Watch) { IsBackground = true }.Start();
    }

    public AppProcessModel Model { get; }

    public event EventHandler OnProcessStopped;

    private void Watch()
    {
        do
        {
            var seen = Model.ProcessId;
            Model.ProcessId = FindProcessId();
            if (seen != 0 && Model.ProcessId == 0)
                OnProcessStopped?.Invoke(this, EventArgs.Empty);
        } while (!_cts.Token.WaitHandle.WaitOne(1000));
    }

    private int FindProcessId()
    {
        foreach (var process in Process.GetProcesses())
            using (process)
                try
                {
                    if (string.Equals(process.MainModule?.FileName, Model.ExePath, StringComparison.OrdinalIgnoreCase))
                        return process.Id;
                }
                catch (Exception)
                {
                    // Processes of other users, and those that exit meanwhile, can't be read.
                }

        return 0;
    }

    public void Dispose() => _cts.Cancel();
}

public class AppProcessModel
{
    public string ExePath { get; set; }
    public int ProcessId { get; set; }
}
