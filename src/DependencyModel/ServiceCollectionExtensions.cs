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
        foreach (var type in assemblies.SelectMany(assembly => assembly.GetTypes()))
        {
            if (!type.IsClass || type.IsAbstract || type.IsNested || type.IsGenericTypeDefinition ||
                type.IsDefined(typeof(CompilerGeneratedAttribute), false) ||
                type.Namespace is not { } typeNamespace ||
                !(typeNamespace == @namespace || typeNamespace.StartsWith(@namespace + ".", StringComparison.Ordinal)) ||
                !type.GetConstructors().Any(IsResolvable))
            {
                continue;
            }

            services.AddTransient(type);
        }

        return services;
    }

    /// <summary>
    /// A constructor the container can call: its parameters are all services (no strings or value types).
    /// </summary>
    private static bool IsResolvable(ConstructorInfo constructor) =>
        constructor.GetParameters().All(parameter => !parameter.ParameterType.IsValueType && parameter.ParameterType != typeof(string));
}
