/*
 * Resolves a search query or lists of media IDs or Bates numbers into media records across four
 * levels, each reached through its own finder delegate. Find trims the query and runs
 * FindInternal, which tries media ID, then name, then Bates number, stopping as soon as the
 * options report that the maximum is reached. Results gather in the ExactMatches and
 * PartialMatches collections of the FindMediaOptions passed down, and each step counts its own
 * remaining capacity from it. The media ID search walks down the levels, using the AutoIds of each
 * level's matches to restrict the query for the next level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Comparers;
using OblaRo.Extensions;
using OblaRo.Models;

namespace OblaRo.Data
{
	/// <summary>
	/// Defines a media finder.
	/// </summary>
	public class MediaFinder : IMediaFinder
	{
		/// <summary>
		/// Creates a new instance of this class.
		/// </summary>
		/// <param name="l1MediaFinder">A <see cref="RecordFinderSource{TRecord}" /> that returns <see cref="IL1Media" /> objects.</param>
		/// <param name="l2MediaFinder">A <see cref="RecordFinderSource{TRecord}" /> that returns <see cref="IL2Media" /> objects.</param>
		/// <param name="l3MediaFinder">A <see cref="RecordFinderSource{TRecord}" /> that returns <see cref="IL3Media" /> objects.</param>
		/// <param name="l4MediaFinder">A <see cref="RecordFinderSource{TRecord}" /> that returns <see cref="IL4Media" /> objects.</param>
		public MediaFinder(RecordFinderSource<IL1Media> l1MediaFinder, RecordFinderSource<IL2Media> l2MediaFinder, RecordFinderSource<IL3Media> l3MediaFinder, RecordFinderSource<IL4Media> l4MediaFinder)
		{
			// Each search method tests these delegates for null and skips a level whose finder is
			// absent.
			L1MediaFinder = l1MediaFinder;
			L2MediaFinder = l2MediaFinder;
			L3MediaFinder = l3MediaFinder;
			L4MediaFinder = l4MediaFinder;
		}

		#region IMediaFinder Members

		/// <inheritdoc />
		public async Task<IReadOnlyArray<IMediaRecord>> Find(string query, IFindMediaOptions? options = null, CancellationToken token = default)
		{
			// A blank query runs no search and returns the exact matches the caller already holds,
			// or an empty array when no options were given.
			if (String.IsNullOrWhiteSpace(query))
				return options?.ExactMatches.ReadOnly ?? ReadOnlyArray<IMediaRecord>.Empty;

			// The first pass clears PartialMatches, so every find method uses its exact filter and
			// every hit lands in ExactMatches before any partial search can take capacity.
			FindMediaOptions opts = new FindMediaOptions(options) { PartialMatches = null };

			query = query.Trim();
			await FindInternal(query, opts, token);

			// The second pass runs only when capacity is left and the caller supplied a
			// PartialMatches collection; contains filters are then used, and hits that do not
			// equal the query go into the caller's PartialMatches collection, while only
			// ExactMatches is returned.
			if (!opts.IsMaxReached && options?.PartialMatches != null)
			{
				opts.PartialMatches = options.PartialMatches;
				await FindInternal(query, opts, token);
			}

			return opts.ExactMatches.ReadOnly;
		}

		/// <summary>
		/// Searches for media using the specified query and options.
		/// </summary>
		/// <param name="query">The search query, which may include media IDs, names, or other identifiers to locate matching media.</param>
		/// <param name="options">The options used to configure the search behavior and match criteria.</param>
		/// <param name="token">The cancellation token used to cancel the search operation, if necessary.</param>
		protected async Task FindInternal(string query, FindMediaOptions options, CancellationToken token)
		{
			// The order sets priority: ID hits take capacity first, then name hits, then Bates
			// number hits.
			await FindByMediaId(query, options, token);
			if (options.IsMaxReached)
				return;

			await FindByName(query, options, token);
			if (options.IsMaxReached)
				return;

			await FindByBatesNumber(query, options, token);
		}

		#region Find By MediaId

		/// <inheritdoc />
		public async Task<IReadOnlyArray<IMediaRecord>> FindByMediaId(IReadOnlyArray<MediaId> mediaIds, IFindMediaOptions? options = null, CancellationToken token = default)
		{
			if (mediaIds.Count == 0)
				return options?.ExactMatches.ReadOnly ?? ReadOnlyArray<IMediaRecord>.Empty;

			FindMediaOptions opts = new FindMediaOptions(options);
			// Capacity is read once here; the local counter drops only when an add or insert
			// reports success.
			int remaining = opts.RemainingMatchCapacity;

			// All level-1 IDs are resolved in one query, while level-2 and deeper IDs are resolved
			// one at a time through the string overload; IDs with a level below 1 fall into
			// neither list.
			IReadOnlyArray<MediaId> L1Ids = mediaIds.Where(m => m.Level == 1).ToReadOnly();
			IReadOnlyArray<MediaId> otherBarcodes = mediaIds.Where(m => m.Level >= 2).ToReadOnly();

			if (L1MediaFinder != null && L1Ids.Count > 0)
			{
				// Every L1 condition is ANDed with a media-type filter over all media types; in
				// partial mode the barcode condition is an OR of one contains filter per ID,
				// otherwise a single In filter over all IDs.
				RecordFilterList filter = new RecordFilterList(RecordFilterCombineMethod.And, new MediaTypeInFilter(MediaRecord.AllMediaTypes));
				if (opts.PartialMatches != null)
				{
					RecordFilterList anyL1Barcode = new RecordFilterList(RecordFilterCombineMethod.Or);
					anyL1Barcode.AddRange(L1Ids.Select(b => new L1BarcodeContainsFilter(b.ToString())));
					filter.Add(anyL1Barcode);
				}
				else
					filter.Add(new L1BarcodeInFilter(L1Ids.ToArray()));

				// The caller's range filter is placed first in the AND list, so the combined
				// filter also satisfies the caller's restriction.
				if (opts.Range?.HasFilter ?? false)
					filter.Insert(0, opts.Range.Filter);

				// The finder receives the range from Clone(false) on the caller's range, or a new
				// range, with its filter replaced by the combined one.
				RecordRange range = opts.Range?.Clone(false) ?? new RecordRange();
				range.Filter = filter;

				IReadOnlyArray<IL1Media> matches = await L1MediaFinder(range);
				if (opts.PartialMatches != null)
				{
					foreach (IL1Media match in matches)
					{
						token.ThrowIfCancellationRequested();
						if (remaining == 0)
							break;

						// In partial mode a match whose MediaId equals a requested ID under
						// MediaIdComparer is exact, and any other match is partial. Inserting at
						// index 0 places each later exact match ahead of the earlier ones.
						if (opts.PartialMatches != null && !ReadOnlyArray.Contains(mediaIds, match.MediaId, MediaIdComparer.Default))
						{
							if (opts.PartialMatches.TryAdd(match))
								remaining--;
						}
						else if (opts.ExactMatches.TryInsert(0, match))
						{
							remaining--;
						}
					}
				}
				else
				{
					// In exact mode at most the remaining capacity is taken; for example, with 3
					// slots left and 5 matches, 3 are inserted as a block at the front, remaining
					// becomes 0 and the method returns before the child IDs.
					IReadOnlyArray<IL1Media> exactMatches = matches.Take(remaining).ToReadOnly();
					opts.ExactMatches.InsertRange(0, exactMatches);
					remaining -= exactMatches.Count;
				}
			}

			token.ThrowIfCancellationRequested();
			if (remaining == 0)
				return opts.ExactMatches.ReadOnly;

			// Each child-level ID reuses the same options, so its matches accumulate with the L1
			// results and the capacity check stays shared.
			foreach (MediaId otherBarcode in otherBarcodes)
			{
				await FindByMediaId(otherBarcode.ToString(), opts, token);
				if (opts.IsMaxReached)
					break;
			}

			return opts.ExactMatches.ReadOnly;
		}

		/// <inheritdoc />
		public async Task<IReadOnlyArray<IMediaRecord>> FindByMediaId(string mediaId, IFindMediaOptions? options = null, CancellationToken token = default)
		{
			if (String.IsNullOrWhiteSpace(mediaId))
				return options?.ExactMatches.ReadOnly ?? ReadOnlyArray<IMediaRecord>.Empty;

			FindMediaOptions opts = new FindMediaOptions(options);
			// parts[0] is treated as the L1 barcode and parts[1] to parts[3] as child IDs for L2
			// to L4. For example, three parts search L1, then L2 with parts[1], then L3 with
			// parts[2], and return after L3.
			string[] parts = BarcodeHelper.SplitBarcode(mediaId, 4, 1);

			token.ThrowIfCancellationRequested();
			if (parts == null || parts.Length == 0)
				return opts.ExactMatches.ReadOnly;

			IRecordFilter? optionsFilter = opts.Range?.Filter;
			IRecordFilter? optionsL1Filter = optionsFilter;
			IRecordFilter? optionsL2Filter = optionsFilter;
			IRecordFilter? optionsL3Filter = optionsFilter;
			IRecordFilter? optionsL4Filter = optionsFilter;

			// In partial-barcode mode a MediaTypeInFilter from the caller is split per level. A
			// level with no matching types queries with no extra filter, but its results are still
			// checked against the full filter through IsMatch.
			bool matchPartialBarcode = opts.IncludePartialBarcodeMatchesForChildMedia;
			if (matchPartialBarcode && optionsFilter is MediaTypeInFilter mtiFilter)
			{
				optionsL1Filter = mtiFilter.TryGetL1MediaTypeFilter(out MediaTypeInFilter? l1Filter) ? l1Filter : null;
				optionsL2Filter = mtiFilter.TryGetL2MediaTypeFilter(out MediaTypeInFilter? l2Filter) ? l2Filter : null;
				optionsL3Filter = mtiFilter.TryGetL3MediaTypeFilter(out MediaTypeInFilter? l3Filter) ? l3Filter : null;
				optionsL4Filter = mtiFilter.TryGetL4MediaTypeFilter(out MediaTypeInFilter? l4Filter) ? l4Filter : null;
			}

			int remaining = opts.RemainingMatchCapacity;
			IReadOnlyArray<IL1Media> l1Matches = ReadOnlyArray<IL1Media>.Empty;
			IReadOnlyArray<IL2Media> l2Matches = ReadOnlyArray<IL2Media>.Empty;
			IReadOnlyArray<IL3Media> l3Matches = ReadOnlyArray<IL3Media>.Empty;
			IReadOnlyArray<IL4Media> l4Matches = ReadOnlyArray<IL4Media>.Empty;

			if (L1MediaFinder != null)
			{
				string l1Barcode = parts[0].Trim();
				// The L1 barcode test is an exact match without partial matching and a contains
				// match with it.
				RecordFilterList filter = new RecordFilterList(RecordFilterCombineMethod.And, new MediaTypeInFilter(MediaRecord.AllMediaTypes))
				{
					(opts.PartialMatches == null) ? new L1BarcodeFilter(l1Barcode) : new L1BarcodeContainsFilter(l1Barcode)
				};

				if (optionsL1Filter != null) filter.Insert(0, optionsL1Filter);

				RecordRange range = opts.Range?.Clone(false) ?? new RecordRange();
				// In partial-barcode mode the query is unbounded, so every parent can seed the
				// next level; the remaining counter still limits what is added.
				if (matchPartialBarcode) range.MaxCount = Int32.MaxValue;
				range.Filter = filter;

				l1Matches = await L1MediaFinder(range);
				// L1 records are added as results only in partial-barcode mode or for a one-part
				// barcode. Otherwise they serve only as parents for the L2 query.
				if (matchPartialBarcode || parts.Length == 1)
				{
					foreach (IL1Media m in l1Matches)
					{
						if (remaining == 0)
							break;
						// A null filter skips this check; only an explicit false rejects the
						// record.
						if (optionsFilter?.IsMatch(m) == false)
							continue;

						// Here the exact test compares the record Id with the whole query string,
						// not with parts[0].
						if (opts.PartialMatches != null && !IdComparer.Default.Equals(m.Id, mediaId))
						{
							if (opts.PartialMatches.TryAdd(m))
								remaining--;
						}
						else if (opts.ExactMatches.TryInsert(0, m))
						{
							remaining--;
						}
					}

					if (!matchPartialBarcode)
						return opts.ExactMatches.ReadOnly;
				}

				// Outside partial-barcode mode the parents are narrowed to records whose Id equals
				// parts[0], since the contains filter can return other barcodes.
				RecordList<IL1Media> exactMatches = new RecordList<IL1Media>();
				if (matchPartialBarcode)
				{
					exactMatches.AddRange(l1Matches);
				}
				else
				{
					IReadOnlyArray<IL1Media> matches = l1Matches.Where(l1 => IdComparer.Default.Equals(l1.Id, parts[0])).ToReadOnly();
					exactMatches.AddRange(matches);
				}

				l1Matches = exactMatches.ReadOnly;
			}

			token.ThrowIfCancellationRequested();
			int l2ChildId = -1;
			// A missing or non-integer second part means no L2 ID filter; outside partial-barcode
			// mode the search ends here.
			bool hasL2ChildId = parts.Length >= 2 && Int32.TryParse(parts[1].Trim(), out l2ChildId);
			if (!matchPartialBarcode && !hasL2ChildId)
				return opts.ExactMatches.ReadOnly;

			if (L2MediaFinder != null)
			{
				// The AutoIds of the matched L1 records restrict L2 to their children; when the L1
				// finder is absent this array is empty.
				int[] L1Ids = l1Matches.SelectToArray(l => l.AutoId);
				RecordFilterList filter = new RecordFilterList(RecordFilterCombineMethod.And, new L1IdInFilter(L1Ids));
				if (hasL2ChildId) filter.Add(new BarcodeIdFilter(l2ChildId));
				if (optionsL2Filter != null) filter.Insert(0, optionsL2Filter);

				RecordRange range = opts.Range?.Clone(false) ?? new RecordRange();
				if (matchPartialBarcode) range.MaxCount = Int32.MaxValue;
				range.Filter = filter;

				l2Matches = await L2MediaFinder(range);
				// L2 records are added when the barcode has exactly two parts or in
				// partial-barcode mode, and they always go to ExactMatches, even when
				// PartialMatches is set.
				if (matchPartialBarcode || parts.Length == 2)
				{
					foreach (IL2Media m in l2Matches)
					{
						if (remaining == 0)
							break;
						if (optionsFilter?.IsMatch(m) == false)
							continue;

						if (opts.ExactMatches.TryInsert(0, m))
							remaining--;
					}

					if (!matchPartialBarcode)
						return opts.ExactMatches.ReadOnly;
				}
			}

			token.ThrowIfCancellationRequested();
			int l3ChildId = -1;
			// The third part must parse as an integer before L3 records are filtered by it,
			// following the same rule as the L2 step.
			bool hasL3ChildId = parts.Length >= 3 && Int32.TryParse(parts[2].Trim(), out l3ChildId);
			if (!matchPartialBarcode && !hasL3ChildId)
				return opts.ExactMatches.ReadOnly;

			if (L3MediaFinder != null)
			{
				int[] L2Ids = l2Matches.SelectToArray(l => l.AutoId);
				RecordFilterList filter = new RecordFilterList(RecordFilterCombineMethod.And, new L2IdInFilter(L2Ids));
				if (hasL3ChildId) filter.Add(new BarcodeIdFilter(l3ChildId));
				if (optionsL3Filter != null) filter.Insert(0, optionsL3Filter);

				RecordRange range = opts.Range?.Clone(false) ?? new RecordRange();
				if (matchPartialBarcode) range.MaxCount = Int32.MaxValue;
				range.Filter = filter;

				l3Matches = await L3MediaFinder(range);
				if (matchPartialBarcode || parts.Length == 3)
				{
					foreach (IL3Media m in l3Matches)
					{
						if (remaining == 0)
							break;
						if (optionsFilter?.IsMatch(m) == false)
							continue;

						if (opts.ExactMatches.TryInsert(0, m))
							remaining--;
					}

					if (!matchPartialBarcode)
						return opts.ExactMatches.ReadOnly;
				}
			}

			token.ThrowIfCancellationRequested();
			int l4ChildId = -1;
			// This check needs exactly four parts, while the L2 and L3 checks accept at least as
			// many as they need.
			bool hasL4ChildId = parts.Length == 4 && Int32.TryParse(parts[3].Trim(), out l4ChildId);
			if (!matchPartialBarcode && !hasL4ChildId)
				return opts.ExactMatches.ReadOnly;

			if (L4MediaFinder != null)
			{
				int[] L3Ids = l3Matches.SelectToArray(l => l.AutoId);
				RecordFilterList filter = new RecordFilterList(RecordFilterCombineMethod.And, new L3IdInFilter(L3Ids));
				if (hasL4ChildId) filter.Add(new BarcodeIdFilter(l4ChildId));
				if (optionsL4Filter != null) filter.Insert(0, optionsL4Filter);

				// MaxCount is not lifted here, because no lower level needs these records as
				// parents.
				RecordRange range = opts.Range?.Clone(false) ?? new RecordRange();
				range.Filter = filter;

				l4Matches = await L4MediaFinder(range);
				foreach (IL4Media m in l4Matches)
				{
					if (remaining == 0)
						break;
					if (optionsFilter?.IsMatch(m) == false)
						continue;

					if (opts.ExactMatches.TryInsert(0, m))
						remaining--;
				}
			}

			return opts.ExactMatches.ReadOnly;
		}

		#endregion

		#region Find By BatesNumber

		/// <inheritdoc />
		public Task<IReadOnlyArray<IMediaRecord>> FindByBatesNumber(string? batesNumber, IFindMediaOptions? options = null, CancellationToken token = default)
		{
			// The single number goes to the list overload, so both entry points share one query
			// path.
			return FindByBatesNumber(ReadOnlyArray.AsReadOnlyArrayOfWhereNotNull(batesNumber), options, token);
		}

		/// <inheritdoc />
		public async Task<IReadOnlyArray<IMediaRecord>> FindByBatesNumber(IReadOnlyArray<string> batesNumbers, IFindMediaOptions? options = null, CancellationToken token = default)
		{
			// Bates numbers are searched only on L2 records. With no L2 finder or no numbers, the
			// existing exact matches are returned unchanged.
			if (L2MediaFinder == null || batesNumbers.Count == 0)
				return options?.ExactMatches.ReadOnly ?? ReadOnlyArray<IMediaRecord>.Empty;

			FindMediaOptions opts = new FindMediaOptions(options);
			token.ThrowIfCancellationRequested();
			int remaining = opts.RemainingMatchCapacity;

			// Unlike the L1 ID search, no media-type filter is added here.
			RecordFilterList filter = new RecordFilterList(RecordFilterCombineMethod.And);
			if (opts.Range?.HasFilter ?? false)
				filter.Insert(0, opts.Range.Filter);

			if (opts.PartialMatches != null)
			{
				RecordFilterList anyBatesNumber = new RecordFilterList(RecordFilterCombineMethod.Or);
				anyBatesNumber.AddRange(batesNumbers.Select(b => new BatesNumberContainsFilter(b)));
				filter.Add(anyBatesNumber);
			}
			else
				filter.Add(new BatesNumberInFilter(batesNumbers.ToArray()));

			RecordRange range = opts.Range?.Clone(false) ?? new RecordRange();
			range.Filter = filter;

			IReadOnlyArray<IL2Media> matches = await L2MediaFinder(range);
			foreach (IL2Media match in matches)
			{
				token.ThrowIfCancellationRequested();
				if (remaining == 0)
					break;

				// Bates numbers compare case-insensitively, so a partial hit that differs from a
				// requested number only in case still counts as exact.
				if (opts.PartialMatches != null && !ReadOnlyArray.Contains(batesNumbers, match.BatesNumber, StringComparer.OrdinalIgnoreCase))
				{
					if (opts.PartialMatches.TryAdd(match))
						remaining--;
				}
				else if (opts.ExactMatches.TryInsert(0, match))
				{
					remaining--;
				}
			}

			return opts.ExactMatches.ReadOnly;
		}

		#endregion

		#region Find By Name

		/// <inheritdoc />
		public async Task<IReadOnlyArray<IMediaRecord>> FindByName(string name, IFindMediaOptions? options = null, CancellationToken token = default)
		{
			if (String.IsNullOrWhiteSpace(name))
				return options?.ExactMatches.ReadOnly ?? ReadOnlyArray<IMediaRecord>.Empty;

			FindMediaOptions opts = new FindMediaOptions(options);

			token.ThrowIfCancellationRequested();
			// An exact name filter is used without partial matching, and a contains filter with
			// it.
			RecordFilterList filter = new RecordFilterList(RecordFilterCombineMethod.And)
			{
				(opts.PartialMatches == null) ? new MediaNameFilter(name) : new MediaNameContainsFilter(name)
			};
			if (opts.Range?.HasFilter ?? false) filter.Insert(0, opts.Range.Filter);

			RecordRange range = opts.Range?.Clone(false) ?? new RecordRange();
			range.Filter = filter;
			// The combined range is stored in the options, because FindByNameInternal reads its
			// query range from options.Range.
			opts.Range = range;

			// The four level searches run concurrently on the same options object, and each takes
			// its own remaining count when it starts.
			List<Task> tasks = new List<Task>();
			if (L1MediaFinder != null) tasks.Add(FindByNameInternal(L1MediaFinder, name, opts, token));
			if (L2MediaFinder != null) tasks.Add(FindByNameInternal(L2MediaFinder, name, opts, token));
			if (L3MediaFinder != null) tasks.Add(FindByNameInternal(L3MediaFinder, name, opts, token));
			if (L4MediaFinder != null) tasks.Add(FindByNameInternal(L4MediaFinder, name, opts, token));

			await Task.WhenAll(tasks);
			return opts.ExactMatches.ReadOnly;
		}

		/// <summary>
		/// Finds media by name using the specified media record source.
		/// </summary>
		/// <param name="source">The media record source to search within.</param>
		/// <param name="name">The name of the media to find.</param>
		/// <param name="options">The options that control how media is searched and matched. Must not be null.</param>
		/// <param name="token">A cancellation token that can be used to cancel the operation.</param>
		protected static async Task FindByNameInternal<TRecord>(RecordFinderSource<TRecord> source, string name, IFindMediaOptions options, CancellationToken token) where TRecord : class, IMediaRecord
		{
			if (String.IsNullOrWhiteSpace(name))
				return;

			Guard.IsNotNull(options);
			// With no capacity left the finder is not called at all.
			int remaining = options.RemainingMatchCapacity;
			if (remaining == 0)
				return;

			IReadOnlyArray<TRecord> matches = await source(options.Range);
			foreach (TRecord m in matches)
			{
				token.ThrowIfCancellationRequested();
				if (remaining == 0)
					break;

				// A name match is exact when the record name equals the query under a
				// case-insensitive ordinal compare; any other hit is partial when PartialMatches
				// is set.
				if (options.PartialMatches != null && !StringComparer.OrdinalIgnoreCase.Equals(name, m.Name))
				{
					if (options.PartialMatches.TryAdd(m))
						remaining--;
				}
				else if (options.ExactMatches.TryInsert(0, m))
				{
					remaining--;
				}
			}
		}

		#endregion

		/// <inheritdoc />
		public RecordFinderSource<IL1Media> L1MediaFinder { get; }

		/// <inheritdoc />
		public RecordFinderSource<IL2Media> L2MediaFinder { get; }

		/// <inheritdoc />
		public RecordFinderSource<IL3Media> L3MediaFinder { get; }

		/// <inheritdoc />
		public RecordFinderSource<IL4Media> L4MediaFinder { get; }

		#endregion
	}
}
