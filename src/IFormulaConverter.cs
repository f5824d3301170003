/*
 * Turns one formula into converted formula strings, exposing the original text and its array
 * orientation.
 */
namespace Talrotro.Excel.FormulaConverter {

    public interface IFormulaConverter
    {
        string[] Convert ();
        string[] Convert (int formulaCountLimit);
		bool OriginalIsArray { get; }
		bool IsRemoveArray { get; }
		bool IsVertical { get; }
		string OriginalFormula { get; }
    }
}
