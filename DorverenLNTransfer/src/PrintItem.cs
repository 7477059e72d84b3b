/*
 * PrintItem carries one item to print: its ID, destination, status, file name and content stream.
 * ItemStatus is a fixed set of four statuses, each registered by description in a static
 * dictionary so Get can map text back to the shared instance.
 */
using System.Collections.Generic;

namespace Dorveren.LN.Transfer
{
    public class PrintItem
    {
        public PrintItemID ID;
        public PrintDestination Printer;
        public ItemStatus Status;
        public string Filename;
        public System.IO.Stream Contents;

        public PrintItem()
        { }
    }

    public class ItemStatus
    {
        /// <summary>
        /// Must stay declared above the four status fields: static initializers run in text order,
        /// and AddItemStatus adds to this dictionary.
        /// </summary>
        private static Dictionary<string, ItemStatus> values
          = new Dictionary<string, ItemStatus>();

        private string description;

        public static ItemStatus New = AddItemStatus("new");

        public static ItemStatus InProgress = AddItemStatus("in.progress");

        public static ItemStatus Done = AddItemStatus("done");

        public static ItemStatus Failed = AddItemStatus("failed");

        public string Description
        {
            get { return description; }
        }

        /// <summary>
        /// Add an item status
        /// </summary>
        /// <param name="description">The description of status.</param>
        /// <returns>The item status.</returns>
        private static ItemStatus AddItemStatus(string description)
        {
            ItemStatus itemStatus = new ItemStatus(description);
            // Dictionary.Add throws on a repeated key, so each description can be registered only
            // once.
            ItemStatus.values.Add(description, itemStatus);
            return itemStatus;
        }

        private ItemStatus(string description)
        {
            this.description = description;
        }

        /// <summary>
        /// Returns null for null or unknown text; Get("done") returns the same object as Done, so
        /// statuses can be compared by reference.
        /// </summary>
        public static ItemStatus Get(string description)
        {
            if (description != null && values.ContainsKey(description))
                return values[description];
            else
                return null;
        }

        public override string ToString()
        {
            return description;
        }
    }
}
