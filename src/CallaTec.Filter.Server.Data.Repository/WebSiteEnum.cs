/*
 * Bit-flag values: ALL, ALLOWED_BLOCKED and TIB_NONTIB are ORs of the single flags.
 */
namespace CallaTec.Filter.Server.Data.Repository {
    public enum WebSiteEnum {
        ALLOWED=1,
        BLOCKED=2,
        EDITABLE=4,
        NONEDITABLE=8,
        ALL=15,
        ALLOWED_BLOCKED=3,
        TIB_NONTIB=12
    }
}
