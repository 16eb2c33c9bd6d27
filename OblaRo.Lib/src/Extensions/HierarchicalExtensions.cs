/*
 * Tree queries over objects with parent and child links: ancestor walks up the Parent chain, child
 * and descendant searches down the Children lists, root and common-ancestor lookups, and a
 * scope-driven relation search built from these. Every search filters by runtime type and an
 * optional predicate and returns a read-only array, with ancestor lists ordered nearest first.
 * Descendant results are stitched together from per-level pieces with CompositeReadOnlyArray. The
 * private limit overloads of FindChildren, FindDescendants and FindDescendentsOfChildren call one
 * another recursively and share a remaining-match budget, which lets FindFirstDescendant stop
 * after one hit.
 */
using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Services;
using System;
using JetBrains.Annotations;
using System.Collections.Generic;
using System.Linq;

namespace OblaRo.Extensions {
    public static class HierarchicalExtensions {
        /// <summary>
        /// Relation searches without a scope use RelationScope.All, which covers the whole tree the
        /// node belongs to, starting at its root.
        /// </summary>
        public static IReadOnlyArray<Object> FindRelations(this IHierarchic node, [InstantHandle] Func<Object, Boolean> predicate) {
            return FindRelationsInternal<Object>(node, RelationScope.All, predicate);
        }


        public static IReadOnlyArray<TRelation> FindRelations<TRelation>(this IHierarchic node, [InstantHandle]Func<TRelation, Boolean> predicate) where TRelation : class {
            return FindRelationsInternal(node, RelationScope.All, predicate);
        }

        public static IReadOnlyArray<Object> FindRelations(this IHierarchic node, RelationScope scope, [InstantHandle] Func<Object, Boolean> predicate) {
            return FindRelationsInternal<Object>(node, scope, predicate);
        }

        public static IReadOnlyArray<TRelation> FindRelations<TRelation>(this IHierarchic node, RelationScope scope, [InstantHandle] Func<TRelation, Boolean> predicate) where TRelation : class {
            return FindRelationsInternal<TRelation>(node, scope, predicate);
        }

        /// <summary>
        /// Passes a null predicate, which FindRelationsInternal replaces with one accepting every
        /// TRelation.
        /// </summary>
        public static IReadOnlyArray<TRelation> FindRelations<TRelation>(this IHierarchic node, RelationScope scope) where TRelation : class {
            return FindRelationsInternal<TRelation>(node, scope, null);
        }

        public static IReadOnlyArray<IParent> FindCommonAncestors(this IHasParent child, params IHasParent[] others) {
            return FindCommonAncestors<IParent>(child, others);
        }
        /// <summary>
        /// Ancestor lists come back nearest first, so each is reversed to root first and the lists
        /// are compared level by level from the root down; the shared prefix is the common
        /// ancestry, returned nearest first again. Example: ancestors A, B, Root for the child and
        /// C, B, Root for another give Root, B, A and Root, B, C; levels 0 and 1 match, level 2
        /// differs, so the result is B, Root.
        /// </summary>
        public static IReadOnlyArray<T> FindCommonAncestors<T>(this IHasParent child, params IHasParent[] others) where T : class {
            if (child == null)
                return ReadOnlyArray<T>.Empty;

            var result = new List<T>();
            var aAncestors = new List<IReadOnlyList<T>>();
            var tAncestors = ReadOnlyArray.ToReadOnly(child.FindAncestors<T>().Reverse());
            aAncestors.Add(tAncestors);
            aAncestors.AddRange(others.Select(o => ReadOnlyArray.ToReadOnly(o.FindAncestors<T>().Reverse())));

            // Any node with no ancestors of type T means nothing can be shared.
            if (aAncestors.Any(a => a.Count == 0)) return ReadOnlyArray<T>.Empty;

            var commonCount = aAncestors.Min(a => a.Count);
            for (var ix = 0; ix < commonCount; ix++) {
                var levelItem = tAncestors[ix];
                // T is only constrained to class, so this is a reference comparison; the first
                // level where any list differs ends the common prefix.
                if (aAncestors.Any(a => a[ix] != levelItem)) break;
                result.Add(levelItem);
            }
            result.Reverse();

            return new ReadOnlyArray<T>(result, true);
        }
        /// <summary>
        /// The ancestor list ends with the topmost IParent, so its last item is the root; a node
        /// without ancestors is its own root only if it is an IParent, otherwise null is returned.
        /// </summary>
        public static IParent FindRoot(this IHasParent node) {
            var ancestors = node.FindAncestors<IParent>();
            if (ancestors.Count > 0)
                return ancestors.Last();
            return node as IParent;
        }

