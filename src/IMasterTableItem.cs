/*
 * Contract exposing an integer ID and string DataID, Code and Name properties.
 */
namespace CYTEVIO
{
    public interface IMasterTableItem
    {
        int ID { get; set; }
        string DataID { get; set; }
        string Code { get; set; }
        string Name { get; set; }
    }
}
