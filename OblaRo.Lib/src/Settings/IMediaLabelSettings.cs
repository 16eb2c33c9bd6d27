/*
 * Sets which label fields show at each of four levels, L1 to L4, plus the page line font weight.
 */
using OblaRo.Models;

namespace OblaRo.Settings
{
    public interface IMediaLabelSettings
    {
        MediaLabelField L1LabelFields { get; set; }
        MediaLabelField L2LabelFields { get; set; }
        MediaLabelField L3LabelFields { get; set; }
        MediaLabelField L4LabelFields { get; set; }
        int PageLineFontWeight { get; set; }
    }
}
