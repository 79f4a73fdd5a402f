/*
 * Declares one job entry point, run for a single application id.
 */
namespace GALREVAN.SLibrary.Business.SercurityServices.InactiveAccountMng;

public interface IInactiveAccountScanJob
{
    Task ExecuteAsync(Guid applicationId);
}
