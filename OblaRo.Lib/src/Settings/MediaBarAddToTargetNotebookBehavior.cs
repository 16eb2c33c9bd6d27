/*
 * What the media bar does after adding to the target notebook, with Nothing as 0.
 */
namespace OblaRo.Settings
{
    public enum MediaBarAddToTargetNotebookBehavior
    {
        Nothing = 0,
        ScrollToManuallyAddedItems = 1,
        ScrollToManuallyAddedItemsIfNotPresenting = 2
    }
}
