/*
 * Gathers a scene and the chain of records around it into one immutable value: the script that
 * owns the scene, the designation attached to it, that designation's segment and the segment's
 * deposition, plus an optional link. The constructor keeps either the whole chain or nothing, so
 * IsEmpty can look at Scene alone to tell whether the other parts are present. The default value
 * of the struct equals Empty.
 */
using System;

using OblaRo.Extensions;

namespace OblaRo.Models
{
    //========================================================================================================

    public struct DesignationRecordSet : IEquivalence
    {
        //----------------------------------------------------------------------------------------------------

        public DesignationRecordSet(ISceneRecord scene, Link link = null)
        {
            // Each step uses null-conditional access, so a null scene, a missing parent or an
            // attachment that is not a Designation makes the rest of the chain null instead of
            // throwing.
            IScriptRecord script       = scene?.Parent;
            Designation designation    = scene?.Attachment as Designation;
            DepositionSegment segment  = designation?.Parent;
            Deposition deposition      = segment?.Parent;


            // Deposition is null whenever designation or segment is, so this one check covers the
            // full chain; a passed link is dropped too when the set ends up empty.
            if (script is null || deposition is null)
            {
                Scene = null;
                Script = null;
                Designation = null;
                Segment = null;
                Deposition = null;
                Link = null;
            }
            else
            {
                Scene = scene;
                Script = script;
                Designation = designation;
                Segment = segment;
                Deposition = deposition;
                Link = link;
            }
        }

        //----------------------------------------------------------------------------------------------------

        public static DesignationRecordSet Empty => new DesignationRecordSet();
        public readonly bool IsEmpty => (Scene is null);
        public readonly TimeSpan StartTime
        {
            get
            {
                // A link's own start time takes precedence over the designation's range; an empty
                // set reports zero.
                if (Link is not null)
                {
                    return Link.StartTime;
                }
                else if (Designation is null)
                {
                    return TimeSpan.Zero;
                }
                return Designation.TimeRange.Begin;
            }
        }


        //----------------------------------------------------------------------------------------------------

        public IScriptRecord Script { get; }
        public ISceneRecord Scene { get; }
        public Deposition Deposition { get; }
        public DepositionSegment Segment { get; }
        public Designation Designation { get; }
        public Link Link { get; }

        //----------------------------------------------------------------------------------------------------

        public bool IsEquivalent(object other, Tolerance tolerance)
        {
            if (other is not DesignationRecordSet otherRecordSet)
            {
                return false;
            }

            // Two empty sets are equivalent; an empty and a non-empty set never are.
            if (this.IsEmpty && otherRecordSet.IsEmpty)
            {
                return true;
            }
            else if (this.IsEmpty || otherRecordSet.IsEmpty)
            {
                return false;
            }

            if (this.Script.IsEquivalent(otherRecordSet.Script) &&
                this.Scene.IsEquivalent(otherRecordSet.Scene) &&
                this.Deposition.IsEquivalent(otherRecordSet.Deposition) &&
                this.Segment.IsEquivalent(otherRecordSet.Segment) &&
                this.Designation.IsEquivalent(otherRecordSet.Designation))
            {
                // If either side has a link, the result comes from this side's link; when only the
                // other side has one, the null-conditional gives null and the result is false.
                if ((this.Link is not null) || (otherRecordSet.Link is not null))
                {
                    return this.Link?.IsEquivalent(otherRecordSet.Link) ?? false;
                }

                return true;
            }

            return false;
        }

        public bool IsEquivalent(object other)
        {
            return IsEquivalent(other, Tolerance.None);
        }

        //----------------------------------------------------------------------------------------------------

        public override readonly string ToString()
        {
            return this.ToDiagnostic(this.Designation, this.Scene, this.Link);
        }
    }
}
