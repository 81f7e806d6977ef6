using System;

namespace CallaTec.Filter.Server.MVVMLibrary.Controllers
{
    /// <summary>
    /// A window WindowController can open: the name it is asked for and the type it creates.
    /// </summary>
    public class WindowItem
    {
        public string Name { get; set; }

        public Type WindowType { get; set; }
    }
}
