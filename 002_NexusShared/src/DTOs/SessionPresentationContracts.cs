/*
 * Gives the presentation schema version, the event names and the routes for cloud and local use.
 * LocalEventName is defined as CloudEventName, so changing one changes both.
 */
namespace Nexus.Shared.DTOs;

public static class SessionPresentationContracts
{
    public const int SchemaVersion = 1;
    public const string CloudEventName = "SessionPresentationUpdate";
    public const string LocalEventName = CloudEventName;
    public const string CloudSnapshotRoute = "session-presentation";
    public const string CloudBatchReconcileRoute = "session-presentations/reconcile";
    public const string LocalSnapshotRoute = "session-presentation";
}
