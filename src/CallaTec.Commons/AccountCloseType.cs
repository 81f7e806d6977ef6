namespace CallaTec.Commons
{
    /// <summary>
    /// Hesap Kapatma Tipi
    /// </summary>
    public enum AccountCloseType
    {
        /// <summary>
        /// Values run from 0 in order.
        /// </summary>
        ScreenLock,
        ShutdownComputer,
        RestartComputer,
        HibernateComputer
    }
}
