/*
 * Three constant strings, named for track, album and artist, in a static class.
 */
namespace Jellyfin.Plugin.YandexMusic.Providers;

public static class YandexProviderIds
{
    public const string Track = "YandexMusicTrack";
    public const string Album = "YandexMusicAlbum";
    public const string Artist = "YandexMusicArtist";
}
