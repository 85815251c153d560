/*
 * Lists the string names that tag shell IPC messages and, in a second class, the names of system
 * operations the shell can be asked to run. Every constant's value is identical to its own
 * identifier, so the strings on the wire are the member names themselves. Renaming a member
 * without keeping its value changes what gets sent. Both classes hold only constants, so the
 * compiler copies each value into every calling assembly at build time.
 */
namespace Nexus.Shared.IPC;

/// <summary>
/// Start session, stop session, player QR presentation and system operation each have a Request and
/// a Result name, while AuthResult, matching AuthRequest by name, sits near the end of the list.
/// </summary>
public static class ShellIpcMessageTypes
{
    public const string AuthRequest = "AuthRequest";
    public const string StartSessionRequest = "StartSessionRequest";
    public const string StartSessionResult = "StartSessionResult";
    public const string StopSessionRequest = "StopSessionRequest";
    /// <summary>
    /// This is a separate message type from StopSessionRequest, while only one StopSessionResult
    /// name exists for the stop requests.
    /// </summary>
    public const string StopSessionFencedRequest = "StopSessionFencedRequest";
    public const string StopSessionResult = "StopSessionResult";
    public const string PlayerQrPresentationRequest = "PlayerQrPresentationRequest";
    public const string PlayerQrPresentationResult = "PlayerQrPresentationResult";
    public const string SystemOpRequest = "SystemOpRequest";
    public const string SystemOpResult = "SystemOpResult";
    public const string HeartbeatAck = "HeartbeatAck";
    public const string Ping = "Ping";
    public const string StateSnapshot = "StateSnapshot";
    public const string StateChanged = "StateChanged";
    public const string AuthorityApplyAck = "AuthorityApplyAck";
    public const string SessionUpdate = "SessionUpdate";
    public const string AuthResult = "AuthResult";
    public const string ShowNotification = "ShowNotification";
}

/// <summary>
/// Several operations come in Ensure and Rollback pairs, for the task manager redirect, the Windows
/// restrictions and the web protection policy. Turning the shell on and off uses two separate
/// Switch names.
/// </summary>
public static class ShellIpcSystemOperations
{
    public const string ActivateShell = "ActivateShell";
    public const string DisableShellTemporary = "DisableShellTemporary";
    public const string DisableShellPermanent = "DisableShellPermanent";
    public const string GetShellControlStatus = "GetShellControlStatus";
    public const string GetApplicationLaunchContext = "GetApplicationLaunchContext";
    public const string StartUnsplitApplicationWorker = "StartUnsplitApplicationWorker";
    public const string ConfigureDisplay = "ConfigureDisplay";
    public const string StopExplorer = "StopExplorer";
    public const string ExecutePowerPolicyAction = "ExecutePowerPolicyAction";
    public const string ExecuteCloudPowerDecision = "ExecuteCloudPowerDecision";
    public const string TerminateStartupProcess = "TerminateStartupProcess";
    public const string SetShellSupervisorEnabled = "SetShellSupervisorEnabled";
    public const string SetGuardianEnforcement = "SetGuardianEnforcement";
    public const string SwitchShellOn = "SwitchShellOn";
    public const string SwitchShellOff = "SwitchShellOff";
    public const string LaunchExplorer = "LaunchExplorer";
    public const string RequestLogoff = "RequestLogoff";
    public const string SyncExplorerTaskbarAppearance = "SyncExplorerTaskbarAppearance";
    public const string EnsureTaskManagerRedirect = "EnsureTaskManagerRedirect";
    public const string RollbackTaskManagerRedirect = "RollbackTaskManagerRedirect";
    public const string EnsureWindowsRestrictions = "EnsureWindowsRestrictions";
    public const string CompareExchangeShellRegistryPolicy = "CompareExchangeShellRegistryPolicy";
    /// <summary>
    /// The Owned variant is its own string, not an alias of the plain compare-exchange name above.
    /// </summary>
    public const string CompareExchangeOwnedShellRegistryPolicy = "CompareExchangeOwnedShellRegistryPolicy";
    public const string ExecuteOwnedDesktopWindowEffect = "ExecuteOwnedDesktopWindowEffect";
    public const string BindOwnedDesktopBridge = "BindOwnedDesktopBridge";
    public const string RollbackWindowsRestrictions = "RollbackWindowsRestrictions";
    public const string EnsureWebProtectionPolicy = "EnsureWebProtectionPolicy";
    public const string RollbackWebProtectionPolicy = "RollbackWebProtectionPolicy";
    public const string GetWebProtectionPolicyStatus = "GetWebProtectionPolicyStatus";
    public const string SetAutoConfigureMonitorRefreshRate = "SetAutoConfigureMonitorRefreshRate";
    public const string PrepareShellRestart = "PrepareShellRestart";
    public const string GetClientModeStatus = "GetClientModeStatus";
    public const string SetClientMode = "SetClientMode";
}
