namespace JalviBex.Management {

	/// <summary>
	/// Size of a table policy.
	/// </summary>
	public struct TableDimensions {
		public int rows;
		public int cols;
	}

}
