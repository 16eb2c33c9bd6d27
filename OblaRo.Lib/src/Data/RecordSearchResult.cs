/*
 * Holds the database id of a matched media record, plus optional scene and link ids.
 */
using OblaRo.Models;

namespace OblaRo.Data;

public class RecordSearchResult(DatabaseId mediaDbId, DatabaseId? sceneDbId = null, DatabaseId? linkDbId = null)
{
	public DatabaseId MediaDatabaseId { get; } = mediaDbId;

	public DatabaseId? SceneDatabaseId { get; } = sceneDbId;

	public DatabaseId? LinkDatabaseId { get; } = linkDbId;
}
