/*
 * Searches a per-application Elasticsearch index, turns the hits into order line items, and
 * bulk-indexes search documents. FilterSearchDocumentAsync resolves connection settings, builds a
 * bool query with aggregations, sorts and optional highlighting, and returns one page of results.
 * FilterLineItemAsync wraps that search, re-sorts the returned page in memory and converts each
 * hit through ConvertSearchDocumentToOrderLineItemModel. IndexAsync takes documents that share one
 * application and object type, sends them in a single refreshing bulk request, and may invalidate
 * the dashboard cache afterwards. When settings are missing, both the search and IndexAsync return
 * null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Elasticsearch.Net;
using Microsoft.Extensions.Logging;
using Nest;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Extensions;
using GALREVAN.Framework.ElasticSearch.Configs;
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.FileManagementService.Models;
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.Entities.Enums;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Common;
using GALREVAN.SearchService.Entities;

namespace GALREVAN.SLibrary.Business.SearchServices
{
    public partial class LibrarySearchService : ESSearchService, ILibrarySearchService
    {
        /// <summary>
        /// Settings are looked up from query.ApplicationId, while the applicationId argument is
        /// only passed to BuildQueryContainer, so the two can differ. The index name comes from the
        /// settings plus query.Type.
        /// </summary>
        public virtual async Task<ExtraPaginationResponse<SearchDocumentResponseModel>> FilterSearchDocumentAsync(
            Guid applicationId,
            FileSearchQueryModel query)
        {
            var settings = _searchSettingResolver.GetSetting(query.ApplicationId.ToString());
            // A null result here means the application has no search configuration, and callers
            // must handle null rather than an empty page.
            if (settings == null)
            {
                return null;
            }
            var client = await BuildClient(settings, query.Type);

            var esQuery = BuildQueryContainer(applicationId, query);

            var sortStack = new List<ISort>();

            // Relevance is ranked first only when some text search is present. For example,
            // FullTextSearch "pump" with a name sort orders hits by _score descending, then by
            // name. Without text, only the caller's sorts apply.
            if (query.ListTextSearch?.Any() == true || !string.IsNullOrEmpty(query.FullTextSearch))
            {
                sortStack.Add(new FieldSort
                {
                    Field = "_score",
                    Order = SortOrder.Descending
                });
            }

            sortStack.AddRange(_esQueryHelper.BuildSimpleBaseSorts(query.Sort));

            var aggs = BuildAggregations(query);


            // The built query is the single Must clause. TrackScores keeps _score computed even
            // when field sorts are used.
            var searchRequest = new SearchRequest<SearchDocumentResponseModel>(_elasticClientBuilder.BuildIndexName(settings, query.Type))
            {
                Query = new BoolQuery
                {
                    Must = new QueryContainer[]
                            {
                        esQuery
                            }
                },
                Aggregations = aggs,
                Sort = sortStack,
                TrackScores = true
            };
            // The two checks are independent. Highlighting is turned on if any key equals
            // "ishighlight" ignoring case and any value, under any key, is exactly "true".
            if (query.Property != null)
            {
                if (query.Property.Any(x => x.Key.ToLower() == "ishighlight"))
                {
                    if (query.Property.Any(x => x.Value == "true"))
                    {
                        searchRequest.Highlight = BuildQuerySearchHighlight(query);
                    }
                }
            }

            var json = client.RequestResponseSerializer.SerializeToString(searchRequest, SerializationFormatting.None);


            var result =  await client.GetPagedAsync(searchRequest, query);
            return  result;
        }
        /// <summary>
        /// Elasticsearch decides which documents fall on the page. The sort expression then only
        /// reorders that page in memory before each hit is converted.
        /// </summary>
        public virtual async Task<Pagination<OrderLineItem>?> FilterLineItemAsync(Guid applicationId, FileSearchQueryModel query)
        {
            /// Thực hiện tìm kiếm dữ liệu từ elastic cơ sở dữ liệu
            var response = await FilterSearchDocumentAsync(applicationId, query);
            if (response == null)
            {
                return null;
            }
            var resultData = response.Content;


            var sortExpression = BuildSortExpression(query);


            // TotalRecords, CurrentPage and PageSize come straight from the search response, so
            // paging reflects the whole query and not just the converted list.
            return new Pagination<OrderLineItem>(
                      ConvertSearchDocumentToOrderLineItemModels(resultData.AsQueryable().ApplySorting(sortExpression).ToList()),
                      response.TotalRecords,
                      response.CurrentPage,
                      response.PageSize
                  );
        }

        /// <summary>
        /// The first document sets the application and object type that every other document must
        /// match. Any mismatch throws before anything is sent.
        /// </summary>
        public async override Task<IEnumerable<string>> IndexAsync(IEnumerable<SearchDocumentResponseModel> searchDocuments, bool useDefaultIndex)
        {
            var firstDocument = searchDocuments.First();
            if (firstDocument == null)
            {
                throw new Exception("The input document can not be empty.");
            }

            var appId = firstDocument.ApplicationId.ToString();

            // ApplicationId is compared as a string with the first document's value, so every
            // document must carry exactly the same text.
            if (string.IsNullOrEmpty(appId) || searchDocuments.Any(x => x.ApplicationId != appId))
            {
                throw new Exception("The documents are not in the same application.");
            }

            var injectedName = firstDocument.ObjectType;

            // With useDefaultIndex the object type is dropped from both the client and the index
            // name. The same-type check below still runs.
            if (useDefaultIndex)
            {
                injectedName = string.Empty;
            }

            if (searchDocuments.Any(x => x.ObjectType != firstDocument.ObjectType))
            {
                throw new Exception("The documents are not in the same type.");
            }
            var settings = _searchSettingResolver.GetSetting(appId);
            if (settings == null)
            {
                _logger.LogError("Thiếu cấu hình kết nối tới hệ thống elastic search cho ApplicationId: " + appId + @" 
                                Tham khảo cấu hình sau đây: 
                                     ""<application-id>"": {  
                                            ""ElasticSearchSettings"": {
                                                ""ElasticSearchUrl"": ""https://<username>:<password>@search.example"",
                                                ""IndexName"": ""searchindex-<application-id>""
                                            },
                                        },
                            ");
                return null;
            }
            var client = await BuildClient(settings, injectedName);

            // Refresh.True makes the indexed documents visible to searches as soon as the call
            // returns.
            var request = new BulkRequest()
            {
                Refresh = Refresh.True,
                Operations = new BulkOperationsCollection<IBulkOperation>()
            };

            foreach (var document in searchDocuments)
            {
                // The index name depends only on the settings and injectedName, so every operation
                // targets the same index.
                var indexName = _elasticClientBuilder.BuildIndexName(settings, injectedName);

                // Using document.Id as the Elasticsearch id means indexing a document again
                // overwrites the earlier copy instead of adding a duplicate.
                var operation = new BulkIndexOperation<SearchDocumentResponseModel>(document)
                {
                    Id = document.Id,
                    Index = indexName
                };

                request.Operations.Add(operation);
            }


            var bulkResponse = await client.BulkAsync(request);


            // Errors is set when at least one item failed. The other items in the bulk request are
            // still applied. IsValid is also false when the call itself failed.
            if (bulkResponse.Errors || !bulkResponse.IsValid)
            {
                _logger.LogError("Index failed :" + bulkResponse.DebugInformation);
            }

            // Dashboard cache invalidation is best-effort and only runs when the bulk call
            // succeeded and at least one item was indexed without error.
            if (Dashboard.LibraryDashboardCache.AffectsSummary(firstDocument.ObjectType) &&
                bulkResponse.ApiCall?.HttpStatusCode is >= 200 and < 300 &&
                bulkResponse.Items.Any(item => item.Status is >= 200 and < 300 && item.Error == null))
            {
                await InvalidateDashboardAsync(appId);
            }

            // Ids are returned for every item in the response, whether or not that item was
            // indexed successfully.
            return bulkResponse.Items.Select(x => x.Id);
        }

        /// <summary>
        /// A null or empty input gives a new empty list. Otherwise the output has one entry per
        /// input, in the same order.
        /// </summary>
        public static List<OrderLineItem> ConvertSearchDocumentToOrderLineItemModels(List<SearchDocumentResponseModel> searchDocuments)
        {
            if (searchDocuments == null || searchDocuments.Count == 0)
            {
                return new List<OrderLineItem>();
            }

            return searchDocuments.Select(ConvertSearchDocumentToOrderLineItemModel).ToList();
        }


        /// <summary>
        /// Metadata is serialized and parsed again so it can be read as JSON whatever its runtime
        /// type. A missing MetadataContentObj property gives an empty list.
        /// </summary>
        public static OrderLineItem ConvertSearchDocumentToOrderLineItemModel(SearchDocumentResponseModel searchDocument)
        {
            if (searchDocument == null)
            {
                return null;
            }

            var json = JsonConvert.SerializeObject(searchDocument.Metadata, Formatting.Indented);
            var jsonObject = JToken.Parse(json) as JObject ?? new JObject();

            var metadata = jsonObject["MetadataContentObj"]?
                .ToObject<List<MetadataValue>>() ?? new List<MetadataValue>();

            var model = new OrderLineItem();
            model.Description = searchDocument.Description;

            // Each id field is set only when its value parses as a Guid. An unparseable or missing
            // value leaves the model's default unchanged.
            if (searchDocument.AdditionProperties.TryGetValue("ApplicationId", out var appId))
            {
                if (Guid.TryParse(appId?.ToString(), out Guid guid))
                {
                    model.ApplicationId = guid;
                }
            }

            if (searchDocument.AdditionProperties.TryGetValue("OrderId", out var orderId))
            {
                if (Guid.TryParse(orderId?.ToString(), out Guid guid))
                {
                    model.OrderId = guid;
                }
            }

            if (searchDocument.AdditionProperties.TryGetValue("OrderFormId", out var orderFormId))
            {
                if (Guid.TryParse(orderFormId?.ToString(), out Guid guid))
                {
                    model.OrderFormId = guid;
                }
            }
            if (searchDocument.AdditionProperties.TryGetValue("LineItemId", out var lineItemId))
            {
                if (Guid.TryParse(lineItemId?.ToString(), out Guid guid))
                {
                    model.LineItemId = guid;
                }
            }

            // Text fields are copied as the string form of whatever object the property holds,
            // with no parsing.
            if (searchDocument.AdditionProperties.TryGetValue("CustomerId", out var CustomerId))
            {
                model.CustomerId = CustomerId.ToString();
            }

            if (searchDocument.AdditionProperties.TryGetValue("CustomerName", out var CustomerName))
            {
                model.CustomerName = CustomerName.ToString();
            }
            if (searchDocument.AdditionProperties.TryGetValue("ItemId", out var ItemId))
            {
                model.ItemId = ItemId.ToString();
            }
            if (searchDocument.AdditionProperties.TryGetValue("ItemName", out var ItemName))
            {
                model.ItemName = ItemName.ToString();
            }

            if (searchDocument.AdditionProperties.TryGetValue("ItemDescription", out var ItemDescription))
            {
                model.ItemDescription = ItemDescription.ToString();
            }
            if (searchDocument.AdditionProperties.TryGetValue("Unit", out var Unit))
            {
                model.Unit = Unit.ToString();
            }

            // Numeric fields use double.TryParse with the current culture's number format. Values
            // that do not parse leave the property at its default.
            if (searchDocument.AdditionProperties.TryGetValue("Quantity", out var Quantity))
            {
                if (double.TryParse(Quantity?.ToString(), out double value))
                {
                    model.Quantity = value;
                }
            }


            if (searchDocument.AdditionProperties.TryGetValue("PlacedPrice", out var PlacedPrice))
            {
                if (double.TryParse(PlacedPrice?.ToString(), out double value))
                {
                    model.PlacedPrice = value;
                }
            }


            if (searchDocument.AdditionProperties.TryGetValue("ListPrice", out var ListPrice))
            {
                if (double.TryParse(ListPrice?.ToString(), out double value))
                {
                    model.ListPrice = value;
                }
            }

            if (searchDocument.AdditionProperties.TryGetValue("LineItemDiscountAmount", out var LineItemDiscountAmount))
            {
                if (double.TryParse(LineItemDiscountAmount?.ToString(), out double value))
                {
                    model.LineItemDiscountAmount = value;
                }
            }

            if (searchDocument.AdditionProperties.TryGetValue("OrderLevelDiscountAmount", out var OrderLevelDiscountAmount))
            {
                if (double.TryParse(OrderLevelDiscountAmount?.ToString(), out double value))
                {
                    model.OrderLevelDiscountAmount = value;
                }
            }

            if (searchDocument.AdditionProperties.TryGetValue("ExtendPrice", out var ExtendPrice))
            {
                if (double.TryParse(ExtendPrice?.ToString(), out double value))
                {
                    model.ExtendPrice = value;
                }
            }

            if (searchDocument.AdditionProperties.TryGetValue("SaleTax", out var SaleTax))
            {
                if (double.TryParse(SaleTax?.ToString(), out double value))
                {
                    model.SaleTax = value;
                }
            }


            // The status is parsed as an int and cast straight to OrderStatusEnum. For example,
            // "3" becomes (OrderStatusEnum)3 even if no member has that value.
            if (searchDocument.AdditionProperties.TryGetValue("OrderStatusObj", out var OrderStatusObj))
            {
                if (int.TryParse(OrderStatusObj?.ToString(), out int orderStatus))
                {
                    model.OrderStatusObj = (OrderStatusEnum)orderStatus;
                }
            }

            // MetadataContentObjs is assigned only when at least one metadata entry was found.
            // Otherwise it keeps the model's default.
            if (metadata != null && metadata.Any())
            {
                model.MetadataContentObjs = metadata;
            }
            return model;
        }


    }
}
