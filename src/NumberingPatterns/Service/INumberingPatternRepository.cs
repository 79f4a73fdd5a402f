/*
 * Declares data access for NumberingPattern entities, with application-scoped queries, a
 * label-existence check, synchronous Add and Remove, and a separate SaveChangesAsync. Every async
 * method takes an optional CancellationToken.
 */
using System.Threading;
using System.Threading.Tasks;
using GALREVAN.Framework.Common;
using GALREVAN.SLibrary.Business.NumberingPatterns.Model;
using GALREVAN.SLibrary.Entities;

namespace GALREVAN.SLibrary.Business.NumberingPatterns.Service
{
    public interface INumberingPatternRepository
    {
        Task<IEnumerable<NumberingPattern>> GetAllAsync(Guid applicationId, CancellationToken cancellationToken = default);

        Task<Pagination<NumberingPattern>> FilterAsync(
            Guid applicationId,
            NumberingPatternQueryModel queryModel,
            CancellationToken cancellationToken = default);

        Task<NumberingPattern?> FindAsync(Guid applicationId, Guid id, CancellationToken cancellationToken = default);

        /// <summary>
        /// Separate from FindAsync; both return a nullable entity that callers must check.
        /// </summary>
        Task<NumberingPattern?> FindForUpdateAsync(Guid applicationId, Guid id, CancellationToken cancellationToken = default);

        /// <summary>
        /// excludedId defaults to null, so a caller can pass the id of one pattern to leave out of
        /// the check, such as a pattern being relabelled.
        /// </summary>
        Task<bool> LabelExistsAsync(Guid applicationId, string label, Guid? excludedId = null, CancellationToken cancellationToken = default);

        void Add(NumberingPattern entity);

        void Remove(NumberingPattern entity);

        Task SaveChangesAsync(CancellationToken cancellationToken = default);
    }
}
