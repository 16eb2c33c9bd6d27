/*
 * Checks signatures over any number of file paths and yields a single bool.
 */
namespace OblaRo.Services
{
    public interface ISignatureValidator
    {
        bool Validate(params string[] paths);
    }
}
