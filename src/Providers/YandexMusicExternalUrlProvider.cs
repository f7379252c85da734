/*
 * Turns stored Yandex Music provider IDs into at most one public music.yandex.ru link per album,
 * artist or audio item; items of other types, or items without the needed ID, yield nothing.
 */
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.Audio;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Model.Entities;

namespace Jellyfin.Plugin.YandexMusic.Providers
{
    /// <summary>
    /// Builds public music.yandex.ru links for YandexMusic* provider IDs.
    /// </summary>
    public class YandexMusicExternalUrlProvider : IExternalUrlProvider
    {
        /// <inheritdoc />
        public string Name => "Yandex Music";

        /// <inheritdoc />
        public IEnumerable<string> GetExternalUrls(BaseItem item)
        {
            switch (item)
            {
                // MusicAlbum and MusicArtist are tested before Audio, and each case ends the
                // iterator after its single link.
                case MusicAlbum album:
                {
                    var albumId = album.GetProviderId("YandexMusicAlbum");
                    if (string.IsNullOrEmpty(albumId))
                    {
                        yield break;
                    }

                    yield return $"https://music.yandex.ru/album/{albumId}";
                    yield break;
                }

                case MusicArtist artist:
                {
                    var artistId = artist.GetProviderId("YandexMusicArtist");
                    if (string.IsNullOrEmpty(artistId))
                    {
                        yield break;
                    }

                    yield return $"https://music.yandex.ru/artist/{artistId}";
                    yield break;
                }

                case Audio track:
                {
                    var trackId = track.GetProviderId("YandexMusicTrack");
                    var albumId = track.GetProviderId("YandexMusicAlbum");
                    // Only the track ID is required, and the album ID just picks the link form:
                    // album 5 with track 7 gives /album/5/track/7, and track 7 without an album ID
                    // gives /track/7.
                    if (string.IsNullOrEmpty(trackId))
                    {
                        yield break;
                    }

                    yield return string.IsNullOrEmpty(albumId)
                        ? $"https://music.yandex.ru/track/{trackId}"
                        : $"https://music.yandex.ru/album/{albumId}/track/{trackId}";

                    break;
                }
            }
        }
    }
}
