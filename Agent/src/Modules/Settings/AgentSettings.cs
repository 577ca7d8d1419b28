/*
 * Settings deserialized from the agent's JSON file. The FtpLogs values configure uploading log
 * archives over SFTP, and SteamVRPath names an executable that a stop leaves running.
 */
namespace Agent.Modules.Settings;

public class AgentSettings
{
    public bool EnableFtpLogs { get; set; }
    public string BuildsPath { get; set; }
    public bool IncludeCrashes { get; set; }
    public bool OnlyLatestLogs { get; set; }
    public string FtpLogsHost { get; set; }
    public int FtpLogsPort { get; set; }
    public string FtpLogsLogin { get; set; }
    public string FtpLogsPassword { get; set; }
    public string FtpLogsPath { get; set; }
    /// <summary>
    /// Seconds that the local archive is kept after an upload ends, before it is deleted.
    /// </summary>
    public int DelayBeforeRemoveLogArchiveInSeconds { get; set; }
    public string SteamVRPath { get; set; }
}
