/*
 * Read-only snapshot of a link for the report: the link's own id, the id of any attached media,
 * its page line and its start time.
 */
using OblaRo.Models;

using System;

namespace OblaRo.Reporting
{
    public class DesignationReportLink : DesignationReportElement
    {
        public DesignationReportLink(Link link)
            : this(link.MediaId, link.Attachment?.MediaId, link.PageLine, link.StartTime)
        {
        }

        public DesignationReportLink(MediaId linkId, MediaId? mediaId, PageLine pageLine, TimeSpan startTime)
        {
            MediaId = mediaId;
            LinkId = linkId;
            // A link counts as clear when no media id is attached. For example, a Link whose
            // Attachment is null gives a null MediaId and IsClear true.
            IsClear = mediaId == null;
            PageLine = pageLine;
            StartTime = startTime;
        }

        public bool IsClear { get; }

        public MediaId? MediaId { get; }

        public MediaId LinkId { get; }

        public PageLine PageLine { get; }

        public TimeSpan StartTime { get; }
    }
}
