using Agent.Models;

namespace Agent.Modules;

/// <summary>
/// The agent's in-memory list of started processes; the watchers' threads call it too.
/// </summary>
public class ProcessRegistry
{
    private readonly List<ProcessDescriptor> _descriptors = new();

    public void Add(ProcessDescriptor pd)
    {
        lock (_descriptors) _descriptors.Add(pd);
    }

    public void Remove(ProcessDescriptor pd)
    {
        lock (_descriptors) _descriptors.Remove(pd);
    }

    public ProcessDescriptor ByName(string name)
    {
        lock (_descriptors)
            return _descriptors.FirstOrDefault(d => d.Name == name) ?? throw new KeyNotFoundException($"No process named {name}");
    }

    /// <summary>
    /// Replaces the entry with the same GUID.
    /// </summary>
    public void Update(ProcessDescriptor pd)
    {
        lock (_descriptors)
        {
            var index = _descriptors.FindIndex(d => d.GUID == pd.GUID);
            if (index < 0) throw new KeyNotFoundException($"No process with GUID {pd.GUID}");
            _descriptors[index] = pd;
        }
    }
}