        public static TRoot FindRoot<TRoot>(this IHasParent node) where TRoot : class
            => node.FindRoot() as TRoot;

        public static IReadOnlyArray<IParent> FindAncestors(this IHasParent child)
            => FindAncestors<IParent>(child);

        public static IReadOnlyArray<T> FindAncestors<T>(this IHasParent child) where T : class
            => FindAncestors(child, (T d) => true);



        public static IReadOnlyArray<IParent> FindAncestors(this IHasParent child, [InstantHandle] Func<IParent, Boolean> predicate)
            => FindAncestors<IParent>(child, predicate);

        /// <summary>
        /// Walks up the Parent links, nearest first, skipping ancestors that are not T or fail the
        /// predicate without stopping; the walk ends when a parent is null or does not implement
        /// IHasParent. The starting node is never included, and a null child gives an empty result.
        /// </summary>
        public static IReadOnlyArray<T> FindAncestors<T>(this IHasParent child, [InstantHandle] Func<T, Boolean> predicate) where T : class {
            var result = new List<T>();
            var parent = child?.Parent;
            while (parent != null) {
                if (parent is T type && predicate(type)) {
                    result.Add(type);
                }
                parent = (parent as IHasParent)?.Parent;
            }
            return result.AsReadOnlyArray();
        }
        public static IReadOnlyArray<IChild> FindChildren(this IHasChildren node)
            => FindChildren<IChild>(node);

        public static IReadOnlyArray<T> FindChildren<T>(this IHasChildren node) where T : class
            => FindChildren(node, (T d) => true);


        public static IReadOnlyArray<IChild> FindChildren(this IHasChildren node, [InstantHandle] Func<IChild, Boolean> predicate)
            => FindChildren<IChild>(node, predicate);

        public static IReadOnlyArray<T> FindChildren<T>(this IHasChildren node, [InstantHandle] Func<T, Boolean> predicate) where T : class
            => FindChildren(node, predicate, Int32.MaxValue);
        /// <summary>
        /// The limit counts matches, not visited children; the public overloads pass
        /// Int32.MaxValue, which acts as no limit.
        /// </summary>
        private static IReadOnlyArray<T> FindChildren<T>(this IHasChildren node, [InstantHandle] Func<T, Boolean> predicate, Int32 limit) where T : class {
            // Returning on zero is needed because the loop only stops when the budget reaches
            // exactly zero after a decrement; starting from zero it would go negative and never
            // stop.
            if (node?.HasChildren != true || limit == 0) return ReadOnlyArray<T>.Empty;

            var limitRemaining = limit;
            var results = new List<T>();
            foreach (var child in node.Children.ToReadOnly()) {
                if (child is T type && predicate(type)) {
                    results.Add(type);
                    limitRemaining--;
                    if (limitRemaining == 0) break;
                }
            }

            return new ReadOnlyArray<T>(results, true);
        }

        public static IReadOnlyArray<IChild> FindDescendants(this IHasChildren node) => node.FindDescendants<IChild>();

        public static IReadOnlyArray<T> FindDescendants<T>(this IHasChildren node) where T : class
            => node.FindDescendants((T d) => true);


        public static IReadOnlyArray<IChild> FindDescendants(this IHasChildren node, [InstantHandle] Func<IChild, Boolean> predicate) => node.FindDescendants<IChild>(predicate);

