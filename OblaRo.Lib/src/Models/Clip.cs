using MvvmCross.ViewModels;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Messaging;
using OblaRo.Services;

namespace OblaRo.Models
{
    /// <summary>
    /// Defines an annotation for a segment of time in an audiovisual file.
    /// </summary>
    public class ClipAttributes : AnnotationAttributesBase<ClipAttributes>
    {
        /// <summary>
        /// Public parameterless constructor required, with no attributes set by default.
        /// </summary>
        public ClipAttributes()
        {
        }
    }

    /// <summary>
    /// Defines an annotation for a segment of time in an audiovisual file.
    /// </summary>
    public class Clip : ClipBase<Clip, ClipAttributes, AudiovisualSegment, INoMedia>
    {
        /// <summary>
        /// Gets or sets the limit.
        /// </summary>
        /// <value>
        /// The limit.
        /// </value>
        public Limit Limit
        {
            // Limit reads and writes the LimitInternal storage of the base class.
            get => LimitInternal;
            set => LimitInternal = value;
        }

        /// <summary>
        /// The media type is fixed to Clip for every instance.
        /// </summary>
        public Clip(IDataContext dataContext) : base(MediaType.Clip, dataContext)
        {
        }
    }
}
