/*
 * Three-state result: NA (0, the default), OK or Fail.
 */
namespace CYTEVIO
{
    public enum ResultInfoStatus
    {
        NA = 0,
        OK = 1,
        Fail = 2
    }
}
