/*
 * Builds one instance of each host service, keyed by the interface it is handed as, then
 * instantiates every concrete class in the assembly named Tvdb whose interfaces or direct base
 * type match a part type. Each part is built through its constructor with the most parameters,
 * each argument looked up by parameter type in that table, so all parts share the same service
 * instances. Entry points run only after every part exists, in the order GetTypes listed them.
 */
using System.Reflection;
using EmbyHost;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Plugins;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Plugins;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Model.Globalization;
using MediaBrowser.Model.IO;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Serialization;

namespace Example;

// Does Emby Server's part: makes the host's services, creates the plugin's parts from its assembly by the
// host's interfaces, filling their constructors from those services, and starts the entry point.
public class Host
{
    /// <summary>
    /// Generic entries are open definitions; IsPartType reduces a closed generic type to its
    /// definition before comparing.
    /// </summary>
    private static readonly Type[] PartTypes =
    {
        typeof(IServerEntryPoint), typeof(BasePlugin), typeof(IImageProvider), typeof(IExternalId),
        typeof(IRemoteMetadataProviderWithOptions<,>)
    };

    public Host(string cachePath)
    {
        var paths = new ApplicationPaths(cachePath);
        var services = new Dictionary<Type, object>
        {
            [typeof(IApplicationPaths)] = paths,
            [typeof(IServerConfigurationManager)] = new ServerConfigurationManager(paths),
            [typeof(IJsonSerializer)] = new NewtonsoftJsonSerializer(),
            [typeof(MediaBrowser.Common.Net.IHttpClient)] = new HttpClientManager(),
            [typeof(IFileSystem)] = FileSystem,
            [typeof(ILogger)] = new ConsoleLogger(),
            [typeof(ILocalizationManager)] = new LocalizationManager(),
            [typeof(ILibraryManager)] = new LibraryManager(),
            [typeof(IZipClient)] = new ZipClient()
        };

        // Only BaseType itself is checked, so a class that reaches BasePlugin through an
        // intermediate base is matched only if it also implements a listed interface.
        Parts = Assembly.Load("Tvdb").GetTypes()
            .Where(t => t.IsClass && !t.IsAbstract && t.GetInterfaces().Append(t.BaseType!).Any(IsPartType))
            .Select(t => Create(t, services))
            .ToList();

        foreach (var entryPoint in Parts.OfType<IServerEntryPoint>())
        {
            entryPoint.Run();
        }
    }

    /// <summary>
    /// The property initializer runs before the constructor body, so FileSystem is already set when
    /// it goes into the service table.
    /// </summary>
    public IFileSystem FileSystem { get; } = new ManagedFileSystem();

    public List<object> Parts { get; }

    /// <summary>
    /// First throws InvalidOperationException when no part is a T.
    /// </summary>
    public T Part<T>() => Parts.OfType<T>().First();

    private static bool IsPartType(Type type)
    {
        return PartTypes.Contains(type.IsGenericType ? type.GetGenericTypeDefinition() : type);
    }

    private static object Create(Type type, Dictionary<Type, object> services)
    {
        var constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
        // Parts are never added to the table, so a parameter typed as another part, or as any type
        // not listed, throws KeyNotFoundException.
        return constructor.Invoke(constructor.GetParameters().Select(p => services[p.ParameterType]).ToArray());
    }
}
