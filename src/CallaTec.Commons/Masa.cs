/*
 * Defines the Masa statuses and a color value per status; MasaStatusColor repeats every MasaStatus
 * name except NOTSETTED, which has no color.
 */
namespace CallaTec.Commons
{
    /// <summary>
    /// Masa Status
    /// </summary>
    public enum MasaStatus
    {
        NOTSETTED = -1,
        KAPALI = 0,
        NORMAL = 1,
        MISAFIR = 2,
        TEKNIK = 3,
        TICKET = 4
    }

    public enum MasaStatusColor
    {
        KAPALI = 0xFF0000,
        NORMAL = 0x8000,
        MISAFIR = 0xFFA500,
        TEKNIK = 0xA2FF,
        TICKET = 0xC4842A
    }
}
