/*
 * Converter returned when a formula parses neither as a named function nor as a DDE formula with a
 * ticker. It keeps the original text and reports a non-array, non-vertical formula. Every Convert
 * call throws InvalidOperationException, which FormulaConverterSafe turns into null.
 */
namespace Talrotro.Excel.FormulaConverter {
	using System;

    public class MissingFormulaConverter : IFormulaConverter
    {
		private readonly string originalFormula;
        public MissingFormulaConverter(string originalFormula)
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
        public string[] Convert(int formulaCountLimit)
        {
			throw new InvalidOperationException("A valid converter was not found for this formula.");
        }

		public string OriginalFormula {
			get { return originalFormula; }
		}

		public bool IsVertical {
			get { return false; }
		}
	}
}
