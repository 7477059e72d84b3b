/*
 * Contract for a source of print jobs: it lists print destinations and the items waiting for
 * chosen ones, downloads one item by ID, and sets its status with an optional failure reason. It
 * can also be told that the agent is inactive or active, and it uploads printers, returning a
 * string.
 */
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Xml;

namespace Dorveren.LN.Transfer
{
    public interface IPrintItemRetriever
    {
        XmlNode Configuration { get; set; }

        Task<List<PrintDestination>> GetAvailablePrintDestinationsAsync();

        Task<List<PrintItem>> GetAvailablePrintItemsAsync<T>(List<T> printDestinations) where T : PrintDestination;

        Task<PrintItem> DownloadPrintItemAsync(PrintDestination printDestination, PrintItemID id);

        Task<bool> ChangeItemStatusAsync(PrintItemID id, ItemStatus status, string failureReason = null);

        void AgentInactive();

        void AgentActive();

        Task<string> UploadPrintersAsync();
    }
}