        public static IReadOnlyArray<T> FindDescendants<T>(this IHasChildren node, [InstantHandle] Func<T, Boolean> predicate) where T : class
            => node.FindDescendants(predicate, Int32.MaxValue);
        /// <summary>
        /// Children come before deeper levels, so results are breadth-first at the top level and
        /// depth-first below it. The limit is shared across levels; FindFirstDescendant relies on
        /// it to stop early.
        /// </summary>
        private static IReadOnlyArray<T> FindDescendants<T>(this IHasChildren node, [InstantHandle] Func<T, Boolean> predicate, Int32 limit) where T : class {
            if (node?.HasChildren != true || limit == 0) return ReadOnlyArray<T>.Empty;

            var limitRemaining = limit;

            var childResults = node.FindChildren(predicate, limitRemaining);

            // Example: with limit 1 and a matching child, the child search returns one item, the
            // budget drops to 0 and deeper levels are never searched.
            limitRemaining -= childResults.Count;
            if (limitRemaining == 0) return childResults;

            // Only the remaining budget is passed down, so the total across all levels stays
            // within the limit.
            var descendentResults = node.FindDescendentsOfChildren(predicate, limitRemaining);

            return new CompositeReadOnlyArray<T>(new[] { childResults, descendentResults }, true);
        }
        /// <summary>
        /// A budget of one stops the search at the first match: a matching direct child wins over
        /// any deeper node, otherwise the first hit below the children in child order. Returns null
        /// when nothing matches.
        /// </summary>
        public static T FindFirstDescendant<T>(this IHasChildren node, [InstantHandle] Func<T, Boolean>? predicate = null) where T: class {
            return node.FindDescendants(predicate ?? (_ => true), 1).FirstOrDefault();
        }
        /// <summary>
        /// True only when the candidate's own Parent is this node by reference; objects without
        /// IHasParent give false.
        /// </summary>
        public static Boolean HasChild(this IHasChildren parent, Object child) => (child as IHasParent)?.Parent == parent;
        /// <summary>
        /// Delegates to the ancestor walk from the candidate, so the node is found only if every
        /// link in between implements IHasParent and the node itself is an IParent.
        /// </summary>
        public static Boolean HasDescendant(this IHasChildren parent, Object descendent) => descendent is IHasParent child && child.HasAncestor(parent);
        /// <summary>
        /// Only IParent ancestors are tested; a null child gives false.
        /// </summary>
        public static Boolean HasAncestor(this IHasParent child, Object ancestor)
            => child?.FindAncestors(a => a == ancestor).Any() ?? false;
        public static Boolean HasAncestorOfType<T>(this IHasParent child)
            => child?.FindAncestors(a => a is T).Any() ?? false;

        /// <summary>
        /// Counts the rows shown under this node: a collapsed node contributes none, an expanded
        /// one its ChildCount plus each child's own visible count. Every child must be an ITreeNode
        /// or the cast throws. Example: an expanded root with two children, one of them expanded
        /// with three collapsed children, gives 2 + 3 = 5.
        /// </summary>
        public static Int32 GetVisibleDescendentCount(this ITreeNode parent) {
            if (!parent.IsExpanded) return 0;
            var sum = parent.Children.Cast<ITreeNode>().Select(GetVisibleDescendentCount).DefaultIfEmpty().Sum();
            return parent.ChildCount + sum;
        }








