/*
 * Converter returned by both factories when parsing a formula raises ArgumentException. It keeps
 * the original text for reporting and reports a non-array, non-vertical formula. Every Convert
 * call throws InvalidOperationException, whatever the limit.
 */
namespace Talrotro.Excel.FormulaConverter {
	using System;

    public class InvalidCompoundFormulaConverter : IFormulaConverter
    {
		private readonly string originalFormula;    

        public InvalidCompoundFormulaConverter(string originalFormula)
        {
            this.originalFormula = originalFormula;
        }

		public bool OriginalIsArray {
			get { return false; }
		}

		public bool IsRemoveArray {
			get { return true; }
		}

        public string[] Convert() {
			return Convert(int.MaxValue);
        }

        public string[] Convert(int formulaCountLimit){
			throw new InvalidOperationException("Conversion is not supported for a compound formula.") ;
        }

		public string OriginalFormula {
			get { return originalFormula; }
		}

		public bool IsVertical {
			get { return false; }
		}

	}
}
