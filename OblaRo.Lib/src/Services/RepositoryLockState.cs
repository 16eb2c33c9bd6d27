/*
 * Internal four-state lifecycle for a repository lock, covering the idle, acquiring, held and
 * releasing phases.
 */
namespace OblaRo.Services;

internal enum RepositoryLockState
{
    None,
    Acquiring,
    Acquired,
    Releasing
}
