/*
 * Carries a title, prompt text and target field alongside the inherited record command parameters.
 */
namespace OblaRo.Commands
{
    public class EditRecordsCommandParameter : RecordCommandParameter, IEditRecordsCommandParameter
    {
        public string Title { get; set; }
        public string Prompt { get; set; }
        public EditRecordCommandField Field { get; set; }
    } 
}
