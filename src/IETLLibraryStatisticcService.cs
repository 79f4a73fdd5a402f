/*
 * Declares the statistic service's operations: generating and storing monthly statistics, reading
 * them back merged into one record, and queuing generation as a background job.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GALREVAN.SLibrary.Entities;
using GALREVAN.SLibrary.Entities.Model;

namespace GALREVAN.SLibrary.Business
{
	public interface IETLLibraryStatisticcService
    {
        Task<List<ETLLibraryStatisticc>> SaveAsync(Guid applicationId, ETLLibraryStatisticcQueryModel model);

        Task<ETLLibraryStatisticc> GetAsync(Guid applicationId, ETLLibraryStatisticcQueryModel model);

        void JobSaveAsync(Guid applicationId, DateTime date);
    }
}
