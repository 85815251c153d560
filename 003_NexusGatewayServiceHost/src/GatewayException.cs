namespace Nexus.Gateway.ServiceHost;

/// <summary>
/// A refusal with a stable error code for the caller, such as CLOUD_PROFILE_PAIRED.
/// </summary>
public sealed class GatewayException : Exception
{
    public GatewayException(string code, string message)
        : base(message)
    {
        Code = code;
    }

    public string Code { get; }
}
