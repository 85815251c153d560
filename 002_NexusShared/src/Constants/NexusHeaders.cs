/*
 * Holds the HTTP header name that carries a correlation id.
 */
namespace Nexus.Shared.Constants;

public static class NexusHeaders
{
    public const string CorrelationId = "X-Correlation-Id";
}
