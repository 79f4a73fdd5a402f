/*
 * Translates a nested QueryFilter into a NEST QueryContainer for Elasticsearch. ToQueryContainer
 * walks three levels (condition groups, field filters, comparisons). At each level it wraps the
 * children in a bool query, using should with minimum_should_match 1 or must according to that
 * level's CombineOperator. BuildCompareContainer turns one comparison into a leaf query chosen by
 * operator and field name, and the userCardFields flag switches field paths and query shapes.
 * Catalog title and author fields are matched on the given field and on a fixed additionProperties
 * field. The two Has…FuzzyFilter helpers report whether a filter holds such text comparisons.
 */
using Nest;
using System.Globalization;

namespace GALREVAN.SLibrary.Common.SearchServices.QueryModels;

/// <summary>
/// Map QueryFilter → ES QueryContainer.
/// Giữa các FilterCondition (nhóm) theo QueryFilter.CombineOperator, giữa các FieldFilter trong 1 nhóm theo FilterCondition.CombineOperator.
/// Trong 1 FieldFilter (nhiều Comparisons) theo FieldFilter.CombineOperator.
/// </summary>
public static class QueryFilterEsExtensions
{
    /// <summary>
    /// Returns null rather than an empty bool query when the filter is null, has no conditions, or
    /// every condition, field filter and comparison is skipped as unusable.
    /// </summary>
    public static QueryContainer ToQueryContainer(this QueryFilter queryFilter, bool userCardFields = false)
    {
        if (queryFilter?.Conditions == null || !queryFilter.Conditions.Any())
            return null;

        var conditionContainers = new List<QueryContainer>();

        foreach (var condition in queryFilter.Conditions)
        {
            // A null or empty group adds nothing to the outer combination, so it is skipped
            // instead of becoming an empty bool clause.
            if (condition?.Filters == null || !condition.Filters.Any())
                continue;

            var fieldContainers = new List<QueryContainer>();
            // CodePrefix and CodeSuffix field filters are held apart from the other fields because
            // they are paired with each other after the loop instead of being joined directly.
            var codePrefixExtraContainers = new List<QueryContainer>();
            var codeSuffixExtraContainers = new List<QueryContainer>();

            foreach (var fieldFilter in condition.Filters)
            {
                if (string.IsNullOrWhiteSpace(fieldFilter.FieldName) || fieldFilter.Comparisons == null || !fieldFilter.Comparisons.Any())
                    continue;

                // Comparisons that yield null (blank value for an operator that needs one, or an
                // unhandled operator) are dropped; if none remain, the whole field filter is
                // ignored.
                var compareContainers = fieldFilter.Comparisons
                    .Select(compare => BuildCompareContainer(fieldFilter.FieldName, compare, userCardFields))
                    .Where(qc => qc != null)
                    .ToList();

                if (!compareContainers.Any())
                    continue;

                // Only LogicalOperator.Or gives should with minimum_should_match 1 (at least one
                // comparison must hit); any other value falls to must, where every comparison must
                // hit.
                QueryContainer fieldContainer = fieldFilter.CombineOperator == LogicalOperator.Or
                    ? new BoolQuery { Should = compareContainers, MinimumShouldMatch = 1 }
                    : new BoolQuery { Must = compareContainers };

                if (fieldFilter.FieldName == "CodePrefix")
                    codePrefixExtraContainers.Add(fieldContainer);
                else if (fieldFilter.FieldName == "CodeSuffix")
                    codeSuffixExtraContainers.Add(fieldContainer);
                else
                    fieldContainers.Add(fieldContainer);
            }

            // When a suffix filter exists, each suffix query is AND-ed with a prefix requirement.
            // Example: suffix "A" with no prefix filter gives must[suffix A, CodePrefix missing or
            // empty]. With prefix filters, all of them must match alongside the suffix. Without
            // suffix filters, prefix filters join the group like ordinary fields.
            if (codeSuffixExtraContainers.Any())
            {
                var noExtraCodeBase = codePrefixExtraContainers.Any()
                    ? (QueryContainer)new BoolQuery { Must = codePrefixExtraContainers }
                    : BuildCompareContainer("CodePrefix", new CompareModel { Operator = CompareOperator.IsNullOrEmpty });

                foreach (var sf in codeSuffixExtraContainers)
                {
                    fieldContainers.Add(new BoolQuery
                    {
                        Must = new[] { sf, noExtraCodeBase }
                    });
                }
            }
            else
            {
                fieldContainers.AddRange(codePrefixExtraContainers);
            }

            // A group whose filters were all skipped is dropped, not sent as an empty bool query.
            if (!fieldContainers.Any())
                continue;

            QueryContainer conditionContainer = condition.CombineOperator == LogicalOperator.Or
                ? new BoolQuery { Should = fieldContainers, MinimumShouldMatch = 1 }
                : new BoolQuery { Must = fieldContainers };

            conditionContainers.Add(conditionContainer);
        }

        if (!conditionContainers.Any())
            return null;

        // The top level combines groups with the same Or-versus-must rule used for fields and
        // comparisons.
        return queryFilter.CombineOperator == LogicalOperator.Or
            ? new BoolQuery { Should = conditionContainers, MinimumShouldMatch = 1 }
            : new BoolQuery { Must = conditionContainers };
    }

