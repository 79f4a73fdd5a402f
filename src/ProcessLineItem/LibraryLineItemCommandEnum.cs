using System.Runtime.Serialization;

namespace GALREVAN.SLibrary.Business.ProcessLineItem;

/// <summary>
/// The loan commands of CommandLineItemModel.Command, by their wire names.
/// </summary>
public enum LibraryLineItemCommandEnum
{
    [EnumMember(Value = "return")]
    Return,

    [EnumMember(Value = "cancel-return")]
    CancelReturn,

    [EnumMember(Value = "borrow-extend")]
    BorrowExtend
}
