/*
 * Writes the formulas produced by a converter into consecutive worksheet cells, starting at a
 * given address, and returns how many formulas were produced. The converter is wrapped in
 * FormulaConverterSafe before converting. The first formula's parsed name and the converter's
 * array flags choose which ExcelUtilVba setter is used, and each call is retried through
 * CommandVBA. counterEvent fires once for each call that produced at least one formula.
 */
using System;
using Microsoft.Office.Interop.Excel;
using Talrotro.Util.Excel;

using Talrotro.Util;

namespace Talrotro.Excel.FormulaConverter
{
    public class ExcelConversionOutput:IConversionOutput
    {
        private Application app;

		// Events
		public event Counter counterEvent;

        public ExcelConversionOutput(Application app)
        {
            this.app = app;
        }

        public int Output(string address, IFormulaConverter formulaConverter)
        {
            return Output(address, formulaConverter, Int32.MaxValue);
        }

        public int Output(string address, IFormulaConverter formulaConverter, int formulaCountLimit)
        {
            // Read from the caller's converter before wrapping; the DDE converters here report
            // true and the ticker converter reports false.
            bool isArray = formulaConverter.IsRemoveArray;
			formulaConverter = new FormulaConverterSafe(formulaConverter);
            string[] forwardFormula = formulaConverter.Convert(formulaCountLimit);
            if (forwardFormula != null && forwardFormula.Length > 0)
            {
                ExcelFormula compareFormula = new ExcelFormula(forwardFormula[0], false, new CSVReader(true));
                bool isBds = String.Compare(compareFormula.Name, "bds", true) == 0;
                bool isBdh = String.Compare(compareFormula.Name, "bdh", true) == 0;
                ExcelAddress target = new ExcelAddress(address, false);	
                foreach (string formula in forwardFormula)
                {
                    // bds/bdh formulas (name compared case-insensitively) that were array formulas
                    // originally go through SetFormulaIfArray; other results of converters with
                    // IsRemoveArray set go through SetFormula with true.
                    if ((isBds || isBdh) &&
                       (formulaConverter.OriginalIsArray))
					{

						new CommandVBA(delegate()
						{
							ExcelUtilVba.SetFormulaIfArray(app, target.ToString(), formula);
						}).ExecuteCommandRepeat(50, 100);
					}
					else if (isArray)
					{
						new CommandVBA(delegate()
						{
							ExcelUtilVba.SetFormula(app, target.ToString(), formula, true);
						}).ExecuteCommandRepeat(50, 100);
					}
					else
					{
						new CommandVBA(delegate()
						{
							ExcelUtilVba.SetFormulaOrArray(app, target.ToString(), formula);
						}).ExecuteCommandRepeat(50, 100);
					}

					// Each formula lands one step further on: offset (0,1) when vertical, (1,0)
					// otherwise.
					if (formulaConverter.IsVertical)
					{
						target = target.OffsetBy(0, 1);
					}
					else
					{
						target = target.OffsetBy(1, 0);
					}
				}                
				if (counterEvent != null)
				{
					counterEvent();
				}
            }
            // A null result counts as zero formulas written.
            if (forwardFormula == null)
            {
                return 0;
            }
            return forwardFormula.Length;
        }

        public delegate void Counter();
    }
}
