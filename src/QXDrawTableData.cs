/*
 * Holds one table's rows, column definitions and layout for drawing, and cuts the full row list
 * into the page being drawn. Callers set RowsPerPage and DataRows, then call
 * PrepareCurrentPageRows with the number of rows already drawn.
 */
namespace CYTEVIO
{
    /// <summary>
    /// 表格数据结构  
    /// </summary>
    public class QXDrawTableData
    {
        public List<KeyValuePair<string, object>>? RowTemplate { get; set; }  // 行模板
        public List<object>? DataRows { get; set; }                // 全部数据行
        public int TotalDataRows { get; set; }                     // 全部数据行 DataRows.Count
        public int TableIndex { get; set; }                        // 表格序号
        public List<object>? Columns { get; set; }                 // 列定义
        public int RowsPerPage { get; set; }                       // 每页行数
        public string TableName { get; set; } = "primarytable";    // 表格名称
        public SkiaSharp.SKRect? TableRect { get; set; }           // 表格整体区域
        public List<object>? CurrentPageRows { get; set; }         // 当前页的行数据

        /// <summary>
        /// Takes up to RowsPerPage rows after skipRows. For example, 25 rows with RowsPerPage 10
        /// and skipRows 20 gives 5. With no rows it returns 0 and leaves CurrentPageRows as it was.
        /// </summary>
        public int PrepareCurrentPageRows(int skipRows)
        {
            if (DataRows == null || DataRows.Count == 0)
                return 0;
            CurrentPageRows = DataRows
                .Skip(skipRows)
                .Take(RowsPerPage)
                .ToList();
            return CurrentPageRows.Count;
        }
        /// <summary>
        /// 是否为空数据
        /// </summary>
        public bool IsEmptyData => DataRows == null || DataRows.Count == 0;

        /// <summary>
        /// 是否没有列定义
        /// </summary>
        public bool IsEmptyColumns => Columns == null || Columns.Count == 0;
    }
}
