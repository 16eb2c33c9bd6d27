using System;
using System.Collections;

namespace OblaRo.Reporting
{
    //---------------------------------------------------------------------
    // IXMLBASE_COMPARER
	//---------------------------------------------------------------------
	/// <summary>An XML comparer class. This can be used to quickly sort XML based objects.</summary>
    public class COCXmlComparer : IComparer
    {
		//-------------------------------------------------------------
		// CONSTRUCTORS
		//-------------------------------------------------------------
        ///<summary>Default constructor.
        ///</summary>
        public COCXmlComparer()
        {
            // Only this constructor names the trigger, and SortOn stays 0.
            m_sysEventTrigger.Name = "XML Comparer";
        }

		///<summary>Constructor. Specifies what data to sort by on first comparison.</summary>
        public COCXmlComparer(long lSortOn)
        {
            // The trigger still exists through its field initializer, but its Name is left unset
            // on this path.
            m_lSortOn = lSortOn;
        }
		//-------------------------------------------------------------
		// PROPERTIES
		//-------------------------------------------------------------
        protected long m_lSortOn;
		///<summary>Specifies what data to sort by on first comparison.</summary>

        public long SortOn
        {
            get
            {
                return m_lSortOn;
            }
            set
            {
                m_lSortOn = value;
            }
        }

        /// <summary>
        /// The initializer runs before either constructor body, so the trigger is never null.
        /// </summary>
        private COCSysEventTrigger m_sysEventTrigger = new COCSysEventTrigger();
		///<summary>A system event trigger.
		///</summary>

        public COCSysEventTrigger SysEventTrigger
        {
            get
            {
                return m_sysEventTrigger;
            }
        }
        /// <summary>
        /// The casts sit outside the try, so a non-COCXmlBase argument throws InvalidCastException
        /// to the sorter; nulls pass the cast.
        /// </summary>
        int System.Collections.IComparer.Compare(object x, object y)
        {
            return Compare((COCXmlBase)x, (COCXmlBase)y);
        }
        protected int Compare(COCXmlBase xml1, COCXmlBase xml2)
        {
            // Returned only when the comparison throws, so a failed comparison puts xml1 first.
            int iResult = -1;

            try
            {
                // Save some time
                if ((object)xml1 == (object)xml2) return 0;

                // A null xml1 throws here, is logged and yields -1; two nulls already returned 0
                // above.
                return xml1.Compare(xml2, m_lSortOn);
            }
            catch (Exception e)
            {
                Log.Handle(e, LogAspect.IO_Export);
            }

            return iResult;
        }
    }
}
