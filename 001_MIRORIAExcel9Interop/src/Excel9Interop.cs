/*
 * Declares delegate signatures for application-level workbook events: before save, deactivate, new
 * sheet and open. Each takes the workbook marshaled as a COM interface and is hidden from COM.
 */
using System.Runtime.InteropServices;

namespace MIRORIA.Excel9.Interop
{
[ComVisible(false)]
public delegate void AppEvents_WorkbookBeforeSaveEventHandler([In, MarshalAs(UnmanagedType.Interface)] Workbook Wb, [In]bool SaveAsUI, [In]ref bool Cancel);

[ComVisible(false)]
public delegate void AppEvents_WorkbookDeactivateEventHandler([In, MarshalAs(UnmanagedType.Interface)] Workbook Wb);

[ComVisible(false)]
public delegate void AppEvents_WorkbookNewSheetEventHandler([In, MarshalAs(UnmanagedType.Interface)] Workbook Wb, [In, MarshalAs(UnmanagedType.IDispatch)] object Sh);

[ComVisible(false)]
public delegate void AppEvents_WorkbookOpenEventHandler([In, MarshalAs(UnmanagedType.Interface)] Workbook Wb);

}
