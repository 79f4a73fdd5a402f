// Stand-in for the GALREVAN Framework platform module (not the real one): paging, mapping and string/password utilities.
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Mapster;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace GALREVAN.Framework.Common
{
    /// <summary>One page of results.</summary>
    public class Pagination<T>
    {
        public Pagination() { }

        public Pagination(IEnumerable<T> content, long totalRecords, int currentPage, int pageSize)
        {
            Content = content.ToList();
            TotalRecords = (int)totalRecords;
            CurrentPage = currentPage;
            PageSize = pageSize;
            NumberOfRecords = Content.Count();
            TotalPages = pageSize > 0 ? (int)Math.Ceiling(totalRecords / (double)pageSize) : 0;
        }

        public IEnumerable<T> Content { get; set; } = new List<T>();
        public int CurrentPage { get; set; }
        public int PageSize { get; set; }
        public int NumberOfRecords { get; set; }
        public int TotalRecords { get; set; }
        public int TotalPages { get; set; }

        /// <summary>
        /// Counts the query, then reads the requested page of it (pages count from 1); a query of
        /// a database asynchronously, one over a list in memory as it is.
        /// </summary>
        public static async Task<Pagination<T>> CreateAsync(IQueryable<T> source, int currentPage, int pageSize)
        {
            currentPage = Math.Max(currentPage, 1);
            pageSize = Math.Max(pageSize, 1);
            var page = source.Skip((currentPage - 1) * pageSize).Take(pageSize);
            if (source.Provider is not Microsoft.EntityFrameworkCore.Query.IAsyncQueryProvider)
                return new Pagination<T>(page.ToList(), source.Count(), currentPage, pageSize);
            var total = await source.CountAsync();
            var items = await page.ToListAsync();
            return new Pagination<T>(items, total, currentPage, pageSize);
        }
    }

    /// <summary>The paging part of a query model.</summary>
    public class PaginationRequest
    {
        public int? CurrentPage { get; set; } = 1;
        public int? PageSize { get; set; } = 20;
        public string? Sort { get; set; }
        public string? FullTextSearch { get; set; }
    }

    /// <summary>A page of search results with the aggregations that came with it.</summary>
    public class ExtraPaginationResponse<T> : Pagination<T>
    {
        public ExtraPaginationResponse() { }

        public ExtraPaginationResponse(IEnumerable<T> content, long totalRecords, int currentPage, int pageSize)
            : base(content, totalRecords, currentPage, pageSize) { }

        public Dictionary<string, object> ExtraData { get; set; } = new();
    }

    public static class Utils
    {
        /// <summary>A random salt for a password hash.</summary>
        public static string PasswordCreateSalt() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

        /// <summary>HMAC-SHA256 of the password keyed with the salt, as Base64.</summary>
        public static string PasswordGenerateHmac(string password, string? salt)
        {
            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(salt ?? string.Empty));
            return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(password ?? string.Empty)));
        }

        /// <summary>A random string of letters and digits.</summary>
        public static string PasswordRandomString(int length)
        {
            const string chars = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789";
            return new string(Enumerable.Range(0, length).Select(_ => chars[RandomNumberGenerator.GetInt32(chars.Length)]).ToArray());
        }

        /// <summary>A URL slug: accents removed (đ as d), lower case, words joined by '-'.</summary>
        public static string ConvertToUrl(string? text)
        {
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            var normalized = text.Replace('đ', 'd').Replace('Đ', 'D').Normalize(NormalizationForm.FormD);
            var builder = new StringBuilder();
            foreach (var c in normalized)
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) builder.Append(c);
            var slug = Regex.Replace(builder.ToString().ToLowerInvariant(), "[^a-z0-9]+", "-");
            return slug.Trim('-');
        }
    }

    public static class StringUtils
    {
        public static bool IsValidEmail(string? email) =>
            !string.IsNullOrWhiteSpace(email) && Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
    }

    /// <summary>Object-to-object mapping by property name (handed on to Mapster).</summary>
    public static class AutoMapperUtils
    {
        public static TDestination AutoMap<TSource, TDestination>(this TSource source) => source.Adapt<TDestination>();

        public static List<TDestination> AutoMap<TSource, TDestination>(this IEnumerable<TSource> source) =>
            source.Select(x => x.Adapt<TDestination>()).ToList();

        /// <summary>A deep copy through JSON.</summary>
        public static T Clone<T>(this T source) =>
            JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(source, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }))!;
    }

    public static class QueryUtils
    {
        /// <summary>
        /// Turns the API's sort input ("+Name,-CreatedOnDate" or "Name desc") into the form
        /// ApplySorting takes: "Name asc, CreatedOnDate desc".
        /// </summary>
        public static string FormatSortInput(string? sort)
        {
            if (string.IsNullOrWhiteSpace(sort)) return string.Empty;
            var parts = new List<string>();
            foreach (var raw in sort.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var words = raw.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var field = words[0];
                var descending = field.StartsWith('-') || (words.Length > 1 && words[1].Equals("desc", StringComparison.OrdinalIgnoreCase));
                parts.Add($"{field.TrimStart('+', '-')} {(descending ? "desc" : "asc")}");
            }
            return string.Join(", ", parts);
        }
    }
}

