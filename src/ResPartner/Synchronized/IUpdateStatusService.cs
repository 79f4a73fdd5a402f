/*
 * Declares one status update run, scoped to a single application id.
 */
namespace GALREVAN.SLibrary.Business.ResPartner.Synchronized;
public interface IUpdateStatusService
{
    Task UpdateStatus(Guid applicationId);
}
