using DocumentFormat.OpenXml;
using ZalbeTra.Words;
using System.Collections.Generic;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace ZalbeTra.Words.Lists
{
    /// <summary>List collection. AddCopy with a template reuses the
    /// template's ListId; without one it hands out ids counting up from
    /// 1000 (first add == 1000, second == 1001).
    /// </summary>
    public sealed class ListCollection
    {
        private readonly Document _doc;
        /// <summary>
        /// The counter is per collection instance and is not checked against ids already in the
        /// document.
        /// </summary>
        private int _next = 1000;  // first id handed out when no template is given
        internal ListCollection(Document doc) => _doc = doc;

        public ZalbeTra.Words.List AddCopy(ZalbeTra.Words.List? source)
        {
            // A template's id is returned unchanged, so the copy shares its ListId. Only
            // template-less adds advance the counter.
            int id = source == null ? _next++ : source.ListId;
            return new ZalbeTra.Words.List { ListId = id };
        }
        /// <summary>
        /// The indexer does not look anything up; it wraps any id, including one never handed out.
        /// </summary>
        public ZalbeTra.Words.List this[int id] => new ZalbeTra.Words.List { ListId = id };
        /// <summary>
        /// This is always 0, regardless of how many adds have been made.
        /// </summary>
        public int Count => 0;
    }

    public sealed class List
    {
        public int ListId { get; set; }
        /// <summary>
        /// Converts between the two List types by copying ListId only. Null maps to null in both
        /// directions.
        /// </summary>
        public static implicit operator List(ZalbeTra.Words.List other) => other == null ? null : new List { ListId = other.ListId };
        public static implicit operator ZalbeTra.Words.List(List other) => other == null ? null : new ZalbeTra.Words.List { ListId = other.ListId };
    }
}
