/*
 * Item view model for one objection report column, linking a designations column and an objections
 * column, with highlighter options and asynchronous validation.
 */
using System.Threading.Tasks;
using OblaRo.Models;
using OblaRo.Reporting;

namespace OblaRo.ViewModels.Reporting;

public interface IObjectionReportColumnViewModel : IItemViewModel<ObjectionReportColumn>
{
/* Methods */

    Task<bool> Validate();


/* Properties */

    Options<Highlighter> Highlighters { get; }

    DesignationsColumn ObjectedTo { get; set; }
    ObjectionsColumn RespondedTo { get; set; }
}
