namespace Talrotro.Excel.FormulaConverter {
	
	/// <summary>
	/// Direction of orientation.
	/// </summary>
	public enum Direction {
		NotSet,
		Horizontal,
		Vertical
	}
}
