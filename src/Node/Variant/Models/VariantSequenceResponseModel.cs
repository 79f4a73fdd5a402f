/*
 * Reports whether a sequence record exists and its next number.
 */
namespace GALREVAN.SLibrary.Business.Node.Variant.Models
{
    public class VariantSequenceResponseModel
    {
        public bool Exists { get; set; }   // record tồn tại?
        public long NumberNext { get; set; }
    }
}
