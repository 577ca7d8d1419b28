using System.Diagnostics;

namespace Agent.Modules;

public class ProcessesService
{
    /// <summary>
    /// A process that is already gone counts as killed.
    /// </summary>
    public void KillProcessById(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            process.Kill();
        }
        catch (ArgumentException)
        {
        }
    }
}
