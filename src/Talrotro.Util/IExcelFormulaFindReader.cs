namespace Talrotro.Util
{
    /// <summary>
    /// Walks a sheet's formula cells; the caller of the set converter hands one in.
    /// </summary>
    public interface IExcelFormulaFindReader
    {
        bool MoveNext();
        ExcelAddress Address { get; }
        string Formula { get; }
        bool IsArrayFormula { get; }
        bool IsArrayVertical { get; }
        string CellText { get; }
        int ArrayMaxSize { get; }
    }
}
