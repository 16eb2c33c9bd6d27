/*
 * Delimiter choices for registration, where None is 3 and the zero default is Space.
 */
namespace OblaRo.Settings
{
    public enum RegistrationDelimiter
    {
        Space = 0,
        Hyphen = 1,
        Custom = 2,
        None = 3
    }
}
