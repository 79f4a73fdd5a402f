/*
 * Creates, re-parents and deletes variant nodes that hang under a parent node, and links
 * serial-issue nodes to them; all reads and writes go through the node service. Variant creation
 * can run directly or be queued as a Hangfire job. The job looks up draft serial issues, takes the
 * parent id from their shared "TypeNewspaper" metadata value, creates the variants, then attaches
 * every serial issue to the first created variant. After variants are created or deleted,
 * ReUpdateNode rebuilds the parent's "852j" and "852b" metadata from its remaining children.
 * Deletion skips variants whose codes appear in order line items, then raises an error once the
 * others are deleted.
 */
using Hangfire;
using LinqKit;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Entities.Enums;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities.Enums;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Framework.Logging;
using GALREVAN.Framework.Logging.Models.Enums;
using GALREVAN.Metadata.Models.Query;
using GALREVAN.OrderService.Business;
using GALREVAN.SLibrary.Common.LibraryHelper;
using GALREVAN.SLibrary.Models;
using GALREVAN.SWarehouse.Business.Models.StockInventory;
using GALREVAN.SWarehouse.Business.Models.StockInventoryLine;
using GALREVAN.SWarehouse.Business.Models.StockMove;
using GALREVAN.SWarehouse.Business.Models.StockMoveLine;
using GALREVAN.SWarehouse.Business.Stock.StockInventory;
using GALREVAN.SWarehouse.Business.Stock.StockLocation;
using GALREVAN.SWarehouse.Entities;

namespace GALREVAN.SLibrary.Business.Variant
{
    /// <summary>
    /// Variant service whose public methods share ReUpdateNode, so every create or delete ends by
    /// refreshing the parent's summary metadata.
    /// </summary>
    public class NodeVariantService : INodeVariantService
    {
        private readonly INodeService _nodeService;
        private readonly IStockInventoryServiceV2 _stockInventoryServiceV2;
        private readonly IStockLocationRepository _stockLocationRepository;
        private readonly ILoggingService _loggingService;
        private readonly IOrderLineItemService _orderLineItemService;

        public NodeVariantService(
                                INodeService nodeService,
                                IStockInventoryServiceV2 stockInventoryService,
                                IStockLocationRepository stockLocationRepository,
                                ILoggingService loggingService,
                                IOrderLineItemService orderLineItemService)
        {
            _nodeService = nodeService;
            _stockInventoryServiceV2 = stockInventoryService;
            _stockLocationRepository = stockLocationRepository;
            _loggingService = loggingService;
            _orderLineItemService = orderLineItemService;
        }

        // NV sửa CNNM ĐKCB
        public async Task<IEnumerable<NodeFullResponseModel>> PatchUpdateInfoAsync(Guid applicationId, Guid variantId, SerialIssueRequestModel serialIssueRequestModel, RequestUser actor)
        {
            // Kiểm tra xem variant có tồn tại hay không
            NodeFullResponseModel parent = await _nodeService.FindAsync(applicationId, variantId);

            // A missing variant stops the call before any serial issue is read or changed.
            if (parent == null)
            {
                throw new ArgumentException("VariantNotFound");
            }

            // A null or empty id list returns an empty list without querying the node service.
            if (serialIssueRequestModel.SerialIssueIds == null || !serialIssueRequestModel.SerialIssueIds.Any())
            {
                return new List<NodeFullResponseModel>();
            }

            // Lấy danh sách số seri
            var serialIssues= await GetSerialIssues(applicationId, serialIssueRequestModel.SerialIssueIds);
            // GetSerialIssues only returns draft nodes of type "serial-issue", so ids that are
            // already published or of another type give an empty result here.
            if(serialIssues == null || !serialIssues.Any())
            {
                return new List<NodeFullResponseModel>();
            }

            // Trường hợp lần đầu lên kệ báo CNNM
            var fileNetRecordId =GetRecordId(serialIssues);

            // GetRecordId has just thrown ArgumentException if these serial issues carry more than
            // one distinct TypeNewspaper value or an empty one, so mixed selections never reach
            // the patch. The clones are moved under the variant and published in one batch.
            var nodeEntities = serialIssues.Clone();
            nodeEntities.ForEach(x =>
            {
                x.ParentId = variantId;
                x.StatusObj = StatusEnum.Published;
            });

            return await _nodeService.PatchUpdateInfoAsync(applicationId, nodeEntities, false, actor);
        }

