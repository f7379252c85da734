/*
 * Starts the stub service from its assembly's entry point on a background thread and points the
 * plugin at it through environment variables. It then builds the service graph over a fresh
 * temporary data directory, waits until the stub answers, and signs in once, so every test sharing
 * this fixture begins with a saved token. Tests resolve providers with Get, create controllers
 * with Controller, drive the device flow with SignInAsync and ConfirmAsync, and write audio files
 * into DataDir. DisposeAsync tears the graph down and deletes the directory.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Jellyfin.Plugin.YandexMusic.Api;
using JellyfinHost;
using Microsoft.Extensions.DependencyInjection;

namespace Jellyfin.Plugin.YandexMusic.Tests;

/// <summary>
/// The stub service on a free loopback port, and the plugin joined as the host stand-in joins it,
/// signed in through the device flow. Device codes live two seconds here.
/// </summary>
public sealed class JellyfinFixture : IAsyncLifetime
{
    /// <summary>
    /// Used only to play the person on the stub's verification page; the plugin's own calls go
    /// through its own services.
    /// </summary>
    public HttpClient Http { get; } = new();

    /// <summary>
    /// Empty until InitializeAsync picks the port, so nothing may read it before initialization.
    /// </summary>
    public string StubUrl { get; private set; } = string.Empty;

    /// <summary>
    /// A new temporary directory per fixture instance, created when the fixture is constructed; it
    /// holds the plugin's data and every file AudioFile writes.
    /// </summary>
    public string DataDir { get; } = Directory.CreateTempSubdirectory("jellyfin-").FullName;

    public ServiceProvider Services { get; private set; } = null!;

    /// <summary>
    /// Throws when T is not registered, so a test fails at once if a provider is missing from the
    /// graph.
    /// </summary>
    public T Get<T>()
        where T : notnull => Services.GetRequiredService<T>();

    /// <summary>
    /// Builds a new controller on every call, taking its constructor arguments from Services; the
    /// controller type itself need not be registered.
    /// </summary>
    public YandexMusicController Controller() => ActivatorUtilities.CreateInstance<YandexMusicController>(Services);

    public async Task InitializeAsync()
    {
        // Port 0 makes the operating system assign a free loopback port, which is read back and
        // released so the stub can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        StubUrl = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        // The stub's Main blocks while it serves, so it runs on a background thread that does not
        // keep the test process alive; the device code lifetime of 2 seconds is what the expiry
        // test outwaits.
        var stub = Assembly.Load("YandexMusicApi").EntryPoint!;
        new Thread(() => stub.Invoke(null, [new[] { "--urls", StubUrl, "--DeviceCodeLifetime", "2" }])) { IsBackground = true }.Start();
        // Both variables are set before the services are built, so every call the plugin makes
        // reaches the stub.
        Environment.SetEnvironmentVariable("YANDEX_MUSIC_API_URL", StubUrl);
        Environment.SetEnvironmentVariable("YANDEX_OAUTH_URL", StubUrl);
        Services = JellyfinServices.Build(DataDir);
        // Polls every 100 ms and fails after 100 tries, roughly ten seconds, if the stub never
        // answers.
        for (var tries = 0; !await Get<Yandex.YandexMusicClient>().TestConnectionAsync(default); tries++)
        {
            Assert.True(tries < 100, "The stub server did not start.");
            await Task.Delay(100);
        }

        // Signing in here means tests that sign out must sign back in before they finish.
        Assert.Equal("ok", (await SignInAsync()).Status);
    }

    public async Task<DevicePollResult> SignInAsync(string decision = "confirm")
    {
        // Start, confirm, then poll: polling before the confirmation answers "pending" instead of
        // a token.
        var controller = Controller();
        var code = (await controller.StartDeviceCode(default)).Value!;
        await ConfirmAsync(code.UserCode, decision);
        return (await controller.PollDeviceCode(new DevicePollRequest(code.DeviceCode), default)).Value!;
    }

    /// <summary>What a person does on the stub's verification page.</summary>
    public Task ConfirmAsync(string userCode, string decision = "confirm")
        => Http.PostAsync(StubUrl + "/device", new FormUrlEncodedContent(new Dictionary<string, string> { ["user_code"] = userCode, ["decision"] = decision }));

    /// <summary>A silent WAV file of the given length, tagged when a title is given.</summary>
    public string AudioFile(string name, int seconds, string? title = null, params string[] artists)
    {
        // At 1000 samples a second, one byte each, a 241-second file has a 241000-byte data chunk.
        const int Rate = 1000;
        var path = Path.Combine(DataDir, name);
        using (var writer = new BinaryWriter(File.Create(path)))
        {
            var length = Rate * seconds;
            writer.Write("RIFF"u8);
            // RIFF chunk size: the 36 header bytes after this field plus the data.
            writer.Write(36 + length);
            writer.Write("WAVEfmt "u8);
            // Standard PCM format chunk: 16-byte chunk, format 1, one channel, byte rate equal to
            // the sample rate, one-byte blocks, 8 bits per sample.
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)1);
            writer.Write(Rate);
            writer.Write(Rate);
            writer.Write((short)1);
            writer.Write((short)8);
            writer.Write("data"u8);
            writer.Write(length);
            // 128 is the midpoint of unsigned 8-bit samples, so the whole file is silence.
            writer.Write(Enumerable.Repeat((byte)128, length).ToArray());
        }

        // Untagged files are left for tests of the file-name fallback.
        if (title is not null)
        {
            using var file = TagLib.File.Create(path);
            file.Tag.Title = title;
            file.Tag.Performers = artists;
            file.Save();
        }

        return path;
    }

    public async Task DisposeAsync()
    {
        // The services are disposed before the recursive delete, so they release what they hold in
        // DataDir first.
        await Services.DisposeAsync();
        Directory.Delete(DataDir, true);
    }
}

/// <summary>
/// Every class marked with this collection shares one fixture, one stub and one data directory, and
/// xUnit runs their tests one at a time, so setting changes and sign-outs do not overlap.
/// </summary>
[CollectionDefinition("jellyfin")]
public class JellyfinCollection : ICollectionFixture<JellyfinFixture>;
