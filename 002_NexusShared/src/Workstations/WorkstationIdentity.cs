/*
 * Normalizes MAC and IP strings and picks one network adapter as the workstation's identity. A MAC
 * is stripped to letters and digits and uppercased, must be twelve hex digits, and is blanked if
 * all-zero or broadcast. An IP must parse and is blanked if it is loopback, unspecified or
 * IPAddress.None. Selection normalizes every candidate with these helpers and drops those without
 * a usable MAC. It then returns the candidate matching the preferred IP, or else the best-ranked
 * adapter.
 */
using System;
using System.Linq;
using System.Net;

namespace Nexus.Shared.Workstations;

public static class WorkstationIdentity
{
    public const string ZeroMac = "000000000000";
    public const string BroadcastMac = "FFFFFFFFFFFF";

    public static string NormalizeMac(string? input)
    {
        var normalized = NormalizeMacCore(input);
        return IsReservedMac(normalized) ? string.Empty : normalized;
    }

    public static bool IsValidMac(string? input) => !string.IsNullOrWhiteSpace(NormalizeMac(input));

    public static bool IsReservedMac(string? input)
    {
        var normalized = NormalizeMacCore(input);
        return !string.IsNullOrWhiteSpace(normalized) &&
               (string.Equals(normalized, ZeroMac, StringComparison.Ordinal) ||
                string.Equals(normalized, BroadcastMac, StringComparison.Ordinal));
    }

    public static string NormalizeIp(string? input)
    {
        if (string.IsNullOrWhiteSpace(input)) return string.Empty;
        if (!IPAddress.TryParse(input.Trim(), out var parsed)) return string.Empty;
        if (IPAddress.IsLoopback(parsed) || parsed.Equals(IPAddress.Any) ||
            parsed.Equals(IPAddress.IPv6Any) || parsed.Equals(IPAddress.None)) return string.Empty;
        return parsed.ToString();
    }

    public static bool TrySelectPreferredIdentity(
        System.Collections.Generic.IEnumerable<NetworkIdentityCandidate> candidates,
        string? preferredIp,
        out string mac,
        out string ip)
    {
        mac = string.Empty;
        ip = string.Empty;
        var normalizedPreferredIp = NormalizeIp(preferredIp);
        var normalizedCandidates = candidates
            .Select(candidate => candidate with
            {
                Mac = NormalizeMac(candidate.Mac),
                Ip = NormalizeIp(candidate.Ip)
            })
            .Where(candidate => !string.IsNullOrWhiteSpace(candidate.Mac))
            .ToList();

        // An unusable or blank preferred IP skips straight to ranking; otherwise the first
        // candidate whose normalized IP equals it wins.
        var selected = string.IsNullOrWhiteSpace(normalizedPreferredIp)
            ? null
            : normalizedCandidates.FirstOrDefault(candidate =>
                string.Equals(candidate.Ip, normalizedPreferredIp, StringComparison.OrdinalIgnoreCase));
        // Fallback order: highest PhysicalRank, then non-virtual before virtual, then those with a
        // gateway, a usable IP, and operational status. Ties keep input order because LINQ
        // ordering is stable.
        selected ??= normalizedCandidates
            .OrderByDescending(candidate => candidate.PhysicalRank)
            .ThenBy(candidate => candidate.IsVirtual)
            .ThenByDescending(candidate => candidate.HasGateway)
            .ThenByDescending(candidate => !string.IsNullOrWhiteSpace(candidate.Ip))
            .ThenByDescending(candidate => candidate.IsOperational)
            .FirstOrDefault();

        // False only when no candidate had a valid MAC; on success ip may still be empty.
        if (selected is null) return false;
        mac = selected.Mac;
        ip = selected.Ip;
        return true;
    }

    public sealed record NetworkIdentityCandidate(
        string Mac,
        string Ip,
        bool IsOperational,
        bool HasGateway,
        int PhysicalRank,
        bool IsVirtual);

    private static string NormalizeMacCore(string? input)
    {
        if (string.IsNullOrWhiteSpace(input)) return string.Empty;
        // For example, "aa:bb-cc.dd ee ff" becomes "AABBCCDDEEFF". Letters past F survive this
        // filter and are rejected by the hex check below.
        var normalized = new string(input.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        if (normalized.Length != 12 || normalized.Any(c => !"0123456789ABCDEF".Contains(c)))
            return string.Empty;
        return normalized;
    }
}
