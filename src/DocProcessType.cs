/*
 * Enumerates document operations from Create to Calculate, with None as zero.
 */
namespace CYTEVIO
{
    public enum DocProcessType
    {
        None = 0,
        Create = 1,
        Edit = 2,
        Delete = 3,
        Cancel = 4,
        Simulate = 5,
        Calculate = 6,
    }
}
