/*
 * Accepts session presentation envelopes for a workstation, checks them against the gateway's club
 * and the workstation binding, and stores them through the config store, which decides whether
 * each is applied, duplicate, stale or a protocol violation. Applied envelopes reach the shell
 * dispatcher only while they match the current session authority. Reads return the stored
 * last-known-good entry, either as stored or only while it still matches that authority, and
 * redispatch re-sends that entry. Each ingress outcome, including rejected input, is counted with
 * its status as a tag.
 */
using System.Diagnostics.Metrics;
using System.Text.Json;
using Microsoft.Extensions.Options;
using Nexus.Shared.DTOs;
using Nexus.Shared.Workstations;

namespace Nexus.Gateway.ServiceHost;

/// <summary>
/// Last-known-good presentation, together with the version, ETag, source channel and time that the
/// store keeps alongside the payload.
/// </summary>
public sealed record SessionPresentationLkgEntry(
    SessionPresentationEnvelope Envelope,
    long Version,
    string ETag,
    string SourceChannel,
    DateTime UpdatedAtUtc);

public readonly record struct SessionPresentationIngressResult(SessionPresentationIngressStatus Status);

public sealed class SessionPresentationService
{
    /// <summary>
    /// The meter and counter are static, so every instance of the service reports to the same
    /// instrument.
    /// </summary>
    private static readonly Meter Meter = new("Nexus.Gateway.New.SessionPresentation", "1.0.0");
    private static readonly Counter<long> IngressCounter = Meter.CreateCounter<long>("gateway.presentation.ingress_total");

    private readonly GatewayConfigStore _store;
    private readonly WorkstationMappingStore _workstations;
    private readonly SessionAuthorityService _authorityService;
    private readonly ShellSessionPresentationDispatcher _dispatcher;
    private readonly GatewayOptions _options;
    private readonly ILogger<SessionPresentationService> _logger;
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public SessionPresentationService(
        GatewayConfigStore store,
        WorkstationMappingStore workstations,
        SessionAuthorityService authorityService,
        ShellSessionPresentationDispatcher dispatcher,
        IOptions<GatewayOptions> options,
        ILogger<SessionPresentationService> logger)
    {
        _store = store;
        _workstations = workstations;
        _authorityService = authorityService;
        _dispatcher = dispatcher;
        _options = options.Value;
        _logger = logger;
    }

    public async Task<SessionPresentationIngressResult> HandleIncomingAsync(
        string mac,
        SessionPresentationEnvelope envelope,
        string sourceChannel,
        CancellationToken cancellationToken)
    {
        var normalizedMac = WorkstationIdentity.NormalizeMac(mac);
        // Rejected input returns before the store is touched, but it is still counted as an
        // Invalid outcome.
        if (!IsValid(normalizedMac, envelope))
        {
            return Record(SessionPresentationIngressStatus.Invalid);
        }

        // The envelope is stored as JSON with web defaults, and GetStoredAsync reads it back with
        // the same options.
        var payloadJson = JsonSerializer.Serialize(envelope, JsonOptions);
        var applyResult = await _store.ApplySessionPresentationAsync(
            new GatewaySessionPresentationRecord(
                normalizedMac,
                envelope.Version,
                payloadJson,
                envelope.ETag,
                NormalizeSource(sourceChannel),
                DateTime.UtcNow),
            cancellationToken);

        // Any store status not listed here is reported as Invalid.
        var status = applyResult.Status switch
        {
            GatewaySessionPresentationApplyStatus.Applied => SessionPresentationIngressStatus.Applied,
            GatewaySessionPresentationApplyStatus.Duplicate => SessionPresentationIngressStatus.Duplicate,
            GatewaySessionPresentationApplyStatus.Stale => SessionPresentationIngressStatus.Stale,
            GatewaySessionPresentationApplyStatus.ProtocolViolation => SessionPresentationIngressStatus.ProtocolViolation,
            _ => SessionPresentationIngressStatus.Invalid
        };

        if (status == SessionPresentationIngressStatus.ProtocolViolation)
        {
            // The incoming and stored ETags are logged together to show the conflict; nothing is
            // dispatched in this case.
            _logger.LogError(
                "Session presentation protocol violation. mac={Mac} version={Version} incomingEtag={IncomingEtag} storedEtag={StoredEtag}",
                normalizedMac,
                envelope.Version,
                envelope.ETag,
                applyResult.StoredETag);
        }

        // Storing and dispatching are separate steps. An applied presentation stays stored even
        // when it does not match the current authority, but the shell receives it only when the
        // workstation, session, owner user and owner epoch all equal the authority's.
        if (status == SessionPresentationIngressStatus.Applied &&
            await MatchesCurrentAuthorityAsync(normalizedMac, envelope, cancellationToken))
        {
            await _dispatcher.DispatchAsync(normalizedMac, envelope, cancellationToken);
        }

        return Record(status);
    }

