using Humanizer;
using Autofac;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using System.Threading;

namespace OblaRo.Data {
public partial class SqliteCaseDatabase : SqliteDatabase, ISqliteCaseDatabase {

  #region Selecting Common

  #region Selecting Common

  /// <summary>
  /// The column list and order must match the other selects that share this union, since UNION
  /// combines rows by position.
  /// </summary>
  private static string GetFilterUnionSelectForLinks(
    string linksTableAlias, string scenesTableAlias, string mediaTableAlias, int sortRelevance) {

    // Scenes are matched as clips with a zero fourth level, so only the first three link levels
    // take part in that join.
    return 
$@"SELECT 
    {linksTableAlias}.media_mediaType,  {linksTableAlias}.media_l1id,  {linksTableAlias}.media_l2id,  {linksTableAlias}.media_l3id,  {linksTableAlias}.media_l4id,
    {scenesTableAlias}.scene_mediaType, {scenesTableAlias}.scene_l1id, {scenesTableAlias}.scene_l2id, {scenesTableAlias}.scene_l3id, {scenesTableAlias}.scene_l4id,
    {linksTableAlias}.link_mediaType,   {linksTableAlias}.link_l1id,   {linksTableAlias}.link_l2id,   {linksTableAlias}.link_l3id,   {linksTableAlias}.link_l4id,
    {sortRelevance} sort_relevance
  FROM
    {mediaTableAlias}
  INNER JOIN
    {linksTableAlias}
    ON {mediaTableAlias}.media_mediaType = {linksTableAlias}.media_mediaType 
      AND {mediaTableAlias}.media_l1Id = {linksTableAlias}.media_l1id 
      AND {mediaTableAlias}.media_l2Id = {linksTableAlias}.media_l2id 
      AND {mediaTableAlias}.media_l3Id = {linksTableAlias}.media_l3id 
      AND {mediaTableAlias}.media_l4Id = {linksTableAlias}.media_l4id
  INNER JOIN {scenesTableAlias} 
    ON {(int)MediaType.Clip} = {scenesTableAlias}.media_mediaType  
      AND {linksTableAlias}.link_l1Id = {scenesTableAlias}.media_l1id 
      AND {linksTableAlias}.link_L2Id = {scenesTableAlias}.media_l2id 
      AND {linksTableAlias}.link_l3Id = {scenesTableAlias}.media_l3id 
      AND 0 = {scenesTableAlias}.media_l4id";
  }


  /// <summary>
  /// Without a scene media type, annotation, photo and video scenes are all returned.
  /// </summary>
  private static string GetFilterWithSelectForScenes(
    MediaType attachmentMediaType,
    MediaType? sceneMediaType = null
  ) {
    //Without a scene media type, every scene type is matched.
    string annotationSceneWhere = sceneMediaType != null ? 
      $"MediaType={(int)sceneMediaType}" : 
      $"MediaType IN ({(int)MediaType.MediaScene},{(int)MediaType.DesignationScene},{(int)MediaType.TimelineScene})";

    // SourceId is split on '.' into three integer levels; appending '.0.0.0' pads short ids so
    // missing levels parse as 0, e.g. "12.5" gives l1=12, l2=5, l3=0.
    return $@"SELECT
  SourceType media_mediaType,
	         CAST (substr(SourceId || '.0.0.0', 0, 
                      instr(SourceId || '.0.0.0', '.')) AS INTEGER)                   media_l1id,
         CAST(substr(substr(SourceId || '.0.0.0',   
                      instr(SourceId || '.0.0.0', '.')+1), 0, 
               instr(substr(SourceId || '.0.0.0',   
                      instr(SourceId || '.0.0.0', '.')+1), '.')) AS INTEGER)          media_l2id,
	CAST(substr(substr(substr(SourceId || '.0.0.0',    
                      instr(SourceId || '.0.0.0', '.')+1),   
               instr(substr(SourceId || '.0.0.0',    
                      instr(SourceId || '.0.0.0', '.')+1), '.')+1), 0, 
        instr(substr(substr(SourceId || '.0.0.0',    
                      instr(SourceId || '.0.0.0', '.')+1), 
               instr(substr(SourceId || '.0.0.0',   
                      instr(SourceId || '.0.0.0', '.')+1), '.')+1), '.')) AS INTEGER) media_l3id,
	0          media_l4id,
	mediaType  scene_mediaType,
	l1id       scene_l1id,
	autoId     scene_l2id,
	0          scene_l3Id,
	0          scene_l4Id
FROM 
	l2media l2
WHERE
  {annotationSceneWhere}
  AND SourceType={(int)attachmentMediaType}";
  }


