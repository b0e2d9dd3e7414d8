/*
 * Shared helpers. A class uses the ServiceRegisterAs attribute to name extra service types, and
 * AddSingletonWithInterfaces reads those attributes to register one shared instance. A mutex wait
 * is turned into a disposable scope, and there is a null-to-empty sequence helper.
 */
namespace SolvaRio.Extensions;

using System.Reflection;

/// <summary>
/// A class may carry several of these attributes, one per extra service type.
/// </summary>
[AttributeUsage( AttributeTargets.Class, AllowMultiple = true )]
public class ServiceRegisterAsAttribute : Attribute
{
    public ServiceRegisterAsAttribute( Type serviceType )
    {
        this.ServiceType = serviceType;
    }

    public Type ServiceType { get; }
}

public static class EnumerableExtensions
{
    public static IEnumerable<T> EmptyIfNull<T>( this IEnumerable<T>? source ) => source ?? Enumerable.Empty<T>();
}

public static class MutexExtensions
{
    // Захватывает мьютекс, освобождение — Dispose
    public static IDisposable WaitOneHandle( this Mutex mutex )
    {
        try
        {
            // If the previous owner exited without releasing the mutex, WaitOne throws
            // AbandonedMutexException but the caller still owns the mutex. The exception is
            // swallowed, so a releaser is returned as usual.
            mutex.WaitOne();
        }
        catch( AbandonedMutexException ) { }

        return new Releaser( mutex );
    }

    private sealed class Releaser : IDisposable
    {
        private readonly Mutex _mutex;

        public Releaser( Mutex mutex ) => this._mutex = mutex;

        /// <summary>
        /// The mutex must be released by the thread that acquired it, so the releaser must be
        /// disposed on the thread that called WaitOneHandle.
        /// </summary>
        public void Dispose() => this._mutex.ReleaseMutex();
    }
}

public static class ServiceProviderExtensions
{
    public static T CreateInstance<T>( this IServiceProvider serviceProvider, params object[] parameters )
        => ActivatorUtilities.CreateInstance<T>( serviceProvider, parameters );

    // Регистрирует T одним экземпляром и под каждым типом из ServiceRegisterAs
    public static IServiceCollection AddSingletonWithInterfaces<T>( this IServiceCollection services ) where T : class
    {
        services.AddSingleton<T>();
        var serviceTypes = typeof( T ).GetCustomAttributes<ServiceRegisterAsAttribute>().Select( a => a.ServiceType ).ToList();

        foreach( var serviceType in serviceTypes )
            services.AddSingleton( serviceType, static k => k.GetRequiredService<T>() );

        return services;
    }
}
