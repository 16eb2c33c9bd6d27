/*
 * Highlighter groups: two sides and their overlap.
 */
namespace OblaRo.Models;

public enum HighlighterGroup
{
    Defendant = 0,
    Plaintiff = 1,
    Overlap = 2
}
