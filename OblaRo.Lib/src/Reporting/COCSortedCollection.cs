using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using OblaRo.Models;

namespace OblaRo.Reporting
{
    /// <summary>
    /// Custom <a href="http://msdn.microsoft.com/library/en-us/cpref/html/frlrfSystemCollectionsIListClassTopic.asp">IList</a> 
    /// implementation to work around the difficulty encountered with when sorting system <a href="http://msdn.microsoft.com/library/en-us/cpref/html/frlrfSystemCollectionsIListClassTopic.asp">IList</a>s. This <a href="http://msdn.microsoft.com/library/en-us/cpref/html/frlrfSystemCollectionsIListClassTopic.asp">IList</a> 
    /// is based on a generic List and when the KeepSorted property is 
    /// set to <b>True</b>, a sort is performed after adding or inserting and object (single or multiple). <br>
    /// <br>
    /// </summary>
    public class COCSortedCollection : IList
    {
        #region Protected Members

        /// <summary>
        /// Backing store; null items are allowed. Every index-based member reports this order.
        /// Removals keep the relative order of the remaining items, so they leave m_bIsSorted as it
        /// is.
        /// </summary>
        protected List<object> m_aList;
        /// <summary>
        /// Used to compare sortable objects.  If null, <a href="file:\\OblaRo.Reporting.chm::/html/b9a40b00-a6ff-4db9-92e1-9a6f1cd0901c.htm">IOCComparable.Compare</a> is used instead.
        /// </summary>
        protected IComparer m_IComparer;
        /// <summary>
        /// These can be used to track or store whatever objects you would like.  They are not used internally.
        /// </summary>
        protected object m_owner1;
        /// <summary>
        /// These can be used to track or store whatever objects you would like.  They are not used internally.
        /// </summary>
        protected object m_owner2;
        /// <summary>
        /// If TRUE, this collection will keep itself sorted based on <a href="file:\\OblaRo.Reporting.chm::/html/b9a40b00-a6ff-4db9-92e1-9a6f1cd0901c.htm">IOCComparable.Compare</a> or m_IComparer.
        /// </summary>
        protected bool m_bKeepSorted;
        /// <summary>
        /// Starts true because an empty list is ordered, and Clear restores it. After an unordered
        /// change, only Sort sets it back to true.
        /// </summary>
        protected bool m_bIsSorted = true;

        #endregion
        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        public COCSortedCollection()
        {
            Initialize(null, 0);
        }

        /// <summary>
        /// Constructor with initial capacity of list set.
        /// </summary>
        /// <param name="iCapacity">Initial list capacity.</param>
        public COCSortedCollection(int iCapacity)
        {
            Initialize(null, iCapacity);
        }

        /// <summary>
        /// Constructor with item comparer.
        /// </summary>
        /// <param name="Comparer">Item comparer.</param>
        public COCSortedCollection(IComparer Comparer)
        {
            Initialize(Comparer, 0);
        }

        /// <summary>
        /// Constructor with list capacity and comparer.
        /// </summary>
        /// <param name="Comparer">Item comparer.</param>
        /// <param name="iCapacity">Initial list capacity.</param>
        public COCSortedCollection(IComparer Comparer, int iCapacity)
        {
            Initialize(Comparer, iCapacity);
        }
        #endregion
        //-------------------------------------------------------------
        // METHODS
        //-------------------------------------------------------------

        /// <summary>
        /// Returns the index (the ordinal position) of the item if it is contained in the list. Returns -1 if the item is not contained in the list.
        /// 
        /// </summary>
        /// <returns>Ordinal position in the list if contained. -1 if not contained.</returns>
        public virtual int IndexOf(object O)
        {
            // -1 is also returned when the lookup throws, after logging. List.IndexOf matches by
            // Equals, not by the comparer, and returns the first match.
            int iIndex = -1;

            try
            {
                iIndex = m_aList.IndexOf(O);
            }
            catch (Exception e)
            {
                Log.Handle(e, LogAspect.IO_Export);
            }

            return iIndex;
        }

