/*
 * Plain classes that System.Text.Json fills from Yandex Music API and OAuth replies. The client
 * reads API replies with web defaults, so camelCase JSON names match these properties, and reads
 * OAuth replies with a snake_case policy. List properties start empty, so a reply that omits an
 * array leaves an empty list rather than null, while optional scalars are nullable. Album volumes
 * go through VolumeIdsConverter, which reduces nested track objects to id lists.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jellyfin.Plugin.YandexMusic.Yandex;

/// <summary>Every API reply wraps its payload in "result".</summary>
public class ResultEnvelope<T>
{
    public T? Result { get; set; }
}

public class SearchResultDto
{
    public SearchPage<TrackDto>? Tracks { get; set; }

    public SearchPage<AlbumDto>? Albums { get; set; }

    public SearchPage<ArtistDto>? Artists { get; set; }
}

public class SearchPage<T>
{
    public List<T> Results { get; set; } = new();
}

public class TrackDto
{
    /// <summary>
    /// Web defaults accept numbers written as JSON strings, so an id sent as "42" still fills this
    /// long.
    /// </summary>
    public long Id { get; set; }

    public string Title { get; set; } = string.Empty;

    public long? DurationMs { get; set; }

    public string? CoverUri { get; set; }

    public List<ArtistDto> Artists { get; set; } = new();

    public List<AlbumDto> Albums { get; set; } = new();

    public bool LyricsAvailable { get; set; }

    public LyricsInfoDto? LyricsInfo { get; set; }
}

public class LyricsInfoDto
{
    public bool HasAvailableSyncLyrics { get; set; }

    public bool HasAvailableTextLyrics { get; set; }

    /// <summary>
    /// Derived from the two flags and excluded from serialization, so it is never written or looked
    /// for in a reply.
    /// </summary>
    [JsonIgnore]
    public bool HasLyrics => HasAvailableSyncLyrics || HasAvailableTextLyrics;
}

public class AlbumDto
{
    public long Id { get; set; }

    public string Title { get; set; } = string.Empty;

    public int? Year { get; set; }

    public string? Genre { get; set; }

    public string? CoverUri { get; set; }

    public List<ArtistDto> Artists { get; set; } = new();

    public List<LabelDto> Labels { get; set; } = new();

    /// <summary>One list of track ids per disc; filled only by the with-tracks lookup.</summary>
    [JsonConverter(typeof(VolumeIdsConverter))]
    public List<List<long>>? Volumes { get; set; }
}

public class LabelDto
{
    public string Name { get; set; } = string.Empty;
}

public class ArtistDto
{
    public long Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public CoverDto? Cover { get; set; }

    public string? OgImage { get; set; }

    public List<string> Genres { get; set; } = new();

    public DescriptionDto? Description { get; set; }
}

public class CoverDto
{
    public string? Uri { get; set; }
}

public class DescriptionDto
{
    public string? Text { get; set; }
}

public class ArtistInfoDto
{
    public ArtistDto? Artist { get; set; }

    /// <summary>
    /// The web naming policy alone would look for "covers"; this name makes the reply's allCovers
    /// array fill the list.
    /// </summary>
    [JsonPropertyName("allCovers")]
    public List<CoverDto> Covers { get; set; } = new();
}

public class SupplementDto
{
    public SupplementLyricsDto? Lyrics { get; set; }

    public List<CreditDto> Credits { get; set; } = new();
}

public class SupplementLyricsDto
{
    public string? FullLyrics { get; set; }
}

public class CreditDto
{
    public string Name { get; set; } = string.Empty;

    public string Role { get; set; } = string.Empty;
}

public class LyricsDownloadDto
{
    public string? DownloadUrl { get; set; }
}

/// <summary>OAuth device-code reply (snake_case on the wire).</summary>
public class DeviceCodeResponse
{
    /// <summary>
    /// The snake_case policy maps these properties to device_code, user_code, verification_url,
    /// expires_in and interval; ExpiresIn and Interval are seconds, as in the OAuth device flow.
    /// </summary>
    public string DeviceCode { get; set; } = string.Empty;

    public string UserCode { get; set; } = string.Empty;

    public string VerificationUrl { get; set; } = string.Empty;

    public int ExpiresIn { get; set; }

    public int Interval { get; set; }
}

/// <summary>OAuth token reply: a token, or an error with its description.</summary>
public class TokenResponse
{
    public string? AccessToken { get; set; }

    public string? Error { get; set; }

    public string? ErrorDescription { get; set; }
}

/// <summary>
/// Reads the with-tracks volumes, whose entries are track objects (or bare ids), as track ids.
/// </summary>
public class VolumeIdsConverter : JsonConverter<List<List<long>>>
{
    /// <summary>
    /// Parses the whole value, then treats it as discs of tracks: [[{"id":"12"},34]] becomes
    /// [[12,34]]. A JSON null never reaches this converter and leaves Volumes null; any other
    /// non-array throws from EnumerateArray.
    /// </summary>
    public override List<List<long>> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => JsonElement.ParseValue(ref reader).EnumerateArray()
            .Select(disc => disc.EnumerateArray().Select(ReadId).ToList())
            .ToList();

    /// <summary>
    /// Writes the id lists back as plain numbers, so a round trip keeps only the ids.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, List<List<long>> value, JsonSerializerOptions options)
        => JsonSerializer.Serialize(writer, value);

    private static long ReadId(JsonElement track)
    {
        // An object gives its id property, and GetProperty throws KeyNotFoundException when the
        // object has none; a bare value is used as it is.
        var id = track.ValueKind == JsonValueKind.Object ? track.GetProperty("id") : track;
        // A string id is parsed with the invariant culture; a number is read as Int64, which
        // throws if it does not fit.
        return id.ValueKind == JsonValueKind.String ? long.Parse(id.GetString()!, CultureInfo.InvariantCulture) : id.GetInt64();
    }
}
