/*
 * Runs a repair workflow for a case database and reports the outcome through Status, a message
 * log, PercentComplete and a closing dialog. A flag checked and set under SyncLock lets only one
 * run proceed at a time; later calls return at once until the finally block clears it. Health
 * checks and recovery run through DoWithDatabase with callbacks that hook the progress event only
 * for the length of the call. Check progress fills the first half of PercentComplete and recovery
 * progress fills the second half. Record counts taken before and after recovery are compared to
 * report losses per table and overall.
 */
namespace OblaRo.ViewModels.Diagnostics;

using System;
using System.Threading.Tasks;
using Data;
using Humanizer;
using OblaRo.Extensions;
using OblaRo.Collections;
using OblaRo.Threading;

///////////////////////////////////////////////////////////////////////////

[ServiceRegistration(
  ServiceInstanceScope.SingleInstance,
  typeof( IDatabaseFirstAidViewModel ) )]
public class DatabaseFirstAidViewModel : DatabaseToolViewModelBase, IDatabaseFirstAidViewModel
{
  //
  // Constructors
  //

  public DatabaseFirstAidViewModel( IDataContext dataContext, IViewModelContext viewModelContext )
    : base( dataContext, viewModelContext )
  {
    DisplayName = "Database First Aid";
  }

  public async Task RecoverDatabase()
  {
    // The check and the set happen under one lock, so two overlapping calls cannot both start
    // work.
    using( var _ = TimedLocker.Lock( SyncLock ) )
    {
      if( IsWorking )
        return;

      IsWorking = true;
    }

    ResetStatus();
    AddMessageToLog( "Recovering Database..." );
    Status = "Start";

    ICaseDatabase? database = null;
    DatabaseHealthInfo? health = null;

    try
    {
      database = GetCaseDatabase();

      // Partial health check first to determine if database needs recovering
      health = await DoWithDatabase( database, DbCheckPartial );
      // A passing partial check still leads to an upgrade and a full check, and only a passing
      // full check ends the run with the healthy dialog. Every other path goes on to recovery.
      if( health.IsOk )
      {
        try
        {
          // If the upgrade throws, the catch below records the damage and recovery follows. In
          // that case health still holds the partial-check result.
          database.Upgrade( DataContext, ExecutionStatus.None );

          // We still need to check because the database might be internally corrupt
          health = await DoWithDatabase( database, DbCheckFull );

          if( health.IsOk )
          {
            PercentComplete = 1;
            await ShowDatabaseHealthy();
            return;
          }
        }
        catch( Exception )
        {
          // Database might be corrupt, which prevented upgrade
          Status = "Database is damaged.";
        }
      }
      else
      {
        // Full health check first to see how bad it is
        health = await DoWithDatabase( database, DbCheckFull );
      }

      // Attempt recovery
      var success = await DoWithDatabase( database, DbRecoveryInternal );

      // Check full health again to see how it went
      var postRecoveryHealth = await DoWithDatabase( database, DbCheckFull );
      // Recover returning without an exception is not enough: the full check afterwards must also
      // pass for the run to count as a success.
      if( !postRecoveryHealth.IsOk )
        success = false;

      PercentComplete = 1;

      if( !success )
      {
        await ShowRecoveryFailed();
        return;
      }

      // Check to see if all data was restored in each table, or e.g. just one page was reset
      var hasPreRecoveryRecordCount = health.TryGetTotalRecordCount( out var preRecoveryRecordCount );
      var hasPostRecoveryRecordCount = postRecoveryHealth.TryGetTotalRecordCount( out var postRecoveryRecordCount );
      // Equal totals end the run with only a status message and no dialog.
      if(    hasPreRecoveryRecordCount
          && hasPostRecoveryRecordCount
          && ( preRecoveryRecordCount == postRecoveryRecordCount ) )
      {
        Status = "The case database file was fully recovered. No data was lost.";
        return;
      }

      // Not a complete success, so determine how much data was lost
      var deltas = postRecoveryHealth.GetRecordCountDeltas( health );

      // Example: 1000 records before and 950 after gives 0.95, so a loss of 0.05. With 997 after,
      // 0.003 becomes 0.3 percent, and Math.Ceiling rounds it up to 0.01. The loss is always
      // rounded up to a whole percent.
      var sizeEstimateOfLossPercent = postRecoveryRecordCount / (double)preRecoveryRecordCount;
      float? percentLoss = (float)( Math.Ceiling( ( 1.0 - sizeEstimateOfLossPercent ) * 100.0 ) / 100.0 );

      foreach( var kvp in deltas )
      {
        // A delta of zero or more means the table has at least as many records as it did before
        // recovery.
        if( kvp.Value.HasValue && kvp.Value.Value >= 0 )
        {
          AddMessageToLog( $"{kvp.Key} table was fully recovered." );
          continue;
        }

        // A negative delta smaller in size than the old count means partial loss. For example, an
        // old count of 200 and a delta of -30 logs "30 records were lost, out of 200".
        if(    health.TryGetRecordCount( kvp.Key, out var oldCount )
            && kvp.Value.HasValue && kvp.Value.Value > -oldCount )
        {
          var quantity = "record".ToQuantity( -( kvp.Value.Value ) );
          AddMessageToLog( $"{kvp.Key} table was partially recovered: {quantity} were lost, out of {oldCount}." );

          continue;
        }
        
        AddMessageToLog( $"{kvp.Key} table has lost an unknown number of records." );
        // When any table's loss cannot be measured, the overall estimate is dropped and the dialog
        // reports an unknown amount.
        percentLoss = null;
      }

      await ShowRecoveredWithLoss( percentLoss );
    }
    catch( OperationCanceledException )
    {
      // A cancellation resets the status and fills the progress bar, and shows no dialog.
      Status = "Idle";
      AddMessageToLog( "The recovery was cancelled." );
      PercentComplete = 1;
    }
    catch( InvalidOperationException )
    {
      // An InvalidOperationException is reported as a failure to load the database file.
      Status = "Unable to load the database. Be sure the path is set to a valid case database file.";
      AddMessageToLog( "Unable to load the database." );
    }
    catch( Exception ex )
    {
      Status = ex.Message;
    }
    finally
    {
      using( TimedLocker.Lock( SyncLock ) )
      {
        IsWorking = false;
      }
    }
  }

