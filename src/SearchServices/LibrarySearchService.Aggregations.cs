/*
 * Builds the NEST terms aggregations and highlight settings for library file searches from the
 * string map in a FileSearchQueryModel's Property. BuildAggregations reads two JSON string arrays
 * from that map: plain field names go through BuildTermsAggregationByField, and group names go
 * through BuildTermsAggregationByGroupName, which targets fields under additionProperties.
 * BuildQuerySearchHighlight marks matches in four fixed text fields plus any additionProperties
 * keys listed under "HighLight".
 */
using System.Collections.Generic;
using System.Linq;
using Nest;
using Newtonsoft.Json;
using GALREVAN.FileManagementService.Models;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Business.Core;

namespace GALREVAN.SLibrary.Business.SearchServices;

public partial class LibrarySearchService : ESSearchService, ILibrarySearchService
{
    /// <summary>
    /// Buckets are sorted by document count, largest first, with ties broken by key in ascending
    /// order; the bucket limit comes from _sizeAggs.
    /// </summary>
    protected override TermsAggregation BuildTermsAggregationByField(string fieldName, string countName)
    {
        return new TermsAggregation(countName)
        {
            Field = fieldName,
            Size = _sizeAggs,
            Order = new List<TermsOrder>
            {
                TermsOrder.CountDescending,
                TermsOrder.KeyAscending
            }
        };
    }

    protected override TermsAggregation BuildTermsAggregationByGroupName(string groupName)
    {
        var fieldName = $"{groupName}".BuildGroupCount();
        // These three group names use the field as it is, while every other group name uses its
        // ".keyword" subfield, so "Author" aggregates on additionProperties.Author.keyword.
        var keywordFlag = groupName is "IsPublish" or "IsSearchable" or "IsDeleted";
        return keywordFlag ? new TermsAggregation(fieldName)
        {
            Field = $"additionProperties.{groupName}",
            Size = _sizeAggs,
            Order = new List<TermsOrder>
            {
                TermsOrder.CountDescending,
                TermsOrder.KeyAscending
            }
        } : new TermsAggregation(fieldName)
        {
            Field = $"additionProperties.{groupName}.keyword",
            Size = _sizeAggs,
            Order = new List<TermsOrder>
            {
                TermsOrder.CountDescending,
                TermsOrder.KeyAscending
            }
        };
    }

    protected AggregationDictionary BuildAggregations(FileSearchQueryModel query)
    {
        var aggDict = new AggregationDictionary();

        if (query.Property != null && query.Property.Any())
        {
            // Keys are matched case-insensitively. If a key is missing, FirstOrDefault yields a
            // default pair whose Value is null, and that skips the group.
            var groupFieldNames = query.Property.FirstOrDefault(x => x.Key.ToLower() == "groupfieldnames").Value;
            var groupName = query.Property.FirstOrDefault(x => x.Key.ToLower() == "groupnames").Value;
            // Each value must be a JSON array of strings, such as ["fileType","tags"], or
            // deserialization throws.
            var aggFields = !string.IsNullOrEmpty(groupFieldNames)
                ? JsonConvert.DeserializeObject<List<string>>(groupFieldNames)
                : null;
            var aggPars = !string.IsNullOrEmpty(groupName) ? JsonConvert.DeserializeObject<List<string>>(groupName) : null;
            if (aggFields != null && aggFields.Any())
                foreach (var aggField in aggFields)
                {
                    var aggName = $"{aggField}".BuildGroupCount();
                    var termsAggregation = BuildTermsAggregationByField(aggField, aggName);
                    aggDict.Add(aggName, termsAggregation);
                }

            if (aggPars != null && aggPars.Any())
                foreach (var aggPar in aggPars)
                {
                    var termsAggregation = BuildTermsAggregationByGroupName(aggPar);
                    // The entry is keyed by the raw group name, although the aggregation itself is
                    // named with BuildGroupCount.
                    aggDict.Add(aggPar, termsAggregation);
                }
        }


        return aggDict;
    }

    protected Highlight BuildQuerySearchHighlight(FileSearchQueryModel queryModel)
    {
        var highlight = new Highlight();
        // Matched text comes back wrapped in <mark> tags.
        highlight.PreTags = new[] { "<mark>" };
        highlight.PostTags = new[] { "</mark>" };
        highlight.Fields = new Dictionary<Field, IHighlightField>
        {
            { new Field("title"), new HighlightField
            {
                Type = HighlighterType.Unified
            }},
            { new Field("description"), new HighlightField
            {
                Type = HighlighterType.Unified
            }},
            { new Field("content"), new HighlightField
            {
                Type = HighlighterType.Unified
            }},
            { new Field("searchKeyword"), new HighlightField
            {
                Type = HighlighterType.Unified
            }}
        };
        // This lookup uses the exact key "HighLight", unlike the lower-cased key matching in
        // BuildAggregations.
        if (queryModel.Property != null && queryModel.Property.TryGetValue("HighLight", out var highLight) &&
            !string.IsNullOrEmpty(highLight))
        {
            // Only the keys of this JSON object are used, and values are ignored; for example,
            // {"author":""} adds a highlight on additionProperties.author.
            var listProperty = JsonConvert.DeserializeObject<Dictionary<string, string>>(highLight);
            foreach (var item in listProperty)
                highlight.Fields.Add(new Field($"additionProperties.{item.Key}"), new HighlightField
                {
                    Type = HighlighterType.Unified
                });
        }

        return highlight;
    }
}
