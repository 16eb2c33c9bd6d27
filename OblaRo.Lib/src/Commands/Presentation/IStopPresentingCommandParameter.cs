namespace OblaRo.Commands.Presentation;

//--------------------------------------------------------------------------------------------------------------------------
/// <summary>
///   Represents the parameter used by the <see cref="IStopPresentingCommand"/>.</para>
/// </summary>

public interface IStopPresentingCommandParameter
{
    /// <summary>
    ///   Gets a value indicating whether <see cref="IPaneView"/>s should revert to their previous state rather than
    ///   being blanked beforehand.</para>
    /// </summary>
    ///  <remarks>
    ///   <para>
    ///   Revert is different from Stop in that it will restore the pane to what was showing before presentation was
    ///   started. Example: publishing while editing a treatment will cause a warning prompt to be displayed. If the
    ///   user selects Revert to cancel publishing, this parameter should be set so the pane is restored to its
    ///   previous state.</para>
    ///  </remarks>

    bool DoNotBlankFirst { get; }
}
