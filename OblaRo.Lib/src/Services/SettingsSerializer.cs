/*
 * Provides a single shared JSON serializer instance, registered under its own interface.
 */
using OblaRo.IO;

namespace OblaRo.Services;

public interface ISettingsSerializer : ISerializer
{
}

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(ISettingsSerializer))]
public class SettingsSerializer : JsonSerializer, ISettingsSerializer
{
}
