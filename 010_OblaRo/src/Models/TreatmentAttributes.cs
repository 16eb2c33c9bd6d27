using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;

using OblaRo.Collections;
using OblaRo.Messages;

namespace OblaRo.Models
{
	/*****************************************************************************/
	public class TreatmentAttributes : AnnotationAttributesBase<TreatmentAttributes>
	{
		/*************************************************************************/
		public TreatmentAttributes()
			:
				base()
		{
		}
	}
}
