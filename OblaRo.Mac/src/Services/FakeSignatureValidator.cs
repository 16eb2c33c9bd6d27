using OblaRo.Media;

namespace OblaRo.Services
{
    /// <summary>
    /// Provide a fake validator for when we need to bypass signature verify
    /// without having to change the code up much
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.PerScope, typeof(ISignatureValidator))]
    public class FakeSignatureValidator : ISignatureValidator
    {
        /// <summary>
        /// Returns true for any paths, including none, so every validation passes.
        /// </summary>
        public bool Validate(params string[] paths)
        {
            return true;
        } //  Validate (paths)
    } //  class FakeSignatureValidator
}