  //
  // Private Methods
  //

  private async Task ShowDatabaseHealthy()
  {
    var dialog = NavigationService.CreateMessageDialog();
    var message = "The selected case database file is healthy." + Str.Nl2 +
                  "Database First Aid is not needed.";

    dialog.Configure( message, "Database First Aid" );
    dialog.Icon = MessageBoxIcon.Info;

    await dialog.ShowDialog();
  }

  private async Task ShowRecoveryFailed()
  {
    Status = "Database First Aid failed.";

    var dialog = NavigationService.CreateMessageDialog();
    var message = "The selected case database file could not be recovered." + Str.Nl2 +
                  "Restore from a recent backup if possible.";

    dialog.Configure( message, "Database First Aid" );
    dialog.Icon = MessageBoxIcon.Warning;

    await dialog.ShowDialog();
  }

  private async Task ShowRecoveredWithLoss( float? percentLoss )
  {
    var dialog = NavigationService.CreateMessageDialog();
    var riskEstimate = "an unknown amount of";
    if( percentLoss.HasValue )
    {
      // Values below 0.01 read "less than 1%". Other values use P2 format, so 0.05 shows as
      // "5.00%" in an invariant-like culture.
      if( percentLoss < 0.01 )
        riskEstimate = "less than 1%";
      else
        riskEstimate = $"{percentLoss:P2}";
    }

    Status = $"Database First Aid completed with {riskEstimate} data loss.";

    // The dialog text starts with the Status string that was just set.
    var message = Status + Str.Nl2 +
                  "The damaged database file has been renamed, and the recovered database was saved in its place with the original file name."
                  + Str.Nl2 +
                  "Because it is impossible to know exactly what data was lost, you should restore from a recent database backup if you have one.";

    dialog.Configure( message, "Database First Aid" );
    dialog.Icon = MessageBoxIcon.Warning;

    await dialog.ShowDialog();
  }

