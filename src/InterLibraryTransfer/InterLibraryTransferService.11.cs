namespace GALREVAN.SLibrary.Business.InterLibraryTransfer;

public partial class InterLibraryTransferService : IInterLibraryTransferService
{
}
