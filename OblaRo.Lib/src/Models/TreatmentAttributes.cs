using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;

using OblaRo.Collections;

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