        /// <summary>
        /// Returns the item at specified index. Returns null if index is out of range.
        /// </summary>
        public virtual object GetAt(int iIndex)
        {
            // An out-of-range index gives null, so a null result can't tell a stored null from a
            // missing slot.
            if (iIndex >= 0 && iIndex < Count)
            {
                return m_aList[iIndex];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the item from the list that follows O in ordinal position. 
        /// Returns null if O is not in the list or if O is the last object in the list. 
        /// </summary>
        /// <param name="O">Object to look for in the list.</param>
        public virtual object GetNext(object O)
        {
            int iIndex = -1;

            // With duplicates, the position is that of the first equal item, so the item after a
            // later duplicate is never returned.
            iIndex = IndexOf(O);

            // The Count - 1 bound excludes the last item; a -1 from IndexOf fails the first test.
            if (iIndex >= 0 && iIndex < Count - 1)
            {
                return GetAt(iIndex + 1);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the preceding item (ordinal position) in the list. 
        /// Returns null if O is not in the list or if O is the first item in the list. 
        /// </summary>
        /// <param name="O">Object to look for in the list.</param>
        public virtual object GetPrevious(object O)
        {
            int iIndex = -1;

            iIndex = IndexOf(O);

            // iIndex > 0 rejects both not-found (-1) and the first item (0).
            if (iIndex > 0)
            {
                return GetAt(iIndex - 1);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the first item in the list. Returns null if the list is empty. 
        /// </summary>
        public virtual object GetFirst()
        {
            if (Count > 0)
            {
                return GetAt(0);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the last item in the list. Returns null if the list is empty. 
        /// </summary>
        /// <returns>The last item in the list.</returns>
        public virtual object GetLast()
        {
            if (Count > 0)
            {
                return GetAt(Count - 1);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Sets the value of the item at the specified index. 
        /// </summary>
        /// <remarks>
        /// This method cannot be used if <b>KeepSorted</b> is set to true.
        /// </remarks>
        /// <param name="iIndex">Index of the object to set.</param>
        /// <param name="O">Value of the object.</param>
        public virtual void SetAt(int iIndex, object O)
        {
            // Assignment would bypass the re-sort, so it is refused outright while KeepSorted is
            // true.
            if (m_bKeepSorted)
            {
                throw new InvalidOperationException("[] operator cannot be used to set a value if KeepSorted property is set to true.");
            }
            // An out-of-range index does nothing and raises no error.
            if (iIndex >= 0 && iIndex < Count)
            {
                // This can only clear the flag, never set it back to true, even if the new value
                // restores order. When the list is already unsorted, the neighbour checks are
                // skipped. Example: with neighbours 3 and 7, setting 5 keeps the flag, while
                // setting 9 clears it through the right-hand check.
                if (m_bIsSorted)
                {
                    if (iIndex > 0)
                    {
                        // A null neighbour is skipped, so it never clears the flag.
                        if (m_aList[iIndex - 1] != null)
                        {
                            if (Compare(m_aList[iIndex - 1], O) > 0)
                            {
                                m_bIsSorted = false;
                            }
                        }
                    }
                    if (iIndex < Count - 1)
                    {
                        if (m_aList[iIndex + 1] != null)
                        {
                            if (Compare(O, m_aList[iIndex + 1]) > 0)
                            {
                                m_bIsSorted = false;
                            }
                        }
                    }
                }
                m_aList[iIndex] = O;
            }
        }

        /// <summary>
        /// Gets or sets the value of the item at a specified index. Returns null if the index is out of range. 
        /// </summary>
        public virtual object this[int iIndex]
        {
            get
            {
                return GetAt(iIndex);
            }
            set
            {
                SetAt(iIndex, value);
            }
        }

        /// <summary>
        /// Adds an object to the end of the list.
        /// </summary>
        /// <param name="O">Object to add.</param>
        /// <returns>Ordinal position list list where the object was added. If KeepSorted is TRUE, this will most likely not correspond with the end of list.</returns>
        public virtual int Add(object O)
        {
            int iIndex = -1;

            try
            {
                // The item is appended first so the sort can place it. If the sort throws, the
                // item stays at the end and -1 is returned.
                m_aList.Add(O);
                if (m_bKeepSorted)
                {
                    Sort();
                    // List.Sort is unstable and IndexOf matches by Equals, so with an equal
                    // duplicate this can be the position of another instance.
                    iIndex = IndexOf(O);
                }
                else
                {
                    // Cleared even when the appended item happens to be in order, so the next
                    // Sort(false) does sort.
                    m_bIsSorted = false;
                    iIndex = Count - 1;
                }
            }
            catch (Exception e)
            {
                Log.Handle(e, LogAspect.IO_Export);
            }

            return iIndex;
        }

        /// <summary>
        /// Adds all items in the supplied list to the end of the collection.
        /// </summary>
        /// <param name="OL">System <a href="http://msdn.microsoft.com/library/en-us/cpref/html/frlrfSystemCollectionsIListClassTopic.asp">IList</a> to add.</param>
        public virtual void AddRange(IList OL)
        {
            try
            {
                // A null OL throws from Cast; the exception is logged and nothing is added.
                m_aList.AddRange(OL.Cast<object>());
                if (m_bKeepSorted)
                {
                    Sort();
                }
                else
                {
                    m_bIsSorted = false;
                }
            }
            catch (Exception e)
            {
                Log.Handle(e, LogAspect.IO_Export);
            }
        }

        /// <summary>
        /// Inserts an object into the <a href="http://msdn.microsoft.com/library/en-us/cpref/html/frlrfSystemCollectionsIListClassTopic.asp">IList</a>. If KeepSorted is TRUE, this will most likely not correspond with the insert position.
        /// </summary>
        /// <param name="iIndex">Position to insert at.</param>
        /// <param name="O">Object to insert.</param>
        public virtual void Insert(int iIndex, object O)
        {
            try
            {
                // An out-of-range index throws here; it is logged and nothing is inserted. With
                // KeepSorted, the sort discards the requested position.
                m_aList.Insert(iIndex, O);
                if (m_bKeepSorted)
                {
                    Sort();
                }
                else
                {
                    m_bIsSorted = false;
                }
            }
            catch (Exception e)
            {
                Log.Handle(e, LogAspect.IO_Export);
            }
        }

        /// <summary>
        /// Inserts a collection of objects into the specified <a href="http://msdn.microsoft.com/library/en-us/cpref/html/frlrfSystemCollectionsIListClassTopic.asp">IList</a> starting at a particular index.
        /// </summary>
        /// <param name="iIndex">Index to begin insertion at.</param>
        /// <param name="OL"><a href="http://msdn.microsoft.com/library/en-us/cpref/html/frlrfSystemCollectionsIListClassTopic.asp">IList</a> to be inserted.</param>
        public virtual void InsertRange(int iIndex, IList OL)
        {
            // A negative index is clamped to the front, and an index at or past Count appends.
            // Unlike Insert, a position never fails here.
            if (iIndex < 0) iIndex = 0;
            if (iIndex >= Count)
            {
                AddRange(OL);
                return;
            }

            try
            {
                m_aList.InsertRange(iIndex, OL.Cast<object>());
                if (m_bKeepSorted)
                {
                    Sort();
                }
                else
                {
                    m_bIsSorted = false;
                }
            }
            catch (Exception e)
            {
                Log.Handle(e, LogAspect.IO_Export);
            }
        }

        /// <summary>
        /// Removes the item at the specified ordinal position.
        /// </summary>
        /// <param name="iIndex">Index position of the item to be removed.</param>
        public virtual void RemoveAt(int iIndex)
        {
            // Unlike Insert, a bad index lets ArgumentOutOfRangeException reach the caller.
            m_aList.RemoveAt(iIndex);
        }

        /// <summary>
        /// Removes the first occurrence of a specific object from the <a href="http://msdn.microsoft.com/library/en-us/cpref/html/frlrfSystemCollectionsIListClassTopic.asp">IList</a>.
        /// </summary>
        /// <param name="O">Object to remove.</param>
        public virtual void Remove(object O)
        {
            // Removes the first item equal by Equals; an absent item is ignored.
            m_aList.Remove(O);
        }

        /// <summary>
        /// Removes all elements.
        /// </summary>
        public virtual void Clear()
        {
            m_aList.Clear();
            m_bIsSorted = true;
        }

        /// <summary>
        /// Determines the whether a specific item is contained in the list.
        /// </summary>
        /// <param name="O">Object to search for.</param>
        /// <returns>True if object is contained in the list, False otherwise.</returns>
        public virtual bool Contains(object O)
        {
            return m_aList.Contains(O);
        }

        /// <summary>
        /// Returns a string representation of the list.
        /// </summary>
        /// <returns>A string comprised of the ToString() of each item in the list, in order, separated by "; ".</returns>
        public override string ToString()
        {
            // Example: items "a", "b", "c" give "{a; b; c}"; an empty list gives "{}".
            string strList = "{";
            for (int ii = 0; ii < Count; ii++)
            {
                strList += m_aList[ii]?.ToString();
                if (ii != Count - 1)
                {
                    strList += "; ";
                }
            }
            strList += "}";

            return strList;
        }

        //-------------------------------------------------------------
        // ICOLLECTION IMPLEMENTATION
        //-------------------------------------------------------------

        /// <summary>
        /// Number of items in the list.
        /// </summary>
        public int Count
        {
            get
            {
                return m_aList.Count;
            }
        }

        /// <summary>
        /// Gets the list capacity.
        /// </summary>
        public int Capacity
        {
            get
            {
                // Guarded for the time before Initialize assigns the list.
                if (m_aList == null)
                {
                    return 0;
                }
                else
                {
                    return m_aList.Capacity;
                }
            }
            set
            {
                if (m_aList != null)
                {
                    // A value below Count makes List throw ArgumentOutOfRangeException.
                    m_aList.Capacity = value;
                }
            }
        }

        /// <summary>
        /// Copies the elements of the <a href="http://msdn.microsoft.com/library/en-us/cpref/html/frlrfSystemCollectionsIListClassTopic.asp">IList</a> to a specific position (index) in the <a href="http://msdn.microsoft.com/library/en-us/cpref/html/frlrfSystemArrayClassTopic.asp">Array</a>.
        /// </summary>
        /// <param name="aTarget"><a href="http://msdn.microsoft.com/library/en-us/cpref/html/frlrfSystemArrayClassTopic.asp">Array</a> to copy to.</param>
        /// <param name="iIndex">Start position (index) to copy to.</param>
        public virtual void CopyTo(Array aTarget, int iIndex)
        {
            // Only object[] targets work. Any other array type converts to null, and List.CopyTo
            // then throws ArgumentNullException.
            m_aList.CopyTo(aTarget as object[], iIndex);
        }

        /// <summary>
        /// Must be called by each constructor to ensure proper member variable initialization.
        /// </summary>
        /// <param name="Comparer"><a href="http://msdn.microsoft.com/library/en-us/cpref/html/frlrfSystemCollectionsIComparerInterfaceTopic.asp">IComparer</a> to be used to compare sortable items.</param>
        /// <param name="iCapacity">Initial list capacity.</param>
        protected virtual void Initialize(IComparer Comparer, int iCapacity)
        {
            m_IComparer = Comparer;
            // A capacity of zero or less falls back to the default constructor, since a negative
            // capacity would throw.
            m_aList = iCapacity > 0 ? new List<object>(iCapacity) : new List<object>();
        }

        //-------------------------------------------------------------
        // IENUMERABLE IMPLEMENTATION (via IList)
        //-------------------------------------------------------------

        /// <summary>
        /// Returns an enumerator that can iterate through the <a href="http://msdn.microsoft.com/library/en-us/cpref/html/frlrfSystemCollectionsIList.asp">IList</a>.
        /// </summary>
        public virtual IEnumerator GetEnumerator()
        {
            return m_aList.GetEnumerator();
        }

        //-------------------------------------------------------------
        // SORTING
        //-------------------------------------------------------------

        /// <summary>
        /// Sorts the <a href="http://msdn.microsoft.com/library/en-us/cpref/html/frlrfSystemCollectionsIListClassTopic.asp">IList</a> according to the <a href="file:\\OblaRo.Reporting.chm::/html/m_OCSortedCollection_fields.htm">m_IComparer</a> property. If the <a href="file:\\OblaRo.Reporting.chm::/html/m_OCSortedCollection_fields.htm">m_IComparer</a> property is null,
        /// Sort will called IOCComparable.Compare() for each item in the list. If the items are not based on <a href="file:\\OblaRo.Reporting.chm::/html/m_OCSortedCollection_fields.htm">m_IComparer</a> or <a href="file:\\OblaRo.Reporting.chm::/html/cff0de2a-45cf-4fe2-8578-35f2e14f912d.htm">IOCComparable</a> (cannot be compared), then the results are purely subjective.
        /// </summary>
        /// <param name="bAlways">If TRUE, the sort will be performed no matter what. If FALSE, the sort will be performed only if the<a href="file:\\OblaRo.Reporting.chm::/html/m_OCSortedCollection_IsSorted_P.htm">IsSorted</a> property is FALSE.</param>
        public virtual void Sort(bool bAlways)
        {
            // Zero or one item is already ordered, so the sort is skipped but the flag is still
            // set.
            if (Count > 1)
            {
                if (bAlways || !m_bIsSorted)
                {
                    // List.Sort is unstable: items that compare equal may swap places on any sort.
                    m_aList.Sort((O1, O2) =>
                    {
                        return Compare(O1, O2);
                    });
                }
            }
            m_bIsSorted = true;
        }

        /// <summary>
        /// Ignores IsSorted. Add and Insert use this overload, so every change made while
        /// KeepSorted is true costs a full sort.
        /// </summary>
        public virtual void Sort()
        {
            Sort(true);
        }

        /// <summary>
        /// Compares two items. If <a href="file:\\OblaRo.Reporting.chm::/html/m_OCSortedCollection_fields.htm">m_IComparer</a> is not NULL, it is used to do the comparison. Otherwise, child records are compared by display order, and <a href="file:\\OblaRo.Reporting.chm::/html/b9a40b00-a6ff-4db9-92e1-9a6f1cd0901c.htm">IOCComparable.Compare</a> is called for other items.
        /// </summary>
        /// <returns>-1 if O1 &lt; O2, 0 if O1 = O2, 1 if O1 &gt; O2.</returns>
        protected virtual int Compare(object O1, object O2)
        {
            try
            {
                // The reference check comes first: two nulls give 0, and the same item is equal
                // without asking the comparer.
                if (O1 == O2) return 0;
                if (m_IComparer != null)
                {
                    // A supplied comparer takes precedence over DisplayOrder and IOCComparable,
                    // and it may receive null.
                    return m_IComparer.Compare(O1, O2);
                }
                else if (O1 is IChildRecord Child1 && O2 is IChildRecord Child2)
                {
                    // Both sides must be IChildRecord; a child paired with another type falls
                    // through.
                    return Child1.DisplayOrder.CompareTo(Child2.DisplayOrder);
                }
                else
                {
                    // Nulls sort before non-null items only in this fallback path.
                    if (O1 == null) return -1;
                    if (O2 == null) return 1;
                    if (O1 is IOCComparable comparable1 && O2 is IOCComparable comparable2)
                    {
                        return comparable1.Compare(comparable2, 0L);
                    }
                }

                // Unrelated types, or a pair where only one side is IOCComparable, compare as
                // equal, so their order after a sort is unspecified.
                return 0;
            }
            catch (Exception e)
            {
                Log.Handle(e, LogAspect.IO_Export);
                // An error counts as O1 < O2 whichever way round the pair is passed, so the
                // ordering can become inconsistent.
                return -1;
            }
        }

        #region System.Collections.IList Members

        /// <summary>
        /// <b>True</b> indicates that the collection is protected and cannot be modified.
        /// </summary>
        public bool IsReadOnly
        {
            // List<object> reports false here and for IsFixedSize.
            get { return ((IList)m_aList).IsReadOnly; }
        }

        /// <summary>
        /// <b>True</b> indicates that the collect size has been fixed and can never be larger.
        /// </summary>
        public bool IsFixedSize
        {
            get { return ((IList)m_aList).IsFixedSize; }
        }

        #endregion

        #region System.Collections.ICollection Members

        /// <summary>
        /// <b>True</b> indicates that the collection is handling syncronization internally.
        /// </summary>
        public bool IsSynchronized
        {
            // List<object> reports false; callers must lock SyncRoot themselves.
            get { return ((ICollection)m_aList).IsSynchronized; }
        }

        /// <summary>
        /// The object used to synchronize access to this collection.
        /// </summary>
        public object SyncRoot
        {
            get { return ((ICollection)m_aList).SyncRoot; }
        }

        #endregion

        /// <summary>
        /// Specifies whether the list should be kept sorted.
        /// </summary>
        /// <remarks>
        /// If TRUE, Sort() will be called after each Add() or Insert() operation. Default is FALSE, however, Sort() or Sort(True) can always be called explicitly.
        /// </remarks>
        public bool KeepSorted
        {
            get
            {
                return m_bKeepSorted;
            }
            set
            {
                // Setting true does not sort. The current order holds until the next Add or
                // Insert, or an explicit Sort.
                m_bKeepSorted = value;
            }
        }

        /// <summary>
        /// Determines whether list is currently sorted. TRUE = sorted, FALSE = unsorted.
        /// </summary>
        public bool IsSorted
        {
            get
            {
                return m_bIsSorted;
            }
            set
            {
                // Setting true on an unordered list makes Sort(false) skip it.
                m_bIsSorted = value;
            }
        }

        /// <summary>
        /// The <a href="http://msdn.microsoft.com/library/en-us/cpref/html/frlrfSystemCollectionsIComparerInterfaceTopic.asp">IComparer</a> to be used to compare sortable items.  This can be null, in which case <a href="file:\\OblaRo.Reporting.chm::/html/b9a40b00-a6ff-4db9-92e1-9a6f1cd0901c.htm">IOCComparable.Compare</a> is assumed.
        /// </summary>
        public IComparer Comparer
        {
            get
            {
                return m_IComparer;
            }
            set
            {
                // Changing the comparer neither re-sorts nor clears IsSorted.
                m_IComparer = value;
            }
        }

        /// <summary>
        /// Object that owns the instance of this class. Use it however you like.
        /// </summary>
        public object Owner1
        {
            get
            {
                // Owner1 and Owner2 are never read by this class.
                return m_owner1;
            }
            set
            {
                m_owner1 = value;
            }
        }

        /// <summary>
        /// Object that owns the instance of this class. Use it however you like.
        /// </summary>
        public object Owner2
        {
            get
            {
                return m_owner2;
            }
            set
            {
                m_owner2 = value;
            }
        }
    }
}
