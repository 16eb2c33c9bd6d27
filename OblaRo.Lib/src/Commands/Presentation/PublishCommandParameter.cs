/*
 * Record command parameter with two publish switches, both false unless set.
 */
namespace OblaRo.Commands.Presentation;

public class PublishCommandParameter : RecordCommandParameter, IPublishCommandParameter
{
    public bool PublishSinglePaneAsFull { get; set; }

    public bool FindRecordsIfNone { get; set; }
}
