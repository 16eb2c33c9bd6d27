using OblaRo.Data;
using OblaRo.Models;

namespace OblaRo.ViewModels
{
    /// <summary>
    /// Implements an <see cref="ITreeNodeItemPlaceholder"/> 
    /// for when a case record has not loaded its collections.
    /// </summary>
    public class PlaceholderRecord : CaseRecord<PlaceholderRecord>, ITreeNodeItemPlaceholder
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PlaceholderRecord"/> class.
        /// </summary>
        /// <param name="dataContext">Data context</param>
        public PlaceholderRecord(IDataContext dataContext) 
            : base(dataContext)
        {
            // Shown as the row text while a record's collections load. It is a literal, not a
            // resource lookup.
            Name = "Loading...";
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PlaceholderRecord"/> class.
        /// </summary>
        /// <param name="count">Number of additional items loading</param>
        /// <param name="dataContext">Data context</param>
        public PlaceholderRecord(int count, IDataContext dataContext) 
            : base(dataContext)
        {
            // The N0 format adds group separators and no decimals, so a count of 1500 reads
            // "Loading 1,500 more..." under the current culture.
            Name = $"Loading {count:N0} more...";
        }
    }
}
