/*
 * Brings the session presentations of connected shells back in line with the server.
 * SyncConnectedShellsAsync first tries a chunked batch reconcile and falls back to one snapshot
 * request per MAC when the API reports the batch call as unsupported. The stored entry for each
 * target supplies the version and ETag that go in the request. Changed envelopes go through
 * HandleIncomingAsync, and unchanged targets are redispatched from local storage.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Nexus.Shared.DTOs;

namespace Nexus.Gateway.ServiceHost;

public sealed class SessionPresentationRecoveryService
{
    private readonly ApiClient _apiClient;
    private readonly GatewayOptions _options;
    private readonly WorkstationMappingStore _workstations;
    private readonly ShellConnectionStore _connections;
    private readonly SessionPresentationService _presentationService;
    private readonly ILogger<SessionPresentationRecoveryService> _logger;
    /// <summary>
    /// Admits one SyncConnectedShellsAsync run at a time, so concurrent callers wait instead of
    /// overlapping.
    /// </summary>
    private readonly SemaphoreSlim _syncLock = new(1, 1);

    public SessionPresentationRecoveryService(
        ApiClient apiClient,
        IOptions<GatewayOptions> options,
        WorkstationMappingStore workstations,
        ShellConnectionStore connections,
        SessionPresentationService presentationService,
        ILogger<SessionPresentationRecoveryService> logger)
    {
        _apiClient = apiClient;
        _options = options.Value;
        _workstations = workstations;
        _connections = connections;
        _presentationService = presentationService;
        _logger = logger;
    }

    /// <summary>
    /// Returns how many shells had their presentation brought up to date; trigger only labels log
    /// messages.
    /// </summary>
    public async Task<int> SyncConnectedShellsAsync(string trigger, CancellationToken cancellationToken)
    {
        // Acquired before the try, so a cancelled wait throws without releasing a slot it never
        // took.
        await _syncLock.WaitAsync(cancellationToken);
        try
        {
            // Keeps MACs with at least one connection matching "shell" and
            // "session_presentation_v1", deduplicated without regard to case.
            var macs = _connections
                .GetAllMacs()
                .Where(mac => _connections
                    .GetConnections(mac, "shell", "session_presentation_v1", false)
                    .Count > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            // Any value, including 0 when credentials are missing, ends the run; only null (batch
            // unsupported) leads to the per-MAC loop below.
            var batchSynced = await TrySyncConnectedBatchAsync(macs, trigger, cancellationToken);
            if (batchSynced.HasValue)
                return batchSynced.Value;

            var synced = 0;
            foreach (var mac in macs)
            {
                if (await SyncSnapshotForMacAsync(mac, trigger, cancellationToken))
                    synced++;
            }

            return synced;
        }
        finally
        {
            _syncLock.Release();
        }
    }

    private async Task<int?> TrySyncConnectedBatchAsync(
        IReadOnlyList<string> macs,
        string trigger,
        CancellationToken cancellationToken)
    {
        // Without an access token or a positive club id, no request is made and the result is 0
        // rather than null, so no fallback happens either.
        if (string.IsNullOrWhiteSpace(_options.AccessToken) || _options.ClubId <= 0)
            return 0;

        var targets = new List<BatchRecoveryTarget>(macs.Count);
        foreach (var mac in macs)
        {
            var normalized = Nexus.Shared.Workstations.WorkstationIdentity.NormalizeMac(mac);
            // MACs that normalize to blank, have no binding, or bind to a non-positive workstation
            // id are dropped without a log entry.
            if (!string.IsNullOrWhiteSpace(normalized)
                && _workstations.TryGetBinding(normalized, out var binding)
                && binding.WorkstationId > 0)
            {
                targets.Add(new BatchRecoveryTarget(
                    normalized,
                    binding.WorkstationId,
                    await _presentationService.GetStoredAsync(normalized, cancellationToken)));
            }
        }

        if (targets.Count == 0)
            return 0;

        var synced = 0;
        // Requests are split into chunks of at most MaxItemsPerRequest; if the limit were 50, 120
        // targets would go out as 50, 50 and 20.
        foreach (var chunk in targets.Chunk(SessionPresentationBatchReconcileContract.MaxItemsPerRequest))
        {
            var request = new SessionPresentationBatchReconcileRequest
            {
                Items = chunk.Select(target => new SessionPresentationBatchReconcileItem
                {
                    WorkstationId = target.WorkstationId,
                    DeviceId = target.Mac,
                    Version = target.Existing?.Version ?? 0,
                    ETag = target.Existing?.ETag ?? string.Empty
                }).ToList()
            };

            var batch = await _apiClient.ReconcileSessionPresentationsAsync(
                request,
                _options.AccessToken,
                cancellationToken);
            // Null tells the caller to fall back to per-MAC sync for the whole MAC list.
            if (batch.Status == SessionPresentationBatchReconcileStatus.Unsupported)
                return null;

            var response = batch.Response
                ?? throw new InvalidOperationException("Presentation batch reconcile response is missing.");
            synced += await ApplyBatchResponseAsync(chunk, response, trigger, cancellationToken);
        }

        return synced;
    }

    /// <summary>
    /// Validates the whole response before applying any of it, then counts applied or duplicate
    /// envelopes plus successful redispatches.
    /// </summary>
    private async Task<int> ApplyBatchResponseAsync(
        IReadOnlyList<BatchRecoveryTarget> targets,
        SessionPresentationBatchReconcileResponse response,
        string trigger,
        CancellationToken cancellationToken)
    {
        // Keyed by workstation id; ToDictionary throws if two targets share one.
        var byWorkstation = targets.ToDictionary(target => target.WorkstationId);
        var changed = response.ChangedEnvelopes ?? new List<SessionPresentationEnvelope>();
        var missing = (response.MissingPresentationWorkstationIds ?? new List<int>()).ToArray();
        var mismatched = (response.DeviceMismatchWorkstationIds ?? new List<int>()).ToArray();
        // Collects every workstation id the response names, so an id repeated across the changed,
        // missing or mismatched lists is rejected.
        var classified = new HashSet<int>();
        foreach (var envelope in changed)
        {
            // Each envelope must name a requested workstation, appear only once, and carry a
            // device id that normalizes to that target's MAC.
            if (!byWorkstation.TryGetValue(envelope.WorkstationId, out var target)
                || !classified.Add(envelope.WorkstationId)
                || !string.Equals(
                    Nexus.Shared.Workstations.WorkstationIdentity.NormalizeMac(envelope.DeviceId),
                    target.Mac,
                    StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    $"Presentation batch reconcile returned an invalid target for workstation {envelope.WorkstationId}.");
            }
        }

        foreach (var id in missing.Concat(mismatched))
        {
            if (!byWorkstation.ContainsKey(id) || !classified.Add(id))
            {
                throw new InvalidOperationException($"Presentation batch reconcile returned an unknown target {id}.");
            }
        }

        // Example: 5 targets with 2 changed, 1 missing and 0 mismatched give 3 classified ids, so
        // UnchangedCount must be exactly 2.
        if (response.UnchangedCount < 0
            || classified.Count + response.UnchangedCount != targets.Count)
        {
            throw new InvalidOperationException(
                "Presentation batch reconcile did not classify every requested workstation exactly once.");
        }

        var synchronized = 0;
        foreach (var envelope in changed)
        {
            var target = byWorkstation[envelope.WorkstationId];
            var result = await _presentationService.HandleIncomingAsync(
                target.Mac,
                envelope,
                "batch_snapshot",
                cancellationToken);
            // Other ingress statuses are not counted, even though the envelope was still handed
            // over.
            if (result.Status is SessionPresentationIngressStatus.Applied
                or SessionPresentationIngressStatus.Duplicate)
            {
                synchronized++;
            }
        }

        // Only unchanged targets are redispatched; missing and mismatched ones are classified, so
        // they are neither redispatched nor counted.
        foreach (var target in targets.Where(target => !classified.Contains(target.WorkstationId)))
        {
            if (await _presentationService.RedispatchCurrentAsync(target.Mac, cancellationToken))
                synchronized++;
        }

        if (mismatched.Length > 0)
        {
            _logger.LogWarning(
                "Session presentation batch found device mismatches. count={Count} trigger={Trigger}",
                mismatched.Length,
                string.IsNullOrWhiteSpace(trigger) ? "unknown" : trigger.Trim());
        }

        return synchronized;
    }

    /// <summary>
    /// Existing is the entry stored before the request, or null when nothing is stored.
    /// </summary>
    private sealed record BatchRecoveryTarget(
        string Mac,
        int WorkstationId,
        SessionPresentationLkgEntry? Existing);

    /// <summary>
    /// Returns false without calling the API when the MAC is blank after normalizing, when
    /// credentials are missing, or when no positive workstation binding exists.
    /// </summary>
    public async Task<bool> SyncSnapshotForMacAsync(string mac, string trigger, CancellationToken cancellationToken)
    {
        var normalizedMac = Nexus.Shared.Workstations.WorkstationIdentity.NormalizeMac(mac);
        if (string.IsNullOrWhiteSpace(normalizedMac)
            || string.IsNullOrWhiteSpace(_options.AccessToken)
            || _options.ClubId <= 0
            || !_workstations.TryGetBinding(normalizedMac, out var binding)
            || binding.WorkstationId <= 0)
        {
            return false;
        }

        try
        {
            var existing = await _presentationService.GetStoredAsync(normalizedMac, cancellationToken);
            // The stored ETag is passed, or null when nothing is stored; the code below checks the
            // result for a NotModified status.
            var result = await _apiClient.SyncSessionPresentationAsync(
                binding.WorkstationId,
                _options.AccessToken,
                existing?.ETag,
                cancellationToken);

            // A snapshot envelope takes precedence over the status; if there is neither an
            // envelope nor NotModified, nothing is applied, yet the call still counts as a
            // success.
            if (result.Snapshot?.Envelope is not null)
            {
                await _presentationService.HandleIncomingAsync(
                    normalizedMac,
                    result.Snapshot.Envelope,
                    "snapshot",
                    cancellationToken);
            }
            else if (result.Status == SessionPresentationSyncStatus.NotModified)
            {
                await _presentationService.RedispatchCurrentAsync(normalizedMac, cancellationToken);
            }

            // True means the request completed, not that the incoming envelope was applied.
            return true;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Reached only when the caller's token is cancelled; any other
            // OperationCanceledException goes to the logged catch below.
            return false;
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed, so one failing MAC does not stop the per-MAC loop
            // in SyncConnectedShellsAsync.
            _logger.LogWarning(ex,
                "Session presentation snapshot sync failed. mac={Mac} workstationId={WorkstationId} trigger={Trigger}",
                normalizedMac,
                binding.WorkstationId,
                string.IsNullOrWhiteSpace(trigger) ? "unknown" : trigger.Trim());
            return false;
        }
    }
}
