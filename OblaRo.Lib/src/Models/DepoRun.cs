/*
 * A script type whose scene children may carry an attachment only when that media record is a
 * Designation.
 */
using System.Diagnostics.CodeAnalysis;
using OblaRo.Data;

namespace OblaRo.Models
{
    public class DepoRun : ScriptBase<DepoRun, DepoRunScene>
    {
        public override bool CanChildHaveAttachment(IMediaRecord record)
        {
            return record is Designation;
        }
    }
}
