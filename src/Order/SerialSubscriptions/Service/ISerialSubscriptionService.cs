/*
 * Declares listing, lookup, creation, Excel import, single and bulk deletion, and issue publishing
 * for serial subscriptions. Every call takes the application id and the acting user.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.SLibrary.Business.Order.SerialSubscriptions.Model;
using Microsoft.AspNetCore.Http;

namespace GALREVAN.SLibrary.Business.Order.SerialSubscriptions.Service
{
    public interface ISerialSubscriptionService
    {
        Task<Pagination<SerialSubscriptionModel>> GetSerialSubscriptions(Guid applicationId, SerialSubscriptionFilterModel filterModel, RequestUser actor);
        Task<SerialSubscriptionModel> GetSerialSubscriptionById(Guid applicationId, Guid id, RequestUser actor);
        Task<SerialSubscriptionModel> CreateSerialSubscription(Guid applicationId, SerialSubscriptionModel requestModel, RequestUser actor);
        /// <summary>
        /// Takes the uploaded IFormFile directly and returns a list of SerialSubscriptionItemModel.
        /// </summary>
        Task<List<SerialSubscriptionItemModel>> ImportFileExcelAsync(Guid applicationId, IFormFile file, RequestUser actor);
        Task<SerialSubscriptionModel> DeleteSerialSubscription(Guid applicationId, Guid id, RequestUser actor);
        /// <summary>
        /// Returns nothing, while the single delete above returns the subscription model.
        /// </summary>
        Task DeleteManySerialSubscription(Guid applicationId, List<Guid> ids, RequestUser actor);
        /// <summary>
        /// Takes many line items and returns one subscription model; the single form below returns
        /// the line item itself instead.
        /// </summary>
        Task<SerialSubscriptionModel> PublishSerialIssues(Guid applicationId, List<SerialSubscriptionLineItem> requestModels, RequestUser actor);
        Task<SerialSubscriptionLineItem> PublishSerialIssue(Guid applicationId, SerialSubscriptionLineItem requestModels, RequestUser actor);
    }
}