        /// <summary>
        /// Returns at once with an empty result; the created variants are not returned, and an
        /// exception inside the job does not reach this caller.
        /// </summary>
        public async Task<IEnumerable<NodeFullResponseModel>> SaveAsync(Guid applicationId, VariantRequestModel variantModel, IEnumerable<Guid> serialIssueIds, RequestUser actor)
        {
            // Hangfire serializes the method call and its arguments into the job, so the models
            // and actor must survive serialization, and ProcessSaveInBackground must stay public.
            BackgroundJob.Enqueue(() => ProcessSaveInBackground(applicationId, variantModel, serialIssueIds, actor));

            return await Task.FromResult(Enumerable.Empty<NodeFullResponseModel>());
        }

        /// <summary>
        /// Runs the queued save: find serial issues, derive the parent id, create the variants,
        /// then re-parent the serial issues. When no ids are passed, the issues are chosen by the
        /// variant's TypeNewPaper and date filters instead. If nothing is found, GetRecordId throws
        /// "FileNetRecordIdIsNotNull" and nothing is created.
        /// </summary>
        public async Task ProcessSaveInBackground(Guid applicationId, VariantRequestModel variantModel, IEnumerable<Guid> serialIssueIds, RequestUser actor)
        {
            var serialIssueNodes = await GetSerialIssues(applicationId, serialIssueIds, variantModel);
            // The parent of the new variants is the Guid parsed from the serial issues' shared
            // TypeNewspaper value, overwriting any ParentId the caller sent.
            variantModel.ParentId = GetRecordId(serialIssueNodes);

            var creates = await SaveAsync(applicationId, variantModel, actor);

            // Every serial issue is attached to the first created variant, not spread across all
            // of them, and is published in the same patch.
            var nodeEntities = serialIssueNodes
                                    .Select(x => new NodeEntity()
                                    {
                                        Id = x.Id,
                                        ParentId = creates.First().Id,
                                        Type = "serial-issue",
                                        StatusObj = StatusEnum.Published
                                    })
                                    .ToList();
            await _nodeService.PatchUpdateInfoAsync(applicationId, nodeEntities, false, actor);
        }

