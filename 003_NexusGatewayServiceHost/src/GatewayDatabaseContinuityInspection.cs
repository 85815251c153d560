/*
 * Holds a database continuity check's result as a validity flag, a short code and, when known, the
 * database identity.
 */
using Microsoft.Data.Sqlite;

namespace Nexus.Gateway.ServiceHost;

internal readonly record struct GatewayDatabaseContinuityInspection(bool IsValid, string Code, GatewayDatabaseIdentity? Identity)
{
    public static GatewayDatabaseContinuityInspection Success(GatewayDatabaseIdentity identity)
        => new(true, "ok", identity);

    /// <summary>
    /// Unlike success, a failure may omit the identity, which then stays null.
    /// </summary>
    public static GatewayDatabaseContinuityInspection Failure(string code, GatewayDatabaseIdentity? identity = null)
        => new(false, code, identity);
}