    /// <summary>
    /// Returns null for a null comparison, for a value-needing operator with a blank value, and for
    /// any operator the switch does not handle; every caller drops nulls.
    /// </summary>
    private static QueryContainer BuildCompareContainer(string fieldName, CompareModel compare, bool userCardFields = false)
    {
        if (compare == null)
            return null;

        // Only the four null and empty checks work without a value. Every other operator reaches
        // the switch with a non-blank Value, so In and NotIn can split it without a null check.
        bool requiresValue = compare.Operator != CompareOperator.IsNull
                             && compare.Operator != CompareOperator.IsNotNull
                             && compare.Operator != CompareOperator.IsNullOrEmpty
                             && compare.Operator != CompareOperator.IsNotNullOrEmpty;

        if (requiresValue && string.IsNullOrWhiteSpace(compare.Value))
            return null;

        // Example: "Price" maps to additionProperties.Price with keyword
        // additionProperties.Price.keyword, and "CodeSuffix" maps to metadata.CodeSuffix, whose
        // keyword field stays the same field.
        string esFieldName = fieldName == "CodePrefix" || fieldName == "CodeSuffix"
            ? $"metadata.{fieldName}"
            : $"additionProperties.{fieldName}";

        // Only the ES path changes: with userCardFields, Code becomes code and Name becomes title,
        // while fieldName keeps its original value for the checks below.
        if (userCardFields && fieldName == "Code") esFieldName = "code";
        if (userCardFields && fieldName == "Name") esFieldName = "title";

        Field esField = Infer.Field(esFieldName);
        // CodeSuffix không có subfield .keyword (text) — Term/Range keyword sẽ lỗi
        Field esFieldKeyword = fieldName == "CodeSuffix"
            ? esField
            : Infer.Field(esFieldName + ".keyword");

        switch (compare.Operator)
        {
            // For user cards, Name or title uses the three-way match, and other fields use a
            // trimmed, case-insensitive exact term. For catalog fields, title, author and
            // relevance fields match by phrase, and any other field needs an exact, untrimmed
            // keyword term.
            case CompareOperator.Equal:
                if (userCardFields)
                {
                    if (fieldName == "Name" || fieldName == "title")
                        return BuildUserCardNameEqualQuery(esField, esFieldKeyword, compare.Value);

                    return new TermQuery
                    {
                        Field = esFieldKeyword,
                        Value = compare.Value?.Trim(),
                        CaseInsensitive = true
                    };
                }

                if (!userCardFields)
                {
                    // Title and author are tested before the general relevance check, since
                    // IsCatalogRelevanceField also returns true for them and would otherwise hide
                    // their extra-field matching.
                    if (IsCatalogTitleField(fieldName))
                        return BuildCatalogTitlePhraseQuery(esField, compare.Value);
                    if (IsCatalogAuthorField(fieldName))
                        return BuildCatalogAuthorPhraseQuery(esField, compare.Value);
                    if (IsCatalogRelevanceField(fieldName))
                        return new MatchPhraseQuery { Field = esField, Query = compare.Value };
                }
                return new TermQuery { Field = esFieldKeyword, Value = compare.Value };

            case CompareOperator.NotEqual:
                // Match không author/tiêu đề khi biết field — tránh NOT quá rộng
                if (!userCardFields && IsCatalogRelevanceField(fieldName))
                {
                    // Builds the same phrase query that Equal would, then negates it, so a
                    // document is excluded only when the phrase itself is found on the field.
                    QueryContainer match = IsCatalogTitleField(fieldName)
                        ? BuildCatalogTitlePhraseQuery(esField, compare.Value)
                        : IsCatalogAuthorField(fieldName)
                            ? BuildCatalogAuthorPhraseQuery(esField, compare.Value)
                            : new MatchPhraseQuery { Field = esField, Query = compare.Value };

                    return new BoolQuery
                    {
                        MustNot = new List<QueryContainer> { match }
                    };
                }

                // Other fields exclude only documents whose keyword value equals Value exactly.
                return new BoolQuery
                {
                    MustNot = new List<QueryContainer> {
                        new TermQuery { Field = esFieldKeyword, Value = compare.Value }
                    }
                };

            // Example for user-card Code or PhoneNumber: "12*3" becomes "*12\*3*", so the user's
            // wildcard characters match literally; the value is not trimmed.
            case CompareOperator.Contains:
                if (userCardFields)
                {
                    if (fieldName == "Code" || fieldName == "PhoneNumber")
                    {
                        return new WildcardQuery
                        {
                            Field = esFieldKeyword,
                            Value = $"*{EscapeWildcard(compare.Value)}*"
                        };
                    }

                    if (fieldName == "Name" || fieldName == "title")
                    {
                        return BuildMultiTierContainsQuery(esField, compare.Value);
                    }
                }

                // Catalog title and author use multi-tier matching on two fields; other relevance
                // fields use it on one field.
                if (!userCardFields)
                {
                    if (IsCatalogTitleField(fieldName))
                        return BuildCatalogTitleContainsQuery(esField, compare.Value);
                    if (IsCatalogAuthorField(fieldName))
                        return BuildCatalogAuthorContainsQuery(esField, compare.Value);
                    if (IsCatalogRelevanceField(fieldName))
                        return BuildMultiTierContainsQuery(esField, compare.Value);
                }

                // User-card fields other than Code, PhoneNumber, Name and title, and catalog
                // fields that are not relevance fields, get a plain analyzed match.
                return new MatchQuery { Field = esField, Query = compare.Value };

            case CompareOperator.NotContains:
                // The match query uses Elasticsearch's default OR operator, so a document sharing
                // any analyzed term with Value is excluded.
                return new BoolQuery
                {
                    MustNot = new List<QueryContainer> {
                        new MatchQuery { Field = esField, Query = compare.Value }
                    }
                };

            case CompareOperator.StartsWith:
                if (userCardFields)
                {
                    if (fieldName == "Code" || fieldName == "PhoneNumber")
                    {
                        // Trimmed, case-insensitive prefix on the keyword value, e.g. "090"
                        // matches the stored code "0901234".
                        return new PrefixQuery
                        {
                            Field = esFieldKeyword,
                            Value = compare.Value?.Trim(),
                            CaseInsensitive = true
                        };
                    }
                }

                // match_phrase_prefix treats the last analyzed term as a prefix and the earlier
                // terms as an exact phrase.
                return new MatchPhrasePrefixQuery { Field = esField, Query = compare.Value };

            case CompareOperator.EndsWith:
                // A leading-* wildcard on the keyword value; Value is inserted without escaping or
                // trimming.
                return new WildcardQuery { Field = esFieldKeyword, Value = $"*{compare.Value}" };

            case CompareOperator.GreaterThan:
                // The two flags choose which single bound BuildRangeQuery sets.
                return BuildRangeQuery(esField, esFieldKeyword, compare, greaterThan: true, orEqual: false);

            case CompareOperator.GreaterThanOrEqual:
                return BuildRangeQuery(esField, esFieldKeyword, compare, greaterThan: true, orEqual: true);

            case CompareOperator.LessThan:
                return BuildRangeQuery(esField, esFieldKeyword, compare, greaterThan: false, orEqual: false);

            case CompareOperator.LessThanOrEqual:
                return BuildRangeQuery(esField, esFieldKeyword, compare, greaterThan: false, orEqual: true);

            case CompareOperator.In:
                {
                    // Example: "A, B" gives terms ["A", "B"], and "A,,B" keeps an empty-string
                    // term between them.
                    var values = compare.Value.Split(',').Select(v => v.Trim() as object).ToList();
                    return new TermsQuery { Field = esFieldKeyword, Terms = values };
                }

            case CompareOperator.NotIn:
                {
                    var values = compare.Value.Split(',').Select(v => v.Trim() as object).ToList();
                    return new BoolQuery
                    {
                        MustNot = new List<QueryContainer> {
                            new TermsQuery { Field = esFieldKeyword, Terms = values }
                        }
                    };
                }

            case CompareOperator.IsNull:
                // Matches documents with no indexed value for the field.
                return new BoolQuery
                {
                    MustNot = new List<QueryContainer> {
                        new ExistsQuery { Field = esField }
                    }
                };

            case CompareOperator.IsNotNull:
                return new ExistsQuery { Field = esField };

            case CompareOperator.IsNullOrEmpty:
                // Matches a missing field or a keyword equal to the empty string. IsVerbatim keeps
                // NEST from dropping the empty-value term as conditionless.
                return new BoolQuery
                {
                    Should = new List<QueryContainer>
                    {
                        new BoolQuery
                        {
                            MustNot = new List<QueryContainer> { new ExistsQuery { Field = esField } }
                        },
                        new TermQuery { Field = esFieldKeyword, Value = string.Empty, IsVerbatim = true }
                    },
                    MinimumShouldMatch = 1
                };

            case CompareOperator.IsNotNullOrEmpty:
                // Inverse of IsNullOrEmpty: the field must exist and its keyword must not be the
                // empty string.
                return new BoolQuery
                {
                    Must = new List<QueryContainer>
                    {
                        new ExistsQuery { Field = esField },
                        new BoolQuery
                        {
                            MustNot = new List<QueryContainer> { new TermQuery { Field = esFieldKeyword, Value = string.Empty, IsVerbatim = true } }
                        }
                    }
                };
        }

        // Operators not listed above give null, and the caller discards them.
        return null;
    }