        /// <summary>
        /// Creates RecordNumber variants under ParentId. The location id is read from metadata
        /// field "952b" and parsed with Guid.Parse, which throws FormatException when the value is
        /// not a GUID. Codes are generated before any write, and the whole batch is refused if any
        /// code is already taken.
        /// </summary>
        public async Task<IEnumerable<NodeFullResponseModel>> SaveAsync(Guid applicationId, VariantRequestModel variantModel, RequestUser actor)
        {
            // kiểm tra số lượng nhỏ nhất là bao nhiêu và lớn nhất là bao nhiêu
            if (variantModel.RecordNumber > 50)
            {
                // Only the upper limit is checked here: 50 passes and 51 throws.
                throw new ArgumentException("QuantityLessThan50");
            }

            if (variantModel.ParentId == Guid.Empty)
            {
                throw new ArgumentException("ParentIdNotNull");
            }

            // Lấy thông tin mana phẩm
            var parent = await _nodeService.FindAsync(applicationId, variantModel.ParentId);

            if (parent == null)
            {
                throw new ArgumentException("ParentNodeNotFound");
            }

            // Lấy thông tin location
            var locationIdStr = (variantModel.MetadataObj).GetMetaFieldValue("952b");

            // Tìm vị trí theo ID
            var stockLocation = await _stockLocationRepository.FindAsync(applicationId, Guid.Parse(locationIdStr));

            // Tạo mã mới cho các nhãn
            var codes = LibraryHelper.GenerateCodes(variantModel, variantModel.RecordNumber);

            // An empty code list returns null, not an empty sequence.
            if (!codes.Any())
            {
                return null;
            }

            // Kiêm tra xem tồn tại mã nhãn này chưa
            var exitDKCB = await _nodeService.ListAllAsync(applicationId, new NodeQueryModel
            {
                CurrentPage = 1,
                PageSize = 9999,
                Codes = codes
            });

            // A single existing node with any of the generated codes aborts the whole batch, so
            // nothing is saved.
            if (exitDKCB.Any())
            {
                throw new ArgumentException("CodeExists");
            }


            // Convert thành BO
            var parentNodeEntity = parent.AutoMap<NodeFullResponseModel, NodeEntity>();

            // The order of this array sets the order in which the title parts are joined into
            // nameDkcb.
            var fields = new[] { "245a", "245b", "246a", "245n", "245p" };

            string nameDkcb = "";
            // Marks whether a non-empty part has already been written; only the first part is
            // written without its prefix.
            bool isFirst = false;

            foreach (var fieldName in fields)
            {
                // Only the first metadata entry with a given field name is used; parts that are
                // missing or have empty values are skipped.
                var field = parent.MetadataContentObj.FirstOrDefault(x => x.FieldName == fieldName);
                if (field != null)
                {
                    var fieldValues = field.FieldValues;
                    var suffixValue = field.SuffixValue;
                    var prefixValue = field.PrefixValue;

                    if (!string.IsNullOrEmpty(fieldValues))
                    {
                        if (!isFirst)
                        {
                            // Example: 245a "Title" with suffix ":" then 245b "Sub" with empty
                            // prefix and suffix gives "Title :" and then "Title : Sub ".
                            nameDkcb += fieldValues + " " + suffixValue;
                            isFirst = true;
                        }
                        else
                        {
                            nameDkcb += ($"{prefixValue} {fieldValues} {suffixValue}");
                        }
                    }
                }
            }

            // One node is built per generated code from the parent's mapped entity, the request
            // metadata, the location name and the composed name.
            var nodeEntities = codes.Select(code => LibraryHelper.BuildNodeVariant(parentNodeEntity, variantModel.MetadataObj, code, stockLocation.Name, nameDkcb)).ToList();

            // All new variants are saved in one call; the returned models supply the codes used in
            // the log message.
            var creates = await _nodeService.SaveAsync(applicationId, nodeEntities, false, actor);

            // Runs after the save so the parent's 852j/852b summary includes the new variants.
            await ReUpdateNode(applicationId, parent.Id, actor);

            // Ghi nhật ký thêm mới DKCB
            var message = "Thêm mới ĐKCB thành công [ĐKCB]: ";
            // The message lists each created code followed by a space.
            foreach (var item in creates)
            {
                message += $"{item.Code} ";
            }

            // The event is stamped with local time from DateTime.Now.
            await _loggingService.TrackEventAsync(applicationId, actor, "", ActionEvent.COMPLETE_SCRIPT_COMPILATION, "", "", message, DateTime.Now);

            return creates;
        }

