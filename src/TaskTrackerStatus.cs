/*
 * Task states are distinct bits, so they can combine, e.g. Working|Error = 10.
 */
namespace CYTEVIO
{
    [Flags]
    public enum TaskTrackerStatus
    {
        None = 0,
        Pending = 1,
        Working = 2,
        Finished = 4,
        Error = 8
    }
}
