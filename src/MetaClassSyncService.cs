using GALREVAN.Metadata.Models;
using GALREVAN.Metadata.Models.MetaClasses;
#pragma warning disable CS1591

namespace GALREVAN.SLibrary.Business;

public partial class MetaClassSyncService : IMetaClassSyncService
{
}