        /// <summary>
        /// Deletes up to 20 variants by id. Variants whose codes are used by order line items are
        /// kept. Each affected parent is rebuilt once, and the deletions are logged before the call
        /// reports any kept variants.
        /// </summary>
        public async Task<IEnumerable<NodeFullResponseModel>> DeleteAsync(Guid applicationId, IEnumerable<Guid> variantIds, RequestUser actor)
        {
            List<NodeEntity> nodeDeletes = new();
            // An empty id list returns at once, before the count check and before any query.
            if (!variantIds.Any())
            {
                return new List<NodeFullResponseModel>();
            }

            // 20 ids are allowed; 21 throw a plain Exception rather than ArgumentException.
            if (variantIds.Count() > 20)
            {
                throw new Exception("DkcbLessThan20");
            }

            //Query các dkcb qua id
            var dkcbs = await _nodeService.ListAllAsync(applicationId, new NodeQueryModel
            {
                ListId = variantIds
            });

            // Kiểm tra các barcode có đang nằm trong phiếu xuất ko
            var lineItems = await _orderLineItemService
                .GetAllAsync(applicationId, new OrderLineItemQueryModel
                {
                    CurrentPage = 1,
                    PageSize = 9999,
                    ListItemId = dkcbs.Select(x => x.Code).ToList()
                });

            // Line items are matched by their ItemId against variant codes, so this is the set of
            // codes that are on orders.
            var lineItemCode = lineItems.Content.DistinctBy(x => x.ItemId).Select(x => x.ItemId);

            // This query is deferred and runs again each time it is enumerated: once in the delete
            // loop and once in the count comparison below.
            var validDkcbs = dkcbs.Where(x => !lineItemCode.Contains(x.Code));

            foreach (var dkcb in validDkcbs)
            {
                // Variants are deleted one at a time; the deleted entity is kept so its ParentId
                // and Code can be used afterwards.
                var deleted = await _nodeService.DeleteAsync(applicationId, "variant", dkcb.Id, actor);
                nodeDeletes.Add(deleted);
            }

            // Several deleted variants can share a parent, so each parent is rebuilt only once.
            var parents = nodeDeletes.Select(x => x.ParentId).Distinct();

            foreach (var parentId in parents)
            {
                await ReUpdateNode(applicationId, parentId.Value, actor);
            }

            var results = nodeDeletes.AutoMap<NodeEntity, NodeFullResponseModel>();

            // The log entry is written only when at least one variant was actually deleted.
            if (results != null && results.Any())
            {
                // Ghi nhật ký xóa DKCB
                var message = "Xóa thành công ĐKCB [ĐKCB]: ";
                foreach (var item in results)
                {
                    message += $"{item.Code} ";
                }

                await _loggingService.TrackEventAsync(applicationId, actor, "", ActionEvent.COMPLETE_SCRIPT_COMPILATION, "", "", message, DateTime.Now);
            }

            // Thrown after the allowed deletions, parent updates and logging, so a caller that
            // sees "OrderContainDkcb" has already lost the variants that were not on orders.
            if(dkcbs.Count() != validDkcbs.Count())
            {
                throw new Exception("OrderContainDkcb");
            }

            return results;
        }


        /// <summary>
        /// Rebuilds the parent's "852b" (child 852b values) and "852j" (child codes) from its
        /// current children and saves the parent. A parent that cannot be found is skipped without
        /// error.
        /// </summary>
        public async Task ReUpdateNode(Guid applicationId, Guid parentNodeId, RequestUser actor)
        {
            // Lấy thông tin Node cha
            var parentNode = await _nodeService.FindAsync(applicationId, parentNodeId);
            if (parentNode == null)
            {
                return;
            }

            // Lấy thông tin node biến thể
            var nodes = await _nodeService.ListAllAsync(applicationId, new NodeQueryModel
            {
                ParentId = parentNode.Id,
                Sort = "-Code"
            });

            NodeEntity nodeEntity = new NodeEntity();
            // With no children left, both summary fields are cleared rather than left holding
            // stale values.
            if (nodes == null || !nodes.Any())
            {
                parentNode.MetadataContentObj.UpdateMetaField("852j", string.Empty);
                parentNode.MetadataContentObj.UpdateMetaField("852b", string.Empty);
                nodeEntity = parentNode.AutoMap<NodeFullResponseModel, NodeEntity>();
            }
            else
            {
                string metaData = string.Empty;
                string metaCode = string.Empty;
                // OrderBy replaces the query's "-Code" order; because it is stable, children with
                // equal modification dates keep code-descending order. GroupBy keeps groups in the
                // order their keys first appear.
                foreach (var group in nodes.OrderBy(x => x.LastModifiedOnDate).GroupBy(group =>  group.MetadataContentObj?.First(meta => meta.FieldName == "852b").FieldValues))
                {
                    // Example: A1 and A2 with 852b "Shelf1" and B1 with "Shelf2" give 852b "
                    // Shelf1; Shelf2;" and 852j " A1,A2; B1;", each entry starting with a space
                    // and ending with a semicolon.
                    metaData += " " + group.Key + ";";
                    var nodeCodes = string.Join(',', group.Select(x=>x.Code));
                    metaCode += " " + nodeCodes + ";";
                }

                parentNode.MetadataContentObj.UpdateMetaField("852j", metaCode);
                parentNode.MetadataContentObj.UpdateMetaField("852b", metaData);
                nodeEntity = parentNode.AutoMap<NodeFullResponseModel, NodeEntity>();
            }

            // The parent is saved as a one-item batch through the same save used for new nodes.
            await _nodeService.SaveAsync(applicationId, new[] { nodeEntity }, false, actor);
        }


