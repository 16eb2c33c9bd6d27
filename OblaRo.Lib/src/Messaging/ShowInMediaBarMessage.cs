/*
 * Carries a record to show in the media bar, an optional ancestor and several flags, all fixed at
 * construction. Every flag defaults to false, so callers pass only the ones that change the
 * default behavior.
 */
using OblaRo.Models;

namespace OblaRo.Messaging;

public class ShowInMediaBarMessage : MediaBarMessage
{
    public ShowInMediaBarMessage(ICaseRecord record,
                                 ICaseRecord? treeAncestor = null,
                                 bool bringToTop = false,
                                 bool doNotChangeMediaBarTab = false,
                                 bool doNotExpand = false,
                                 bool ignoreFocus = false)
    {
        Record = record;
        Ancestor = treeAncestor;
        BringToTop = bringToTop;
        DoNotChangeTab = doNotChangeMediaBarTab;
        DoNotExpand = doNotExpand;
        IgnoreFocus = ignoreFocus;
    }

    public bool DoNotExpand { get; }

    public bool DoNotChangeTab { get; }

    public bool BringToTop { get; }

    public bool IgnoreFocus { get; }

    /// <summary>
    /// Null unless a tree ancestor was passed to the constructor.
    /// </summary>
    public ICaseRecord? Ancestor { get; }

    public ICaseRecord Record { get; }
}
