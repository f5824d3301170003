namespace Talrotro.Excel.FormulaRendering
{
    /// <summary>
    /// Builds one formula text at a time: StartFormula, then AddParam for each parameter, then
    /// EndFormula.
    /// </summary>
    public interface IFormulaStringBuilder
    {
        void StartFormula(string functionName);
        void AddParam(string param);
        string MakeLiteral(string value);
        string EndFormula();
    }
}