        /// <summary>
        /// Maps a node to a stock inventory line: its metadata comes from MetadataObj, its ObjectId
        /// is the id as a string, and Unit is the given unit.
        /// </summary>
        private StockInventoryLine ConvertToStockInventoryLine(NodeFullResponseModel parent, string unit)
        {
            var stockInventoryLineRequestModel = new StockInventoryLine()
            {
                ApplicationId = parent.ApplicationId,
                Description = parent.Description,
                ObjectCode = parent.Code,
                ObjectId = parent.Id.ToString(),
                ObjectType = parent.ObjectType,
                ObjectName = parent.Name,
                MetadataContentObjs = parent.MetadataObj.ConvertToMetadataValue(),
                Unit = unit
            };

            return stockInventoryLineRequestModel;
        }

        /// <summary>
        /// Builds a stock move for the parent whose ProductQty is the number of variants, with one
        /// move line per variant.
        /// </summary>
        private StockMoveRequestModel ConvertToConvertStock(NodeFullResponseModel parent, List<NodeFullResponseModel> variants, Guid? locationDestId, string locationDestName, string unit)
        {
            // This sequence is lazy; the ToList in the initializer is what runs it.
            var movelines = ConvertToStockMoveLine(parent, variants, locationDestId, locationDestName, unit);
            var stockMoveLineRequestModel = new StockMoveRequestModel()
            {
                LocationDestId = locationDestId,
                LocationDestName = locationDestName,
                MetadataContentObjs = parent.MetadataContentObj.ConvertToMetadataValue(),
                Name = parent.Name,
                ObjectCode = parent.Code,
                ObjectId = parent.Id,
                ObjectType = parent.Type,
                ObjectName = parent.Name,
                ProductQty = variants.Count,
                Movelines = movelines.ToList(),
                Unit = unit
            };
            return stockMoveLineRequestModel;
        }

        /// <summary>
        /// Iterator that yields one "stock-import" move line per variant. The lot is the variant's
        /// id and code, while the object code and id come from the parent.
        /// </summary>
        private IEnumerable<StockMoveLineRequestModel> ConvertToStockMoveLine(NodeFullResponseModel parent, List<NodeFullResponseModel> nodeVariants, Guid? locationDestId, string locationDestName, string unit)
        {
            // Never incremented, so every move line has ProductQty 1 and the line quantities add
            // up to the variant count.
            var startCode = 1;

            foreach (var nodeVariant in nodeVariants)
            {
                var stockMoveLineRequestModel = new StockMoveLineRequestModel()
                {
                    ReferenceType = "stock-import",
                    LotId = nodeVariant.Id,
                    LotName = nodeVariant.Code,
                    ObjectCode = parent.Code,
                    ObjectId = parent.Id.ToString(),
                    ObjectName = nodeVariant.Name,
                    ObjectType = nodeVariant.Type,
                    LocationDestId = locationDestId,
                    LocationDestName = locationDestName,
                    ProductQty = startCode,
                    Unit = unit
                };
                yield return stockMoveLineRequestModel;
            }


        }

