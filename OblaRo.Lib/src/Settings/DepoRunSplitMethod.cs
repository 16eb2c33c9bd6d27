/*
 * Split methods that parallel the All and AutoAdvance members of DepoRunSplitMode under other
 * names.
 */
namespace OblaRo.Settings {
    public enum DepoRunSplitMethod {
        SplitAll,
        SplitOnAutoAdvance
    }
}
