using System.Runtime.InteropServices;

namespace MIRORIA.Excel9.Interop
{
/// <summary>
/// Handlers can set Cancel to true to stop the save; because it is passed by ref, the value the
/// handler leaves in it is what flows back to the caller. ComVisible(false) keeps these delegate
/// types out of the COM type library.
/// </summary>
[System.Runtime.InteropServices.ComVisible(false)]
public delegate void AppEvents_WorkbookBeforeSaveEventHandler([System.Runtime.InteropServices.In, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] Workbook Wb, [System.Runtime.InteropServices.In]bool SaveAsUI, [System.Runtime.InteropServices.In]ref bool Cancel);

[System.Runtime.InteropServices.ComVisible(false)]
public delegate void AppEvents_WorkbookDeactivateEventHandler([System.Runtime.InteropServices.In, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] Workbook Wb);

/// <summary>
/// Sh is marshalled as IDispatch and typed object, so callers must cast it to a concrete sheet type
/// themselves.
/// </summary>
[System.Runtime.InteropServices.ComVisible(false)]
public delegate void AppEvents_WorkbookNewSheetEventHandler([System.Runtime.InteropServices.In, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] Workbook Wb, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IDispatch)] object Sh);

[System.Runtime.InteropServices.ComVisible(false)]
public delegate void AppEvents_WorkbookOpenEventHandler([System.Runtime.InteropServices.In, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] Workbook Wb);

}
