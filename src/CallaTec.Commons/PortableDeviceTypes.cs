namespace CallaTec.Commons
{
    /// <summary>
    /// Taşınabilir cihaz tipi
    /// </summary>
    public enum PortableDeviceTypes
    {
        /// <summary>
        /// Values follow declaration order from 0.
        /// </summary>
        WindowsPhone,
        WindowsTablet
    }
}
