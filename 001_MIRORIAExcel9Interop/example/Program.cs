using System;

using MIRORIA.Excel9.Interop;

namespace Excel9Example
{
    /// <summary>
    /// Raises WorkbookBeforeSave through the delegate type; the handler cancels the save.
    /// </summary>
    static class Program
    {
        class Book : Workbook { }

        static event AppEvents_WorkbookBeforeSaveEventHandler WorkbookBeforeSave;

        static void Main()
        {
            WorkbookBeforeSave += (Workbook Wb, bool SaveAsUI, ref bool Cancel) =>
            {
                Console.WriteLine("BeforeSave handler: cancelling the save");
                Cancel = true;
            };

            bool bCancel = false;
            WorkbookBeforeSave(new Book(), false, ref bCancel);
            Console.WriteLine(bCancel ? "Save cancelled" : "Save goes ahead");
        }
    }
}
