/*
 * Parameter for showing the media sidebar: a record selection, a flag for showing all records and
 * optional tree settings.
 */
using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Settings;

namespace OblaRo.Commands;

/******************************************************************************/
public class ShowMediaSidebarViewCommandParameter :
    RecordCommandParameter, IShowMediaSidebarViewCommandParameter
{
    public ShowMediaSidebarViewCommandParameter(IReadOnlyArray<IRecord>? records)
    {
        Records = records;
    }

    /// <summary>
    /// Leaves Records unset; the properties can be set afterwards.
    /// </summary>
    public ShowMediaSidebarViewCommandParameter()
    {
        
    }

    public bool ShowAllRecords { get; set; }
    public MediaTreeSettings? Settings { get; set; }
}
