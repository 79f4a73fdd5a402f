/*
 * Declares data access for FrequencyDefinition entities, with each query scoped by application id
 * and taking an optional CancellationToken. Add and Remove are synchronous and take no application
 * id, and writing is a separate SaveChangesAsync call.
 */
using System.Threading;
using System.Threading.Tasks;
using GALREVAN.Framework.Common;
using GALREVAN.SLibrary.Business.FrequencyDefinitions.Model;
using GALREVAN.SLibrary.Entities;

namespace GALREVAN.SLibrary.Business.FrequencyDefinitions.Service
{
    public interface IFrequencyDefinitionRepository
    {
        Task<IEnumerable<FrequencyDefinition>> GetAllAsync(Guid applicationId, CancellationToken cancellationToken = default);

        Task<Pagination<FrequencyDefinition>> FilterAsync(
            Guid applicationId,
            FrequencyDefinitionQueryModel queryModel,
            CancellationToken cancellationToken = default);

        Task<FrequencyDefinition?> FindAsync(Guid applicationId, Guid id, CancellationToken cancellationToken = default);

        /// <summary>
        /// Kept apart from FindAsync. Both finds return a nullable entity, so callers must handle a
        /// null result.
        /// </summary>
        Task<FrequencyDefinition?> FindForUpdateAsync(Guid applicationId, Guid id, CancellationToken cancellationToken = default);

        void Add(FrequencyDefinition entity);

        void Remove(FrequencyDefinition entity);

        Task SaveChangesAsync(CancellationToken cancellationToken = default);
    }
}
