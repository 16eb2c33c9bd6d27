using Autofac;

namespace OblaRo.IO
{
    /// <summary>
    /// A serializer implementation that serializes data as Xml.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.SingleInstance, new[] { typeof(IAnnotationSerializer) })]
    public class AnnotationSerializer : XmlSerializer, IAnnotationSerializer
    {
        /// <inheritdoc />
        public override string GetRootName() => "OblaRoMediaTreatment";
    }
}
