/*
 * After a node is deleted, records a log entry through ILoggingService whose comment is a fixed
 * message followed by the deleted node's Code, timestamped with local time.
 */
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Business.Nodes.Interceptors;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Logging;
using GALREVAN.Framework.Logging.Models.Enums;
using System;
using System.Threading.Tasks;

namespace GALREVAN.SLibrary.Business.Node.Interceptors;

public class LoggingNodeAfterDeletedInterceptor : INodeAfterDeletedInterceptor
{
    private readonly ILoggingService _loggingService;

    public LoggingNodeAfterDeletedInterceptor(ILoggingService loggingService)
    {
        _loggingService = loggingService;
    }
    public int Order { get; set; }
    public async Task Intercept(Guid applicationId, NodeEntity deletedNode, RequestUser actor)
    {
        // Only Code is read, so deletedNode must not be null; a null Code leaves just the fixed
        // text.
        var comment = "Xóa thành công biểu ghi [MFN]: " + deletedNode.Code;
        await _loggingService.TrackEventAsync(applicationId, actor, "", ActionEvent.AddFile, "",
            "", comment, DateTime.Now);
    }
}
