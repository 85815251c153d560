/*
 * Defines the exact string spellings used on the wire for session access state, billing mode,
 * timer mode, continuity policy and transition reasons, plus helpers that map loosely written
 * input onto them. Input is trimmed and compared ignoring case, and a match yields the constant's
 * own spelling rather than the caller's text. Two result records carry validation outcomes, and
 * each reports IsV2 only when the outcome is both valid and of the V2 kind.
 */
using System;

namespace Nexus.Shared.DTOs
{
    public static class SessionAuthorityV2WireValues
    {
        public const string Locked = nameof(Locked);
        public const string AwaitingTariff = nameof(AwaitingTariff);
        public const string Active = nameof(Active);
        public const string Restricted = nameof(Restricted);
        /// <summary>
        /// BillingNone and TimerNone share the spelling "None", so only the normalizer a value is
        /// passed to decides which one it means.
        /// </summary>
        public const string BillingNone = "None";
        public const string BillingPrepaid = "Prepaid";
        public const string BillingMinute = "Minute";
        public const string BillingPostpay = "Postpay";
        public const string TimerNone = "None";
        public const string TimerFixedDeadline = "FixedDeadline";
        public const string TimerCloudMetered = "CloudMetered";
        public const string PreserveOwnerAndProcesses = nameof(PreserveOwnerAndProcesses);
        public const string ReleasePreviousOwner = nameof(ReleasePreviousOwner);
        public const string TransitionUnknown = "Unknown";
        public const string TransitionUserLogout = "UserLogout";
        public const string TransitionAdminLogout = "AdminLogout";
        public const string TransitionTransferAway = "TransferAway";

        /// <summary>
        /// For example, " active " trims to "active", matches Active ignoring case, and sets
        /// normalized to "Active" with a true result.
        /// </summary>
        internal static bool TryNormalizeAccessState(string? value, out string normalized)
            => TryNormalize(value, out normalized, Locked, AwaitingTariff, Active, Restricted);

        internal static bool TryNormalizeBillingMode(string? value, out string normalized)
            => TryNormalize(value, out normalized, BillingNone, BillingPrepaid, BillingMinute, BillingPostpay);

        internal static bool TryNormalizeTimerMode(string? value, out string normalized)
            => TryNormalize(value, out normalized, TimerNone, TimerFixedDeadline, TimerCloudMetered);

        internal static bool TryNormalizeContinuityPolicy(string? value, out string normalized)
            => TryNormalize(value, out normalized, PreserveOwnerAndProcesses, ReleasePreviousOwner);

        /// <summary>
        /// Null, empty, whitespace-only and "Unknown" inputs are rejected before the list is
        /// scanned, so Unknown never counts as known even though it has a constant. Most accepted
        /// reasons exist only as literals here, not as constants.
        /// </summary>
        internal static bool IsKnownTransitionReason(string? value)
        {
            if (string.IsNullOrWhiteSpace(value) || string.Equals(value.Trim(), TransitionUnknown, StringComparison.OrdinalIgnoreCase))
                return false;

            string reason = value.Trim();
            return reason.Equals("Login", StringComparison.OrdinalIgnoreCase)
                || reason.Equals("SameOwnerReturn", StringComparison.OrdinalIgnoreCase)
                || reason.Equals("OwnerChanged", StringComparison.OrdinalIgnoreCase)
                || reason.Equals("TariffStarted", StringComparison.OrdinalIgnoreCase)
                || reason.Equals("TariffStopped", StringComparison.OrdinalIgnoreCase)
                || reason.Equals("TariffExpired", StringComparison.OrdinalIgnoreCase)
                || reason.Equals("BalanceRestricted", StringComparison.OrdinalIgnoreCase)
                || reason.Equals(TransitionUserLogout, StringComparison.OrdinalIgnoreCase)
                || reason.Equals(TransitionAdminLogout, StringComparison.OrdinalIgnoreCase)
                || reason.Equals(TransitionTransferAway, StringComparison.OrdinalIgnoreCase)
                || reason.Equals("TransferIn", StringComparison.OrdinalIgnoreCase)
                || reason.Equals("Pause", StringComparison.OrdinalIgnoreCase)
                || reason.Equals("Resume", StringComparison.OrdinalIgnoreCase)
                || reason.Equals("ReconnectRepair", StringComparison.OrdinalIgnoreCase)
                || reason.Equals("ScreenLock", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Unlike the other helpers, this compares the value without trimming, so " UserLogout"
        /// returns false here while IsKnownTransitionReason accepts it. A null value matches
        /// nothing and gives false.
        /// </summary>
        internal static bool IsOwnerReleaseReason(string? value)
            => string.Equals(value, TransitionUserLogout, StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, TransitionAdminLogout, StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, TransitionTransferAway, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Returns the first allowed entry that equals the trimmed input ignoring case. When
        /// nothing matches, normalized is still assigned an empty string, so callers must rely on
        /// the returned bool rather than on the out value.
        /// </summary>
        private static bool TryNormalize(string? value, out string normalized, params string[] allowed)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                string candidate = value.Trim();
                foreach (string item in allowed)
                {
                    if (string.Equals(candidate, item, StringComparison.OrdinalIgnoreCase))
                    {
                        normalized = item;
                        return true;
                    }
                }
            }

            normalized = string.Empty;
            return false;
        }
    }

    public sealed record SessionAuthorityContractValidationResult(
        bool IsValid,
        SessionAuthorityContractKind Kind,
        string? ErrorCode)
    {
        /// <summary>
        /// Because IsValid is checked first, an invalid result reports false here even when Kind is
        /// V2, so callers can test this one property.
        /// </summary>
        public bool IsV2 => IsValid && Kind == SessionAuthorityContractKind.V2;
    }

    public sealed record SessionAuthorityEffectiveAccessResult(
        bool IsValid,
        SessionAuthorityContractKind Kind,
        string AccessState,
        bool EnforcementDeadlineElapsed,
        string? ErrorCode)
    {
        /// <summary>
        /// Same rule as the validation result: false whenever IsValid is false. AccessState is
        /// stored as given and is not checked against the wire values here.
        /// </summary>
        public bool IsV2 => IsValid && Kind == SessionAuthorityContractKind.V2;
    }
}
