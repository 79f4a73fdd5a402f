// Stand-in for the GALREVAN Framework platform module (not the real one): the .keyword sub-field name and the common addition properties of search documents.
namespace GALREVAN.Framework.ElasticSearch.Extensions
{
    public static class KeywordHelper
    {
        /// <summary>The suffix of a text field's exact (not analysed) sub-field.</summary>
        public const string KeywordField = ".keyword";
    }
}

namespace GALREVAN.Framework.ElasticSearch.Abstraction
{
    /// <summary>The addition properties every indexed object carries (names as the documents hold them).</summary>
    public class AdditionPropertiesBase
    {
        public bool IsDeleted { get; set; }
        public int Status { get; set; }
    }
}
