namespace Agent.Models;

/// <summary>
/// A process the agent starts, stops and watches. Compared by reference: the watchers are keyed by
/// the registered instance.
/// </summary>
public class ProcessDescriptor
{
    public Guid GUID { get; set; }
    public string Name { get; set; }
    public string AppName { get; set; }
    public string Path { get; set; }
    public string Args { get; set; }
    public int PID { get; set; }
    public bool IsRun { get; set; }
    public bool UseShellExecute { get; set; }
    public bool IsSessionInstance { get; set; }
}

public class StartProcessResult
{
    public ProcessDescriptor ProcessDescriptor { get; set; }
    public StartProcessError Error { get; set; }
    public string ErrorText { get; set; }
}

/// <summary>
/// A successful result leaves Error at its default, which both names read as success.
/// </summary>
public enum StartProcessError
{
    Empty = 0,
    Success = Empty,
    Unknown,
    Removed
}
