using Humanizer.Bytes;

namespace OblaRo.Services {

    /// <summary>
    /// A resource needed by a transcriber.
    /// </summary>
    public class TranscriberResource {

		/// <summary>
		/// Initializes a new <see cref="TranscriberResource"/>.
		/// </summary>
		public TranscriberResource(string path, string sourceUri, ByteSize size) {
			Size = size;
			Path = path;
			SourceUri = sourceUri;
		}

		/// <summary>
		/// Where the resource can be downloaded when Path does not exist yet.
		/// </summary>
		public string SourceUri { get; }

		public ByteSize Size { get; }

		/// <summary>
		/// The local path.
		/// </summary>
		public string Path { get; }
	}
}
