/*
 * Carries what to do with a removed highlighter's scene records: cancel the removal, delete them,
 * reassign them to another highlighter, or, when none are associated, nothing. The private
 * constructor enforces that at most one option is set, and the four factory methods are the way to
 * build a value.
 */
using System;
using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.Services {
	/// <summary>
	/// Describes what to do to the highlighter's list of scene records during highlighter removal:
	/// Cancel, Delete all, or Reassign the list to another highlighter.
	/// </summary>
	public readonly struct RemovedHighlighterBehavior {
		/// <summary>
		/// Stored inverted so that a default-constructed struct reports Cancel as true.
		/// </summary>
		private readonly bool _doNotCancel;

		/// <summary>
		/// Throws ArgumentException if more than one of cancel, delete and a non-null reassignTo is
		/// given.
		/// </summary>
		private RemovedHighlighterBehavior(bool cancel, bool delete, int? reassignTo, IReadOnlyArray<ISceneRecord> associated) {
			bool reassign = reassignTo != null;
			if (cancel && delete ||
				cancel && reassign ||
				delete && reassign) {
				throw new ArgumentException("Must set at most one of cancel, delete, or reassignTo.");
			}
			_doNotCancel = !cancel;
			Associated = associated;
			DeleteAssociated = delete;
			ReassignAssociatedToHighlighterId = reassignTo;
		}

		public static RemovedHighlighterBehavior FromCancel() {
			return new(true, false, null, ReadOnlyArray<ISceneRecord>.Empty);
		}

		public static RemovedHighlighterBehavior FromNoneAssociated() {
			return new(false, false, null, ReadOnlyArray<ISceneRecord>.Empty);
		}

		public static RemovedHighlighterBehavior FromDeleteAssociated(IReadOnlyArray<ISceneRecord> associated) {
			return new(false, true, null, associated);
		}

		public static RemovedHighlighterBehavior FromReassignAssociated(int highlighterId, IReadOnlyArray<ISceneRecord> associated) {
			return new(false, false, highlighterId, associated);
		}

		public bool Cancel => !_doNotCancel;

		public IReadOnlyArray<ISceneRecord> Associated { get; }

		public bool DeleteAssociated { get; }

		public int? ReassignAssociatedToHighlighterId { get; }
	}
}
