/*
 * Declares the application-facing operations on numbering patterns, which exchange
 * NumberingPatternModel objects rather than entities. Reads return a list, a Pagination page or a
 * nullable single model. Create, update and delete take the acting RequestUser, and every method
 * accepts an optional CancellationToken.
 */
using System.Threading;
using System.Threading.Tasks;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.SLibrary.Business.NumberingPatterns.Model;

namespace GALREVAN.SLibrary.Business.NumberingPatterns.Service
{
    public interface INumberingPatternService
    {
        Task<IEnumerable<NumberingPatternModel>> GetAllAsync(Guid applicationId, CancellationToken cancellationToken = default);

        Task<Pagination<NumberingPatternModel>> FilterAsync(
            Guid applicationId,
            NumberingPatternQueryModel queryModel,
            CancellationToken cancellationToken = default);

        Task<NumberingPatternModel?> GetByIdAsync(Guid applicationId, Guid id, CancellationToken cancellationToken = default);

        Task<NumberingPatternModel> CreateAsync(
            Guid applicationId,
            NumberingPatternModel model,
            RequestUser actor,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// The target id is passed separately from the model, and the updated model is returned.
        /// </summary>
        Task<NumberingPatternModel> UpdateAsync(
            Guid applicationId,
            Guid id,
            NumberingPatternModel model,
            RequestUser actor,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Returns no value, unlike create and update.
        /// </summary>
        Task DeleteAsync(
            Guid applicationId,
            Guid id,
            RequestUser actor,
            CancellationToken cancellationToken = default);
    }
}
