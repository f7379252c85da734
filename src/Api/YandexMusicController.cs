/*
 * Exposes administrator HTTP endpoints under YandexMusic for a device-code sign-in, a connection
 * check, library repair and logout. StartDeviceCode records each issued device code and its expiry
 * in a static dictionary shared by all requests. PollDeviceCode accepts only codes found there
 * that have not expired. On success it writes the token into the plugin configuration and drops
 * the session. Logout clears the token through the same configuration path.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jellyfin.Plugin.YandexMusic.Yandex;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Library;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Jellyfin.Plugin.YandexMusic.Api;

[ApiController]
[Route("YandexMusic")]
[Authorize(Policy = "RequiresElevation")]
public class YandexMusicController : ControllerBase
{
    // Device-code sessions -> expiry. In-memory is fine: the flow lives at most a few minutes.
    private static readonly ConcurrentDictionary<string, DateTimeOffset> Sessions = new();

    private readonly YandexMusicClient _client;
    private readonly IServerApplicationPaths _paths;
    private readonly ILibraryManager _libraryManager;

    public YandexMusicController(YandexMusicClient client, IServerApplicationPaths paths, ILibraryManager libraryManager)
    {
        _client = client;
        _paths = paths;
        _libraryManager = libraryManager;
    }

    /// <summary>Start the OAuth device-code flow: returns the code the user enters on the verification page.</summary>
    [HttpPost("DeviceCode")]
    public async Task<ActionResult<DeviceCodeResult>> StartDeviceCode(CancellationToken cancellationToken)
    {
        // A null response becomes a 502, so the client can tell an upstream failure apart from a
        // bad request.
        var response = await _client.RequestDeviceCodeAsync(cancellationToken).ConfigureAwait(false);
        if (response is null)
        {
            return StatusCode(StatusCodes.Status502BadGateway, new { error = "Yandex OAuth did not return a device code." });
        }

        // The expiry is an absolute time, so ExpiresIn 300 stores now plus five minutes, which
        // PollDeviceCode checks later.
        Sessions[response.DeviceCode] = DateTimeOffset.UtcNow.AddSeconds(response.ExpiresIn);
        return new DeviceCodeResult(
            response.DeviceCode,
            response.UserCode,
            response.VerificationUrl,
            response.ExpiresIn,
            Math.Max(2, response.Interval));
    }

    /// <summary>Poll the device-code session; saves the token once the user has authorized.</summary>
    [HttpPost("DeviceCode/Poll")]
    public async Task<ActionResult<DevicePollResult>> PollDeviceCode([FromBody] DevicePollRequest request, CancellationToken cancellationToken)
    {
        // Blank, unknown and expired codes all report "expired". Only codes issued by
        // StartDeviceCode in this process can be polled, because Sessions lives in memory.
        if (string.IsNullOrWhiteSpace(request.DeviceCode)
            || !Sessions.TryGetValue(request.DeviceCode, out var expiresAt)
            || expiresAt < DateTimeOffset.UtcNow)
        {
            return new DevicePollResult("expired", null, "Код истёк, запросите новый.");
        }

        var response = await _client.PollDeviceTokenAsync(request.DeviceCode, cancellationToken).ConfigureAwait(false);
        if (response is null)
        {
            // HTTP failure is indistinguishable from "not yet" to the UI: keep polling.
            return new DevicePollResult("pending", null, null);
        }

        // A reply without a token is an error. Its message is ErrorDescription, then Error, then a
        // fixed fallback.
        if (string.IsNullOrWhiteSpace(response.AccessToken))
        {
            return new DevicePollResult("error", null, response.ErrorDescription ?? response.Error ?? "Не удалось получить токен.");
        }

        // Save into the live server config, not a stale snapshot captured at connect time.
        var config = Plugin.Instance.Configuration;
        config.Token = response.AccessToken;
        Plugin.Instance.UpdateConfiguration(config);
        // The session is removed only after the token is saved, so a repeated poll with the same
        // code then gets "expired".
        Sessions.TryRemove(request.DeviceCode, out _);
        return new DevicePollResult("ok", response.AccessToken, null);
    }

    [HttpGet("Status")]
    public async Task<ActionResult<StatusResult>> Status(CancellationToken cancellationToken)
    {
        // Reachability and sign-in are reported separately. A null Plugin.Instance gives "no
        // token" instead of throwing.
        var reachable = await _client.TestConnectionAsync(cancellationToken).ConfigureAwait(false);
        var config = Plugin.Instance?.Configuration;
        return new StatusResult(reachable, !string.IsNullOrWhiteSpace(config?.Token), reachable ? null : "api.music.yandex.net недоступен");
    }

    [HttpPost("RepairLibraries")]
    public ActionResult<RepairLibrariesResult> RepairLibraries()
    {
        var folders = _libraryManager.GetVirtualFolders();
        var deleted = new List<string>();

        // With no user-views directory nothing is deleted, and every virtual folder name is
        // returned as remaining.
        if (Directory.Exists(_paths.DefaultUserViewsPath))
        {
            foreach (var userViewDirectory in Directory.EnumerateDirectories(_paths.DefaultUserViewsPath))
            {
                var name = Path.GetFileName(userViewDirectory);
                // Directory and folder names are matched case-insensitively. A directory is
                // deleted when no folder matches, or when the match has an empty ItemId or no
                // locations. For example, "Music" next to a folder "music" with one location is
                // kept.
                var folder = folders.FirstOrDefault(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));
                if (folder is null || string.IsNullOrEmpty(folder.ItemId) || folder.Locations.Length == 0)
                {
                    try
                    {
                        Directory.Delete(userViewDirectory, true);
                        deleted.Add(name);
                    }
                    catch (Exception exception)
                    {
                        // The first failed delete ends the loop with a 500 that names the
                        // directory. Directories removed before it stay removed but are not
                        // listed.
                        return StatusCode(StatusCodes.Status500InternalServerError, new { error = exception.Message, name });
                    }
                }
            }
        }

        // Remaining is every folder name not in the deleted list, compared case-insensitively.
        return new RepairLibrariesResult(deleted, folders.Where(v => !deleted.Contains(v.Name, StringComparer.OrdinalIgnoreCase)).Select(v => v.Name).ToList());
    }

    [HttpPost("Logout")]
    public ActionResult Logout()
    {
        // Save into the live server config, not a stale snapshot captured at construction time.
        var config = Plugin.Instance.Configuration;
        // Once the token is empty, Status reports the plugin as having no token.
        config.Token = string.Empty;
        Plugin.Instance.UpdateConfiguration(config);
        return NoContent();
    }
}

public record DeviceCodeResult(string DeviceCode, string UserCode, string VerificationUrl, int ExpiresIn, int Interval);

public record DevicePollRequest(string DeviceCode);

/// <summary>
/// Status is "expired", "pending", "error" or "ok". Token is set only for "ok", and Error only for
/// "expired" and "error".
/// </summary>
public record DevicePollResult(string Status, string Token, string Error);
