using MediaBrowser.Controller.Providers;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.Providers;

namespace Jellyfin.Plugin.YandexMusic.Providers
{
    /// <summary>
    /// External ID for track links (YandexMusicTrack).
    /// </summary>
    public class YandexMusicTrackExternalId : IExternalId
    {
        /// <inheritdoc />
        public string ProviderName => "Yandex Music";

        /// <inheritdoc />
        public string Key => "YandexMusicTrack";

        /// <inheritdoc />
        public ExternalIdMediaType? Type => ExternalIdMediaType.Track;

        /// <inheritdoc />
        public bool Supports(IHasProviderIds item) => item is MediaBrowser.Controller.Entities.Audio.Audio;
    }
}
