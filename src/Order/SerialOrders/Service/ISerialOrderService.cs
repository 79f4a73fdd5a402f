/*
 * Declares listing serial orders, finding one by id, creating one and publishing an issue. Each
 * call takes the application id and the actor, and every call except the list returns one
 * SerialOrderModel.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.SLibrary.Business.Order.SerialOrders.Model;

namespace GALREVAN.SLibrary.Business.Order.SerialOrders.Service
{
    public interface ISerialOrderService
    {
        Task<Pagination<SerialOrderModel>> GetSerialOrders(Guid applicationId, SerialOrderFilterModel filterModel, RequestUser actor);
        Task<SerialOrderModel> GetSerialOrderById(Guid applicationId, Guid id, RequestUser actor);
        Task<SerialOrderModel> CreateSerialModel(Guid applicationId, SerialOrderModel requestModel, RequestUser actor);
        /// <summary>
        /// Takes a SerialIssueConfirmRequest and returns the whole order model, not just the issue.
        /// </summary>
        Task<SerialOrderModel> PublishSerialIssue(Guid applicationId, SerialIssueConfirmRequest requestModel, RequestUser actor);
    }
}
