/*
 * Describes one game process: the launch data a start command sends, plus the run state that the
 * tests show Start fills in (PID, IsRun, GUID).
 */
namespace Agent.Models;

public class ProcessDescriptor
{
    public string Name { get; set; }
    public string AppName { get; set; }
    public string Path { get; set; }
    public string Args { get; set; }
    public string AppVersion { get; set; }
    public int PID { get; set; }
    public bool IsRun { get; set; }
    /// <summary>
    /// This value survives a restart and is the key ProcessRegistry.Update matches on. Name is the
    /// key for lookups by name.
    /// </summary>
    public Guid GUID { get; set; }
    public int PlaygroundId { get; set; }
    public string PlaygroundName { get; set; }
    public DateTime SessionStarted { get; set; }
    public string SessionType { get; set; }
}
