/*
 * Binds settings classes to configuration sections. Each non-abstract class that implements
 * IOptionsPosition, in the assembly that declares that interface, is registered with
 * services.Configure under the section named by its Position constant.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using selneNo.Domain.Settings;

namespace selneNo.Agent.Extensions;

[ExcludeFromCodeCoverage]
public static class SettingsExtensions
{
    private static void LoadOptions<T>(
        this IServiceCollection services,
        IConfiguration config,
        string sectionName,
        T? type = null
    )
        where T : class
    {
        services.Configure<T>(config.GetSection(sectionName));
    }

    public static void LoadSettings(
        this IServiceCollection services,
        IConfiguration config
    )
    {
        var settingsTypes =
            Assembly.GetAssembly(typeof(IOptionsPosition))
                ?.GetTypes()
                .Where(type =>
                    type is { IsClass: true, IsAbstract: false }
                    && type.GetInterfaces().Any(i => i == typeof(IOptionsPosition))
                )
                .ToList();

        // Only a missing assembly yields null here; an assembly without such classes gives an
        // empty list, and nothing is registered.
        if (settingsTypes == null)
            throw new InvalidOperationException("No settings found.");

        foreach (var settingsType in settingsTypes)
        {
            // Position must be a public const string: GetRawConstantValue throws for a non-literal
            // field, and a missing or non-string field reaches the throw.
            var position =
                (settingsType.GetField("Position")?.GetRawConstantValue() as string)
                ?? throw new InvalidOperationException(
                    $"Type {settingsType.FullName} does not have a public const Position property."
                );

            // An instance, made with a parameterless constructor, is passed as dynamic so that
            // LoadOptions<T> binds at run time with T as the concrete settings type. The instance
            // is used for nothing else.
            dynamic obj = Activator.CreateInstance(settingsType);
            SettingsExtensions.LoadOptions(services, config, position, obj);
        }
    }
}
