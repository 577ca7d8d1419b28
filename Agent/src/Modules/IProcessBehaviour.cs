/*
 * The start, stop and restart calls that the command loop and the tests drive for a descriptor.
 */
using Agent.Models;

namespace Agent.Modules;

public interface IProcessBehaviour
{
    StartProcessResult Start(ProcessDescriptor pd, bool startWatcher = true);
    StartProcessResult Stop(ProcessDescriptor pd);
    StartProcessResult Restart(ProcessDescriptor pd);
}
