/*
 * Walks each formula the finder reports, converts it and hands it to every output. A Hashtable of
 * address strings records cells already covered, so cells filled by an earlier multi-cell output
 * are skipped when the finder reaches them.
 */
namespace Talrotro.Excel.FormulaConverter {
	using System.Collections;

    public class ExcelFormulaSetConverter : IFormulaSetConverter
    {
		private readonly Hashtable convertedAddress ;

		public ExcelFormulaSetConverter() {
			convertedAddress = new Hashtable();
		}

		public void Convert(Talrotro.Util.IExcelFormulaFindReader formulaFinder, IFormulaConverterFactory converterFactory, IConversionOutput[] conversionOutput) {

			while(formulaFinder.MoveNext()) {
				if (! convertedAddress.ContainsKey(formulaFinder.Address.ToString()) ) {
					// Non-array formulas are always created as vertical.
					IFormulaConverter formula = converterFactory.Create(formulaFinder.Formula, 
						formulaFinder.IsArrayFormula, formulaFinder.IsArrayFormula ? formulaFinder.IsArrayVertical : true);
					IFormulaConverter textFormula = null;
					// A non-array cell with displayed text gets a second converter built from that
					// text. It is used only when an output writes nothing for the formula.
					if (! formulaFinder.IsArrayFormula ) {
						if ( formulaFinder.CellText != null && formulaFinder.CellText.Length != 0 ) {
							textFormula = converterFactory.Create(formulaFinder.CellText, 
								formulaFinder.IsArrayFormula, formulaFinder.IsArrayFormula ? formulaFinder.IsArrayVertical : true);
						}
					}
					bool isFirst = true;
					foreach (IConversionOutput output in conversionOutput) {
						int formulaCount = output.Output(formulaFinder.Address.ToString(), formula, formulaFinder.ArrayMaxSize);
						if (formulaCount == 0 && textFormula != null) {
							formulaCount = output.Output(formulaFinder.Address.ToString(), textFormula, formulaFinder.ArrayMaxSize);
						}
						// Only the first output's count, together with the formula converter's
						// orientation, decides which cells are marked as covered.
						if (isFirst) {
							this.SaveConvertedAddress(formulaFinder.Address, formulaCount, formula.IsVertical);
							isFirst = false;
						}
					}
				}
			}
		}


		/// <summary>
		/// Marks formulaCount addresses starting at excelAddress, stepping by OffsetBy(0,1) when
		/// vertical and OffsetBy(1,0) otherwise. A count of 0 marks nothing.
		/// </summary>
		private void SaveConvertedAddress(Talrotro.Util.ExcelAddress excelAddress, int formulaCount, bool isVertical) {
			for(int i = 0; i < formulaCount; i++) {
				convertedAddress[excelAddress.ToString()] = 1;
				if (isVertical) {
					excelAddress = excelAddress.OffsetBy(0,1);					
				}
				else {
					excelAddress = excelAddress.OffsetBy(1,0);					
				}
			}
		}
    }
}
