/*
 * Marks a library item as exported when a V2 transfer is received. The item is found by id or else
 * by barcode, its row status goes through the exported-flag helper, and the row is saved; the
 * result model is returned as constructed.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using S_ERP.SLibrary.DB.Context;
using S_ERP.SLibrary.Entities;
using GALREVAN.Framework.Business.Base;
using GALREVAN.SLibrary.Business.InterLibraryTransfer;

namespace GALREVAN.SLibrary.Business.InterLibraryTransfer
{
    /// <summary>
    /// Serwis odpowiedzialny za międzybiblioteczne przemieszczenia zasobów.
    /// </summary>
    public partial class InterLibraryTransferService : IInterLibraryTransferService
    {
        /// <summary>
        /// Odbiera transfer zasobu w wersji V2.
        /// </summary>
        /// <param name="applicationId">Identyfikator instancji biblioteki/aplikacji przyjmującej transfer.</param>
        /// <param name="request">Żądanie przyjęcia zasobu.</param>
        /// <returns>Wynik przyjęcia zasobu.</returns>
        public async Task<ReceiveTransferV2ResultModel> ReceiveTransferV2Async(Guid applicationId, ReceiveTransferV2RequestModel request, GALREVAN.Framework.Business.RequestUser actor)
        {
            var rtn = new ReceiveTransferV2ResultModel();
            using (var dbContext = new DBSLibraryContext(Params))
            {
                // The barcode lookup also runs when an id was given but matched no row.
                Item? item = null;
                if (request.ItemId != null)
                    item = await dbContext.Items.Where(a => a.Id == request.ItemId).AsNoTracking().FirstOrDefaultAsync();
                if (item == null && !string.IsNullOrWhiteSpace(request.Barcode))
                    item = await dbContext.Items.Where(a => a.Barcode == request.Barcode).AsNoTracking().FirstOrDefaultAsync();
                // If neither key matches, nothing is changed and the caller gets an
                // ArgumentException.
                if (item == null)
                    throw new ArgumentException("Nie można odnaleźć zasobu o podanych danych.");

                item.RowStatus = SLibraryRowStatuses.AddExportedFlag(item.RowStatus);
                // The item was read with AsNoTracking, so Update attaches it with every column
                // marked modified, and the whole row is written.
                dbContext.Items.Update(item);
                await dbContext.SaveChangesAsync();
            }
            return rtn;
        }
    }
}