        /// <summary>
        /// Lists draft "serial-issue" nodes, at most 999 of them, whose ids are in serialIssueIds.
        /// When a variant is passed, it can add a metadata filter and creation-date bounds.
        /// </summary>
        private async Task<IEnumerable<NodeEntity>> GetSerialIssues(Guid applicationId, IEnumerable<Guid> serialIssueIds, VariantRequestModel variant = null)
        {
            // Lịch sử số san (sổ đăng kí lên kệ)
            var nodeSerialQueryModel = new NodeQueryModel
            {
                PageSize = 999,
                ListId = serialIssueIds,
                Type = "serial-issue",
                Status = StatusEnum.Draft
            };

            // Điều kiện xuất bản số san từ ngày đến ngày
            if (variant != null)
            {
                // The TypeNewspaper filter is added only when TypeNewPaper has a value and no ids
                // were given. In that case ListId is an empty list and the metadata filter does
                // the selecting.
                if (variant.TypeNewPaper.HasValue && !serialIssueIds.Any())
                {
                    nodeSerialQueryModel.MetaDataQueries = new List<MetadataFilterQuery>
                    {
                       new MetadataFilterQuery
                        {
                            CombineOperators = "AND",
                            LinkCombineOperators = "AND",
                            Filters = new List<MetadataFilterObject>
                            {
                                new MetadataFilterObject
                                {
                                    LinkCombineOperators = "OR",
                                    FieldName = "TypeNewspaper",
                                    Compare = new List<CompareModel>
                                    {
                                        new CompareModel
                                        {
                                            FieldValues = variant.TypeNewPaper.ToString(),
                                            FieldOperator = "EQ",
                                            DataType = "TEXT"
                                        }
                                    }
                                }
                            }
                        }
                    };

                    // The date bounds sit inside the TypeNewPaper branch, so they are ignored when
                    // TypeNewPaper has no value.
                    if (variant.CreatedOnDateFrom.HasValue && !serialIssueIds.Any())
                    {
                        nodeSerialQueryModel.CreatedOnDateFrom = variant.CreatedOnDateFrom.Value;
                    }

                    if (variant.CreatedOnDateTo.HasValue && !serialIssueIds.Any())
                    {
                        nodeSerialQueryModel.CreatedOnDateTo = variant.CreatedOnDateTo.Value;
                    }

                }
            }

            return await _nodeService.ListAllAsync(applicationId, nodeSerialQueryModel);
        }

        /// <summary>
        /// Returns the single TypeNewspaper value shared by the serial issues, parsed as a Guid.
        /// </summary>
        private Guid GetRecordId(IEnumerable<NodeEntity> serialIssueNodes)
        {
            // Lấy record id của sổ đăng kí lên kệ
            var fileNetRecordIds = serialIssueNodes.Select(x => x.MetadataObj.GetMetaFieldValue("TypeNewspaper")).Distinct();
            // Two nodes with different values throw "FileNetRecordIdDifferent"; nodes with the
            // same value count as one.
            if (fileNetRecordIds.Count() > 1)
            {
                throw new ArgumentException("FileNetRecordIdDifferent");
            }
            var fileNetRecordId = fileNetRecordIds.FirstOrDefault();
            // An empty input or a missing value makes this null or empty, which throws
            // "FileNetRecordIdIsNotNull".
            if (fileNetRecordId == null || string.IsNullOrEmpty(fileNetRecordId))
            {
                throw new ArgumentException("FileNetRecordIdIsNotNull");
            }
            // Guid.Parse throws FormatException when the stored value is not in GUID format.
            return Guid.Parse(fileNetRecordId);
        }
    }
}
