/*
 * Extends the record command parameter with a nullable starting ID that defaults to 1.
 */
using OblaRo.Data;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Services;

namespace OblaRo.Commands;
public class RenumberIdsCommandParameter : RecordCommandParameter, IRenumberIdsCommandParameter
{
    public int? StartingId { get; set; } = 1;
}
