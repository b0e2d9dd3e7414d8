/*
 * Extension methods that register the licensing services on a generic host builder.
 * ConfigureLicensing adds an optional shared settings JSON file from the common application data
 * folder. It registers the time provider, the renew and license clients, the license service and
 * the default key store. It then hands the caller's callback a LicensingConfiguration wrapping the
 * same builder, on which the storage and controller methods append further registrations.
 */
namespace SolvaRio.Licensing.AppServices;

using SolvaRio.Licensing.AppServices.Client;
using SolvaRio.Licensing.Parser;

using Microsoft.Extensions.DependencyInjection.Extensions;

using static System.Environment;

public static class ListExtensions
{
    /// <summary>
    /// Turns an empty list into null: count 0 gives null, count 2 gives the same list.
    /// </summary>
    public static List<T>? NullIfEmpty<T>( this List<T> list ) => list.Count > 0 ? list : null;
}

public static class StartupExtensions
{
    public static IHostBuilder ConfigureTimeProvider(
        this IHostBuilder builder )
    {
        builder.ConfigureServices(
            ( HostBuilderContext hbc, IServiceCollection s ) =>
            {
                // TryAdd keeps any ITimeProvider registered earlier, so calling this twice adds no
                // second provider.
                s.TryAddSingleton<ITimeProvider, TimeProvider>();
            } );

        return builder;
    }

    public static IHostBuilder ConfigureLicensing(
        this IHostBuilder builder,
        Action<LicensingConfiguration> configure )
    {
        var commonAppSettingsPath = Path.Combine( GetFolderPath( SpecialFolder.CommonApplicationData ), "DalviVia.net", "licensingSettings.json" );

        builder.ConfigureAppConfiguration( (hbc, cb) =>
        {
            // Optional, so a missing file is ignored rather than failing startup.
            cb.AddJsonFile( commonAppSettingsPath, optional: true );
        } );

        builder
            .ConfigureTimeProvider()
            .ConfigureServices(
                static ( HostBuilderContext hbc, IServiceCollection s ) =>
                {
                    s.AddSingleton<ILicenseRenewClient, LicenseRenewClient>();
                    s.AddSingleton<ILicenseClient, LicenseClient>();
                    s.Configure<LicenseClientOptions>( hbc.Configuration.GetSection( "LicenseClientOptions" ) );

                    s.AddSingleton<ILicenseService, LicenseService>();
                    // The key store comes from KeyStore.Default rather than being constructed by
                    // the container.
                    s.AddSingleton<IKeyStore>( static ( IServiceProvider k ) => KeyStore.Default );
                } );

        var configuration = new LicensingConfiguration( builder );

        // Runs after the core registrations above, so registrations added by the callback come
        // later in the builder's order.
        configure( configuration );

        return builder;
    }

    public static LicensingConfiguration AddFileStorage( this LicensingConfiguration configuration )
    {
        configuration.HostBuilder.ConfigureServices(
            static ( HostBuilderContext hbc, IServiceCollection s ) =>
            {
                s
                .AddSingletonWithInterfaces<LicenseFileStorage>()
                .Configure<LicenseFileStorageOptions>( hbc.Configuration.GetSection( "LicenseStorage" ) );
            } );

        return configuration;
    }

    public static LicensingConfiguration AddMemoryStorage( this LicensingConfiguration configuration )
    {
        configuration.HostBuilder.ConfigureServices(
            static ( HostBuilderContext hbc, IServiceCollection s ) =>
            {
                s.AddSingleton<ILicenseStorage, LicenseMemoryStorage>();
                // Binds the same LicenseStorage section as file storage but as a list of options,
                // so the section's shape depends on which storage is chosen.
                s.Configure<List<LicenseMemoryStorageOptions>>( hbc.Configuration.GetSection( "LicenseStorage" ) );
            } );

        return configuration;
    }

    public static LicensingConfiguration AddLicensedHostController(
        this LicensingConfiguration configuration,
        ProductInstanceDescriptor descriptor,
        Func<IKey, IHostBuilder> hostBuilder,
        Func<IHost, Task>? hostInitAction = null )
    {
        configuration.HostBuilder.ConfigureServices(
            ( HostBuilderContext hbc, IServiceCollection s ) =>
            {
                // The factory builds the controller through the provider and initializes it with
                // the captured descriptor, host builder factory and optional init action.
                s.AddHostedService<LicensedHostController>( a => a.CreateInstance<LicensedHostController>().Init( descriptor, hostBuilder, hostInitAction ) );
            } );

        return configuration;
    }
}
