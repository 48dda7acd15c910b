namespace CYTEVIO
{
    /// <summary>
    /// The program's runtime data: registers the system data ids after the base data is loaded.
    /// </summary>
    public class AppRuntimeData : QXRuntimeData
    {
        public override void PrepareData()
        {
            InitialSystemDataID(QXSystemDataID.Lists);
            IsPrepare = true;
        }
    }
}
