namespace Comm64 {
    /// <summary>
    /// Flow-control modes that Comm_SetHandshakingCDRTSDSR applies.
    /// </summary>
    public enum FLOWTYPES 
{
        None = 0,
        XonXoff = 1,
        RtsCts = 2,
        RtsCtsXonXoff = 3
    }
}
