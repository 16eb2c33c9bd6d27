namespace OblaRo.ViewModels.Diagnostics;

/// <summary>
/// The database tool that makes, checks, restores and deletes backups of the case database.
/// </summary>
public interface IDatabaseBackupViewModel : IDatabaseToolViewModel
{
}
