/*
 * Declares the application-facing operations on frequency definitions, which exchange
 * FrequencyDefinitionModel objects rather than entities. Reads return a list, a Pagination page or
 * a nullable single model. Create, update and delete take the acting RequestUser, and every method
 * accepts an optional CancellationToken.
 */
using System.Threading;
using System.Threading.Tasks;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.SLibrary.Business.FrequencyDefinitions.Model;

namespace GALREVAN.SLibrary.Business.FrequencyDefinitions.Service
{
    public interface IFrequencyDefinitionService
    {
        Task<IEnumerable<FrequencyDefinitionModel>> GetAllAsync(Guid applicationId, CancellationToken cancellationToken = default);

        Task<Pagination<FrequencyDefinitionModel>> FilterAsync(
            Guid applicationId,
            FrequencyDefinitionQueryModel queryModel,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// The result is nullable, so callers must handle the case where no model comes back for
        /// the id.
        /// </summary>
        Task<FrequencyDefinitionModel?> GetByIdAsync(Guid applicationId, Guid id, CancellationToken cancellationToken = default);

        Task<FrequencyDefinitionModel> CreateAsync(
            Guid applicationId,
            FrequencyDefinitionModel model,
            RequestUser actor,
            CancellationToken cancellationToken = default);

        Task<FrequencyDefinitionModel> UpdateAsync(
            Guid applicationId,
            Guid id,
            FrequencyDefinitionModel model,
            RequestUser actor,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Returns no value, while create and update return the resulting model.
        /// </summary>
        Task DeleteAsync(
            Guid applicationId,
            Guid id,
            RequestUser actor,
            CancellationToken cancellationToken = default);
    }
}