  private static string GetFilterWithSelectForLinks(MediaType attachmentMediaType) {
    // Same SourceId parsing as the scene filter, so media keys from both selects line up for
    // joining; the link key is assembled from its l2, l3 and l4 ancestors.
    return $@"SELECT 
	l4.SourceType media_mediaType,
	             CAST (substr(l4.SourceId || '.0.0.0', 0, 
                      instr(l4.SourceId || '.0.0.0', '.')) AS INTEGER)                   media_l1id,
         CAST (substr(substr(l4.SourceId || '.0.0.0',    
                      instr(l4.SourceId || '.0.0.0', '.')+1), 0, 
               instr(substr(l4.SourceId || '.0.0.0', 
                      instr(l4.SourceId || '.0.0.0', '.')+1), '.')) AS INTEGER)          media_l2id,
	CAST (substr(substr(substr(l4.SourceId || '.0.0.0',   
                      instr(l4.SourceId || '.0.0.0', '.')+1),    
               instr(substr(l4.SourceId || '.0.0.0', 
                      instr(l4.SourceId || '.0.0.0', '.')+1), '.')+1), 0, 
        instr(substr(substr(l4.SourceId || '.0.0.0', 
                      instr(l4.SourceId || '.0.0.0', '.')+1), 
               instr(substr(l4.SourceId || '.0.0.0',
                      instr(l4.SourceId || '.0.0.0', '.')+1), '.')+1), '.')) AS INTEGER) media_l3id,
	0             media_l4id,  
  l4.mediaType  link_mediaType,
	l2.L1Id       link_l1id,
	l2.AutoId     link_l2Id,
	l4.l3Id       link_l3Id,
	l4.autoId     link_l4Id
FROM
	l4media l4
INNER JOIN 
	l3Media l3 ON l3.AutoId = l4.L3Id
INNER JOIN 
	L2Media l2 ON l2.AutoId = l3.l2id
WHERE 
	l4.MediaType = {(int)MediaType.Link} 
	AND l4.SourceType={(int)attachmentMediaType}";
  }

  #endregion

  #endregion


  #region Selecting

  /// <summary>
  /// Reads the first column of each row as an int; an empty result gives an empty array. The
  /// command text is overwritten, so the command should not be reused expecting its previous SQL.
  /// </summary>
  private static IReadOnlyArray<int> SelectPrimaryKeys(
    string sql,
    IDbCommand cmd
  ) {
    var keys = new List<int>();
    cmd.CommandText = sql;
    using (var reader = cmd.ExecuteReader()) {
      while (reader.Read())
        keys.Add(reader.GetInt32(0));
    }
    return keys.AsReadOnlyArray();  
  }

  #endregion



  #region Record Association

