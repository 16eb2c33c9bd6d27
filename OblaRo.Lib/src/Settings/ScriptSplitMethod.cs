/*
 * Script split choices, where Default is 0, the value an unset field holds.
 */
namespace OblaRo.Settings
{
    public enum ScriptSplitMethod
    {
        Default = 0,
        SplitAll = 1,
        SplitOnAutoAdvance = 2
    }
}
