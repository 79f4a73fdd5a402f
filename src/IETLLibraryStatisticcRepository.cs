/*
 * Declares the storage contract the statistic service relies on: saving a batch of monthly records
 * and fetching the stored records that match a query model.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using GALREVAN.SLibrary.Entities;
using GALREVAN.SLibrary.Entities.Model;
using Serilog;

namespace GALREVAN.SLibrary.Business
{
    public interface IETLLibraryStatisticcRepository
    {

        Task<List<ETLLibraryStatisticc>> SaveAsync(Guid applicationId, List<ETLLibraryStatisticc> listStatisticLibrary);

        Task<IEnumerable<ETLLibraryStatisticc>> GetAsync(Guid applicationId, ETLLibraryStatisticcQueryModel model);
    }
}
