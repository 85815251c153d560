/*
 * Lists the two selectable cloud profiles, Production and Staging.
 */
namespace Nexus.Gateway.Core;

public enum GatewayCloudProfileId
{
    Production,
    Staging,
}
