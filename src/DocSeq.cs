/*
 * Returns the numeric id of the sequence row for a data ID and document number, creating that row
 * when it does not exist yet. CreateDoc first checks that the data ID has a table defined in
 * QXAppsetting.RuntimeData. It then works on the table named by the "sys-DocSeq" config value,
 * falling back to "docseq". It reads any existing id, and only when none is found does it insert a
 * row inside a transaction and read the new id back before committing.
 */
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Primitives;
using static System.Runtime.InteropServices.JavaScript.JSType;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using System.Threading.Channels;

namespace CYTEVIO
{
    public class DocSeq
    {
        /// <summary>
        /// Returns -1 when either argument is empty. Repeat calls with the same pair give the same
        /// id: the first call inserts and returns the new id, and later calls find it in the first
        /// select and skip the insert.
        /// </summary>
        public async static Task<int> CreateDoc(string docno, string dataID)
        {
            if (string.IsNullOrEmpty(docno) || string.IsNullOrEmpty(dataID)) { return -1; }

            string tableName = QXAppsetting.RuntimeData.GetTableName(dataID);
            if (string.IsNullOrEmpty(tableName)) { throw new Exception("No define data [" + dataID + "]"); }

            var table = QXLib.QXConfig.GetConfigValue("sys-DocSeq");
            if (table == null) table = "docseq";

            var sqlParams = new List<(string, object)> { ("@dataid", dataID), ("@docno", docno) };

            // -1 means no row was found and triggers the insert below. It is also the value
            // returned if the new row cannot be read back.
            int resultID = -1;
            using (var dbr = new QXLib.QXDB())
            {
                try
                {
                    var dataReader = dbr.GetDataReader($"select id from {table} where dataid=@dataid and docno=@docno ", sqlParams);
                    if (dataReader != null)
                    {
                        if (dataReader.HasRows)
                        {
                            if (dataReader.Read())
                            {
                                resultID = QXLib.QXDBRow.GetFieldValueInt(ref dataReader, "id");
                            }
                        }
                        dataReader.Close();
                    }

                    if (resultID == -1)
                    {
                        QXLib.QXMakeSQL mk = dbr.GetMakeSQL(table);
                        mk.Add("dataid", dataID);
                        mk.Add("docno", docno);
                        // The insert and the read-back share one transaction. An insert result
                        // other than one affected row rolls back, and the method returns -1.
                        dbr.BeginTransaction();
                        if (await mk.ExecInsertAsync() == 1)
                        {
                            var dbreader =await dbr.GetDataReaderAsync($"select id from {table} where dataid=@dataid and docno=@docno ", sqlParams);
                            if (dbreader != null)
                            {
                                if (dbreader.HasRows)
                                {
                                    if (await dbreader.ReadAsync())
                                    {
                                        resultID = QXLib.QXDBRow.GetFieldValueInt(ref dbreader, "id");
                                    }
                                }
                                dbreader.Close();
                            }
                            // Commit runs even if the read-back found no row, which leaves
                            // resultID at -1.
                            dbr.Commit();
                        }
                        else
                        {
                            dbr.Rollback();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure rolls back, logs the message and rethrows a new exception
                    // carrying only the original message, so the caller gets an error rather than
                    // -1.
                    resultID = -1;
                    dbr.Rollback();
                    await QXLib.QXLog.AddErrLogAsync("DocSeq::CreatDoc() -->" + ex.Message);
                    throw new Exception(ex.Message);
                }
            }

            return resultID;
        }
    }
}
