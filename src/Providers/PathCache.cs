using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

namespace Jellyfin.Plugin.YandexMusic.Providers;

/// <summary>
/// What the song job found for a file, kept per path until the custom provider applies it
/// (Jellyfin keeps a file's own tags over a remote result). Each subclass has its own store.
/// </summary>
public abstract class PathCache<TSelf, TValue>
{
    private static readonly ConcurrentDictionary<string, TValue> Values = new(StringComparer.Ordinal);

    public static void Set(string path, TValue value) => Values[path] = value;

    public static bool TryGet(string? path, [MaybeNullWhen(false)] out TValue value)
    {
        value = default;
        return path is not null && Values.TryGetValue(path, out value);
    }
}

/// <summary>The track's artists.</summary>
public sealed class ArtistCache : PathCache<ArtistCache, string[]>;

/// <summary>The album's artists.</summary>
public sealed class AlbumArtistCache : PathCache<AlbumArtistCache, string[]>;

/// <summary>The track, album and artist ids.</summary>
public sealed class ProviderIdCache : PathCache<ProviderIdCache, (string Track, string? Album, string? Artist)>;

/// <summary>The genre names.</summary>
public sealed class GenreCache : PathCache<GenreCache, string[]>;
