/*
 * Represents one entry of a notebook tree for reporting. An entry is either a named node that can
 * own a list of child entries, or a media item identified by a barcode that keeps no children.
 * Values come from a Notebook through SetProperties, or from another entry through Copy, which
 * deep-copies the children. The media bit in Flags decides which of the two shapes applies, so the
 * child list is created lazily and dropped once the bit is set. Compare lets the owning sorted
 * collection order entries by display order or by name.
 */
using System;
using OblaRo.Models;

namespace OblaRo.Reporting
{
    public class COCNotebookObject : IOCComparable
    {
        private const string XML_ATTRIBUTE_BARCODE = "barcode";
        private const string XML_ATTRIBUTE_NAME = "name";
        private const string XML_ATTRIBUTE_ATTRIBUTES = "attributes";
        private const string XML_ATTRIBUTE_DISPLAY_ORDER = "displayOrder";

        /// <summary>
        /// Bit in Flags that marks a media entry; the IsMedia setter changes only this bit and
        /// leaves the others as they are.
        /// </summary>
        private const Int64 FLAG_IS_MEDIA = 1L;     // object is a media item

        private Int64 m_lFlags = 0;

        private int m_iDisplayOrder;            // display order of this object
        private string m_strName = "";          // name of this object
        private string m_strMediaID = "";       // media ID of this object

        private Notebook m_INotebook = null;      // source notebook

        // List of child objects
        private COCNotebookObjects m_childObjects = null;


        public COCNotebookObject()
        {
            IsMedia = false;
        }

        /// <summary>
        /// Copy constructor: a null source gives an empty non-media entry instead of throwing;
        /// otherwise fields and children are deep-copied.
        /// </summary>
        public COCNotebookObject(COCNotebookObject sourceObject)
        {
            if (sourceObject != null)       // copy source object
            {
                Copy(sourceObject);
            }
            else
            {
                IsMedia = false;
            }
        }


        // --------------------------------------------------------------------
        // -- PUBLIC METHODS ----------------------------------------------
        // --------------------------------------------------------------------


        public void Clear()
        {
            // Only the child list is emptied, recursively through COCNotebookObjects.Clear; name,
            // media ID, order and flags are kept, and any exception is swallowed.
            try
            {
                // Release all children
                if (m_childObjects != null)
                {
                    m_childObjects.Clear();
                }
            }
            catch
            {
            }
        }

        public void Copy(COCNotebookObject sourceObject, bool bChildren)
        {
            Clear();

            MediaID = sourceObject.MediaID;
            Name = sourceObject.Name;
            DisplayOrder = sourceObject.DisplayOrder;
            // Flags are copied before Children is read below, so a media source makes this entry
            // media as well; Children then returns null and the child copy is skipped.
            Flags = sourceObject.Flags;

            if (bChildren && Children != null && sourceObject.Children != null)
            {
                // also copy list of children
                Children.Copy(sourceObject.Children);
            }
        }

        public void Copy(COCNotebookObject sourceObject)
        {
            Copy(sourceObject, true);                       // copy all children
        }

        /// <summary>
        /// Lazily creates the child list for non-media entries. For media entries it empties and
        /// discards any existing list and returns null, so callers of Children must allow for null.
        /// </summary>
        public COCNotebookObjects GetChildren()
        {
            if (!IsMedia)
            {
                if (m_childObjects == null)
                {
                    m_childObjects = new COCNotebookObjects();
                }
            }
            else
            {
                if (m_childObjects != null)
                {
                    m_childObjects.Clear();
                    m_childObjects = null;
                }
            }
            return m_childObjects;
        }

        /// <summary>
        /// Returns false when the child is null or this entry is media, because Children is null
        /// then.
        /// </summary>
        public bool Add(COCNotebookObject childObject)
        {
            bool bResult = false;
            if (childObject != null && Children != null)
            {
                Children.Add(childObject);         // add a child object to the list
                bResult = true;
            }
            return bResult;
        }


        // Properties

        public Notebook INotebook           // source notebook
        {
            get { return m_INotebook; }
            // Setting the notebook also overwrites flags, display order, name and media ID through
            // SetProperties.
            set { SetProperties(value); }
        }

        public bool SetProperties(Notebook INotebook)
        {
            bool bResult = false;

            try
            {
                // The reference is stored even when it is null; a null notebook leaves the other
                // fields unchanged and still returns true.
                if ((m_INotebook = INotebook) != null)
                {
                    // set global child properties
                    m_lFlags = (int)m_INotebook.Flags;
                    // Flags are replaced before IsMedia is tested, so the notebook's own media bit
                    // picks the branch: media entries take the attachment barcode and an empty
                    // name, others take the notebook name and an empty media ID.
                    m_iDisplayOrder = m_INotebook.DisplayOrder;

                    if (IsMedia)
                    {
                        m_strMediaID = m_INotebook.Attachment.Barcode;
                        m_strName = "";
                    }
                    else
                    {
                        m_strName = m_INotebook.Name;
                        m_strMediaID = "";
                    }
                }

                // If reading the notebook throws, the method returns false, and fields set before
                // the exception, such as m_INotebook and the flags, keep their new values.
                bResult = true;
            }
            catch
            {
            }

            return bResult;
        }

        public string MediaID           // barcode if it is media
        {
            get { return m_strMediaID; }
            set { m_strMediaID = value; }
        }

        public int DisplayOrder           // display order of this object
        {
            get { return m_iDisplayOrder; }
            set { m_iDisplayOrder = value; }
        }

        public Int64 Flags                  // flags
        {
            get { return m_lFlags; }
            set { m_lFlags = value; }
        }

        public string Name              // name of this object
        {
            get { return m_strName; }
            set { m_strName = value; }
        }

        public COCNotebookObjects Children
        {
            get { return GetChildren(); }
        }

        public bool IsMedia
        {
            // Example: Flags 5 has bit 1 set, so IsMedia is true; setting it to false clears only
            // that bit, which leaves 4.
            get { return (m_lFlags & FLAG_IS_MEDIA) != 0; }
            set
            {
                if (value) m_lFlags |= FLAG_IS_MEDIA;
                else m_lFlags &= ~FLAG_IS_MEDIA;
            }
        }

        /// <summary>
        /// For SORT_ON_ORDER the result is 0, 1 or -1 by display order; for example, 3 against 5
        /// gives -1. Any other mode compares names through COCHelper.StrCompare. The same instance
        /// compares as 0 without reading any field.
        /// </summary>
        public int Compare(COCNotebookObject notebookObject, Int64 lMode)
        {
            int iResult = -1; // default is not equal

            if (this == notebookObject)
            {
                iResult = 0;             // objects are same
            }

            else
            {
                if (lMode == COCNotebookObjects.SORT_ON_ORDER)       // display order
                {
                    if (DisplayOrder == notebookObject.DisplayOrder) iResult = 0;
                    else if (DisplayOrder > notebookObject.DisplayOrder) iResult = 1;
                    else iResult = -1;
                }
                else                                          // default to Name
                {
                    iResult = COCHelper.StrCompare(Name, notebookObject.Name, true);      // String.compare is case sensitive
                }
            }

            return iResult;
        }

        /// <summary>
        /// A null argument or an object of another type throws inside this call; the exception is
        /// caught and the result is -1.
        /// </summary>
        int IOCComparable.Compare(IOCComparable O, Int64 lMode)
        {
            try
            {
                return Compare((COCNotebookObject)O, lMode);
            }
            catch
            {
                return -1;
            }
        }
    }
}
