/*
 * Keeps containers in one in-memory list, in insertion order, and looks them up by Name. Duplicate
 * names are accepted: GetCnt returns the first match or null, RemoveCnt drops every match, and
 * GetAll returns the live list itself.
 */
using System.Collections.Generic;

namespace GARRODEX
{
    /// <summary>
    /// Хранилище электронных документов в памяти.
    /// </summary>
    public class ZenrivikCntStore
    {
        private readonly List<ZenrivikContainer> cnts = new List<ZenrivikContainer>();

        public void AddCnt(ZenrivikContainer cnt)
        {
            cnts.Add(cnt);
        }

        public ZenrivikContainer GetCnt(string name)
        {
            return cnts.Find(c => c.Name == name);
        }

        public List<ZenrivikContainer> GetAll()
        {
            return cnts;
        }

        public void RemoveCnt(string name)
        {
            cnts.RemoveAll(c => c.Name == name);
        }

        public void Clear()
        {
            cnts.Clear();
        }
    }
}
