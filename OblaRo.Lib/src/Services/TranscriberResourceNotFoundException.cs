/*
 * Carries the TranscriberResource that was not found, with its path, source and size.
 */
using System;

namespace OblaRo.Services {

	public class TranscriberResourceNotFoundException : Exception {

		public TranscriberResourceNotFoundException(TranscriberResource resource) {
			Resource = resource;
		}

		public TranscriberResource Resource { get; }
	}
}
