using OblaRo.Models;

namespace OblaRo.Commands.Presentation;

//--------------------------------------------------------------------------------------------------------------------------
/// <summary>
///   Represents the parameter used by the <see cref="IPublishCommand"/>.</para>
/// </summary>

public interface IPublishCommandParameter : IRecordCommandParameter, IHasRecords
{
    /// <summary>
    ///   Gets a value indicating whether <see cref="IPaneView.IsFull"/> should be set on the active pane when there is
    ///   only one pane.</para>
    /// </summary>
    ///  <remarks>
    ///   <para>
    ///   Use this option when there is currently only one pane and an L2 record is not provided.</para>
    ///  </remarks>

    bool PublishSinglePaneAsFull { get; }

    /// <summary>
    ///   Gets a value indicating whether <see cref="IPaneView"/>s will be blanked if they do not have the provided
    ///   record in their media queue.</para>
    ///   <para>
    ///   Use this option when searching the <see cref="IPaneView"/> queues for the <see cref="IRecord"/> by
    ///   database primary key.</para>
    /// </summary>

    bool FindRecordsIfNone { get; }
}
