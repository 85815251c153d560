namespace Nexus.Gateway.ServiceHost;

/// <summary>
/// The application an update plan or release is for.
/// </summary>
public enum GatewayUpdateApp
{
    Gateway
}

public enum GatewayUpdateExecutionStatus
{
    Done
}
