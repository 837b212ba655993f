/*
 * Holds one page of results; Items starts empty rather than null.
 */
using System.Collections.Generic;

namespace ObdeNix.ALPR.Repository.Base
{
    public class PagingResult<T>
    {
        public List<T> Items { get; set; } = new List<T>();
    }
}
