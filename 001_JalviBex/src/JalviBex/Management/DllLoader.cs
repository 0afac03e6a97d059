namespace JalviBex.Management
{
	internal partial class DllLoader
	{
		/// <summary>
		/// probe slots, in the order of lookups
		/// </summary>
		internal enum Probes
		{
			FSha = 0
			,FSav = 1
			,FSav2 = 2
			,FSue = 3
		};
	}
}
