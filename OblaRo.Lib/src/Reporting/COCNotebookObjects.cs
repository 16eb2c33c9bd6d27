/*
 * Holds the child entries of a COCNotebookObject on top of COCSortedCollection, adding typed
 * access, recursive clearing, deep copying and case-insensitive lookup by name or media ID. New
 * lists sort on display order, but KeepSorted is off, so items stay in the order they were added.
 */
using System;
using OblaRo.Models;

namespace OblaRo.Reporting
{
    public class COCNotebookObjects : COCSortedCollection
    {
        // Sort key
        public const int SORT_ON_NAME = 0;
        public const int SORT_ON_ORDER = 1;

        public COCNotebookObjects()
        {
            Comparer = new COCComparer();
            ((COCComparer)Comparer).SortOn = SORT_ON_ORDER;
            KeepSorted = false;           // do not maintain order of items while adding them
        }

        /// <summary>
        /// By default, clearing also clears each entry's own children, which empties the whole
        /// subtree.
        /// </summary>
        public override void Clear() { Clear(true); }       // release all children

        public void Clear(bool bChildren)
        {
            try
            {
                // Passing false drops only this level and leaves the removed entries' children in
                // place.
                if (bChildren)
                {
                    foreach (COCNotebookObject notebookObject in this)
                    {
                        notebookObject.Clear();
                    }
                }

                base.Clear();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Existing items are not removed. The sort key and KeepSorted are taken from the source,
        /// and each source entry is deep-copied through the COCNotebookObject copy constructor and
        /// appended after the existing items.
        /// </summary>
        public void Copy(COCNotebookObjects sourceObject)
        {
            if (sourceObject.Comparer != null)
            {
                Comparer = new COCComparer();
                ((COCComparer)Comparer).SortOn = ((COCComparer)sourceObject.Comparer).SortOn;
            }
            else
            {
                Comparer = null;
            }
            KeepSorted = sourceObject.KeepSorted;


            foreach (COCNotebookObject notebookObject in sourceObject)
            {
                Add(new COCNotebookObject(notebookObject));
            }
        }

        public int SortOn        // determine what the comparer will sort on
        {
            // Without a comparer the getter reports SORT_ON_NAME and the setter does nothing.
            get { return Comparer != null ? (int)((COCComparer)Comparer).SortOn : SORT_ON_NAME; }
            set { if (Comparer != null) ((COCComparer)Comparer).SortOn = value; }
        }

        // Add object
        public COCNotebookObject Add(COCNotebookObject notebookObject)
        {
            // Returns the same entry on success, or null if the base collection throws.
            try
            {
                base.Add(notebookObject);
                return notebookObject;
            }
            catch
            {
                return null;
            }
        }

        // Remove object
        public void Remove(COCNotebookObject O)
        {
            try
            {
                base.Remove(O);
            }
            catch
            {
            }
        }

        // Contains
        public bool Contains(COCNotebookObject O)
        {
            return base.Contains(O);
        }

        // Return the item at the specified index.
        public COCNotebookObject this[int index]
        {
            get { return GetAt(index) as COCNotebookObject; }
        }

        public COCNotebookObject SearchForName(string strName)
        {
            // Linear scan that returns the first entry whose name matches, ignoring case, or null
            // when none matches.
            foreach (COCNotebookObject notebookObject in this)
            {
                if (String.Compare(strName, notebookObject.Name, true) == 0)
                {
                    return notebookObject;
                }
            }
            return null;        // not found
        }

        public COCNotebookObject SearchForMediaID(string strMediaID)
        {
            foreach (COCNotebookObject notebookObject in this)
            {
                // Uses the same first-match, case-insensitive rule as SearchForName, applied to
                // the media barcode.
                if (String.Compare(strMediaID, notebookObject.MediaID, true) == 0)
                {
                    return notebookObject;
                }
            }

            return null;        // not found
        }

    }
}
