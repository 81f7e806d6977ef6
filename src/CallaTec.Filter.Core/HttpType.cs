using pfapinet;

namespace CallaTec.Filter.Core
{
    /// <summary>
    /// Request, Response and Disconnect have the fixed values 0, 1 and 2.
    /// </summary>
    enum HttpType
    {
        Request = 0,
        Response = 1,
        Disconnect = 2
    }
}
