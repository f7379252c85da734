// Part of the stand-in for the Jellyfin server (see Program.cs): what Jellyfin hands the plugin.
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using Jellyfin.Plugin.YandexMusic;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Entities.Audio;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Lyrics;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.Serialization;

namespace JellyfinHost;

/// <summary>
/// Joins the plugin as Jellyfin does: the server's services, then <see cref="Plugin"/>, the plugin's
/// service registrator, and every provider and external id of its assembly through the container.
/// </summary>
public static class JellyfinServices
{
    private static readonly Type[] Exports =
    [
        typeof(IMetadataProvider), typeof(IImageProvider), typeof(ILyricProvider), typeof(IExternalId), typeof(IExternalUrlProvider)
    ];

    public static void Add(IServiceCollection services, string dataDir)
    {
        var paths = DispatchProxy.Create<IServerApplicationPaths, ApplicationPathsStandIn>();
        ((ApplicationPathsStandIn)paths).DataDir = Path.GetFullPath(dataDir);
        var libraryManager = DispatchProxy.Create<ILibraryManager, LibraryManagerStandIn>();
        ((LibraryManagerStandIn)libraryManager).Paths = paths;

        services.AddLogging(logging => logging.ClearProviders()
            .AddFilter("System.Net.Http", LogLevel.Warning)
            .AddConsole(o => o.LogToStandardErrorThreshold = LogLevel.Trace));
        services.AddHttpClient();
        services.AddSingleton<IApplicationPaths>(paths);
        services.AddSingleton(paths);
        services.AddSingleton<IXmlSerializer, XmlSerializerStandIn>();
        services.AddSingleton(libraryManager);
        services.AddSingleton<Plugin>();
        new PluginServiceRegistrator().RegisterServices(services, null!);
        foreach (var type in typeof(Plugin).Assembly.GetExportedTypes().Where(t => t is { IsClass: true, IsAbstract: false } && Exports.Any(e => e.IsAssignableFrom(t))))
        {
            services.AddSingleton(type);
        }
    }

    /// <summary>The container with the plugin created, as the start of every job.</summary>
    public static ServiceProvider Build(string dataDir)
    {
        var services = new ServiceCollection();
        Add(services, dataDir);
        var provider = services.BuildServiceProvider();
        provider.GetRequiredService<Plugin>();
        return provider;
    }
}

/// <summary>Jellyfin's application paths under the data folder; only the paths the plugin reads.</summary>
public class ApplicationPathsStandIn : DispatchProxy
{
    public string DataDir { get; set; } = string.Empty;

    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) => targetMethod?.Name switch
    {
        "get_ProgramDataPath" or "get_DataPath" => DataDir,
        "get_PluginsPath" => Path.Combine(DataDir, "plugins"),
        "get_PluginConfigurationsPath" => Path.Combine(DataDir, "plugins", "configurations"),
        "get_RootFolderPath" => Path.Combine(DataDir, "root"),
        "get_DefaultUserViewsPath" => Path.Combine(DataDir, "root", "default"),
        var name => throw new NotSupportedException($"The host stand-in has no {name}."),
    };
}

/// <summary>
/// Jellyfin's library manager, as far as the plugin calls it: the libraries under root/default
/// (their folders in *.mblink files), and an Audio item for a file with the file's length.
/// </summary>
public class LibraryManagerStandIn : DispatchProxy
{
    public IServerApplicationPaths Paths { get; set; } = null!;

    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) => targetMethod?.Name switch
    {
        "GetVirtualFolders" => GetVirtualFolders(),
        "FindByPath" => FindByPath((string)args![0]!),
        var name => throw new NotSupportedException($"The host stand-in has no {name}."),
    };

    private List<VirtualFolderInfo> GetVirtualFolders()
        => !Directory.Exists(Paths.DefaultUserViewsPath)
            ? []
            : Directory.EnumerateDirectories(Paths.DefaultUserViewsPath).Select(folder => new VirtualFolderInfo
            {
                Name = Path.GetFileName(folder),
                Locations = Directory.GetFiles(folder, "*.mblink").Select(f => File.ReadAllText(f).Trim()).ToArray(),
                ItemId = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(folder))).ToString("N"),
            }).ToList();

    private static Audio? FindByPath(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        using var file = TagLib.File.Create(path);
        return new Audio { Path = path, Name = Path.GetFileNameWithoutExtension(path), RunTimeTicks = file.Properties.Duration.Ticks };
    }
}

/// <summary>Jellyfin's XML serializer, with which the plugin configuration is saved and loaded.</summary>
public class XmlSerializerStandIn : IXmlSerializer
{
    public object DeserializeFromStream(Type type, Stream stream) => new XmlSerializer(type).Deserialize(stream)!;

    public void SerializeToStream(object obj, Stream stream) => new XmlSerializer(obj.GetType()).Serialize(stream, obj);

    public void SerializeToFile(object obj, string file)
    {
        using var stream = File.Create(file);
        SerializeToStream(obj, stream);
    }

    public object DeserializeFromFile(Type type, string file)
    {
        using var stream = File.OpenRead(file);
        return DeserializeFromStream(type, stream);
    }

    public object DeserializeFromBytes(Type type, byte[] buffer) => DeserializeFromStream(type, new MemoryStream(buffer));
}