        /// <summary>
        /// Segments are appended in a fixed order (current, children, deeper descendants, parent,
        /// ancestors, root) and merged into one composite result.
        /// </summary>
        private static IReadOnlyArray<TRelation> FindRelationsInternal<TRelation>(this Object node, RelationScope scope, [InstantHandle] Func<TRelation, Boolean> predicate) where TRelation : class {
            if (node == null) return ReadOnlyArray<TRelation>.Empty;
            predicate ??= d => true;

            var results = new List<IReadOnlyArray<TRelation>>();
            var asParent = node as IHasParent;
            var asChildren = node as IHasChildren;
            var asT = node as TRelation;
            // Extended may only appear as part of All; any other scope carrying it fails the
            // guard.
            Guard.IsFalse(scope.HasFlag(RelationScope.Extended) && scope != RelationScope.All, $"isExtendedButNotAll");
            if (scope == RelationScope.All) {
                // Searches from the root when one is found, else from the node itself, so the node
                // and every sibling branch are covered by the subtree search.
                var top = (asParent?.FindRoot() as IHasChildren) ?? asChildren;
                if (top == null) return ReadOnlyArray<TRelation>.Empty;

                // check roots object
                if (top is TRelation root && predicate(root)) {
                    results.Add(root.AsReadOnlyArrayOf(false));
                }
                // get entire subtree, including children and children's descendents
                results.Add(top.FindDescendants(predicate));

                return new CompositeReadOnlyArray<TRelation>(results.ToArray(), true);
            } else {
                // check own type
                if (scope.HasFlag(RelationScope.Current) && asT != null && predicate(asT)) {
                    results.Add(asT.AsReadOnlyArrayOf(false));
                }
                // look in children
                if (scope.HasFlag(RelationScope.Children) && asChildren != null) {
                    results.Add(asChildren.FindChildren(predicate));
                }

                // look in entire children subtree
                if (scope.HasFlag(RelationScope.Descendents) && asChildren != null) {
                    // FindDescendentsOfChildren starts one level below the children, so
                    // Descendents alone yields grandchildren and deeper, and combining it with
                    // Children does not repeat the children.
                    results.Add(asChildren.FindDescendentsOfChildren(predicate, Int32.MaxValue));

                }

                // look in parent
                if (scope.HasFlag(RelationScope.Parent) && asParent != null) {
                    if (asParent.Parent is TRelation parent && predicate(parent)) {
                        results.Add(parent.AsReadOnlyArrayOf(false));
                    }
                }

                // look in ancestors
                if (scope.HasFlag(RelationScope.Ancestors) && asParent != null) {
                    // The walk starts from the parent and excludes it, so Ancestors alone begins
                    // at the grandparent; nothing is added when the parent lacks IHasParent.
                    if (asParent.Parent is IHasParent ascendant)
                        results.Add(ascendant.FindAncestors(predicate));

                }

                // look in root
                if (scope.HasFlag(RelationScope.Root) && asParent != null) {
                    // The root is skipped when the last segment added already ends with it, as an
                    // ancestor segment reaching the root does.
                    if (asParent.FindRoot() is TRelation root && predicate(root) && results.LastOrDefault()?.LastOrDefault() != root) {
                        results.Add(root.AsReadOnlyArrayOf(false));
                    }
                }

                return new CompositeReadOnlyArray<TRelation>(results.ToArray(), true);
            }
        }
        /// <summary>
        /// Runs FindDescendants on each child in turn with one shared budget and stops once the
        /// budget is used up.
        /// </summary>
        private static IReadOnlyArray<T> FindDescendentsOfChildren<T>(this IHasChildren node, [InstantHandle] Func<T, Boolean> predicate, Int32 limit) where T : class {
            if (node == null) return ReadOnlyArray<T>.Empty;

            var children = node.Children.ToReadOnly();

            var limitRemaining = limit;
            // Every slot starts as an empty array so children without IHasChildren, or those after
            // the budget runs out, still give a non-null piece to the composite.
            var descendentResults = new IReadOnlyArray<T>[children.Count];
            for (var ix = 0; ix < descendentResults.Length; ix++) {
                descendentResults[ix] = ReadOnlyArray<T>.Empty;
            }

            for (var ix = 0; ix < children.Count; ix++) {
                var child = children[ix];
                if (child is IHasChildren childAsParent) {
                    var results = childAsParent.FindDescendants(predicate, limitRemaining);
                    limitRemaining -= results.Count;
                    descendentResults[ix] = results;

                    if (limitRemaining == 0) break;
                }
            }

            return new CompositeReadOnlyArray<T>(descendentResults, true);
        }
    }
}