    /// <summary>
    /// Returns null for a blank normalized MAC, a missing record, a payload that deserializes to
    /// null, or malformed JSON, which is also logged.
    /// </summary>
    public async Task<SessionPresentationLkgEntry?> GetStoredAsync(string mac, CancellationToken cancellationToken)
    {
        var normalizedMac = WorkstationIdentity.NormalizeMac(mac);
        if (string.IsNullOrWhiteSpace(normalizedMac))
        {
            return null;
        }

        var record = await _store.GetSessionPresentationAsync(normalizedMac, cancellationToken);
        if (record is null)
        {
            return null;
        }

        try
        {
            var envelope = JsonSerializer.Deserialize<SessionPresentationEnvelope>(record.PayloadJson, JsonOptions);
            return envelope is null
                ? null
                : new SessionPresentationLkgEntry(
                    envelope,
                    record.Version,
                    record.ETag,
                    record.SourceChannel,
                    record.UpdatedAtUtc);
        }
        catch (JsonException exception)
        {
            _logger.LogError(exception, "Stored session presentation is invalid. mac={Mac}", normalizedMac);
            return null;
        }
    }

    public async Task<SessionPresentationLkgEntry?> GetCurrentAsync(string mac, CancellationToken cancellationToken)
    {
        var entry = await GetStoredAsync(mac, cancellationToken);
        // A stored presentation from an earlier session or owner epoch yields null here, even
        // though it remains in the store.
        return entry is not null && await MatchesCurrentAuthorityAsync(mac, entry.Envelope, cancellationToken)
            ? entry
            : null;
    }

    /// <summary>
    /// Returns true only when a current presentation existed and was handed to the dispatcher.
    /// </summary>
    public async Task<bool> RedispatchCurrentAsync(string mac, CancellationToken cancellationToken)
    {
        var normalizedMac = WorkstationIdentity.NormalizeMac(mac);
        var entry = await GetCurrentAsync(normalizedMac, cancellationToken);
        if (entry is null)
        {
            return false;
        }

        await _dispatcher.DispatchAsync(normalizedMac, entry.Envelope, cancellationToken);
        return true;
    }

    private bool IsValid(string normalizedMac, SessionPresentationEnvelope? envelope)
    {
        // Example: an envelope with ClubId 7 arriving at a gateway configured for club 5 fails.
        // The same applies to an envelope whose DeviceId does not normalize to the same MAC as the
        // caller's.
        if (string.IsNullOrWhiteSpace(normalizedMac) ||
            envelope is not
            {
                SchemaVersion: SessionPresentationContracts.SchemaVersion,
                ClubId: > 0,
                WorkstationId: > 0,
                SessionId: > 0,
                OwnerUserId: > 0,
                OwnerEpoch: > 0,
                Version: > 0,
                Content: not null
            } ||
            string.IsNullOrWhiteSpace(envelope.ETag) ||
            envelope.ClubId != _options.ClubId ||
            !string.Equals(WorkstationIdentity.NormalizeMac(envelope.DeviceId), normalizedMac, StringComparison.Ordinal))
        {
            return false;
        }

        // The MAC must also have a workstation binding whose WorkstationId equals the envelope's.
        // An unbound MAC is therefore invalid even when every envelope field is valid.
        return _workstations.TryGetBinding(normalizedMac, out var binding) &&
               binding.WorkstationId == envelope.WorkstationId;
    }

    private async Task<bool> MatchesCurrentAuthorityAsync(
        string mac,
        SessionPresentationEnvelope presentation,
        CancellationToken cancellationToken)
    {
        // Without an authority envelope for the MAC, nothing matches, so nothing is dispatched or
        // returned as current.
        var authority = (await _authorityService.GetForRuntimeAsync(mac, cancellationToken))?.Envelope;
        return authority is not null &&
               authority.WorkstationId == presentation.WorkstationId &&
               authority.SessionId == presentation.SessionId &&
               authority.OwnerUserId == presentation.OwnerUserId &&
               authority.OwnerEpoch == presentation.OwnerEpoch;
    }

    private static string NormalizeSource(string? sourceChannel)
    {
        // Example: "  lan " becomes "lan", while null or blank becomes "unknown".
        return string.IsNullOrWhiteSpace(sourceChannel) ? "unknown" : sourceChannel.Trim();
    }

    private static SessionPresentationIngressResult Record(SessionPresentationIngressStatus status)
    {
        // The status is tagged in lower case, so Applied is recorded as "applied".
        IngressCounter.Add(1, new KeyValuePair<string, object?>("result", status.ToString().ToLowerInvariant()));
        return new SessionPresentationIngressResult(status);
    }
}
