/*
 * Carries the time window that visit-history searches match entry and exit times against.
 */
using System;

namespace ObdeNix.ALPR.Repository.Base
{
    public class SearchVisitCustHistoryParams
    {
        public DateTime FromTime { get; set; }
        public DateTime ToTime { get; set; }
    }
}
