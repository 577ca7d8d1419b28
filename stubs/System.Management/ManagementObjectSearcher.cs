// Stands in for WMI, a Windows service, on other systems. It answers only the query that the
// Agent asks, "Select * From Win32_Process Where ParentProcessID=N", from /proc.
using System.Text.RegularExpressions;

namespace System.Management;

public class ManagementObjectSearcher(string queryString) : IDisposable
{
    public ManagementObjectCollection Get()
    {
        var match = Regex.Match(queryString, @"^Select \* From Win32_Process Where ParentProcessID=(\d+)$", RegexOptions.IgnoreCase);
        if (!match.Success) throw new NotSupportedException($"Only child processes can be queried: {queryString}");

        var children = new ManagementObjectCollection();
        foreach (var dir in Directory.GetDirectories("/proc"))
        {
            if (!int.TryParse(Path.GetFileName(dir), out var pid)) continue;
            string stat;
            try
            {
                stat = File.ReadAllText(Path.Combine(dir, "stat"));
            }
            catch (IOException)
            {
                continue; // exited meanwhile
            }

            // "pid (name) state ppid ...": the name may hold spaces and brackets, so fields are
            // counted from the last ')'.
            var parentId = stat[(stat.LastIndexOf(')') + 2)..].Split(' ')[1];
            if (parentId == match.Groups[1].Value) children.Add(new ManagementObject(pid));
        }

        return children;
    }

    public void Dispose()
    {
    }
}

// Holds no handles here, unlike WMI's, so disposing it frees nothing.
public class ManagementObjectCollection : List<ManagementObject>, IDisposable
{
    public void Dispose()
    {
    }
}

public class ManagementObject(int processId)
{
    public object this[string propertyName] =>
        propertyName == "ProcessID" ? processId : throw new NotSupportedException(propertyName);
}
