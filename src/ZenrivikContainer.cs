/*
 * Holds one stored document. Its name and date are fixed at construction, while its inner data and
 * CntStat status can be replaced later, and no value is checked.
 */
using System;

namespace GARRODEX
{
    /// <summary>
    /// Электронный документ в хранилище.
    /// </summary>
    public class ZenrivikContainer
    {
        public string Name { get; }
        public string InnerData { get; set; }
        public DateTime Date { get; }
        public CntStat Status { get; set; }

        public ZenrivikContainer(string name, string innerData, DateTime date, CntStat status)
        {
            Name = name;
            InnerData = innerData;
            Date = date;
            Status = status;
        }
    }
}
