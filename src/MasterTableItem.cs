/*
 * Plain data item for a master-table row; ID defaults to -1 until assigned.
 */
using CYTEVIO;


namespace CYTEVIO
{
    public class MasterTableItem : IMasterTableItem
    {
        public int ID { get; set; } = -1;
        public string DataID { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
    }
}
