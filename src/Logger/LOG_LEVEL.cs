namespace Zenlefen.Logger
{
    #region LOG_LEVEL

    /// <summary>
    /// This is an enum of log levels
    /// </summary>
    public enum LOG_LEVEL 
    {
        L0_DEBUG,
        L1_DEBUG,
        L2_INFO,
        L3_WARN,
        L4_ERROR,
    }


    #endregion
}
