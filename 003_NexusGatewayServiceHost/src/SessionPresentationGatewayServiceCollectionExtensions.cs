/*
 * Registers the shell presentation dispatcher, the presentation service and the recovery service
 * as singletons, so each resolves to one shared instance per container.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Nexus.Gateway.ServiceHost;

internal static class SessionPresentationGatewayServiceCollectionExtensions
{
    public static IServiceCollection AddSessionPresentationTransport(this IServiceCollection services)
    {
        services.AddSingleton<ShellSessionPresentationDispatcher>();
        services.AddSingleton<SessionPresentationService>();
        services.AddSingleton<SessionPresentationRecoveryService>();
        return services;
    }
}
