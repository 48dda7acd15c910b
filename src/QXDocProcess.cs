using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace CYTEVIO
{
    /// <summary>
    /// 处理结果信息
    /// </summary>
    public class ResultInfo
    {
        public ResultInfoStatus Status { get; set; }
        public string Info { get; set; } = "";
    }

    /// <summary>
    /// ProcessStatus 单据流程处理状态  
    /// BUSY_S0          单据待处理(null)  
    /// BUSY_S1          单据处理中  
    /// BUSY_S2          单据处理完毕  
    /// BUSY_S3          单据处理失败  
    /// ProcessType      处理类型  
    /// Create           新增单据  
    /// Delete           删除单据  
    /// Modify           修改单据   
    /// </summary>
    public class DocProcessParameter
    {
        public long SessionID { get; set; }
        public string UserName { get; set; } = "";
        public DocProcessType ProcessType { get; set; } = DocProcessType.Create;
        public string? ID { get; set; }
        public string? Name { get; set; }
        public int Status { get; set; }  // BUSY_S0 null, BUSY_S1, BUSY_S2, BUSY_S3
        public int IsError { get; set; }
        public string? ErrorText { get; set; }
        public int DocID { get; set; }
        public string? DocNo { get; set; }
        public string? DataID { get; set; }
        public SortedList<string, object>? ExParameter { get; set; }

        /// <summary>
        /// 检查是否包含指定的扩展参数Key键
        /// </summary>
        /// <param name="key">键名称</param>
        /// <returns>存在返回true，不存在或空返回false</returns>
        public bool HasExParameter(string key)
        {
            // Matches keys by ordinal equality over every entry. This can differ from the list's
            // own comparer, which TryGetExParameter uses.
            if (ExParameter != null && ExParameter.Any(x => x.Key == key)) return true;
            return false;
        }

        /// <summary>
        /// 尝试获取指定键的扩展参数值
        /// </summary>
        /// <param name="key">参数键名</param>
        /// <param name="value">输出参数：找到的参数值</param>
        /// <returns>成功返回true，失败返回false</returns>
        public bool TryGetExParameter(string key, out object? value)
        {
            // On a miss, value is reset to null below, so a false result always comes with a null
            // value.
            if (ExParameter != null && ExParameter.TryGetValue(key, out value!)) return true;
            value = null;
            return false;
        }
    }

    /// <summary>
    /// QXDocProcess 单据处理类  
    /// ProcessWorkerlist 处理工作类列表，用于存储多个单据处理类的实例  
    /// </summary>
    public abstract class QXDocProcess
    {
        /// <summary>
        /// 单据处理类的工作类列表，用于存储多个单据处理类的实例
        /// </summary>
        public List<QXDocProcessWorker> ProcessWorkerList { get; set; } = [];
        public string LastError { get; private set; } = "";

        public void SetLastError(string error)
        {
            LastError = error;
        }

        /// <summary>
        /// 构建工作类并添加到工作类列表中
        /// </summary>
        public abstract void PrepareProcessWorkers();

        /// <summary>
        /// 添加工作类到工作类列表中
        /// </summary>
        /// <param name="worker">需要添加的 QXDocProcessWorker 实例</param>
        public void AddWorker(QXDocProcessWorker worker)
        {
            if (worker != null)
            {
                // Keeps at most one worker per concrete type. A second instance of the same type
                // replaces the first and moves to the end of the list.
                ProcessWorkerList.RemoveAll(x => x.GetType() == worker.GetType());
                ProcessWorkerList.Add(worker);
            }
        }

        /// <summary>
        /// 开始处理单据
        /// </summary>
        /// <returns>返回工作类的处理结果，>0 表示成功；未找到工作类返回-1</returns>
        public async Task<int> StartProcessAsync(DocProcessParameter processParam)
        {
            string mydataid = processParam.DataID;
            int result = 0;

            // Any SessionID set by the caller is overwritten with the current tick count. Two
            // calls within the same tick get equal IDs.
            processParam.SessionID = DateTime.Now.Ticks;

            // Case-insensitive, and the first match wins. AddWorker removes duplicates only by
            // type, so two worker types with the same DataID leave the later one unreachable. A
            // null DataID matches no worker whose DataID is a string, including the default "".
            var worker = ProcessWorkerList.Find(w => string.Compare(w.DataID, mydataid, StringComparison.OrdinalIgnoreCase) == 0);
            if (worker != null)
            {
                await QXLog.AddLogAsync($"Processing [{mydataid}] [{processParam.DocID}] [{processParam.ProcessType}]");

                worker.ProcessParam = processParam;
                result = await worker.StartTaskAsync(processParam);
                // Zero also counts as failure, so a run that touches no records copies the
                // worker's LastError. Exceptions from the worker pass straight through, and
                // LastError is then left unchanged.
                if (result <= 0)
                {
                    // LastError is only written on failure. A later success leaves an earlier
                    // error in place.
                    SetLastError(worker.LastError);
                }
            }
            else
            {
                SetLastError("No worker found for DataID: " + mydataid);
                result = -1;
            }

            return result;
        }
    }

    /// <summary>
    /// QXDocProcessWorker 单据处理工作类  
    /// ExecuteTaskAsync 是处理业务逻辑的核心，用于更新单据关联的表格数据  
    /// UpdateDocCounterAsync 是更新单据（过程表)计数器的必要操作，属于后续处理步骤。  
    /// 
    /// 不允许在ExecuteTaskAsync中直接抛出异常,需要在内部捕获异常并调用SetLastError方法设置LastError属性。  
    /// 因为QXDocProcess.StartProcessAsync会在工作类执行完毕后,检查结果是否成功。    
    /// 
    /// DataID, QXDocProcessWorker.DataID 获取到表格标识，用于匹配 DocProcessParameter.DataID
    /// </summary>
    public abstract class QXDocProcessWorker
    {
        /// <summary>
        /// 当前处理的参数
        /// </summary>
        public DocProcessParameter? ProcessParam { get; set; }

        /// <summary>
        /// 是否需要更新单据（过程表）计数器,默认为 true,  
        /// 工作类执行完毕后,调用 UpdateDocCounterAsync 更新单据（过程表）计数器  
        /// </summary>
        public bool IsUpdateDocCounter { get; set; } = true;

        public void DisableUpdateDocCounter()
        {
            // 设置为 false 后，工作类执行完毕后将不调用 UpdateDocCounterAsync
            IsUpdateDocCounter = false;
        }
        public void EnableUpdateDocCounter()
        {
            // 设置为 true 后，工作类执行完毕后调用 UpdateDocCounterAsync
            IsUpdateDocCounter = true;
        }

        /// <summary>
        /// 当前处理的过程标识
        /// </summary>
        public string DataID { get; set; } = "";

        /// <summary>
        /// 更新过过程中相关表(主表、过程表)的记录计数器(ExecuteTaskAsync 执行完毕后调用)
        /// </summary>
        /// <returns>记录计数器的数量</returns>
        public abstract Task<int> UpdateDocCounterAsync();


        /// <summary>
        /// 消耗时间的业务处理任务(StartTaskAsync 执行时调用)  
        /// </summary>
        /// <returns>int, 处理结果 >0 表示成功,结果表示操作记录的数量; -1 表示失败,失败原因在 LastError 中；  
        /// </returns>
        /// <remarks>
        /// 不允许在ExecuteTaskAsync中直接抛出异常,需要在内部捕获异常并调用SetLastError方法设置LastError属性。  
        /// 因为QXDocProcess.StartProcessAsync会在工作类执行完毕后,检查结果是否成功。  
        /// </remarks>
        public abstract Task<int> ExecuteTaskAsync();

        /// <summary>
        /// 调用业务处理过程ExecuteTaskAsync
        /// 并在IsUpdateDocCounter为true时调用 UpdateDocCounterAsync 更新计数器
        /// </summary>
        /// <param name="processParam">DocProcessParameter, ProcessWorker接收的外部参数</param>
        /// <returns>ExecuteTaskAsync执行的结果</returns>
        public async Task<int> StartTaskAsync(DocProcessParameter processParam)
        {
            // Set before ExecuteTaskAsync, because implementations take no argument and read their
            // input from ProcessParam.
            ProcessParam = processParam;

            // The counter update runs whenever IsUpdateDocCounter is true, even after a failed
            // result, and its return value is discarded. An exception here skips it.
            int process_result = await ExecuteTaskAsync();
            if (IsUpdateDocCounter)
            {
                await UpdateDocCounterAsync();
            }
            return process_result;
        }

        /// <summary>
        /// 构造函数,初始化DataID属性
        /// </summary>
        public QXDocProcessWorker()
        {
            DataID = "";
        }

        public string LastError { get; private set; } = "";

        public void SetLastError(string error)
        {
            LastError = error;
        }
    }
}
