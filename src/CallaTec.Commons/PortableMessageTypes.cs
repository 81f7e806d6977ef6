namespace CallaTec.Commons
{
    /// <summary>
    /// Taşınır cihaz ilekti mesaj tipi
    /// </summary>
    public enum PortableMessageTypes
    {
        /// <summary>
        /// Numbered from 0 in this order.
        /// </summary>
        Identify,
        StringMessage,
        MasaList,
        Masa,
        ChangeMasaStatus
    }

}
