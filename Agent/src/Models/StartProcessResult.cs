/*
 * What Start, Stop and Restart return: the descriptor, an outcome code and a message.
 */
namespace Agent.Models;

public class StartProcessResult
{
    public ProcessDescriptor ProcessDescriptor { get; set; }
    public StartProcessError Error { get; set; }
    public string ErrorText { get; set; }
}
