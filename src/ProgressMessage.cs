namespace CECommon.Structures;

/// <summary>
/// Kind of a progress message reported to a caller.
/// </summary>
public enum ProgressTypes
{
    Info,
    Error
}

/// <summary>
/// One progress report: its text, the caller's process identifier and its kind.
/// </summary>
public sealed record ProgressMessage(string Message, int ProcessId, ProgressTypes Type);
