/*
 * Loads a treatment DTO from the XML file and, if that succeeds, passes it wrapped in a read-only
 * array to TreatmentMediaImport, with this import as the second argument.
 */
using OblaRo.Collections;
using OblaRo.Threading;
using System.Threading.Tasks;

namespace OblaRo.IO.Import;

public class TreatmentXmlImport : XmlImport
{
    public TreatmentXmlImport(string path, IImportContext importContext) : base(path, importContext)
    {
    }

    public override async Task Import(IExecutionStatus status)
    {
        // A failed load ends the import without reporting any progress.
        if (!TryLoad<Dto.TreatmentDto>(out var treatment))
            return;

        await new TreatmentMediaImport(treatment.AsReadOnlyArrayOfWhereNotNull(), this).Import(status);
    }
}
