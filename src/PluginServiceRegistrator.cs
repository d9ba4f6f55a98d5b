/*
 * Satisfies the plugin service-registration interface; both overloads register nothing.
 */
using MediaBrowser.Controller;
using MediaBrowser.Controller.Plugins;
using Microsoft.Extensions.DependencyInjection;

namespace JellyDoot;

public class PluginServiceRegistrator : IPluginServiceRegistrator
{
    public void RegisterServices(IServiceCollection serviceCollection, IServerApplicationHost applicationHost)
    {
        RegisterServices(serviceCollection);
    }

    /// <summary>
    /// The overload above forwards here.
    /// </summary>
    public void RegisterServices(IServiceCollection serviceCollection) { }
}
