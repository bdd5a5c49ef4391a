namespace MIRORIA.Excel9.Interop
{
    /// <summary>The workbook that the workbook events hand to their handlers.</summary>
    public interface Workbook
    {
    }
}
