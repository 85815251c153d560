/*
 * Holds the fixed vocabulary for interactive device command delivery: a ten-second delivery window
 * and three error codes. It also has a case-insensitive check that treats power_off, reboot,
 * windows_logoff and terminate_active_app as non-replayable, with null or blank input never
 * counting as one.
 */
using System;

namespace Nexus.Shared.Workstations;

public static class DeviceCommandDeliveryPolicy
{
    public static readonly TimeSpan InteractiveDeliveryWindow = TimeSpan.FromSeconds(10);
    public const string ShellUnavailableError = "shell_unavailable_retry_manually";
    public const string DispatchFailedError = "interactive_command_dispatch_failed_not_replayed";
    public const string UnconfirmedError = "interactive_command_unconfirmed_not_replayed";
    private static readonly string[] NonReplayableInteractiveActions =
    {
        "power_off", "reboot", "windows_logoff", "terminate_active_app"
    };

    public static bool IsNonReplayableInteractiveAction(string action)
        => !string.IsNullOrWhiteSpace(action)
           && Array.Exists(NonReplayableInteractiveActions, candidate => string.Equals(
               candidate, action, StringComparison.OrdinalIgnoreCase));
}
