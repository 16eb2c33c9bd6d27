using System;
using System.Collections.Generic;

namespace OblaRo.Reporting
{
    /// <summary>
    /// Collection of depo lines.
    /// </summary>
    public class COCXmlDepoLines : COCSortedCollection
    {
        /// <summary>
        /// Constructor - Simply initializes member variables.
        /// </summary>
        public COCXmlDepoLines()
            : base()
        {
            // Lines are kept in insertion order. Every Find overload walks that order and treats
            // it as ascending.
            KeepSorted = false;
        }		
        #region Public Methods
        /// <summary>
        /// Adds the object to the collection.
        /// </summary>
        /// <param name="O">COCXmlDepoLine object to add.</param>
        /// <returns>COCXmlDepoLine object added.  Returns null if failed.</returns>
        public COCXmlDepoLine Add( COCXmlDepoLine O )
        {
            // Exceptions from the base Add are swallowed. A null return is the only sign that the
            // line was not stored.
            try
            {
                base.Add(O);
                return O;
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Removes the object from the collection.
        /// </summary>
        /// <param name="O">COCXmlDepoLine object to remove.</param>
        public void Remove( COCXmlDepoLine O )
        {
            // Failures in the base Remove are swallowed, so a missing or invalid line is silently
            // ignored.
            try
            {
                base.Remove( O );
            }
            catch
            {
            }
        }

        /// <summary>
        /// Checks if object exists in the collection.
        /// </summary>
        /// <param name="O">COCXmlDepoLine object to find.</param>
        /// <returns>True If object found. False otherwise.</returns>
        public bool Contains( COCXmlDepoLine O )
        {
            return base.Contains( O );
        }

        /// <summary>
        /// Returns the COCXmlDepoLine object stored at the specified index.
        /// </summary>
        public COCXmlDepoLine this[int index]
        {
            get
            {
                // as yields null when the stored object is not a COCXmlDepoLine. Callers that
                // dereference the result will throw.
                return GetAt( index ) as COCXmlDepoLine;
            }
        }

        /// <summary>
        /// Returns index of the item in the collection.
        /// </summary>
        /// <param name="O">COCXmlDepoLine object for which to find the index.</param>
        /// <returns>Index of the item in the collection.  -1 if not found.</returns>
        public int IndexOf( COCXmlDepoLine O )
        {
            return base.IndexOf( O );
        }

        /// <summary>
        /// Finds a depo at the video position provided.  The result can be an
        /// exact hit, meaning the item found equals the video position provided.
        /// Alternatively the result can be an approximate hit, meaning the item at that
        /// index in this collection is close to the video position provided but not 
        /// exactly the same.  Specify if you want an exact hit using the bMustMatch parameter.
        /// </summary>
        /// <param name="iStartAt">The 0 based index of this collection at which to start the search at.  The search will start
        /// at this location and move in one direction until it finds a suitable match or until it reached the
        /// beginning or end of the collection.</param>
        /// <param name="dVideoPosition">Video position for which to find a match for.</param>
        /// <param name="bMustMatch">If true, then only an exact match is returned.</param>
        /// <returns>The 0 based index of this collection for the depo that matched the video position provided.  
        /// -1 If method fails or Exact match not found and must match is flagged.</returns>
        public int Find( int iStartAt, double dVideoPosition, bool bMustMatch )
        {
            // i and j outlive the loops: after a search, i holds the last index that stayed on the
            // starting side of the target and j holds the index where the walk stopped, one past
            // the end, or -1. The approximate result is chosen from these two.
            int i = iStartAt;
            int j;
            int result = -1;
            double dLeft = 0;
            double dRight = 0;
            double dResult = 0;

            try
            {
                if ( ( null == m_aList ) || ( 0 == m_aList.Count ) )
                {
                    // An empty collection always gives -1, whatever bMustMatch is set to.
                    return -1;	// No items in the collection.
                }

                // Test for whether the provided start at location is relevant.
                if ( ( iStartAt < 0 ) || ( iStartAt >= m_aList.Count ) )
                {
                    // Set to first item.
                    iStartAt = 0;
                }

                // Check if the current item is the one we're looking for.
                dLeft = this[iStartAt].CheckVideoPosition( dVideoPosition );
                // CheckVideoPosition is read as a signed distance. Zero is an exact hit, positive
                // means the target lies later than this line, and negative means it lies earlier.
                // The search direction and both stop tests rely on this sign convention.
                if ( 0 == dLeft )
                {
                    // Found it.
                    return iStartAt;
                }

                // Contains the position 'nearest' item but not the exact match if we do not find an exact match.
                dResult = dLeft;    
                dRight = dLeft;
                // i is reset here because iStartAt may have been changed to 0 above, after i was
                // first set from the caller's value.
                i = iStartAt;

                // Only one direction is ever walked, chosen by the sign at the start index. This
                // gives a correct nearest line only if the lines are stored in ascending order.
                // KeepSorted is false, so that order is whatever order the lines were added in.
                if ( dLeft > 0 )
                {
                    // We're too far up the list.  
                    // The result is < the desired result.
                    for ( j = ( iStartAt + 1); j < Count; j++ )
                    {
                        // Check if it matches.
                        dRight = this[j].CheckVideoPosition( dVideoPosition );
                        if ( 0 == dRight )
                        {
                            // Found it.
                            return j;
                        }
                        // A change of sign means the walk has crossed the target. The line at j is
                        // the first one past it, and i is the last one before it.
                        if ( dRight < 0 )
                        {
                            // The result is greater than the desired result, therefore we have gone too far.
                            break;
                        }

                        // Track the distance of the last line still before the target, so it can
                        // be compared with the overshooting line after the loop.
                        dResult = dRight;      
                        i = j;
                    }
                }
                else
                {
                    // We're too far down the list.  
                    // The result is greater than the desired result.
                    for ( j = ( iStartAt - 1); j >= 0; j-- )
                    {
                        // Check if it matches.
                        dRight = this[j].CheckVideoPosition( dVideoPosition );
                        if ( 0 == dRight )
                        {
                            // Found it.
                            return j;
                        }
                        if ( dRight > 0 )
                        {
                            // The result is < the desired result, therefore we have gone too far.
                            break;
                        }

                        dResult = dRight;      
                        i = j;
                    }
                }

                // If not tagged for only exact match then either return the last index tested (or the original one).
                if ( ! bMustMatch )
                {
                    // The two values are equal only when the loop ran off the end of the list
                    // without crossing the target, or when it never ran because the start index
                    // was already at the edge. In both cases no overshooting line exists, so the
                    // last tested index is returned. After a break, dResult and dRight have
                    // opposite signs and cannot be equal.
                    if ( dResult == dRight )
                    {
                        // The search reached the end of the list.  Return the last index tested.
                        result = i;
                    }
                    else
                    {
                        // The closer of the two neighbours wins. On a tie, the line before the
                        // target (i) is preferred over the one after it (j).
                        if ( Math.Abs( dResult ) <= Math.Abs( dRight ) ) // Convert to abs values
                        {
                            result = i;
                        }
                        else
                        {
                            // Return the next index
                            result = j;
                        }
                    }
                }
            }
            catch
            {
            }

            return result;
        }

        /// <summary>
        /// Finds a depo at the video position provided.  The result can be an
        /// exact hit, meaning the item found equals the video position provided.
        /// Alternatively the result can be an approximate hit, meaning the item at that
        /// index in this collection is close to the video position provided but not 
        /// exactly the same.  Specify if you want an exact hit using the bMustMatch parameter.
        /// </summary>
        /// <param name="dVideoPosition">Video position for which to find a match for.</param>
        /// <param name="bMustMatch">If true, then only an exact match is returned.</param>
        /// <returns>The 0 based index of this collection for the depo that matched the video position provided.  
        /// -1 If method fails or Exact match not found and must match is flagged.</returns>
        public int Find( double dVideoPosition, bool bMustMatch )
        {
            // The search starts at index 0, so with ascending data it always walks forward.
            return Find( 0, dVideoPosition, bMustMatch );
        }

        /// <summary>
        /// Finds a depo at the video position provided.  Only an exact hit is returned.
        /// </summary>
        /// <param name="iStartAt">The 0 based index of this collection at which to start the search at.  The search will start
        /// at this location and move in one direction until it finds a suitable match or until it reached the
        /// beginning or end of the collection.</param>
        /// <param name="dVideoPosition">Video position for which to find a match for.</param>
        /// <returns>The 0 based index of this collection for the depo that matched the video position provided.  
        /// -1 If method fails or Exact match not found.</returns>
        public int Find( int iStartAt, double dVideoPosition )
        {
            // Only an exact match counts, so -1 is returned whenever no line has this exact video
            // position.
            return Find( iStartAt, dVideoPosition, true );
        }

        /// <summary>
        /// Finds a depo at the video position provided.  Only an exact hit is returned.
        /// </summary>
        /// <param name="dVideoPosition">Video position for which to find a match for.</param>
        /// <returns>The 0 based index of this collection for the depo that matched the video position provided.  
        /// -1 If method fails or Exact match not found.</returns>
        public int Find( double dVideoPosition )
        {
            return Find( 0, dVideoPosition, true );
        }

        /// <summary>
        /// Finds a depo at the PGLN provided.  The result can be an
        /// exact hit, meaning the item found equals the PGLN provided.
        /// Alternatively the result can be an approximate hit, meaning the item at that
        /// index in this collection is close to the PGLN provided but not 
        /// exactly the same.  Specify if you want an exact hit using the bMustMatch parameter.
        /// </summary>
        /// <param name="iStartAt">The 0 based index of this collection at which to start the search at.  The search will start
        /// at this location and move in one direction until it finds a suitable match or until it reached the
        /// beginning or end of the collection.</param>
        /// <param name="lPGLN">PGLN for which to find a match for.</param>
        /// <param name="bMustMatch">If true, then only an exact match is returned.</param>
        /// <returns>The 0 based index of this collection for the depo that matched the PGLN provided.  
        /// -1 If method fails or Exact match not found and must match is flagged.</returns>
        public int Find( int iStartAt, long lPGLN, bool bMustMatch )
        {
            int i = iStartAt;
            int j;
            int result = -1;
            long lLeft = 0;
            long lRight = 0;
            long lResult = 0;

            try
            {
                if ( ( null == m_aList ) || ( 0 == m_aList.Count ) )
                {
                    return -1;	// No items in the collection.
                }

                // Test for whether the provided start at location is relevant.
                if ( ( iStartAt < 0 ) || ( iStartAt >= m_aList.Count ) )
                {
                    // Set to first item.
                    iStartAt = 0;
                }

                // Check if the current item is the one we're looking for.
                lLeft = ( lPGLN - this[iStartAt].PGLN );
                // The PGLN search mirrors the video-position search. Here the signed distance is
                // the target minus the line's PGLN, so positive means the target is further down
                // the list.
                if ( 0 == lLeft )
                {
                    // Found it.
                    return iStartAt;
                }

                // Contains the index nearest item but not the exact match if we do not find an exact match.
                lResult = lLeft;    
                lRight = lLeft;
                i = iStartAt;

                // Example: lines with PGLN 100, 105 and 110, target 108, start 0. The start
                // distance is 8, so the walk goes forward. Index 1 gives 3, so i becomes 1. Index
                // 2 gives -2 and the walk stops. Since |3| > |-2|, index 2 is returned when
                // bMustMatch is false. When it is true, -1 is returned.
                if ( lLeft > 0 )
                {
                    // We're too far up the list.  
                    // The result is < the desired result.
                    for ( j = ( iStartAt + 1); j < Count; j++ )
                    {
                        // Check if it matches.
                        lRight = lPGLN - this[j].PGLN;
                        if ( 0 == lRight )
                        {
                            // Found it.
                            return j;
                        }
                        // Crossing zero means the target falls between i and j, so walking further
                        // cannot find an exact match.
                        if ( lRight < 0 )
                        {
                            // The result is greater than the desired result, therefore we have gone too far.
                            break;
                        }

                        lResult = lRight;      
                        i = j;
                    }
                }
                else
                {
                    // We're too far down the list.  
                    // The result is greater than the desired result.
                    for ( j = ( iStartAt - 1); j >= 0; j-- )
                    {
                        // Check if it matches.
                        lRight = lPGLN - this[j].PGLN;
                        if ( 0 == lRight )
                        {
                            // Found it.
                            return j;
                        }
                        if ( lRight > 0 )
                        {
                            // The result is < the desired result, therefore we have gone too far.
                            break;
                        }

                        lResult = lRight;      
                        i = j;
                    }
                }

                // If not tagged for only exact match then either return the last index tested (or the original one).
                if ( ! bMustMatch )
                {
                    // The values are equal only when no overshooting line was found: the end of
                    // the list was reached, or the start index was already at an edge. In that
                    // case the last index tested is the nearest line.
                    if ( lResult == lRight )
                    {
                        // The search reached the end of the list.  Return the last index tested.
                        result = i;
                    }
                    else
                    {
                        // The nearer of the two bracketing lines is returned. Equal distances
                        // favour i, the line on the starting side.
                        if ( Math.Abs( lResult ) <= Math.Abs( lRight ) ) // Convert to abs values
                        {
                            result = i;
                        }
                        else
                        {
                            // Return the next index
                            result = j;
                        }
                    }
                }
            }
            catch
            {
            }

            return result;
        }

        /// <summary>
        /// Finds a depo at the PGLN provided.  The result can be an
        /// exact hit, meaning the item found equals the PGLN provided.
        /// Alternatively the result can be an approximate hit, meaning the item at that
        /// index in this collection is close to the PGLN provided but not 
        /// exactly the same.  Specify if you want an exact hit using the bMustMatch parameter.
        /// </summary>
        /// <param name="lPGLN">PGLN for which to find a match for.</param>
        /// <param name="bMustMatch">If true, then only an exact match is returned.</param>
        /// <returns>The 0 based index of this collection for the depo that matched the PGLN provided.  
        /// -1 If method fails or Exact match not found and must match is flagged.</returns>
        public int Find( long lPGLN, bool bMustMatch )
        {
            // The search starts at index 0, so it walks forward through the whole list until it
            // crosses the target.
            return Find( 0, lPGLN, bMustMatch );
        }

        /// <summary>
        /// Finds a depo at the PGLN provided.  Only an exact hit is returned.
        /// </summary>
        /// <param name="iStartAt">The 0 based index of this collection at which to start the search at.  The search will start
        /// at this location and move in one direction until it finds a suitable match or until it reached the
        /// beginning or end of the collection.</param>
        /// <param name="lPGLN">PGLN for which to find a match for.</param>
        /// <returns>The 0 based index of this collection for the depo that matched the PGLN provided.  
        /// -1 If method fails or Exact match not found.</returns>
        public int Find( int iStartAt, long lPGLN )
        {
            // Only an exact match counts, so -1 is returned whenever no line has this exact PGLN.
            return Find( iStartAt, lPGLN, true );
        }

        /// <summary>
        /// Finds a depo at the PGLN provided.  Only an exact hit is returned.
        /// </summary>
        /// <param name="lPGLN">PGLN for which to find a match for.</param>
        /// <returns>The 0 based index of this collection for the depo that matched the PGLN provided.  
        /// -1 If method fails or Exact match not found.</returns>
        public int Find( long lPGLN )
        {
            return Find( 0, lPGLN, true );
        }
        /// <summary>
        /// Indicates if one or all depo lines are synchronized.
        /// </summary>
        /// <param name="bAll">If true, then function checks to see if all lines are synced.  
        /// False if it should check if at least one is synced.</param>
        /// <returns>True if all requested info can be verified as synced.  False otherwise.</returns>
        public bool IsSynched( bool bAll )
        {
            // An empty collection reports false even when bAll is true, so "all synced" is never
            // true for zero lines.
            bool bResult = false;

            // Ensure the collection holds items.
            if ( Count > 0 )
            {
                // The starting value is the answer when no line disproves it: true for the "all"
                // test, false for the "any" test.
                if ( bAll )
                {
                    bResult = true;
                }
                else
                {
                    bResult = false;
                }
                foreach ( COCXmlDepoLine Line in this )
                {
                    if ( bAll )
                    {
                        // All are synched, test for false
                        if ( !Line.IsSynched )
                        {
                            bResult = false;
                            // The first unsynced line settles the "all" test, so the remaining
                            // lines are not checked.
                            break;
                        }
                    }
                    else
                    {
                        // Test if one is true
                        if ( Line.IsSynched )
                        {
                            bResult = true;
                            // The first synced line settles the "any" test.
                            break;
                        }
                    }
                }

            }
            return bResult;
        }

        /// <summary>
        /// Returns the first synchronized depo.
        /// </summary>
        /// <returns>The first synchronized depo.  Null if none found.</returns>
        public COCXmlDepoLine GetFirstSynched()
        {
            COCXmlDepoLine RetVal = null;
            // The scan follows stored order, so "first" means the earliest line added that is
            // synced, not the earliest by video position.
            foreach ( COCXmlDepoLine Line in this )
            {
                if ( Line.IsSynched )
                {
                    RetVal = Line;
                    break;
                }
            }
            return RetVal;
        }

        #endregion
    }
}
