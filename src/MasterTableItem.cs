using CYTEVIO;


namespace CYTEVIO
{
    /// <summary>
    /// Shared shape for simple master-data rows with a numeric ID, a data ID, a code and a name.
    /// </summary>
    interface IMasterTableItem
    {
        public int ID { get; set; }
        public string DataID { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
    };

    public class MasterTableItem : IMasterTableItem
    {
        /// <summary>
        /// -1 marks an item not yet loaded or saved.
        /// </summary>
        public int ID { get; set; } = -1;
        public string DataID { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
    }
}
