/*
 * Job that takes one print item through LN status InProgress, download, print, optional
 * post-processing and LN status Done, using the retriever for LN calls and the item printer for
 * printing. The item ID is both the job ID and its name, so a queue holds each item only once.
 */
using System;
using System.Threading.Tasks;

using Dorveren.LN.Transfer.Utils;

namespace Dorveren.LN.Transfer
{
    /// <summary>
    /// This is like a mini workflow processing a print item from start to end
    /// </summary>
    [JobType("Printer")]
    public class PrinterJob : Job
    {
        private static readonly SecureLogger log = SecureLogManager.GetLogger(typeof(PrinterJob));

        private const int STEP_LN_IN_PROGRESS = 0;
        private const int STEP_DOWNLOAD = 1;
        private const int STEP_PRINT = 2;
        private const int STEP_LN_DONE = 3;
        private const int STEP_POSTPROCESS = 4;
        /// <summary>
        /// Post-processing has the highest index but runs between print and Done: step 4 returns 3,
        /// and step 3 returns 5, which ends the loop.
        /// </summary>
        private const int AFTER_FINAL_STEP = 5;

        private static string[] stepNames = new string[]
        {
            "LN status InProgress",
            "download item",
            "print item",
            "LN status Done",
            "postprocess item"
        };

        private IPrintItemRetriever itemRetriever;
        private IPrintItemPrinter itemPrinter;
        private JobQueue<PostProcessJob> postProcessQueue;

        private PrintItem item;

        public PrinterJob(string conn, string itemID, IPrintItemRetriever itemRetriever, IPrintItemPrinter itemPrinter, JobQueue<PostProcessJob> postProcessQueue)
            : base(conn)
        {
            steps = stepNames;
            ID = itemID;
            this.itemRetriever = itemRetriever;
            this.itemPrinter = itemPrinter;
            this.postProcessQueue = postProcessQueue;
            Status = JobStatus.NEW;
            Name = ID;
        }

        public override async Task<int> ExecuteStepAsync(int stepNumber)
        {
            int nextStep = stepNumber;
            ErrorMessage = string.Empty;

            switch (stepNumber)
            {
                case STEP_LN_IN_PROGRESS:
                    // A failed status call keeps the step number, so Job.PerformAsync retries it
                    // until the error limit.
                    if (await UpdateItemStatus(ItemStatus.InProgress))
                        nextStep = STEP_DOWNLOAD;
                    else
                        ErrorMessage = "Failed to set status to 'InProgress'";
                    break;
                case STEP_DOWNLOAD:
                    // The downloaded item is kept in a field because the print and post-process
                    // steps run in later calls.
                    item = await DownloadItemAsync();
                    if (item != null)
                        nextStep = STEP_PRINT;
                    else
                        ErrorMessage = "Failed to download item";
                    break;
                case STEP_PRINT:
                    PrintResult result = await itemPrinter.PrintAsync(item);
                    if (result.Success)
                    {
                        // Post-processing needs both a printer that implements IPostProcessor and
                        // a post-process queue to hand to it.
                        if (itemPrinter is IPostProcessor<PrintItem> && postProcessQueue != null)
                            nextStep = STEP_POSTPROCESS;
                        else
                            nextStep = STEP_LN_DONE;
                    }
                    else
                    {
                        // LN learns why; the job ends here.
                        ErrorMessage = result.ErrorMessage;
                        await UpdateItemStatus(ItemStatus.Failed, result.ErrorMessage);
                        // Setting FAILED stops Job.PerformAsync after this step, so a print
                        // failure is never retried.
                        Status = JobStatus.FAILED;
                    }
                    break;
                case STEP_POSTPROCESS:
                    // The queue is handed over as the single argument; a post-processing failure
                    // sets the message, which counts as an error, but still moves on to Done, so
                    // it is not retried.
                    PostProcessResult ppResult = await (itemPrinter as IPostProcessor<PrintItem>).PostProcessAsync(item, new object[] { postProcessQueue });
                    if (!ppResult.Success)
                        ErrorMessage = ppResult.ErrorMessage;
                    nextStep = STEP_LN_DONE;
                    break;
                case STEP_LN_DONE:
                    if (await UpdateItemStatus(ItemStatus.Done))
                    {
                        nextStep = AFTER_FINAL_STEP;
                        Status = JobStatus.SUCCEEDED;
                    }
                    else
                        ErrorMessage = "Failed to set status to 'Done'";
                    break;
            }

            return nextStep;
        }

        private async Task<PrintItem> DownloadItemAsync()
        {
            // PrintItemID is built from the job ID, which is the item's ID.
            PrintItemID itemId = new PrintItemID(ID);
            return await itemRetriever.DownloadPrintItemAsync(itemPrinter.PrintDestination, itemId);
        }

        private async Task<bool> UpdateItemStatus(ItemStatus status, string failureReason = null)
        {
            PrintItemID itemId = new PrintItemID(ID);
            return await itemRetriever.ChangeItemStatusAsync(new PrintItemID(ID), status, failureReason);
        }
    }
}
