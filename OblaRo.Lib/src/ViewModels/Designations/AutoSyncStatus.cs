/*
 * States that an auto-sync view model reports through its Status property.
 */
namespace OblaRo.ViewModels.Designations;

public enum AutoSyncStatus
{
    Unavailable,
    ReadyForActivation,
    Activated,
    Queued,
    Syncing,
    Cancelling
}
