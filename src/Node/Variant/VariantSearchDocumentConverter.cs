/*
 * Wraps the registered search-document converter for nodes so that variant documents carry extra
 * fields. ConvertFromObject lets the inner converter build the document and then adds the code
 * prefix and suffix, the status, parent links and selected metadata fields, while ConvertToObject
 * passes straight through. Register installs the wrapper around whichever converter was registered
 * last.
 */
using Microsoft.Extensions.DependencyInjection;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Entities;
using GALREVAN.SLibrary.Business.ResPartner.UserCard;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GALREVAN.SLibrary.Business.Node.Variant
{
    public sealed class VariantSearchDocumentConverter : ISearchDocumentConverter<NodeEntity>
    {
        private readonly ISearchDocumentConverter<NodeEntity> _inner;

        public VariantSearchDocumentConverter(ISearchDocumentConverter<NodeEntity> inner)
        {
            _inner = inner;
        }

        public async Task<SearchDocumentResponseModel> ConvertFromObject(NodeEntity node)
        {
            var document = await _inner.ConvertFromObject(node);
            AddCodeMetadata(document, node);
            AddWarehouseMetadata(document, node);
            return document;
        }

        public Task<NodeEntity> ConvertToObject(SearchDocumentResponseModel document) =>
            _inner.ConvertToObject(document);

        public static void Register(IServiceCollection services)
        {
            var serviceType = typeof(ISearchDocumentConverter<NodeEntity>);
            // Only the last registration is wrapped, and the new descriptor is added after it with
            // the same lifetime, so resolving a single converter yields the wrapper. Nothing is
            // added when no converter is registered.
            var original = services.LastOrDefault(service => service.ServiceType == serviceType);
            if (original == null) return;

            services.Add(new ServiceDescriptor(
                serviceType,
                provider =>
                {
                    // The inner converter is built the way the original descriptor would build it:
                    // its fixed instance, else its factory, else its implementation type.
                    var instance = original.ImplementationInstance
                        ?? original.ImplementationFactory?.Invoke(provider)
                        ?? ActivatorUtilities.CreateInstance(provider, original.ImplementationType!);
                    return new VariantSearchDocumentConverter((ISearchDocumentConverter<NodeEntity>)instance);
                },
                original.Lifetime));
        }

        public static void AddCodeMetadata(SearchDocumentResponseModel document, NodeEntity node)
        {
            if (!string.Equals(node.Type, "variant", StringComparison.OrdinalIgnoreCase)) return;

            document.Metadata ??= new Dictionary<string, object>();
            // Old prefix and suffix entries are removed first, so a code that no longer parses
            // leaves no stale values.
            document.Metadata.Remove("CodePrefix");
            document.Metadata.Remove("CodeSuffix");

            var parsed = UserCardCode.Parse(node.Code);
            if (parsed == null) return;

            // The prefix is stored upper-cased and only when non-empty; the suffix is stored
            // whenever parsing succeeds.
            if (!string.IsNullOrEmpty(parsed.Value.Item1))
                document.Metadata["CodePrefix"] = parsed.Value.Item1.ToUpperInvariant();
            document.Metadata["CodeSuffix"] = parsed.Value.Item2;
        }

        public static void AddWarehouseMetadata(SearchDocumentResponseModel document, NodeEntity node)
        {
            if (!string.Equals(node.Type, "variant", StringComparison.OrdinalIgnoreCase)) return;

            document.AdditionProperties ??= new Dictionary<string, object>();
            document.AdditionProperties["Status"] = node.Status;
            if (node.ParentId.HasValue)
            {
                document.AdditionProperties["ParentId"] = node.ParentId.Value.ToString();
                // The parent id is added to ParentIds only when it is not already present.
                document.ParentIds ??= new List<string>();
                if (!document.ParentIds.Contains(node.ParentId.Value.ToString()))
                    document.ParentIds.Add(node.ParentId.Value.ToString());
            }

            document.Metadata ??= new Dictionary<string, object>();
            
            foreach (var key in new[] { "952b", "9520", "9524", "852b" })
            {
                // Each key is read from MetadataObj first and then from MetadataContentObj. The
                // key is always cleared and is set again only when a non-blank value is found.
                var field = node.MetadataObj?.FirstOrDefault(item => item.FieldName == key)
                    ?? node.MetadataContentObj?.FirstOrDefault(item => item.FieldName == key);
                document.Metadata.Remove(key);
                if (!string.IsNullOrWhiteSpace(field?.FieldValues))
                    document.Metadata[key] = field!.FieldValues!;
            }

            // Only MetadataObj is consulted here. A non-blank display text on 952b overwrites the
            // 852b value copied in the loop above.
            var warehouse = node.MetadataObj?.FirstOrDefault(item => item.FieldName == "952b");
            // Store warehouse display name if resolved
            if (!string.IsNullOrWhiteSpace(warehouse?.FieldValueTexts))
                document.Metadata["852b"] = warehouse.FieldValueTexts!;
        }
    }
}