    /// <summary>
    /// Backslashes are escaped first so the backslashes added before * and ? are not doubled;
    /// "a*b?" becomes "a\*b\?".
    /// </summary>
    private static string EscapeWildcard(string value) =>
        value.Replace("\\", "\\\\").Replace("*", "\\*").Replace("?", "\\?");

    /// <summary>
    /// Range query - hỗ trợ: số (int/long/double/decimal), date, và string
    /// </summary>
    private static QueryContainer BuildRangeQuery(Field esField, Field esFieldKeyword, CompareModel compare, bool greaterThan, bool orEqual)
    {
        // Số (Price, VND, Amount, Quantity...)
        if ((compare.DataType == FilterDataType.Int || compare.DataType == FilterDataType.Long ||
             compare.DataType == FilterDataType.Double || compare.DataType == FilterDataType.Decimal)
            && double.TryParse(compare.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var numVal))
        {
            // Used only when DataType is numeric and Value parses under the invariant culture.
            // Example: greaterThan true and orEqual false with "10.5" sets only gt 10.5. A numeric
            // value that fails to parse skips the date branch and becomes a keyword term range.
            return new NumericRangeQuery
            {
                Field = esField,
                GreaterThan = (greaterThan && !orEqual) ? numVal : null,
                GreaterThanOrEqualTo = (greaterThan && orEqual) ? numVal : null,
                LessThan = (!greaterThan && !orEqual) ? numVal : null,
                LessThanOrEqualTo = (!greaterThan && orEqual) ? numVal : null
            };
        }

        // Date (ScanDate, OrderApprovalDate, CreatedOn, UpdatedOn...)
        if (compare.DataType == FilterDataType.DateTime)
        {
            // The date text is passed as is, so Elasticsearch parses it with the field's date
            // format.
            return new DateRangeQuery
            {
                Field = esField,
                GreaterThan = (greaterThan && !orEqual) ? compare.Value : null,
                GreaterThanOrEqualTo = (greaterThan && orEqual) ? compare.Value : null,
                LessThan = (!greaterThan && !orEqual) ? compare.Value : null,
                LessThanOrEqualTo = (!greaterThan && orEqual) ? compare.Value : null
            };
        }

        // String (Title, Isbn...)
        if (greaterThan && !orEqual) return new TermRangeQuery { Field = esFieldKeyword, GreaterThan = compare.Value };
        // Keyword ranges compare strings in lexicographic order, so lt "M" matches "Apple" but not
        // "Mango".
        if (greaterThan && orEqual) return new TermRangeQuery { Field = esFieldKeyword, GreaterThanOrEqualTo = compare.Value };
        if (!greaterThan && !orEqual) return new TermRangeQuery { Field = esFieldKeyword, LessThan = compare.Value };
        return new TermRangeQuery { Field = esFieldKeyword, LessThanOrEqualTo = compare.Value };
    }

