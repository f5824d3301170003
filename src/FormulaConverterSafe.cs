/*
 * Wraps a converter so that argument, out-of-range, invalid-key and invalid-operation exceptions
 * from Convert yield null instead. Other exceptions still propagate, and every property except
 * IsRemoveArray is delegated.
 */
namespace Talrotro.Excel.FormulaConverter {
	using System;
	using Talrotro.OfficeTools.Function.Metadata;

    public class FormulaConverterSafe : IFormulaConverter
    {
		private readonly IFormulaConverter underlying;

        public FormulaConverterSafe(IFormulaConverter underlying)
        {
            this.underlying = underlying;
        }

		public bool OriginalIsArray {
			get { return underlying.OriginalIsArray; }
		}
		
		public bool IsRemoveArray {
			get { return true; }
		}

        public string[] Convert() {
			return Convert(int.MaxValue);
        }

        /// <summary>
        /// Callers must check for null. This also covers MissingFormulaConverter and
        /// InvalidCompoundFormulaConverter, since both throw InvalidOperationException.
        /// </summary>
        public string[] Convert(int formulaCountLimit){
			try {
				return underlying.Convert(formulaCountLimit);
			} catch (ArgumentOutOfRangeException ) {
            } catch (ArgumentException ) {
            } catch (FunctionMetadata.InvalidStandardKeyException ) {
            } catch ( InvalidOperationException ) {
			}
			return null;
        }

		public string OriginalFormula {
			get { return underlying.OriginalFormula; }
		}

		public bool IsVertical {
			get { return underlying.IsVertical; }
		}

	}
}
