/*
 * Lightweight job description: a name, the records to print and the owning print context. A new
 * instance is made per dependency. A null record list is replaced with an empty one, so Records is
 * never null.
 */
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Printing;

namespace OblaRo.Printing;

[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IPrintJob))]
public class PrintJob: IPrintJob
{
    #region Constructors

    public PrintJob(string name, IReadOnlyList<IMediaRecord> records, IPrintContext printContext)
    {
        Name = name;
        Records = records ?? ReadOnlyArray<IMediaRecord>.Empty;
        PrintContext = printContext;
    }

    #endregion Constructors

    #region Properties

    public string Name { get; init; }

    public IReadOnlyList<IMediaRecord> Records { get; init; }

    public IPrintContext PrintContext { get; init; }
    #endregion Properties
}
