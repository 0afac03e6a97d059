/*
 * Serializable record for one file list entry: active flag, name, type, filter, description.
 */
using System;

namespace JalviBex.AntiVirus.Exchange.Transport
{
	[Serializable]
	public class xFileListsTable
	{
		public int FileListActive;
		public string FileListName;
		public int FileListType;
		public string FileListFilter;
		public string FileListDescription;
	}
}
