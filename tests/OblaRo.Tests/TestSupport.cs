using Autofac.Core;
using Autofac.Core.Activators.Delegate;
using Autofac.Core.Lifetime;
using Autofac.Core.Registration;
using Moq;
using OblaRo.Commands;
using OblaRo.IO;
using OblaRo.Services;
using OblaRo.Settings;

namespace OblaRo.Tests;

/// <summary>
/// The settings as a platform part makes them (AppSettings is completed by each platform).
/// </summary>
internal sealed class TestAppSettings(ISettingsSerializer serializer, IOblaRoContext context) : AppSettings(serializer, context)
{
    public override AppSettings CloneEmpty() => new TestAppSettings(Serializer, OblaRoContext);
}

/// <summary>
/// The command manager as a platform part completes it.
/// </summary>
internal sealed class TestCommandManager(Lazy<ICommands> commands, Func<IHotkey> hotkeyFactory, Func<string, IHotkey> stringHotkeyFactory,
    Lazy<ICommandContext> commandContext, Lazy<IOblaRoContext> oblaRoContext)
    : CommandManager(commands, hotkeyFactory, stringHotkeyFactory, commandContext, oblaRoContext);

/// <summary>
/// A mock for each interface nothing registers.
/// </summary>
/// <param name="skipCommands">Whether command interfaces are left unserved.</param>
/// <param name="defaultValue">What the mocks return for members not set up.</param>
internal sealed class PlatformMocks(bool skipCommands, DefaultValue defaultValue = DefaultValue.Empty) : IRegistrationSource
{
    public bool IsAdapterForIndividualComponents => false;

    public IEnumerable<IComponentRegistration> RegistrationsFor(Service service, Func<Service, IEnumerable<Autofac.Core.ServiceRegistration>> registrationAccessor)
    {
        if (service is not TypedService { ServiceType: { IsInterface: true } type } || type.ContainsGenericParameters
            || (skipCommands && typeof(ICommand).IsAssignableFrom(type)) || registrationAccessor(service).Any())
            return [];

        var activator = new DelegateActivator(type, (_, _) =>
        {
            var mock = (Mock)Activator.CreateInstance(typeof(Mock<>).MakeGenericType(type))!;
            // A new mock's DefaultValue is already Empty (Moq's default), so setting it changes nothing then.
            mock.DefaultValue = defaultValue;
            return mock.Object;
        });
        return [new ComponentRegistration(Guid.NewGuid(), activator, new RootScopeLifetime(), InstanceSharing.Shared,
            InstanceOwnership.OwnedByLifetimeScope, [service], new Dictionary<string, object?>())];
    }
}

/// <summary>
/// Waits for background work that tells no one when it ends: polls the condition, for twenty seconds at most (a loaded machine runs the work slower).
/// </summary>
internal static class Poll
{
    public static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 800 && !condition(); i++)
            await Task.Delay(25);
    }
}
