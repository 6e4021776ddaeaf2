using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.DependencyInjection;

namespace DrasaVex.DependencyModel;

/// <summary>
/// 按命名空间批量注册服务。
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers every concrete class whose namespace is <paramref name="namespace"/> or lies under it as a
    /// transient of its own type. Types the container cannot build (no public constructor, open generics,
    /// nested or compiler-generated types) are left out.
    /// </summary>
    public static IServiceCollection AddTransientFromNamespace(
        this IServiceCollection services,
        string @namespace,
        params Assembly[] assemblies)
    {
        foreach (var type in assemblies.SelectMany(LoadableTypes).Where(type => IsTransientCandidate(type, @namespace)))
        {
            services.AddTransient(type);
        }

        return services;
    }

    /// <summary>
    /// The types of the assembly that can be loaded here; one whose base assembly is missing is left out
    /// rather than failing the whole scan.
    /// </summary>
    private static IEnumerable<Type> LoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException exception)
        {
            return exception.Types.OfType<Type>();
        }
    }

    /// <summary>
    /// A constructor the container can call: its parameters are all services (no strings or value types).
    /// </summary>
    private static bool IsResolvable(ConstructorInfo constructor) =>
        constructor.GetParameters().All(parameter => !parameter.ParameterType.IsValueType && parameter.ParameterType != typeof(string));

    private static bool IsTransientCandidate(Type type, string @namespace)
    {
        try
        {
            return type.IsClass && !type.IsAbstract && !type.IsNested && !type.IsGenericTypeDefinition &&
                   !type.IsDefined(typeof(CompilerGeneratedAttribute), false) &&
                   type.Namespace is { } typeNamespace &&
                   (typeNamespace == @namespace || typeNamespace.StartsWith(@namespace + ".", StringComparison.Ordinal)) &&
                   type.GetConstructors().Any(IsResolvable);
        }
        catch (FileNotFoundException)
        {
            // The type refers to an assembly this machine does not have (WPF off Windows).
            return false;
        }
    }
}
