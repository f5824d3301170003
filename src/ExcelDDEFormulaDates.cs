using System;

using System.Text.RegularExpressions;

namespace Talrotro.Excel.FormulaConverter
{
	public class ExcelDDEFormulaDates
	{
		private int number;
		private string pointUnit;
		private string period;

		#region Make the date range the way Excel and .NET like it instead
		/// <summary>
		/// Fills in whichever date is missing, using the points count; numPoints is set only when
		/// both the points unit and the period are days.
		/// </summary>
		public void ConvertDDEDates(ref string start, ref string end, string points, string period, out int numPoints)
		{
			numPoints = 0;
			if (!String.IsNullOrEmpty(points))
			{
				this.period = period;
				// "5D" with Period=D becomes "10AD", because day counts are doubled; e.g. "3" with
				// no period becomes "3A".
				string newPoints = Regex.Replace(points, @"(?<number>\d+)(?<unit>\D?)", RecordMatch, RegexOptions.Compiled);

				if (IsDayPointAndDayPeriod())
				{
					numPoints = number;
				}

				//this logic to not use points as NUMDTS argument directly because the implementation of BDH/BDS assume the number should be relative to periods rather than points.
				//for example, in formula "=BXQ(AAPL US EQUITY,,204901,NUM_DTS=0,points=1D)" it must return a empty result, but actually it returns a date value
				if (!String.IsNullOrEmpty(newPoints) && newPoints[newPoints.Length - 1] == 'A')
					newPoints += "D";

				if (String.IsNullOrEmpty(start))
				{
					start = "ED-" + newPoints; //end date minus points string
				}
				else if (String.IsNullOrEmpty(end))
				{
					end = "SD+" + newPoints; //start date plus points string
					if (IsDayPointAndDayPeriod())
						throw new InvalidOperationException("Cannot convert time series relative to start date when Period=D explicitly and unit of Points is D.");
				}
			}
			if (end == null && String.IsNullOrEmpty(points))
			{
				throw new ArgumentException("End date or points argument is required");
			}
			if ("NOW".Equals(end, StringComparison.OrdinalIgnoreCase))
			{
				// NOW becomes an empty end date, meaning the current date.
				end = "";
			}
		}

		private string RecordMatch(Match m)
		{
			int factor = 1;
			// Only the last match is kept when points holds several number groups.
			number = System.Convert.ToInt32(m.Groups["number"].Value);
			pointUnit = m.Groups["unit"].Value;

			if (IsDayPointAndDayPeriod())
				factor = 2;
			return String.Format("{0}A{1}", number * factor, pointUnit);
		}

		private bool IsDayPointAndDayPeriod()
		{
			return ((String.IsNullOrEmpty(pointUnit) || pointUnit.ToUpper() == "D") &&
					(period != null && period.ToUpper() == "D"));
		}
		#endregion
	}
}
