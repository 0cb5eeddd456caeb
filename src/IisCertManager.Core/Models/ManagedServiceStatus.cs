/*
 * State of the renewal Windows service, plus whether starting or stopping it is currently
 * possible.
 */
namespace IisCertManager.Core.Models;

// The values after Unknown follow System.ServiceProcess.ServiceControllerStatus.
public enum ManagedServiceState
{
    /// <summary>
    /// Takes 0, which ServiceControllerStatus leaves unused, and marks a failed query.
    /// </summary>
    Unknown,
    Stopped,
    StartPending,
    StopPending,
    Running,
    ContinuePending,
    PausePending,
    Paused
}

public sealed class ManagedServiceStatus
{
    public ManagedServiceState State { get; init; }
    public bool CanStart { get; init; }
    public bool CanStop { get; init; }
    public string? Details { get; init; }
}
