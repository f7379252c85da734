using Jellyfin.Plugin.YandexMusic.Yandex;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Plugins;
using Microsoft.Extensions.DependencyInjection;

namespace Jellyfin.Plugin.YandexMusic;

/// <summary>
/// Registers the service client that the controller and every provider take; Jellyfin finds the
/// providers themselves.
/// </summary>
public class PluginServiceRegistrator : IPluginServiceRegistrator
{
    /// <inheritdoc />
    public void RegisterServices(IServiceCollection serviceCollection, IServerApplicationHost applicationHost)
    {
        serviceCollection.AddSingleton<YandexMusicClient>();
    }
}
