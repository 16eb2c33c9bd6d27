/*
 * Runs the tab for documents, their pages and their annotations (Treatment records). The tab
 * starts opened and registers one local filter for each of the three types. Adding opens the file
 * browser at the case's documents folder. FindNodes maps records to existing tree nodes in three
 * groups. Documents are searched through TreeRoot. Pages and treatments are found by first
 * resolving their parent records to nodes through the same method, then scanning those parents'
 * children. The groups are joined in document, page, annotation order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Models;

namespace OblaRo.ViewModels.MediaTrees
{
    /// <summary>
    /// A view model that manages interactions with media trees.
    /// </summary>
    [ServiceRegistration( ServiceInstanceScope.InstancePerDependency, typeof( IDocumentsTabViewModel ) )]
    public class DocumentsTabViewModel : MediaTabViewModelBase<Document>, IDocumentsTabViewModel
    {
        #region Constructors

        public DocumentsTabViewModel( IMediaTreeContext<Document> context )
            : base( context )
        {
            this.IsOpened = true;
            this.LocalFilters.AddRange( new[]
            {
                Option.Create( "Documents", new RecordSearchFilter( MediaType.Document, null, null, null, null, null ), false ),
                Option.Create( "Pages", new RecordSearchFilter( MediaType.Page, null, null, null, null, null ), false ),
                Option.Create( "Annotations", new RecordSearchFilter( MediaType.Treatment, null, null, null, null, null ), false )
            }.AsReadOnlyArray() );
        }

        #endregion

        #region Methods

        /// <inheritdoc />
        protected override async Task OnAdd()
        {
            // This reads the case from the static OblaRoContext, not from ViewModelContext as
            // the audiovisuals tab does. With no open case, adding does nothing.
            if( !OblaRoContext.Case.TryHold( out var caseContext ) )
            {
                return;
            }

            using( caseContext )
            {
                await this.Commands.ShowFileBrowser.Execute( caseContext.CasePaths.DocumentsFolder );
            }
        }

        /// <inheritdoc />
        protected override IReadOnlyArray<ITreeRecordViewModel> FindNodes( IReadOnlyArray<IRecord> records )
        {
            // The three typed subsets below are drawn from this list, so no two equivalent records
            // are matched twice.
            records = records.DistinctByEquivalence().ToReadOnly();
            var documents = records.ToReadOnlyWhereOfType<Document>();
            var pages = records.ToReadOnlyWhereOfType<Page>();
            var treatments = records.ToReadOnlyWhereOfType<Treatment>();

            // Every slot starts empty, so a type with no records still adds an empty group. Slot 0
            // holds documents, slot 1 pages and slot 2 treatments.
            var nodes = new IReadOnlyArray<ITreeRecordViewModel>[]
            {
                ReadOnlyArray<ITreeRecordViewModel>.Empty,
                ReadOnlyArray<ITreeRecordViewModel>.Empty,
                ReadOnlyArray<ITreeRecordViewModel>.Empty
            };

            if( documents.Any() )
            {
                // A node matches when its Item is a Document equivalent to a requested one. Items
                // of other types reach ContainsEquivalent as null through the as cast.
                nodes[0] = this.TreeRoot.FindChildren<ITreeRecordViewModel>( c => documents.ContainsEquivalent( c.Item as Document ) );
            }

            // Look up parents
            if( pages.Any() )
            {
                var matchedNodes = new List<ITreeRecordViewModel>();
                // Pages with no parent are dropped here and can never be matched. Pages sharing
                // one parent yield that parent once.
                var parents = pages.Select( p => p.Parent ).WhereNotNull().DistinctByEquivalence().ToReadOnly();
                // The recursion resolves parents through this same method. For example, three
                // pages of one document give one parent record, which is found in the documents
                // group before its children are scanned.
                foreach( var parent in this.FindNodes( parents ) )
                {
                    // A parent node with no children is skipped, so no page under it is returned.
                    if( parent.HasChildren )
                    {
                        // Only the pages belonging to this parent are tested against its child
                        // nodes, and IsNodeForRecord decides each pairing.
                        var children = pages.Where( i => i.Parent?.IsEquivalent( parent.Item ) ?? false ).ToReadOnly();
                        matchedNodes.AddRange( parent.Children.Where( c => children.Any( i => this.IsNodeForRecord( i, c ) ) ) );
                    }
                }
                nodes[1] = matchedNodes.AsReadOnlyArray();
            }

            // Look up parents
            if( treatments.Any() )
            {
                // Treatments go through the same two-step parent-then-children lookup as pages.
                var matchedNodes = new List<ITreeRecordViewModel>();
                var parents = treatments.Select( p => p.Parent ).WhereNotNull().DistinctByEquivalence().ToReadOnly();
                foreach( var parent in this.FindNodes( parents ) )
                {
                    if( parent.HasChildren )
                    {
                        var children = treatments.Where( i => i.Parent?.IsEquivalent( parent.Item ) ?? false ).ToReadOnly();
                        matchedNodes.AddRange( parent.Children.Where( c => children.Any( i => this.IsNodeForRecord( i, c ) ) ) );
                    }
                }
                nodes[2] = matchedNodes.AsReadOnlyArray();
            }

            // Callers receive documents first, then pages, then treatments, whichever groups are
            // empty.
            return new CompositeReadOnlyArray<ITreeRecordViewModel>( nodes, true );
        }

        #endregion
    }
}
