using NorteRel.Imaging.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace NorteRel.Imaging.Providers.SkiaSharp;

/// <summary>
/// Provides extension methods for registering the SkiaSharp image processing provider
/// with the <see cref="IServiceCollection"/>.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the SkiaSharp <see cref="IImageProcessor"/> provider in the service collection.
    /// </summary>
    /// <param name="services">The service collection to register the provider in.</param>
    /// <returns>The same service collection, for chaining.</returns>
    public static IServiceCollection AddSkiaSharpImageProcessor(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // TryAdd keeps any earlier registration, so repeated calls add nothing.
        services.TryAddSingleton<SkiaSharpImageProcessor>();
        // Forwards to the concrete registration so both service types resolve to one shared
        // instance, not two separate singletons.
        services.TryAddSingleton<IImageProcessor>(sp => sp.GetRequiredService<SkiaSharpImageProcessor>());

        return services;
    }
}
