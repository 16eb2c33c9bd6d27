namespace OblaRo.Models {
    /// <summary>
    /// This has the same two choices as DepoRunSplitMethod in Settings.
    /// </summary>
    public enum DepoRunSplitMode {
        All,        // Start a Depo Run at indices defined by a fixed line count interval from the start of the previous
        AutoAdvance // Start a Depo Run at indices defined by designation line numbers without a manual split
    }
}
