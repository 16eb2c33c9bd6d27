/*
 * Clipboard serializer registered as one shared instance, with all of its behaviour inherited from
 * JsonSerializer.
 */
using Autofac;
using OblaRo.IO;
using OblaRo.IO.Formats;

namespace OblaRo.Services;

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IClipboardSerializer))]
public class ClipboardSerializer : JsonSerializer, IClipboardSerializer
{
}
