    /*
     * Carries one option: DoNotBlankFirst true makes StopPresentingCommand stop without blanking.
     */
    namespace OblaRo.Commands.Presentation;

public class StopPresentingCommandParameter : IStopPresentingCommandParameter
{
    public bool DoNotBlankFirst { get; set; }
}
