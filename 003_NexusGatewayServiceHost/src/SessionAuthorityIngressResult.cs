/*
 * Pairs a session authority ingress status with shared preset results and a check for whether an
 * outcome counts as accepted.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace Nexus.Gateway.ServiceHost;

public readonly record struct SessionAuthorityIngressResult(
    SessionAuthorityIngressStatus Status)
{
    /// <summary>
    /// Record structs use value equality, so these presets equal any result built from the same
    /// status.
    /// </summary>
    public static readonly SessionAuthorityIngressResult Invalid = new(SessionAuthorityIngressStatus.Invalid);

    public static readonly SessionAuthorityIngressResult Applied = new(SessionAuthorityIngressStatus.Applied);

    public static readonly SessionAuthorityIngressResult Duplicate = new(SessionAuthorityIngressStatus.Duplicate);

    public static readonly SessionAuthorityIngressResult Stale = new(SessionAuthorityIngressStatus.Stale);

    public static readonly SessionAuthorityIngressResult ProtocolViolation = new(SessionAuthorityIngressStatus.ProtocolViolation);

    /// <summary>
    /// True only for Applied and Duplicate, so a repeated input is accepted like a first one.
    /// </summary>
    public bool IsDurablyAccepted =>
        Status is SessionAuthorityIngressStatus.Applied or SessionAuthorityIngressStatus.Duplicate;
}
