namespace Agent.Modules.SteamVR;

/// <summary>
/// CommonProcessBehaviour takes it but calls none of its members yet.
/// </summary>
public class SteamVRService
{
}
