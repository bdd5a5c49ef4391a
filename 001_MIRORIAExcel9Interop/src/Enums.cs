/*
 * Declares integer-backed enums whose explicit values are the option codes for subtotal placement,
 * column import types, drawing-object display, query sources, and web query formatting and table
 * selection.
 */
namespace MIRORIA.Excel9.Interop
{
    public enum xLSubtototalLocationType
    {
        xlAtTop = 1,
        xlAtBottom = 2
    }

    public enum xlColumnDataType
    {
        xlGeneralFormat = 1,
        xlTextFormat = 2,
        xlMDYFormat = 3,
        xlDMYFormat = 4,
        xlYMDFormat = 5,
        xlMYDFormat = 6,
        xlDYMFormat = 7,
        xlYDMFormat = 8,
        xlSkipColumn = 9,
        xlEMDFormat = 10
    }

    public enum xlDisplayDrawingObjects
    {
        /// <summary>
        /// xlDisplayShapes is the only negative value in this file, so code converting these enums
        /// to integers must keep the sign.
        /// </summary>
        xlDisplayShapes = -4104,
        xlHide = 3,
        xlPlaceholders = 2
    }

    public enum xlQueryType
    {
        xlODBCQuery = 1,
        xlDAORecordSet = 2,
        /// <summary>
        /// The values skip 3, so casting the integer 3 to xlQueryType gives an unnamed value.
        /// </summary>
        xlWebQuery = 4,
        xlOLEDBQuery = 5,
        xlTextImport = 6,
        xlADORecordset = 7
    }

    public enum xlWebFormatting
    {
        xlWebFormattingAll = 1,
        xlWebFormattingRTF = 2,
        xlWebFormattingNone = 3
    }

    public enum xlWebSelectionType
    {
        xlEntirePage = 1,
        xlAllTables = 2,
        xlSpecifiedTables = 3

    }
}
