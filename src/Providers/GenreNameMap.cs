namespace Jellyfin.Plugin.YandexMusic.Providers;

/// <summary>
/// Readable names for the service's genre codes; names it does not know are kept as they are.
/// </summary>
public static class GenreNameMap
{
    private static readonly Dictionary<string, string> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        ["pop"] = "Поп",
        ["ruspop"] = "Русская поп-музыка",
        ["rock"] = "Рок",
        ["rusrock"] = "Русский рок",
        ["alternative"] = "Альтернатива",
        ["indie"] = "Инди",
        ["metal"] = "Метал",
        ["punk"] = "Панк",
        ["rap"] = "Рэп и хип-хоп",
        ["rusrap"] = "Русский рэп",
        ["foreignrap"] = "Зарубежный рэп",
        ["electronics"] = "Электроника",
        ["dance"] = "Танцевальная музыка",
        ["house"] = "Хаус",
        ["techno"] = "Техно",
        ["jazz"] = "Джаз",
        ["blues"] = "Блюз",
        ["rnb"] = "R&B",
        ["soul"] = "Соул",
        ["reggae"] = "Регги",
        ["classicalmusic"] = "Классическая музыка",
        ["folk"] = "Фолк",
        ["rusfolk"] = "Русский фолк",
        ["bard"] = "Авторская песня",
        ["estrada"] = "Эстрада",
        ["shanson"] = "Шансон",
        ["soundtrack"] = "Саундтреки",
        ["films"] = "Музыка из фильмов",
        ["children"] = "Детская музыка",
        ["lounge"] = "Лаунж",
        ["ambient"] = "Эмбиент",
    };

    /// <summary>Codes to names, blanks dropped, and repeats that differ only in case kept once.</summary>
    public static string[] NormalizeAll(IEnumerable<string> genres)
        => genres
            .Where(g => !string.IsNullOrWhiteSpace(g))
            .Select(g => Names.TryGetValue(g.Trim(), out var name) ? name : g.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
}
