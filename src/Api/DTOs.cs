/*
 * Immutable records that bundle two flags with an optional error, and two string lists.
 */
using System.Collections.Generic;

namespace Jellyfin.Plugin.YandexMusic.Api;

public record StatusResult(bool Connected, bool HasToken, string? Error);
public record RepairLibrariesResult(List<string> Deleted, List<string> Remaining);