  /// <summary>
  /// Assigns child to parent record relations for each record. It is efficient due to
  /// the dictionaries used to access parents by key, if needed. 
  /// </summary>
  /// <remarks>
  /// If the datbased id of an association resolves to a record, then a relationship
  /// is made to it by that record. This method checks the global collection of
  /// records and associates children/siblings if they have a matching record key
  /// (library+media+primarykey) and autoId.
  /// </remarks>
  /// <param name="records">The records to assign</param>
  private static void AssignAssociatedRecords(IReadOnlyList<IRecord> records, CancellationToken token) {

    // Cancellation is checked before building the lookups and on every record in both passes.
    token.ThrowIfCancellationRequested();

    // Children are grouped by ParentKey so each parent finds its children in one lookup instead of
    // scanning all records.
    var parentToChildrenMap = // get all child records in a look-to dictionary
      records.OfType<IChildRecord>()
        .GroupBy(r => r.ParentKey)
        .ToDictionary();

    // dictionaries to look up parents by their primary key. 
    var depositionsByPrimaryKey = records.OfType<Deposition>().ToDictionary(r => r.PrimaryKey);
    // ToDictionary throws on a duplicate PrimaryKey, so each record kind must have unique primary
    // keys within the list.
    var segmentsByPrimaryKey = records.OfType<ISegmentRecord>().ToDictionary(r => r.PrimaryKey);
    var clipsByPrimaryKey = records.OfType<IClipRecord>().ToDictionary(r => r.PrimaryKey);

    // set object references between granular records (limits, transcripts, lines)
    foreach (var record in records) {
      token.ThrowIfCancellationRequested();

      if (record is Limit limit) { // Limits are children to segment or clip
        // An L3Id of 0 marks a limit on a segment; a positive L3Id marks a limit on a clip. Limits
        // whose owner is not in the list are left unattached.
        if (limit.L3Id == 0 && segmentsByPrimaryKey.TryGetValue(limit.L2Id, out var segment))
          segment.Limit = limit;
        else if (limit.L3Id > 0 && clipsByPrimaryKey.TryGetValue(limit.L3Id, out var clip))
          clip.Limit = limit;

      } else if (record is Transcript transcript) { // transcripts are pedigree relatives to depositions
        // A transcript is matched to its deposition through L1Id.
        if (depositionsByPrimaryKey.TryGetValue(transcript.L1Id, out var deposition))
          deposition.Transcript = transcript;

      } else if (record is IParentRecord parent && // all other records may have children
        parentToChildrenMap.TryGetValue(record.RecordKey, out var children)) {
        // A child whose parent is not loaded keeps its current Parent.
        foreach (var i in children)
          i.Parent = parent;
      }
    }

    // Because all of the media records are in a list as records, but they can also have a DatabaseId property
    // reference, we need to access them by multiple keys. This makes it efficient to look at all the 
    // attachment/shared properties and a make the necessary object references (to link a record by matching
    // the record key).
    var recordsByKey = // map records by their library+media+primaryKey combined key
      records.OfType<IMediaRecord>().ToDictionary(r => r.RecordKey);

    // set object references from a media (annotations/scenes/links) to the media record to which they are attached.
    foreach (var record in records) {
      token.ThrowIfCancellationRequested();
      // The attachment pass runs after all parent links are set, and records whose attachment key
      // is absent keep their current Attachment.
      if (record is ISceneRecord scene) {
        var key = scene.AttachmentDatabaseId.RecordKey;
        if (recordsByKey.TryGetValue(key, out var attachment))
          scene.Attachment = attachment;

      } else if (record is Link link) {
        var key = link.AttachmentDatabaseId.RecordKey;
        if (recordsByKey.TryGetValue(key, out var attachment))
          link.Attachment = attachment;

      } else if (record is IAnnotationRecord annotation) {
        // Only shared ids that resolve to annotations are added; others are skipped. The list is
        // appended to, so running this twice on the same records adds duplicates.
        foreach (var ids in annotation.GetSharedDatabaseIds()) {
          if (recordsByKey.TryGetValue(ids.RecordKey, out var shared)) {
            if (shared is IAnnotationRecord sharedAnnotation)
              annotation.SharedAnnotations.Add(sharedAnnotation);
          }
        }
      }
    }
  }

  #endregion
}
}
