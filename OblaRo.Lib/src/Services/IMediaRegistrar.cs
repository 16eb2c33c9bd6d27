/*
 * Covers the media registration pipeline. It creates registrations from paths, validates their
 * Bates numbers and L1 ids, prepares each one and registers the batch. It also adds child pages or
 * segments to a parent, replaces media and copies annotation records between annotateable records,
 * and its id cache can be cleared on its own.
 */
using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Threading;
using System.Threading;
using System.Threading.Tasks;

namespace OblaRo.Services
{
    public interface IMediaRegistrar
    {
        Task ReplaceMedia(IReadOnlyArray<IMediaRecord> media, string keepReplacedMediaAndAddSuffix = null);

        int PrepareRegistration(MediaRegistration registration, IExecutionStatus status);

        Task<IReadOnlyArray<IL1MediaWithFile>> RegisterMedia(IReadOnlyArray<MediaRegistration> registrations, IExecutionStatus status);
             
        /// <summary>
        /// T must be a class implementing IAnnotationRecord, and the copy comes back typed as the
        /// source.
        /// </summary>
        Task<T> CopyAnnotationRecord<T>(T source, IAnnotateableRecord destination, int index) where T : class, IAnnotationRecord;

        /// <summary>
        /// Overload that takes an explicit repository read-write context instead of leaving that
        /// choice to the implementer.
        /// </summary>
        Task<T> CopyAnnotationRecord<T>(T source, IAnnotateableRecord destination, int index, Data.IRepositoryReadWriteContext repo) where T : class, IAnnotationRecord;

        Task<IReadOnlyArray<Page>> AddChildren(IReadOnlyArray<string> paths, Document parent);

        /// <summary>
        /// Same call as for documents, but for an audiovisual parent, returning segments instead of
        /// pages.
        /// </summary>
        Task<IReadOnlyArray<AudiovisualSegment>> AddChildren(IReadOnlyArray<string> paths, Audiovisual parent);

        IReadOnlyArray<MediaRegistration> CreateRegistrations(IReadOnlyArray<string> paths, string registrationRootPath = null, CancellationToken token = default);

        Task<IReadOnlyArray<string>> ValidateBatesNumbers(IReadOnlyArray<MediaRegistration> registrations, CancellationToken token = default);

        Task ValidateL1Ids(IReadOnlyArray<MediaRegistration> registrations, CancellationToken token = default);

        bool HasValidMediaRegistrationPath(IReadOnlyArray<string> paths);

        bool IsValidRegistrationFilePath(string path);

        void ClearIdCache();
    }
}
