/*
 * Checks how the service registration attribute turns into container registrations: its scope
 * decides whether repeated resolves share one instance, an alias the type does not implement makes
 * the lookup throw, and the core assembly's registrations build into a working container.
 */
using Autofac;
using OblaRo.Collections;
using Xunit;

namespace OblaRo.Tests.Services;

/// <summary>
/// The core's service registration: the attribute's scope and aliases as the container gets them.
/// </summary>
public class ServiceRegistrationTests
{
    public interface IScoped { }

    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IScoped))]
    public class SingleScoped : IScoped { }

    [ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IScoped))]
    public class PerDependencyScoped : IScoped { }

    /// <summary>
    /// Declares IScoped as an alias without implementing it, the case the refusal test needs.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IScoped))]
    public class NotScoped { }

    [Theory]
    [InlineData(typeof(SingleScoped), true)]
    [InlineData(typeof(PerDependencyScoped), false)]
    public void Scope_decides_whether_resolves_share_one_instance(Type type, bool shared)
    {
        Assert.True(ServiceRegistration.TryGetRegistration(type, out var registration));
        var builder = new ContainerBuilder();
        // Only this one registration goes into the builder, so IScoped resolves to the type under
        // test.
        builder.Register(ReadOnlyArray.AsReadOnlyArray(new[] { registration }));
        using var container = builder.Build();

        var first = container.Resolve<IScoped>();
        Assert.IsType(type, first);
        // SingleInstance gives the same object on the second resolve; InstancePerDependency gives
        // a new one.
        Assert.Equal(shared, ReferenceEquals(first, container.Resolve<IScoped>()));
    }

    [Fact]
    public void Alias_the_type_does_not_implement_is_refused()
    {
        // The lookup throws rather than returning false here, and its message names the alias.
        var x = Assert.Throws<Exception>(() => ServiceRegistration.TryGetRegistration(typeof(NotScoped), out _));
        Assert.Contains(nameof(IScoped), x.Message);
    }

    [Fact]
    public void Core_registrations_are_valid_and_build_a_container()
    {
        var core = typeof(ServiceRegistration).Assembly;
        var builder = new ContainerBuilder();
        builder.Register(ReadOnlyArray.AsReadOnlyArray(new[] { core }));
        // The app context comes from the platform part; the services only take it lazily.
        builder.Register<OblaRo.Services.IOblaRoContext>(_ => throw new NotSupportedException());
        using var container = builder.Build();
        // The program's messengers: one app messenger and change messenger per dependent.
        var messenger = container.Resolve<OblaRo.Messaging.IMessenger>();
        // Two resolves give distinct objects, so the messenger is not a single instance.
        Assert.NotSame(messenger, container.Resolve<OblaRo.Messaging.IMessenger>());
        Assert.NotNull(container.Resolve<OblaRo.Messaging.IChangeMessenger>());
    }
}
