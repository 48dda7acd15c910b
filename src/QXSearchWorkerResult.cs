using System;
using System.Text.Json.Nodes;

namespace CYTEVIO
{
    /// <summary>
    /// 查询结果包裹类
    /// </summary>
    public class QXSearchWorkerResult
    {
        /// <summary>
        /// 表名/数据类型名
        /// </summary>
        public string DataID { get; set; } = "";
        /// <summary>
        /// 查询ID
        /// </summary>
        public string SearchID { get; set; } = "";
        /// <summary>
        /// 总数据数
        /// </summary>
        public int TotalCount { get; set; }
        /// <summary>
        /// 数据总页数
        /// </summary>
        public int PageCount
        {
            get
            {
                // A page size or total count of zero or less gives 0 pages instead of dividing by
                // zero.
                if (PageSize <= 0) return 0;
                if (TotalCount <= 0) return 0;
                // Rounds up so a partly filled last page still counts, for example 25 rows at 10
                // per page give 3 pages.
                return (int)Math.Ceiling((double)TotalCount / PageSize);
            }
        }
        /// <summary>
        /// 当前查询的页码序数
        /// </summary>
        public int PageIndex { get; set; }
        /// <summary>
        /// 一页允许的最大数量
        /// </summary>
        public int PageSize { get; set; } = QXSearchWorker.DefPageSize;
        /// <summary>
        /// 数据
        /// </summary>
        public JsonArray? Values { get; set; }
    }
}
