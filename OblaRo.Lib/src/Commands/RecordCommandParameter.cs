/*
 * Carries the selected records and count limits, defaulting to at least one record and no
 * practical upper limit.
 */
using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.ViewModels;

namespace OblaRo.Commands
{
    public class RecordCommandParameter : IRecordCommandParameter
    {
        public IReadOnlyArray<IRecord> Records { get; set; }
        public int MinCount { get; set; } = 1;
        public int MaxCount { get; set; } = int.MaxValue;
    }
}
