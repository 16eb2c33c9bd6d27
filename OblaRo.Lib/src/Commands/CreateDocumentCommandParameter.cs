	using OblaRo.Models;

namespace OblaRo.Commands;

	/// <summary>
	///  Request to Create Document for given Media Records
	/// </summary>
	public class CreateDocumentCommandParameter : RecordCommandParameter, ICreateDocumentCommandParameter {
	}
