namespace Nexus.Gateway.ServiceHost;

/// <summary>
/// The adoption of a shared payload release: the plan whose pointer flip started it, and when each
/// version was last seen running, which retention cleanup ages from.
/// </summary>
public sealed class SharedPayloadAdoptionState
{
    public Guid PlanId { get; set; }
    public string? TargetVersion { get; set; }
    public DateTime FlippedAtUtc { get; set; }
    public List<int> ReportedWorkstationIds { get; set; } = new();
    public Dictionary<string, DateTime> VersionLastSeenUtc { get; set; } = new();
}