    /// <summary>
    /// Tìm kiếm "chứa" đa tầng, thứ tự ưu tiên (boost):
    /// 1) match_phrase chính xác
    /// 2) match_phrase với slop 2
    /// 3) match AND + fuzzy
    /// 4) match OR + fuzzy
    /// Các tầng gộp bằng bool/should, chỉ cần khớp 1 tầng.
    /// </summary>
    public static QueryContainer BuildMultiTierContainsQuery(Field esField, string rawValue)
    {
        // Returns null for a blank value. Otherwise it returns four should tiers, any one of which
        // is enough, with boosts 10, 6, 5 and 1 so closer matches score higher.
        var v = rawValue?.Trim();
        if (string.IsNullOrWhiteSpace(v))
            return null;

        var should = new List<QueryContainer>();

        should.Add(new MatchPhraseQuery { Field = esField, Query = v, Boost = 10 });

        // Slop 2 lets the phrase words sit up to two positions apart or slightly reordered.
        should.Add(new MatchPhraseQuery { Field = esField, Query = v, Slop = 2, Boost = 6 });

        // Every term must match, each allowing automatic edit distance. PrefixLength 1 requires
        // the first character of each term to match exactly.
        should.Add(new MatchQuery
        {
            Field = esField,
            Query = v,
            Operator = Operator.And,
            Fuzziness = Fuzziness.Auto,
            PrefixLength = 1,
            Boost = 5
        });

        // The broadest tier: one fuzzy term is enough, so it adds recall at the lowest boost.
        should.Add(new MatchQuery
        {
            Field = esField,
            Query = v,
            Operator = Operator.Or,
            Fuzziness = Fuzziness.Auto,
            PrefixLength = 1,
            MinimumShouldMatch = 1,
            Boost = 1
        });

        return new BoolQuery { Should = should, MinimumShouldMatch = 1 };
    }

