// Stand-in for the Windows Excel interop assembly (Microsoft.Office.Interop.Excel), which NuGet does not
// serve. It holds only the interfaces, enums and members that NORVAVAN calls; on Windows the real interop
// assembly takes its place, and a running Excel hands out the real objects.
using System.Collections;

namespace Microsoft.Office.Interop.Excel
{
    public interface Window
    {
        Application Application { get; }
    }

    public interface Application
    {
        bool Interactive { get; set; }
        Workbooks Workbooks { get; }
    }

    public interface Workbooks : IEnumerable
    {
    }

    public interface Workbook
    {
        Sheets Worksheets { get; }
    }

    public interface Sheets : IEnumerable
    {
    }

    public interface Worksheet
    {
        string Name { get; }
        Range Range { get; }
        Range Cells { get; }
        Hyperlinks Hyperlinks { get; }
    }

    public interface Range
    {
        dynamic this[object Cell1, object Cell2 = null] { get; }
        int Row { get; }
        dynamic Value { get; set; }
        dynamic FormulaR1C1 { get; set; }
        Interior Interior { get; }
        Hyperlinks Hyperlinks { get; }
        Range Find(object What, object After = null, object LookIn = null, object LookAt = null, object SearchOrder = null,
                   XlSearchDirection SearchDirection = XlSearchDirection.xlNext, object MatchCase = null, object MatchByte = null, object SearchFormat = null);
    }

    public interface Interior
    {
        object Color { get; set; }
        object TintAndShade { get; set; }
    }

    public interface Hyperlinks
    {
        object Add(object Anchor, string Address, object SubAddress = null, object ScreenTip = null, object TextToDisplay = null);
        void Delete();
    }

    public enum XlFindLookIn { xlValues }

    public enum XlLookAt { xlWhole }

    public enum XlSearchOrder { xlByRows }

    public enum XlSearchDirection { xlNext }

    public enum XlRgbColor { rgbGreen, rgbOrange, rgbRed }
}
