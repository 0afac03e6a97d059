/*
 * Contract for a policy read and written through ISession: a scalar variable that can also be a
 * table. The table has typed columns, some flagged as index columns, and rows of cells that each
 * point back to their owning policy.
 */
namespace JalviBex.Management {
	using System;
	using System.Runtime.InteropServices;

	public interface IPolicy : IScalarVariable, IDisposable, ICloneable {
		public interface IFactory {
			IPolicy Create(IScalarVariable.Type t, object value);
			IPolicy Create(IScalarVariable.Type t);
			IPolicy Create(IPolicy policy);
			IPolicy Create(PolicySafeHandle h);
			IPolicy Create();
		}

		PolicySafeHandle Handle { get; }
		enum Source {
			Unknown = 0,
			Default = 1,
			Base = 2,
			Incremental = 3
		}

		Source PolicySource { get; }
		string OID { get; }
		TableDimensions Dimensions { get; }
		public interface IColumn {
			IScalarVariable.Type Type { get; }
			bool IsIndex { [return: MarshalAs(UnmanagedType.U1)] get; }
		}

		IColumn get_Columns(int idx);

		void InsertColumn(IScalarVariable.Type type);
		void InsertColumn(int position, IScalarVariable.Type type);

		public interface ICell: IScalarVariable {
			IPolicy Owner { get; }
		}
		ICell get_Item(int row, int col);
		/// <summary>
		/// Naming the indexer Cells stops its generated accessor from clashing with the explicit
		/// get_Item method of the same signature.
		/// </summary>
		[System.Runtime.CompilerServices.IndexerName("Cells")]
		ICell this[int row, int col] { get; }
		void InsertRow();
		void InsertRow(int rowPosition);
		void RemoveRow(int row);
	}

} /* end of namespace JalviBex.Management*/