namespace GALREVAN.Framework.Common.Extensions
{
    public static class QueryableSortingExtensions
    {
        /// <summary>
        /// Orders by a sort expression of "Property [asc|desc]" parts (or the API's "+A,-B" form);
        /// a property the element type doesn't have is passed over.
        /// </summary>
        public static IQueryable<T> ApplySorting<T>(this IQueryable<T> source, string? sortExpression)
        {
            var formatted = GALREVAN.Framework.Common.QueryUtils.FormatSortInput(sortExpression);
            if (formatted.Length == 0) return source;
            var first = true;
            foreach (var part in formatted.Split(',', StringSplitOptions.TrimEntries))
            {
                var words = part.Split(' ');
                var property = typeof(T).GetProperty(words[0], BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (property == null) continue;
                var parameter = Expression.Parameter(typeof(T), "x");
                var lambda = Expression.Lambda(Expression.Property(parameter, property), parameter);
                var method = (first ? "OrderBy" : "ThenBy") + (words[1] == "desc" ? "Descending" : string.Empty);
                source = (IQueryable<T>)source.Provider.CreateQuery(Expression.Call(typeof(Queryable), method,
                    new[] { typeof(T), property.PropertyType }, source.Expression, Expression.Quote(lambda)));
                first = false;
            }
            return source;
        }
    }
}

namespace GALREVAN.Framework.DB.Extensions
{
    using GALREVAN.Framework.Common;
    using GALREVAN.Framework.Common.Extensions;

    public static class QueryablePagingExtensions
    {
        /// <summary>Sorts (when a sort is given) and reads one page of the query.</summary>
        public static Task<Pagination<T>> GetPagedAsync<T>(this IQueryable<T> source, int currentPage, int pageSize, string? sort = null) =>
            Pagination<T>.CreateAsync(string.IsNullOrWhiteSpace(sort) ? source : source.ApplySorting(sort), currentPage, pageSize);

        /// <summary>Opens the connection unless it is open already.</summary>
        public static void OpenConnectionIfNeeded(this System.Data.IDbConnection connection)
        {
            if (connection.State != System.Data.ConnectionState.Open) connection.Open();
        }
    }
}

namespace GALREVAN.Framework.Common
{
    public static class EnumExtensions
    {
        /// <summary>The value's [EnumMember(Value)] name, or its member name when it has none.</summary>
        public static string ToEnumMemberString<T>(this T value) where T : struct, Enum
        {
            var member = typeof(T).GetField(value.ToString());
            return member?.GetCustomAttributes(typeof(System.Runtime.Serialization.EnumMemberAttribute), false)
                .Cast<System.Runtime.Serialization.EnumMemberAttribute>().FirstOrDefault()?.Value ?? value.ToString();
        }
    }
}
