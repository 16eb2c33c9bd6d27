using OblaRo.Data;
using OblaRo.Models;
using OblaRo.Threading;
using System.Linq;
using System.Threading.Tasks;

namespace OblaRo.IO.Import
{
    /// <summary>
    /// Imports the transcripts of a CMS file: a database of content objects (<see cref="CmsObject"/>)
    /// in a tree, where each deposition object holds a transcript object whose data is the text
    /// of an ASCII transcript. Each transcript text is imported as a text transcript named after
    /// its deposition.
    /// </summary>
    public class TranscriptsCmsImport : MdbImport
    {
        /// <summary>
        /// The table of content objects.
        /// </summary>
        private const string ObjectsTableName = "Objects";

        public TranscriptsCmsImport(string path, IImportContext importContext) : base(path, importContext)
        {
        }

        public override async Task Import(IExecutionStatus status)
        {
            var objectSource = ImportContext.Repository.CreateRecordSource<CmsObject>(ObjectsTableName);
            var db = objectSource.DataContext.GetDatabase(Path);

            CmsObject[] objects;
            using (var transaction = db.BeginTransaction(DatabaseAccess.ReadOnly))
            {
                objects = db.SelectRecords(transaction, objectSource, token: status.CancellationToken).ToArray();
            }

            var depositions = objects.Where(o => o.ObDataType == CmsDataType.Deposition).ToArray();
            if (depositions.Length == 0)
            {
                throw new ImportException("No deposition was found.", this);
            }

            using var temp = new TempFolder("cms", FileManager);
            var each = 1f / depositions.Length;

            for (var i = 0; i < depositions.Length; i++)
            {
                status.ThrowIfCancellationRequested();

                var deposition = depositions[i];
                var transcript = objects.FirstOrDefault(o => o.ObParentRefId == deposition.ObRefId && o.ObDataType == CmsDataType.Transcript);
                if (transcript?.ObData is not { Length: > 0 } data)
                {
                    status.Exceptions.Add(new ImportException($"No transcript was found for {deposition.ObDescription}.", this));
                    continue;
                }

                var name = PathHelper.SanitizeFilename(string.IsNullOrWhiteSpace(deposition.ObDescription) ? Filename : deposition.ObDescription);
                var textPath = System.IO.Path.Combine(temp.Path, name + ".txt");
                System.IO.File.WriteAllBytes(textPath, data);

                await new TranscriptsTextImport(textPath, ImportContext).Import(status.ToRange(i * each, (i + 1) * each));
            }
        }
    }
}
