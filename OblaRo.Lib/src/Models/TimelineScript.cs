/*
 * Timeline scripts hold timeline scenes and limit which records a scene may attach.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Settings;

namespace OblaRo.Models;

public class TimelineScript : ScriptBase<TimelineScript, TimelineScene>
{
    public TimelineScript(IDataContext dataContext) : base(MediaType.TimelineScript, dataContext) { }

    /// <summary>
    /// Rejects null, links, depositions, deposition segments and any scene record; every other
    /// record is accepted.
    /// </summary>
    public override bool CanChildHaveAttachment(IMediaRecord? record) =>
        record is not null &&
        record is not Link &&
        record is not DepositionSegment &&
        record is not ISceneRecord &&
        record is not Deposition;
}
