/*
 * Carries the source and target application ids for a node sync, plus an immediacy flag.
 */
namespace GALREVAN.SLibrary.Business;

public class SyncRequestModel
{
    public Guid ToApplicationId { get; set; }
    public Guid FromApplicationId { get; set; }
    public bool Immediate { get; set; }

}
