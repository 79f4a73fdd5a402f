using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;

namespace GALREVAN.SLibrary.Business.InterLibraryTransfer
{
    /// <summary>
    /// Moves copies between libraries by dispatch, receipt and return, with paged order lists for
    /// each.
    /// </summary>
    public interface IInterLibraryTransferService
    {
        Task<Pagination<InterLibraryEligibleVariantModel>> GetEligibleVariantsAsync(Guid applicationId, EligibleVariantQueryModel query, RequestUser actor);
        Task<InterLibraryTransferOrderModel> DispatchTransferAsync(Guid applicationId, DispatchTransferRequestModel request, RequestUser actor);
        /// <summary>
        /// This older receive call reports only success or failure; the V2 call returns binding
        /// details.
        /// </summary>
        Task<bool> ReceiveTransferAsync(Guid applicationId, ReceiveTransferRequestModel request, RequestUser actor);

        /// <summary>
        /// Receives a trusted inter-library transfer call.
        ///
        /// Flow:
        /// 1. Receive & store transfer order (idempotent by TransferCode).
        /// 2. Settle transfer result: create or skip binding.
        /// 3. Return binding info to caller.
        ///
        /// IdempotencyKey = TransferCode; same code → same binding, no duplicate created.
        /// </summary>
        Task<ReceiveTransferV2ResultModel> ReceiveTransferV2Async(Guid applicationId, ReceiveTransferV2RequestModel request, RequestUser actor);

        /// <summary>
        /// Transfer and return orders are listed through separate queries and models.
        /// </summary>
        Task<Pagination<InterLibraryTransferOrderModel>> GetTransferOrdersAsync(Guid applicationId, TransferOrderQueryModel query, RequestUser actor);
        Task<Pagination<InterLibraryReturnOrderModel>> GetReturnOrdersAsync(Guid applicationId, ReturnOrderQueryModel query, RequestUser actor);
        /// <summary>
        /// Receiving a return has its own result model, separate from a transfer receipt.
        /// </summary>
        Task<ReceiveReturnOrderResultModel> ReceiveReturnOrderAsync(Guid applicationId, ReceiveReturnOrderRequestModel request, RequestUser actor);
    }
}
