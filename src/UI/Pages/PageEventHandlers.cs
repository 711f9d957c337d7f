/*
 * Declares the handler signatures for a page's status updates and for its completion.
 */
namespace ImageDiags.UI.Pages
{
    public delegate void PageStatusUpdateEventHandler(object sender, PageStatusUpdateEventArgs e);

    public delegate void PageCompleteEventHandler(object sender, PageCompleteEventArgs e);
}
