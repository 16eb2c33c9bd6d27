using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.IO;
using OblaRo.Models;
using IRepositoryReadContext = OblaRo.Services.IRepositoryReadContext;

namespace OblaRo.Dto
{
	/// <summary>
	/// Root element of a transcript file; the XML can hold several deposition elements, but both
	/// CopyTo overloads use only the first and both Create methods write exactly one.
	/// </summary>
	[XmlRoot("oblaRo")]
	public class TranscriptDto : RootDto<Deposition>
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public TranscriptDto() : base(null)
		{ }

		/// <summary>
		/// Copies properties from the sing deposition in the collection
		/// </summary>
		public override void CopyTo(Deposition destination, bool deepCopy = false)
		{
			// A file with no deposition elements leaves Depositions null; the destination is then
			// left unchanged rather than an error being raised.
			if (Depositions == null)
				return;
			Depositions.FirstOrDefault()?.CopyTo(destination, deepCopy);
		}

		/// <summary>
		/// Copies properties from the sing deposition in the collection
		/// </summary>
		public void CopyTo(Transcript destination, bool sortByPageLine)
		{
			if (Depositions == null)
				return;
			Depositions.FirstOrDefault()?.CopyTo(destination, sortByPageLine);
		}

		/// <summary>
		/// Create from Deposition
		/// </summary>
		public static async Task<TranscriptDto> Create(Deposition source, IRepositoryReadContext repo, IFileManager fileManager)
		{
			var output = new TranscriptDto();

			// The async overload builds its single deposition from the repository, while the other
			// overload works from segments already loaded, with no await.
			output.Depositions = new []
			{
				await DepositionDto.Create(source, repo, fileManager)
			};

			return output;
		}

		/// <summary>
		/// Create from Deposition
		/// </summary>
		public static TranscriptDto Create(Deposition source, IReadOnlyArray<DepositionSegment> segments, IFileManager fileManager)
		{
			var output = new TranscriptDto();

			output.Depositions = new[]
			{
				DepositionDto.Create(source, segments, fileManager)
			};

			return output;
		}

		/// <summary>
		/// Sing transcript 
		/// </summary>
		[XmlElement("deposition")]
		public DepositionDto[] Depositions { get; set; }
	}
}
