/*
 * Shared contract types for command status events, gateway session stop intents and support launch
 * commands. The stop-intent helpers map numeric stop reasons to string intents and check that an
 * intent agrees with a reason.
 */
using System;

namespace Nexus.Shared.DTOs
{
    public sealed class DeviceCommandStatusChangedDto
    {
        public const int CurrentContractVersion = 1;

        public int ContractVersion { get; set; } = CurrentContractVersion;
        /// <summary>
        /// Each new instance gets a fresh 32-hex-digit id unless it is overwritten.
        /// </summary>
        public string EventId { get; set; } = Guid.NewGuid().ToString("N");
        public int ClubId { get; set; }
        public long CommandId { get; set; }
        public int WorkstationId { get; set; }
        public string Command { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public string? Error { get; set; }
        public DateTime OccurredAtUtc { get; set; }
    }

    public static class GatewaySessionStopIntents
    {
        public const string TariffStop = "tariff_stop";
        public const string Logout = "logout";

        public static string FromStopReason(int stopReason)
        {
            // Any reason other than UserLogout, unknown codes included, maps to tariff_stop.
            return stopReason == GatewaySessionStopReasonCodes.UserLogout ? Logout : TariffStop;
        }

        public static bool IsConsistent(string? stopIntent, int? stopReason)
        {
            // A missing or blank intent counts as consistent with any reason, even null.
            if (string.IsNullOrWhiteSpace(stopIntent))
                return true;

            // Trimming and lowercasing let " LOGOUT " match UserLogout; unknown intents or a null
            // reason fail.
            return stopIntent.Trim().ToLowerInvariant() switch
            {
                TariffStop => stopReason == GatewaySessionStopReasonCodes.TariffStopped,
                Logout => stopReason == GatewaySessionStopReasonCodes.UserLogout,
                _ => false
            };
        }
    }

    public sealed record GatewaySupportLaunchCommand(
        Guid OperationId,
        int ClubId,
        DateTimeOffset ExpiresAtUtc);
}
