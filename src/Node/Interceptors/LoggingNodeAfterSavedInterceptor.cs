/*
 * After a node is saved, builds one of three fixed log messages followed by the node's Code and
 * sends it to ILoggingService with a local timestamp. A null old entity marks a newly created
 * node; otherwise nodes of Type variant get their own update message and every other update shares
 * a third.
 */
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Logging;
using System;
using System.Threading.Tasks;
using GALREVAN.Framework.Logging.Models.Enums;

namespace GALREVAN.SLibrary.Business.Node.Interceptors;
public class LoggingNodeAfterSavedInterceptor : INodeAfterSavedInterceptor
{
    private readonly ILoggingService _loggingService;

    public LoggingNodeAfterSavedInterceptor(ILoggingService loggingService)
    {
        _loggingService =  loggingService;
    }
    public int Order { get; set; }
    public async Task Intercept(Guid applicationId, NodeEntity oldNodeEntity, NodeEntity updatedNodeEntity, RequestUser actor)
    {
        var comment = string.Empty;
        if (oldNodeEntity == null)
        {
            comment = "Thêm mới biểu ghi thành công [MFN]: " + updatedNodeEntity.Code + " ";
        }
        else if(updatedNodeEntity.Type == "variant")
        {
            comment = "Cập nhật ĐKCB thành công [ĐKCB]: " + updatedNodeEntity.Code + " ";
        }
        else
        {
            comment = "Cập nhật biểu ghi thành công [MFN]: " + updatedNodeEntity.Code + " ";
        }
        // Any exception from the logging call is caught and discarded, so a logging failure does
        // not propagate out of the interceptor to the save.
        try
        {
            await _loggingService.TrackEventAsync(applicationId, actor, string.Empty, ActionEvent.AddFile, string.Empty,
                string.Empty, string.Empty, string.Empty, string.Empty, comment, DateTime.Now, string.Empty, string.Empty);
        }
        catch
        {
        }
    }
}
