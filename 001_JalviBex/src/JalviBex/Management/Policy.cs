/*
 * Extends ScalarVariable with a table form. When the type is Table, mColumns holds each column's
 * type and index flag, and mRows holds one Cell array per row, each as long as mColumns. Table
 * edits require the Table type, and setting the type or value again empties the table. ToStored
 * and Load convert to and from the agent's stored form, with types as enum names and values as
 * text; Clone copies a policy by passing it through that form.
 */
namespace JalviBex.Management {
	using System;
	using System.Collections.Generic;

	/// <summary>
	/// A policy: a scalar value or a table of cells, with the OID it is kept under.
	/// </summary>
	public class Policy : ScalarVariable, IPolicy {

		public class Factory : IPolicy.IFactory {
			public static readonly Factory Instance = new Factory();

			public IPolicy Create(IScalarVariable.Type t, object value) {
				Policy p = new Policy();
				p.Set(t, value);
				return p;
			}
			public IPolicy Create(IScalarVariable.Type t) { return Create(t, null); }
			public IPolicy Create(IPolicy policy) { return (IPolicy)policy.Clone(); }
			/// <summary>
			/// Returns a clone of the handle's policy, not the policy itself.
			/// </summary>
			public IPolicy Create(PolicySafeHandle h) { return Create((IPolicy)h.Target); }
			public IPolicy Create() { return new Policy(); }
		}

		public class Column : IPolicy.IColumn {
			private IScalarVariable.Type mType;
			private bool mIsIndex;

			internal Column(IScalarVariable.Type type, bool isIndex) {
				mType = type;
				mIsIndex = isIndex;
			}

			public IScalarVariable.Type Type { get { return mType; } }
			public bool IsIndex { get { return mIsIndex; } }
		}

		public class Cell : ScalarVariable, IPolicy.ICell {
			private IPolicy mOwner;

			internal Cell(IPolicy owner, IScalarVariable.Type type) {
				mOwner = owner;
				Set(type, null);
			}

			public IPolicy Owner { get { return mOwner; } }
		}

		private string mOid;
		private IPolicy.Source mSource = IPolicy.Source.Unknown;
		private List<Column> mColumns = new List<Column>();
		private List<Cell[]> mRows = new List<Cell[]>();
		private PolicySafeHandle mHandle;

		public Policy() {
		}

		internal Policy(string oid) {
			mOid = oid;
		}

		public PolicySafeHandle Handle {
			get {
				if (mHandle == null)
					mHandle = new PolicySafeHandle(this);
				return mHandle;
			}
		}

		public IPolicy.Source PolicySource {
			get { return mSource; }
		}

		public string OID {
			get { return mOid; }
		}

		public TableDimensions Dimensions {
			get {
				TableDimensions d;
				d.rows = mRows.Count;
				d.cols = mColumns.Count;
				return d;
			}
		}

		public override void Set(IScalarVariable.Type t, object value) {
			// Clearing here also makes Load replace any earlier columns and rows, because Load
			// starts with SetText, which calls this Set.
			base.Set(t, value);
			mColumns.Clear();
			mRows.Clear();
		}

		public IPolicy.IColumn get_Columns(int idx) {
			return mColumns[idx];
		}

		public void InsertColumn(IScalarVariable.Type type) {
			InsertColumn(mColumns.Count, type);
		}

		public void InsertColumn(int position, IScalarVariable.Type type) {
			InsertColumn(position, type, false);
		}

		/// <summary>
		/// Each row is rebuilt with a new empty cell of the column's type at position, so rows stay
		/// as long as mColumns. A position past the end throws ArgumentOutOfRangeException from
		/// List.Insert.
		/// </summary>
		internal void InsertColumn(int position, IScalarVariable.Type type, bool isIndex) {
			CheckTable();
			mColumns.Insert(position, new Column(type, isIndex));
			for (int r = 0; r < mRows.Count; r++) {
				List<Cell> row = new List<Cell>(mRows[r]);
				row.Insert(position, new Cell(this, type));
				mRows[r] = row.ToArray();
			}
		}

		public IPolicy.ICell get_Item(int row, int col) {
			return mRows[row][col];
		}

		/// <summary>
		/// Gives the indexer the name Cells for languages that use indexer names.
		/// </summary>
		[System.Runtime.CompilerServices.IndexerName("Cells")]
		public IPolicy.ICell this[int row, int col] {
			get { return mRows[row][col]; }
		}

		public void InsertRow() {
			InsertRow(mRows.Count);
		}

		public void InsertRow(int rowPosition) {
			CheckTable();
			// New cells take each column's type and an empty value.
			Cell[] row = new Cell[mColumns.Count];
			for (int c = 0; c < row.Length; c++)
				row[c] = new Cell(this, mColumns[c].Type);
			mRows.Insert(rowPosition, row);
		}

		public void RemoveRow(int row) {
			CheckTable();
			mRows.RemoveAt(row);
		}

		private void CheckTable() {
			if (ValueType != IScalarVariable.Type.Table)
				FSMAException.ThrowStatus(FSMAException.Status.INVALID_PARAMETER);
		}

		public object Clone() {
			// The round trip through the stored form gives the copy its own columns, rows and
			// cells.
			Policy p = new Policy(mOid);
			p.Load(ToStored());
			p.mSource = mSource;
			return p;
		}

		public void Dispose() {
			if (mHandle != null)
				mHandle.Dispose();
			mHandle = null;
		}

		// the policy as the management agent keeps it
		internal ManagementAgent.StoredPolicy ToStored() {
			ManagementAgent.StoredPolicy s = new ManagementAgent.StoredPolicy();
			s.Oid = mOid;
			s.Type = ValueType.ToString();
			s.Value = ToText();
			// Index columns are marked by a trailing *, such as "Number*".
			foreach (Column c in mColumns)
				s.Columns.Add(c.Type.ToString() + (c.IsIndex ? "*" : ""));
			foreach (Cell[] row in mRows)
				s.Rows.Add(Array.ConvertAll(row, c => c.ToText()));
			return s;
		}

		internal void Load(ManagementAgent.StoredPolicy s) {
			SetText(TypeOf(s.Type), s.Value);
			// A name ending in * becomes an index column of that type.
			foreach (string c in s.Columns)
				InsertColumn(mColumns.Count, TypeOf(c.TrimEnd('*')), c.EndsWith("*"));
			foreach (string[] values in s.Rows) {
				InsertRow();
				// Each value is read as text of its column's type, so octet columns expect hex.
				for (int c = 0; c < values.Length; c++)
					mRows[mRows.Count - 1][c].SetText(mColumns[c].Type, values[c]);
			}
		}

		internal void Load(string oid, ManagementAgent.StoredPolicy s) {
			mOid = oid;
			// A policy read from the agent is marked as coming from Base.
			mSource = IPolicy.Source.Base;
			Load(s);
		}

		private static IScalarVariable.Type TypeOf(string name) {
			IScalarVariable.Type t;
			// Parsing ignores case. IsDefined rejects numeric strings such as "42", which TryParse
			// would accept as an undefined value.
			if (!Enum.TryParse(name, true, out t) || !Enum.IsDefined(typeof(IScalarVariable.Type), t))
				FSMAException.ThrowStatus(FSMAException.Status.INVALID_PARAMETER);
			return t;
		}
	}

} /* end of namespace JalviBex.Management*/