  protected bool DbRecoveryInternal( ICaseDatabase db, IExecutionStatus status )
  {
    try
    {
      // The handler is attached only for this call and detached in finally, so later runs on the
      // same status object do not stack handlers.
      status.Progress += HandleRecoverProgress;
      Status = "Recovering database";

      db.Recover( status );
      return true;
    }
    catch( OperationCanceledException )
    {
      // Cancellation is rethrown so RecoverDatabase can handle it. Any other exception is logged
      // and returned as false, which counts as a failed recovery.
      throw;
    }
    catch( Exception ex )
    {
      AddMessageToLog( ex.Message );
      return false;
    }
    finally
    {
      status.Progress -= HandleRecoverProgress;
    }
  }

  protected DatabaseHealthInfo DbCheckPartial( ICaseDatabase db, IExecutionStatus status )
  {
    // The IntegrityCheck level serves as the quick first test that decides whether recovery is
    // needed.
    return DbCheckInternal( db, DatabaseHealthCheckLevel.IntegrityCheck, status );
  }

  protected DatabaseHealthInfo DbCheckFull( ICaseDatabase db, IExecutionStatus status )
  {
    // The RecordCounts level is the one whose results feed the record-count comparison after
    // recovery.
    return DbCheckInternal( db, DatabaseHealthCheckLevel.RecordCounts, status );
  }

  protected DatabaseHealthInfo DbCheckInternal( ICaseDatabase db, DatabaseHealthCheckLevel level, IExecutionStatus status )
  {
    try
    {
      status.Progress += HandleCheckProgress;
      Status = "Checking database";

      var health = db.CheckHealth( level, silent: false, status );
      Status = health.IsOk ? "Database is healthy." : "Database is damaged.";

      return health;
    }
    catch( DatabaseCorruptException ex )
    {
      Status = "Database is damaged.";
      // A corruption exception becomes an unhealthy result with no table entries and the exception
      // message as its only message. Record counts are therefore unavailable from this result.
      return new DatabaseHealthInfo( level, ReadOnlyArray<DatabaseTableHealthInfo>.Empty, false, false, ex.Message.AsReadOnlyArrayOf() );
    }
    finally
    {
      status.Progress -= HandleCheckProgress;
    }
  }

  protected override void ResetStatus()
  {
    base.ResetStatus();
  }

  private void HandleRecoverProgress( object? sender, EventArgs e )
  {
    var status = (IExecutionStatus)sender.AssertNonNull();

    if( status.CancellationToken.IsCancellationRequested )
      return;

    // Messages equal to LastMessage or blank are skipped, so repeated progress events do not flood
    // the log.
    if( status.Message != LastMessage && !String.IsNullOrWhiteSpace( status.Message ) )
      AddMessageToLog( status.Message );

    // Recovery maps onto the upper half of the bar. For example, 0.4 reported by the status gives
    // 0.5 + 0.2 = 0.7.
    PercentComplete = 0.5f + ( status.PercentComplete / 2.0f );
  }

  private void HandleCheckProgress( object? sender, EventArgs e )
  {
    var status = (IExecutionStatus)sender.AssertNonNull();

    if( status.CancellationToken.IsCancellationRequested )
      return;

    if( status.Message != LastMessage && !String.IsNullOrWhiteSpace( status.Message ) )
      AddMessageToLog( status.Message );

    // Checks map onto the lower half of the bar. For example, 0.4 reported by the status gives
    // 0.2.
    PercentComplete = status.PercentComplete / 2.0f;
  }
}
