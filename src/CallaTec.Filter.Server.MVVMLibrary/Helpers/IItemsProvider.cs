using System.Collections.Generic;

namespace CallaTec.Filter.Server.MVVMLibrary.Helpers
{
    /// <summary>
    /// An interface providing data on demand to the virtualizing panel.
    /// </summary>
    /// <typeparam name="T">Type of UI element used for visualization.</typeparam>
    public interface IItemsProvider<T>
    {
        /// <summary>
        /// Fetch the total number of items available.
        /// </summary>
        int FetchCount();

        /// <summary>
        /// Fetch a range of items.
        /// Should always return the requested ammount unless the count changed.
        /// Offset refers to a existing element starting with zero if no actions happened.
        /// </summary>
        /// <param name="startIndex">Offset to start fetching items from.</param>
        /// <param name="count">Number of items to fetch.</param>
        /// <returns>
        /// The list of requested items.
        /// </returns>
        IList<T> FetchRange(int startIndex, int count);
    }
}
