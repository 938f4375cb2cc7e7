namespace Comm64 {
    /// <summary>
    /// Flow-control modes, by the numbers Comm_SetHandshakingCDRTSDSR handles.
    /// </summary>
    public enum FLOWTYPES 
{
        None = 0,
        XonXoff = 1,
        RtsCts = 2,
        RtsCtsXonXoff = 3
    }
}
