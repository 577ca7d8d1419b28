/*
 * Outcome code of Start, Stop and Restart. Starting a missing executable gives Fail.
 */
namespace Agent.Models;

public enum StartProcessError
{
    Success,
    ProcessNotFound,
    Fail
}
