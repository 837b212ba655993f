/*
 * Describes one visit row as the repository fills it: HasIn and HasOut say whether InTime and
 * OutTime were recorded, since a missing time is left at DateTime.MinValue.
 */
using System;

namespace ObdeNix.ALPR.Repository.Models
{
    public class VisitCustomerModel
    {
        public string LicensePlate { get; set; }
        public bool NotFoundPlate { get; set; }
        public bool HasIn { get; set; }
        public DateTime InTime { get; set; }
        public string InCameraName { get; set; }
        public bool HasOut { get; set; }
        public DateTime OutTime { get; set; }
        public string OutCameraName { get; set; }
        public string CustomerName { get; set; }
    }
}
