/*
 * Enumerates data ID kinds, Document or Master, with None as zero.
 */
namespace CYTEVIO
{
    public enum DataIDType
    {
        None = 0,
        Document = 1,
        Master = 2
    }
}