    private static QueryContainer BuildUserCardNameContainsQuery(Field esField, string rawValue)
    {
        // Same result as the multi-tier query, including null for a blank value.
        return BuildMultiTierContainsQuery(esField, rawValue);
    }

    private static QueryContainer BuildUserCardNameEqualQuery(Field esField, Field esFieldKeyword, string rawValue)
    {
        // Returns null for a blank value. Otherwise any one of three matches is enough: a
        // case-insensitive exact keyword, a phrase on the given field, or a phrase on
        // additionProperties.Name.
        var trimmed = rawValue?.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
            return null;

        QueryContainer keywordTerm = new TermQuery
        {
            Field = esFieldKeyword,
            Value = trimmed,
            CaseInsensitive = true
        };

        QueryContainer phrase = new MatchPhraseQuery
        {
            Field = esField,
            Query = trimmed
        };

        QueryContainer additionPhrase = new MatchPhraseQuery
        {
            Field = Infer.Field("additionProperties.Name"),
            Query = trimmed
        };

        return new BoolQuery
        {
            Should = new List<QueryContainer> { keywordTerm, phrase, additionPhrase },
            MinimumShouldMatch = 1
        };
    }

    /// <summary>
    /// Tiêu đề / nhan đề: Search Everything, ô từ khóa tiêu đề hoặc filter trùng field.
    /// </summary>
    public static bool IsCatalogTitleField(string fieldName)
    {
        // Names are trimmed and compared case-insensitively, so " TITLE " counts as a title field.
        if (string.IsNullOrWhiteSpace(fieldName)) return false;
        var t = fieldName.Trim();
        return t.Equals("Title", StringComparison.OrdinalIgnoreCase)
               || t.Equals("title", StringComparison.OrdinalIgnoreCase)
               || t.Equals("NhanDe", StringComparison.OrdinalIgnoreCase)
               || t.Equals("245a", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Tên chính / tác giả để xếp điểm độ liên quan.</summary>
    public static bool IsCatalogAuthorField(string fieldName)
    {
        if (string.IsNullOrWhiteSpace(fieldName)) return false;
        var t = fieldName.Trim();
        return t.Equals("Author", StringComparison.OrdinalIgnoreCase)
               || t.Equals("author", StringComparison.OrdinalIgnoreCase)
               || t.Equals("TacGia", StringComparison.OrdinalIgnoreCase)
               || t.Equals("100a", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsCatalogRelevanceField(string fieldName)
    {
        // Title and author names count first. Any trimmed name equal to Name, Publisher or Subject
        // counts too, as does any name starting with one of the listed three-character prefixes
        // (e.g. "245b", "700a").
        if (IsCatalogTitleField(fieldName) || IsCatalogAuthorField(fieldName)) return true;
        if (string.IsNullOrWhiteSpace(fieldName)) return false;
        var t = fieldName.Trim();
        if (t.Equals("Name", StringComparison.OrdinalIgnoreCase)
            || t.Equals("name", StringComparison.OrdinalIgnoreCase)
            || t.StartsWith("245", StringComparison.OrdinalIgnoreCase)
            || t.StartsWith("246", StringComparison.OrdinalIgnoreCase))
            return true;
        if (t.StartsWith("110", StringComparison.OrdinalIgnoreCase)
            || t.StartsWith("700", StringComparison.OrdinalIgnoreCase))
            return true;
        if (t.StartsWith("260", StringComparison.OrdinalIgnoreCase)
            || t.StartsWith("520", StringComparison.OrdinalIgnoreCase)
            || t.StartsWith("650", StringComparison.OrdinalIgnoreCase)
            || t.Equals("Publisher", StringComparison.OrdinalIgnoreCase)
            || t.Equals("Subject", StringComparison.OrdinalIgnoreCase))
            return true;
        return false;
    }

    /// <summary>
    /// True when any filter on a relevance field has a Contains or Equal comparison with a
    /// non-blank value. The == true checks turn the null from ?. on missing lists into false.
    /// </summary>
    public static bool HasCatalogTextFuzzyFilter(this QueryFilter queryFilter)
    {
        if (queryFilter?.Conditions == null) return false;
        return queryFilter.Conditions.Any(c =>
            c?.Filters?.Any(f =>
                IsCatalogRelevanceField(f.FieldName)
                && f.Comparisons?.Any(comp =>
                    (comp.Operator == CompareOperator.Contains || comp.Operator == CompareOperator.Equal)
                    && !string.IsNullOrWhiteSpace(comp.Value)) == true) == true);
    }

    /// <summary>
    /// Unlike the catalog check, names here are compared exactly and case-sensitively, without
    /// trimming.
    /// </summary>
    public static bool HasUserCardNameFuzzyFilter(this QueryFilter queryFilter)
    {
        if (queryFilter?.Conditions == null) return false;
        return queryFilter.Conditions.Any(c =>
            c?.Filters?.Any(f =>
                (f.FieldName == "Name" || f.FieldName == "title")
                && f.Comparisons?.Any(comp =>
                    (comp.Operator == CompareOperator.Contains || comp.Operator == CompareOperator.Equal)
                    && !string.IsNullOrWhiteSpace(comp.Value)) == true) == true);
    }

    private static QueryContainer BuildCatalogTitleContainsQuery(Field esField, string rawValue)
    {
        // Example: field additionProperties.Title gives multi-tier matches on it OR on
        // additionProperties.245a. When the field already is additionProperties.245a, only one
        // query is built.
        var v = rawValue?.Trim();
        if (string.IsNullOrWhiteSpace(v)) return null;
        var coreQuery = BuildMultiTierContainsQuery(esField, v);
        var deL245Field = Infer.Field("additionProperties.245a");
        if (esField.Name != "additionProperties.245a")
        {
            var deQuery = BuildMultiTierContainsQuery(deL245Field, v);
            if (deQuery is not null && coreQuery is not null)
                return new BoolQuery { Should = new List<QueryContainer> { coreQuery, deQuery }, MinimumShouldMatch = 1 };
        }
        return coreQuery;
    }

    private static QueryContainer BuildCatalogAuthorContainsQuery(Field esField, string rawValue)
    {
        // Same two-field pattern as the title version, with additionProperties.100a as the extra
        // field.
        var v = rawValue?.Trim();
        if (string.IsNullOrWhiteSpace(v)) return null;
        var core = BuildMultiTierContainsQuery(esField, v);
        var de100 = Infer.Field("additionProperties.100a");
        if (esField.Name != "additionProperties.100a")
        {
            var deQuery = BuildMultiTierContainsQuery(de100, v);
            if (deQuery is not null && core is not null)
                return new BoolQuery { Should = new List<QueryContainer> { core, deQuery }, MinimumShouldMatch = 1 };
        }
        return core;
    }

    private static QueryContainer BuildCatalogTitlePhraseQuery(Field esField, string rawValue)
    {
        // Exact phrase on the given field, OR on additionProperties.245a unless that is already
        // the field; a blank value gives null.
        var v = rawValue?.Trim();
        if (string.IsNullOrWhiteSpace(v)) return null;
        QueryContainer core = new MatchPhraseQuery { Field = esField, Query = v };
        var de245 = Infer.Field("additionProperties.245a");
        if (esField.Name != "additionProperties.245a")
        {
            QueryContainer deQuery = new MatchPhraseQuery { Field = de245, Query = v };
            return new BoolQuery { Should = new List<QueryContainer> { core, deQuery }, MinimumShouldMatch = 1 };
        }
        return core;
    }

    private static QueryContainer BuildCatalogAuthorPhraseQuery(Field esField, string rawValue)
    {
        // Author version of the phrase query, pairing the given field with additionProperties.100a
        // unless they are the same field.
        var v = rawValue?.Trim();
        if (string.IsNullOrWhiteSpace(v)) return null;
        QueryContainer core = new MatchPhraseQuery { Field = esField, Query = v };
        var de100 = Infer.Field("additionProperties.100a");
        if (esField.Name != "additionProperties.100a")
        {
            QueryContainer deQuery = new MatchPhraseQuery { Field = de100, Query = v };
            return new BoolQuery { Should = new List<QueryContainer> { core, deQuery }, MinimumShouldMatch = 1 };
        }
        return core;
    }
}
