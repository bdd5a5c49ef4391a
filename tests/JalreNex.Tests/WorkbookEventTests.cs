using MIRORIA.Excel9.Interop;
using Xunit;

public class WorkbookEventTests
{
    /// <summary>
    /// Book only supplies an instance to pass to the handler.
    /// </summary>
    class Book : Workbook { }

    [Fact]
    public void BeforeSaveHandlerSeesWorkbookAndItsCancelFlowsBack()
    {
        Workbook seen = null;
        AppEvents_WorkbookBeforeSaveEventHandler handler = (Workbook wb, bool saveAsUI, ref bool cancel) => { seen = wb; cancel = true; };
        var book = new Book();
        bool cancelSave = false;
        // Through ref, the cancel set in the handler reaches the caller.
        handler(book, false, ref cancelSave);
        Assert.Same(book, seen);
        Assert.True(cancelSave);
    }
}
