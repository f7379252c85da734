/*
 * Holds the plugin's persisted settings with their defaults. Token is written by the device-code
 * poll endpoint and cleared by Logout. The other values toggle or tune metadata, images, lyrics
 * and matching.
 */
using MediaBrowser.Model.Plugins;

namespace Jellyfin.Plugin.YandexMusic.Configuration;

public class PluginConfiguration : BasePluginConfiguration
{
    /// <summary>
    /// A blank Token is what Status reports as not signed in.
    /// </summary>
    public string Token { get; set; } = string.Empty;

    public bool UseYandexAlbumName { get; set; } = false;

    public string Language { get; set; } = "ru";

    public bool EnableSongMetadata { get; set; } = true;

    public bool EnableAlbumMetadata { get; set; } = true;

    public bool EnableArtistMetadata { get; set; } = true;

    public bool EnableImages { get; set; } = true;

    public bool EnableLyrics { get; set; } = true;

    public bool UseYandexYear { get; set; } = true;

    /// <summary>
    /// This is a confidence score that candidates must reach.
    /// </summary>
    public double MatchThreshold { get; set; } = 0.72;

    public int DurationToleranceSeconds { get; set; } = 12;

    public bool EnableGenres { get; set; } = true;

    public bool EnableLabels { get; set; } = true;

    public bool EnableCredits { get; set; } = true;

    public string OrganizeTargetPath { get; set; } = "/movie/music-organized";
}
