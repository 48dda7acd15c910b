/*
 * Builds the next running document number for a data ID from a format string held in
 * QXAppsetting.RuntimeData.DocRunningList. PrepareRunningDocNo loads the table name and the
 * formats for each document group. RunningDocNumber calls it on first use or when the data ID
 * changes. It then fills in the group ('@') and date tokens, finds the highest number in use under
 * that prefix (from the table or from a given starting number) and puts the number plus one into
 * the '#' run. The loaded formats and the PrepareValue flag are instance state, so one instance
 * serves one data ID at a time.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using QXLib;

namespace CYTEVIO
{
    public class DocGenerator
    {
        public string DataID { get; set; } = "";
        public string TableName { get; set; } = "";
        public string RunningColumnName { get; set; } = "docno";

        public string AsOfDate { get; set; } = "";

   
        
        public string ExFilter { get; set; } = "";

        /// <summary>
        /// Keys are upper-cased group codes; values are their format strings.
        /// </summary>
        public SortedList<string, string> RunningDocGroup = new();
        bool PrepareValue = false;

        public DocGenerator()
        {

        }

        /// <summary>
        /// Clears and reloads the groups on every call, so formats loaded for an earlier data ID or
        /// org unit never remain.
        /// </summary>
        public int PrepareRunningDocNo(string orgUnitCode="")
        {

            RunningDocGroup.Clear();

            ArgumentNullException.ThrowIfNull(DataID, nameof(DataID));
#pragma warning disable 8602

            TableName = QXAppsetting.RuntimeData.GetTableName(DataID);

            if (string.IsNullOrEmpty(TableName))
            {
                throw new Exception($"Not found [{DataID}] Table name in system data");
            }

            int rowCnt = 0;
           List<DocRunningItem>? ls_runningItem=null;
            bool isOrgUnit = false;
           

            if (!string.IsNullOrEmpty(orgUnitCode))
            {
                // Org unit is compared case-insensitively, but DataID is compared to the
                // lower-cased value, so list entries must hold it in lower case.
                ls_runningItem = QXAppsetting.RuntimeData.DocRunningList.Where(x => x.DataID == DataID.ToLower() && x.OrgUnit.ToUpper()== orgUnitCode.ToUpper()).ToList();

                // ToList never returns null, so only an empty result falls back to the entries
                // without an org unit.
                if (ls_runningItem != null)
                {
                    if (ls_runningItem.Count>0)
                    {
                        isOrgUnit = true;

                    }
                   
                }

        
            }

            if (!isOrgUnit)
            {
                ls_runningItem = QXAppsetting.RuntimeData.DocRunningList.Where(x => x.DataID == DataID.ToLower()).ToList();
            }

            if (ls_runningItem != null && ls_runningItem.Count > 0)
            {
                rowCnt = ls_runningItem.Count;
                foreach (var item in ls_runningItem)
                {
                    // TryAdd keeps the first format for a group; later duplicates are ignored but
                    // still counted in rowCnt.
                    RunningDocGroup.TryAdd(item.DocGroup.ToUpper(), item.DocFormat);
                }
            }
            else
            {
                throw new Exception($"Not found [{DataID}] Document running format ");
            }

            // Marks the loaded state as valid so RunningDocNumber skips reloading.
            PrepareValue = true;

            return rowCnt;
        }


        public string RunningDocNumber(string dataID, string docGroup, string asDate, string beginDocNumber, QXDB? refqxdb = null)
        {
            if (!string.IsNullOrEmpty(dataID) && (string.IsNullOrEmpty(DataID) || string.Compare(DataID, dataID, true) != 0))
            {
                //reload for another data id; the same one keeps what PrepareRunningDocNo loaded
                this.DataID = dataID;
                PrepareValue = false;
            }

            if (!string.IsNullOrEmpty(asDate))
            {
                AsOfDate = asDate;
            }
            else
            {
                // Produces a yyyy-MM-dd string, so the split on '-' below yields three parts.
                AsOfDate = (DateTime.Now).ToString("yyyy-MM-dd", CultureInfo.CreateSpecificCulture("en"));
            }

            if (!PrepareValue)
            {
                // Loads without an org unit; to use org-unit formats, call PrepareRunningDocNo
                // with the code first on the same instance and data ID.
                PrepareRunningDocNo();
            }

            if (string.IsNullOrEmpty(TableName))
            {
                return "";
            }

            string rawAsOfDate = AsOfDate;

            //對應預設docgroup
            string DocFormat = "";


            if (!string.IsNullOrEmpty(docGroup))
            {
                // An unknown group gives an empty result, not an exception.
                if (!RunningDocGroup.TryGetValue(docGroup.ToUpper(), out DocFormat))
                {
                    return "";
                }
            }
            else
            {
                if (RunningDocGroup.Count > 0)
                {
                    // With no group given, the first key in the SortedList's order is used as the
                    // default.
                    DocFormat = RunningDocGroup.Values[0];
                    docGroup = RunningDocGroup.Keys[0];
                }
                else
                {
                    return "";
                }
            }
            docGroup = docGroup.Trim();

            string TempFormat = DocFormat;


            //replace docgroup []
            string DocGroupChars = new string('@', docGroup.Length);
            // Widens each '@' to the group's length so that the '#' positions found below match
            // where they fall in a real number; for group "PO", "@-####" becomes "@@-####".
            TempFormat = TempFormat.Replace("@", DocGroupChars);



            int num_pos = TempFormat.IndexOf('#');
            if (num_pos == -1)
            {
                return "";
            }

            int countNum = 0;
            int begPos = -1;
            int endPos = -1;

            //取出[#]表達式值中包含 # 號的數值字串
            string auto_number;

            for (int i = 0; i < TempFormat.Length; i++)
            {
                if (TempFormat[i] == '#')
                {
                    countNum++;
                    if (begPos == -1)
                    {
                        begPos = i;
                    }

                    endPos = i;

                }
            }

            auto_number = "";
            string yy = "";
            string yyyy = "";
            string MM = "";
            string DD = "";
            if (!string.IsNullOrEmpty(rawAsOfDate))
            {
                string[] dt_part = rawAsOfDate.Split('-');

                if (dt_part.Length == 3)
                {
                    // Needs a year part of at least four characters; any other number of parts
                    // leaves all four tokens empty.
                    yy = dt_part[0].Substring(2, 2);
                    yyyy = dt_part[0];
                    MM = dt_part[1];
                    DD = dt_part[2];
                }

                //替換日期
                TempFormat = TempFormat.Replace("YY", yy);
                // Each date token is replaced with a value of the same width, so the '#' positions
                // stay valid.
                TempFormat = TempFormat.Replace("yyyy", yyyy);
                TempFormat = TempFormat.Replace("MM", MM);
                TempFormat = TempFormat.Replace("DD", DD);
            }

            if (countNum > 0)
            {
                // What remains is the literal prefix; "@@-####" becomes "@@-", then "PO-".
                TempFormat = TempFormat.Replace("#", "");

                if (!string.IsNullOrEmpty(DocGroupChars))
                {
                    TempFormat = TempFormat.Replace(DocGroupChars, docGroup);
                }
            }



            int old_number = 0;
            string old_auto_number = "";

            // With no starting number given, the highest number is read from the table; otherwise
            // it is parsed from the given number.
            if (string.IsNullOrEmpty(beginDocNumber))
            {
                //取得客戶的 beginDocnumber
                //找出目前已經最大號碼【過濾前置表達式】

                try
                {
                    if (refqxdb == null)
                    {
                        using (var qxdb = new QXDB())
                        {
                            old_number = GetOldNumber(TempFormat, ExFilter, qxdb);
                        }
                    }
                    else
                    {
                        old_number = GetOldNumber(TempFormat, ExFilter, refqxdb);

                    }

                }
                catch (Exception ex)
                {
                    // Without the highest number in use, an empty string is returned.
                    QXLog.AddErrLog($"DocGenerator::RunningDocNumber()-->"+ex.Message);
                    // Without the highest number the next one is unknown.
                    return "";
                }
            }
            else
            {
                old_auto_number = beginDocNumber;
            }

            old_auto_number = old_auto_number.Trim();

            //當已知目前最大單號時,以最大單號為基準
            if (!string.IsNullOrEmpty(old_auto_number))
            {
                if (begPos != -1 && endPos != -1)
                {
                    string num_value = "";
                    // Takes up to countNum characters from begPos; "PO-0041" with begPos 3 and
                    // four '#' gives "0041", or 41. An empty or non-numeric slice makes
                    // Convert.ToInt32 throw.
                    for (int i = begPos; i < old_auto_number.Length; i++)
                    {
                        if (i >= begPos + countNum)
                        {
                            break;
                        }
                        num_value += old_auto_number[i];
                    }
                    old_number = Convert.ToInt32(num_value);
                }
            }



            // The replacement only takes effect when the '#' marks in DocFormat are contiguous.
            var targetDocumentNumber = new string('#', countNum);
            auto_number = DocFormat;


            //把自動編號 (#) 置換為新編號 (d8)

            string new_doc_number = (old_number + 1).ToString("D" + countNum.ToString());
            if ((!string.IsNullOrEmpty(targetDocumentNumber)) && (!string.IsNullOrEmpty(new_doc_number)))
            {
                auto_number = auto_number.Replace(targetDocumentNumber, new_doc_number);
            }


            if (!string.IsNullOrEmpty(rawAsOfDate))
            {
                auto_number = auto_number.Replace("YY", yy);
                auto_number = auto_number.Replace("yyyy", yyyy);
                auto_number = auto_number.Replace("MM", MM);
                auto_number = auto_number.Replace("DD", DD);
            }
            // Each '@' in the raw format becomes the whole group code.
            auto_number = auto_number.Replace("@", docGroup);
            // End DateTime

            auto_number = auto_number.Trim();
            return auto_number;



        }



        /// <summary>
        /// Returns the largest numeric remainder after the prefix among matching rows, or 0 when
        /// the reader is null or has no rows.
        /// </summary>
        private int GetOldNumber(string tempFormat, string exFilter, QXDB qxdb)
        {


            string tmp_filter = "";
            // The filter comes from the ExFilter property and is appended verbatim after the LIKE
            // condition, so it must continue the WHERE clause, for example by starting with AND.
            if (!string.IsNullOrEmpty(ExFilter))
            {
                tmp_filter = ExFilter;
            }

            // Doubles single quotes so that the prefix stays one SQL string literal.
            string safeFormat = tempFormat.Replace("'", "''");

            string searchCond = $"LIKE '{safeFormat}%'";
            if (string.IsNullOrEmpty(tempFormat))
            {
                searchCond = "";
            }

            int oldnumber = 0;
            // Strips the prefix from each number and casts the rest to int; with prefix "PO-" and
            // rows "PO-0009" and "PO-0041" the maximum is 41.
            var dr = qxdb.GetDataReader($"SELECT MAX(cast(replace({RunningColumnName},'{safeFormat}','') as int)) AS MAX_DOCNO from {TableName} " +
                $" where {RunningColumnName} {searchCond} {tmp_filter}");


            if (dr != null)
            {
                try
                {
                    if (dr.HasRows)
                    {
                        if (dr.Read())
                        {
                            oldnumber = QXDBRow.GetFieldValueInt(ref dr, "max_docno");
                        }
                    }
                }
                finally
                {
                    // Closes the reader even when reading the value throws.
                    dr.Close();
                }
            }

            return oldnumber;



        }




    }

}
