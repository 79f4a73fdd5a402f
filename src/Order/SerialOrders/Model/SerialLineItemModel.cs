/*
 * Despite the file name, holds only two constant sets: quantity types for issue and year, and
 * statuses for active and inactive.
 */
using System.ComponentModel.DataAnnotations;
using GALREVAN.SLibrary.Models;
using GALREVAN.SLibrary.Business.Order.SerialOrders.Enum;
using GALREVAN.SLibrary.Entities;

namespace GALREVAN.SLibrary.Business.Order.SerialOrders.Model
{
    public static class SerialOrderQuantityTypes
    {
        /// <summary>
        /// Same text as SerialOrderConstants.IssueUnit.
        /// </summary>
        public const string Issue = "issue";
        public const string Year = "year";
    }

    public static class SerialOrderStatuses
    {
        public const string Active = "active";
        public const string Inactive = "inactive";
    }

}
