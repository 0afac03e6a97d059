/*
 * Walks the public folder tree of an Exchange server through EWS on a background thread and hands
 * each matching IPM.Note or IPM.Post item to a managed thread pool for scanning. Whether a folder
 * is scanned depends on the scanning mode and the include or exclude lists. The main constructor
 * prepares the statistics, the pool and the thread. The thread pages through folders recursively,
 * and for each selected folder it runs ProcessItems, which pages through the folder's items, waits
 * for the pool to go idle and then stores a new folder timestamp. A global and a local stop event
 * are polled between steps, and DoneEvent is set when the work ends or is skipped.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Threading;
using System.Collections.Generic;
using ExchangeWebServices;
using JalviBex.Management;
using JalviBex.AntiVirus.Utils;

namespace selsavio.ews
{
	internal class PfProcessor : IDisposable
	{
		private Settings mSettings;
		private Statistics mStatistics;
		/// <summary>
		/// Stop event supplied by the caller; it stays null in the parameterless constructor, so
		/// every use checks for null.
		/// </summary>
		private ManualResetEvent mGlobalStopEvent;
		/// <summary>
		/// Set only by Dispose; IsStopSignaled treats it the same as the global event.
		/// </summary>
		private ManualResetEvent mLocalStopEvent;
		/// <summary>
		/// Signaled whenever no walk is running: at once in the parameterless constructor, on each
		/// early return of the main constructor, and at the end of mainThreadStart.
		/// </summary>
		private ManualResetEvent mDoneEvent;
		private List<FSProtectedPubFolder> mProtectedPubFolders;
		private Thread mThread;
		private ManagedThreadPool mThreadPool;

		internal static string g_AdminMailboxAddressWarning = "Public Folder(s) processing was skipped due to 'Admin User Credentials' setting is not specified";

		public ManualResetEvent DoneEvent { get { return mDoneEvent; } }

		/// <summary>
		/// Starts no thread and needs no settings, so it suits EnumPublicFolders2File, which reads
		/// no mSettings; DoneEvent is already set for any waiter.
		/// </summary>
		internal PfProcessor()
		{
			mSettings = null;
			mStatistics = null;
			mGlobalStopEvent = null;
			mLocalStopEvent = new ManualResetEvent(false);
			mDoneEvent = new ManualResetEvent(false);
			mProtectedPubFolders = new List<FSProtectedPubFolder>();
			mThreadPool = null;
			mThread = null;

			mDoneEvent.Set();
		}

		/// <summary>
		/// Requires non-null settings with a PF section, because both are read before any check. On
		/// an early return mThreadPool and mThread stay null, so Dispose skips them.
		/// </summary>
		internal PfProcessor(Settings settings, Statistics statistics,
			ManualResetEvent stopEvent)
		{
			mSettings = settings;
			mStatistics = statistics;
			mGlobalStopEvent = stopEvent;
			mLocalStopEvent = new ManualResetEvent(false);
			mDoneEvent = new ManualResetEvent(false);

			// The admin address is checked before the mode, so a missing address raises the alert
			// even when scanning is disabled.
			if(String.IsNullOrEmpty(mSettings.PF.admin_email_address))
			{
				SelsavioService.FSMAProvider.SendAlert(AlertSeverity.REPORT_WARN, 340, new String[]{g_AdminMailboxAddressWarning});
				FSTrace.Trace(FSTrace.SEVR_ERR, g_AdminMailboxAddressWarning);
				mDoneEvent.Set();
				return;
			}

			if(mSettings.PF.Mode == Settings.PubfolderScanningMode.disabled)
			{
				FSTrace.Trace(FSTrace.SEVR_INFO, "Pub.Folders scanning is disabled");
				mDoneEvent.Set();
				return;
			}

			mProtectedPubFolders = new List<FSProtectedPubFolder>();
			long nPubFoldersToBeProcessed = 0;
			using(FSPubFolderStorage storage = new FSPubFolderStorage())
			{
				mProtectedPubFolders = storage.getProtectedPubFolders();
			}

			// An empty stored list is only traced: the walk still runs, because ProcessTree
			// selects folders by mode and lists, not by this list.
			if(mProtectedPubFolders == null || mProtectedPubFolders.Count <= 0)
			{
				FSTrace.Trace(FSTrace.SEVR_INFO, "Protected pub.folders list is empty");
			}
			// EntriesToScan is only an estimate from the stored list; ProcessTree raises it if
			// more folders end up scanned.
			nPubFoldersToBeProcessed = GetPubFoldersToBeProcessedCounter();
			mStatistics.PF.EntriesToScan = nPubFoldersToBeProcessed;
			mStatistics.PF.EntriesScanned = 0;

			mThreadPool = new ManagedThreadPool(mSettings.ConcurrentTransactionsCount,
				mGlobalStopEvent);

			// The thread starts last because mainThreadStart uses the statistics and the pool set
			// up above.
			mThread = new Thread(new ThreadStart(mainThreadStart));
			mThread.Start();
		}

		/// <summary>
		/// WaitOne(0) polls each event without blocking.
		/// </summary>
		private bool IsStopSignaled()
		{
			if(mGlobalStopEvent!=null && mGlobalStopEvent.WaitOne(0))
			{
				FSTrace.Trace(FSTrace.SEVR_INFO, "mGlobalStopEvent is signaled");
				return true;
			}

			if(mLocalStopEvent!=null && mLocalStopEvent.WaitOne(0))
			{
				FSTrace.Trace(FSTrace.SEVR_INFO, "mLocalStopEvent is signaled");
				return true;
			}

			return false;
		}

		/// <summary>
		/// Counts stored folders that pass the filter: all of them under scan_all, none under
		/// disabled.
		/// </summary>
		private long GetPubFoldersToBeProcessedCounter()
		{
			long total = 0;
			if(mProtectedPubFolders!=null && mProtectedPubFolders.Count > 0)
			{
				foreach(FSProtectedPubFolder protectedPubFolder in mProtectedPubFolders)
				{
					if(ShouldPubFolderBeProcessed(protectedPubFolder.Path))
					{
						++total;
					}
				}
			}

			FSTrace.Trace(FSTrace.SEVR_INFO, "Pub.Folders to be processed:{0}", total);
			return total;
		}
		
		/// <summary>
		/// Any exception from the binding or the walk is only traced. The pool is then drained and
		/// disposed and DoneEvent is set in every case, so waiters are always released.
		/// </summary>
		private void mainThreadStart()
		{
			try
			{
				using(ExchangeServiceBinding esb = EwsSupport.GetESB(mSettings.PF.admin_email_address))
				{
					DistinguishedFolderIdType dfPfRoot = new DistinguishedFolderIdType();
					dfPfRoot.Id = DistinguishedFolderIdNameType.publicfoldersroot;
					ProcessTree(esb, dfPfRoot, "\\", 1);
				}
			}
			catch(Exception ex)
			{
				FSTrace.Trace(FSTrace.SEVR_ERR,
					"Failed to process Pub.Folders : {0}\r\n{1}",
					ex.Message, ex.StackTrace);
			}
			if(mThreadPool != null)
			{
				FSTrace.Trace(FSTrace.SEVR_ERR,
					"pf:mThreadPool.WaitForIdle()...");
				mThreadPool.WaitForIdle();
				FSTrace.Trace(FSTrace.SEVR_ERR,
					"pf:mThreadPool.Dispose()");
				mThreadPool.Dispose();
			}

			// Clears the status so it does not keep showing the last folder after the walk.
			mStatistics.PF.CurrentEntry = "";
			mDoneEvent.Set();
		}

		private bool ShouldPubFolderBeProcessed(string path)
		{
			if(mSettings.PF.Mode == Settings.PubfolderScanningMode.disabled)
			{
				return false;
			}

			if(mSettings.PF.Mode == Settings.PubfolderScanningMode.scan_all)
			{
				return true;
			}

			// A null or empty path starts as true and stays true in include and exclude modes, so
			// such folders are processed. Any mode not handled below also yields true.
			bool ret = String.IsNullOrEmpty(path);

			if(!ret)
			{
				// Separators are normalised to '/' so paths compare with list entries written that
				// way.
				path = path.Replace('\\', '/');
			}

			if(mSettings.PF.Mode == Settings.PubfolderScanningMode.scan_include)
			{
				if(!ret)
				{
					ret = isIncluded(path);
				}
			}
			else if(mSettings.PF.Mode == Settings.PubfolderScanningMode.scan_exclude)
			{
				if(!ret)
				{
					ret = !isExcluded(path);
				}
			}
			else
			{
				ret = true;
			}

			return ret;
		}

		private bool isIncluded(string url)
		{
			return doesUrlMatch(url, mSettings.PF.Included);
		}

		private bool isExcluded(string url)
		{
			return doesUrlMatch(url, mSettings.PF.Excluded);
		}

		/// <summary>
		/// An exact case-insensitive match returns true whatever IncludeSubfolders says. Otherwise
		/// the nearest listed ancestor decides through its IncludeSubfolders flag. Example:
		/// "/A/B/C" against the entry "/A/B" with IncludeSubfolders false yields false; "/A/B"
		/// against the same entry yields true.
		/// </summary>
		private static bool doesUrlMatch(string url, List<Settings.PubfolderItem> list)
		{
			if(String.IsNullOrEmpty(url))
			{
				return false;
			}

			if(list==null || list.Count<=0)
			{
				return false;
			}

			foreach(Settings.PubfolderItem item in list)
			{
				if(String.Compare(item.Name, url, true) == 0)
				{
					return true;
				}
			}
         
			int n = 0;
			// The loop stops when the last '/' is at index 0. Example: "/A/B" is trimmed to "/A"
			// and then stops, so "/" or "" is never tried as an ancestor.
			while((n=url.LastIndexOf('/')) > 0)
			{
				url = url.Substring(0, n);
				foreach(Settings.PubfolderItem item in list)
				{
					if(String.Compare(item.Name, url, true) == 0)
					{
						return item.IncludeSubfolders;
					}
				}
			}

			return false;
		}


		/// <summary>
		/// Lists subfolders in pages of 128 by offset and builds each child path from the parent
		/// path plus DisplayName. Example: the root "\\" plus "Sales" gives "/Sales"; then "/Sales"
		/// + "\\" + "Q1" gives "/Sales/Q1". Every folder is recursed into, even skipped ones, so
		/// children of an excluded folder are still judged one by one.
		/// </summary>
		private void ProcessTree(ExchangeServiceBinding service,
			BaseFolderIdType fId, string folderPath, int depth)
		{
			int nPageSize = 128;
			int nOffset = 0;
			bool bLast = false;

			BaseFolderType[] folders = null;
			do
			{
				folders = EwsSupport.FindFolders(service, fId, nPageSize, nOffset, out bLast);
				// A null page ends paging at this level, and an empty page returns.
				if(folders == null)
				{
					break;
				}

				if(folders.Length <= 0)
				{
					return;
				}

				foreach(BaseFolderType folder in folders)
				{
					StringBuilder sb =  new StringBuilder();
					sb.Append(folderPath);
					if(String.Compare(folderPath, "\\")!=0)
					{
						sb.Append("\\");
					}
					sb.Append(folder.DisplayName);

					string s = sb.ToString().Replace('\\', '/');

					if(ShouldPubFolderBeProcessed(s))
					{
						mStatistics.PF.CurrentEntry = s;
						ProcessItems(service, folder, s);

						// The stop check comes before counting, so an interrupted folder is not
						// counted as scanned.
						if(IsStopSignaled())
						{
							break;
						}

						++mStatistics.PF.EntriesScanned;
						// Keeps EntriesToScan at least equal to EntriesScanned when the estimate
						// was too low.
						if(mStatistics.PF.EntriesToScan<mStatistics.PF.EntriesScanned)
						{
							mStatistics.PF.EntriesToScan = mStatistics.PF.EntriesScanned;
						}
					}
					else
					{
						FSTrace.Trace(FSTrace.SEVR_INFO, "Skip Pub.Folder processing: {0}", s);
					}
					ProcessTree(service, folder.FolderId, s, depth + 1);

					if(IsStopSignaled())
					{
						break;
					}
				}

				nOffset += folders.Length;

				if(IsStopSignaled())
				{
					return;
				}

			} while(!bLast);
		}

		/// <summary>
		/// Uses the same paging and path building as ProcessTree but writes every path, with no
		/// filter and no item processing.
		/// </summary>
		private void DumpTree(ExchangeServiceBinding service,
			BaseFolderIdType fId, string folderPath, int depth, TextWriter tw)
		{
			int nPageSize = 128;
			int nOffset = 0;
			bool bLast = false;

			BaseFolderType[] folders = null;
			do
			{
				folders = EwsSupport.FindFolders(service, fId, nPageSize, nOffset, out bLast);
				if(folders == null)
				{
					break;
				}

				if(folders.Length <= 0)
				{
					return;
				}

				foreach(BaseFolderType folder in folders)
				{
					StringBuilder sb =  new StringBuilder();
					sb.Append(folderPath);
					if(String.Compare(folderPath, "\\")!=0)
					{
						sb.Append("\\");
					}
					sb.Append(folder.DisplayName);

					string s = sb.ToString().Replace('\\', '/');

					tw.WriteLine(s);

					DumpTree(service, folder.FolderId, s, depth + 1, tw);

					if(IsStopSignaled())
					{
						break;
					}
				}

				nOffset += folders.Length;

				if(IsStopSignaled())
				{
					return;
				}

			} while(!bLast);
		}

		private void ProcessItems(ExchangeServiceBinding service,
			BaseFolderType f, string folderPath)
		{
			try
			{
				FSTrace.Trace(FSTrace.SEVR_INFO,
					"ProcessFolder: {0}", folderPath);

				const int nPageSize = 128;
				int nOffset = 0;
				bool bLast = false;

				DateTime folderTSnew = new DateTime(0);
				DateTime folderTSold = new DateTime(0);

				// Search criteria. Applies to IPM.Note and IPM.Post message types only.
				RestrictionType r = new RestrictionType();
				PathToUnindexedFieldType ptu = new PathToUnindexedFieldType();
				ptu.FieldURI = UnindexedFieldURIType.itemItemClass;
				ConstantValueType cvt = new ConstantValueType();
				cvt.Value = "IPM.Note";
				ContainsExpressionType cet = new ContainsExpressionType();
				cet.ContainmentComparison = ContainmentComparisonType.IgnoreCase;
				cet.ContainmentComparisonSpecified = true;
				// FullString containment requires the whole item class to equal the constant,
				// ignoring case.
				cet.ContainmentMode = ContainmentModeType.FullString;
				cet.ContainmentModeSpecified = true;
				cet.Item = ptu;
				cet.Constant = cvt;
				ConstantValueType cvt2 = new ConstantValueType();
				cvt2.Value = "IPM.Post";
				ContainsExpressionType cet2 = new ContainsExpressionType();
				cet2.ContainmentComparison = ContainmentComparisonType.IgnoreCase;
				cet2.ContainmentComparisonSpecified = true;
				cet2.ContainmentMode = ContainmentModeType.FullString;
				cet2.ContainmentModeSpecified = true;
				cet2.Item = ptu;
				cet2.Constant = cvt2;
				OrType or = new OrType();
				or.Items = new SearchExpressionType[2];
				or.Items[0] = cet;
				or.Items[1] = cet2;
				r.Item = or;

				// Add timestamp criteria
				bool bFolderTSPresent = EwsSupport.GetFolderTimestamp(f, out folderTSold);
				// Only when IncrementalScan is on and the folder has a stored timestamp is the
				// class filter ANDed with "last modified after that timestamp".
				if(mSettings.IncrementalScan)
				{
					if(bFolderTSPresent)
					{
						PathToUnindexedFieldType pTu = new PathToUnindexedFieldType();
						pTu.FieldURI = UnindexedFieldURIType.itemLastModifiedTime;

						FieldURIOrConstantType ptuc = new FieldURIOrConstantType();  
						ptuc.Item = new ConstantValueType();
						(ptuc.Item as ConstantValueType).Value = EwsSupport.DateTimeToXSDateTime(folderTSold);
            
						IsGreaterThanType igt = new IsGreaterThanType();
						igt.Item = pTu;
						igt.FieldURIOrConstant = ptuc;
            
						AndType and = new AndType();
						and.Items = new SearchExpressionType[2];
						and.Items[0] = r.Item;
						and.Items[1] = igt;
						r.Item = and;
					}
				}

				ItemType[] items = null;
				do
				{
					// Items are requested in pages of 128, with the offset advanced by each page's
					// length.
					items = EwsSupport.FindItems(service, f.FolderId, r, nPageSize, nOffset, out bLast);
					if(items == null)
					{
						break;
					}
					if(items.Length <= 0)
					{
						break;
					}

					foreach(ItemType item in items)
					{
						string itemClass = item.ItemClass;
						// The time is converted to UTC before it is compared, so folderTSnew ends
						// up holding the latest modification time seen, in UTC.
						DateTime localTime = item.LastModifiedTime.ToUniversalTime();
						FSTrace.Trace(FSTrace.SEVR_INFO,
							"ProcessItem: {0} HasAttachments:{1}, LastModifiedTime:{2}",
							itemClass, item.HasAttachments,
							localTime.ToString("dd.MM.yyyy HH:mm:ss"));

						if(localTime > folderTSnew)
						{
							folderTSnew = localTime;
						}

						// Both MAPI arguments are null on this EWS path. The item is loaded here
						// on the walking thread before it is queued, and the global stop event is
						// preferred when one exists.
						ItemScanningParams p = new ItemScanningParams(
								null, // MAPI Session
								null, // Message MAPI Entry ID
								folderPath,
								service,
								EwsSupport.LoadItem(service, item),
								mSettings,
								mStatistics,
								(mGlobalStopEvent!=null)?mGlobalStopEvent:mLocalStopEvent);
						mThreadPool.QueueUserWorkItem(new WaitCallback(ProcessItem), p);
					}

					nOffset += items.Length;
				}
				while(!IsStopSignaled() && !bLast);

				// Waits for every queued scan of this folder, so the timestamp advances only after
				// those scans finish.
				mThreadPool.WaitForIdle();

				// When stopped, the timestamp is not written, so the next incremental run covers
				// this folder's items again.
				if(!IsStopSignaled())
				{
					EwsSupport.SetFolderTimestamp(service, f, folderTSnew);
				}
			}
			catch(Exception ex)
			{
				FSTrace.Trace(FSTrace.SEVR_ERR,
					"pf:mainThread:ProcessItems({0}) exception : {1}\r\n{2}",
					folderPath, ex.Message, ex.StackTrace);
			}
		}

		/// <summary>
		/// Thread pool callback: exceptions are traced and do not propagate out of the callback.
		/// </summary>
		private void ProcessItem(
			Object param)
		{
			try
			{
				ItemScanner itemScanner = new ItemScanner((ItemScanningParams)param);
				itemScanner.Scan();
			}
			catch(Exception ex)
			{
				FSTrace.Trace(FSTrace.SEVR_ERR,
					"pf:mainThread:ProcessItem() exception : {0}\r\n{1}\r\n{2}",
					ex.Message, ex.InnerException, ex.StackTrace);
			}
		}

		/// <summary>
		/// Writes every public folder path, in Unicode, to a temporary file "ODS" plus the tick
		/// count in the target's directory, then replaces the target with it. Example:
		/// "C:\\out\\pf.txt" uses "C:\\out\\ODS12345". A name with no separator gives LastIndexOf
		/// -1 and Remove(0), so the temporary file goes in the current directory.
		/// </summary>
		public void EnumPublicFolders2File(string eaddress, string fileName)
		{
			string tempName = null;
			FSTrace.Trace(FSTrace.SEVR_INFO,
				"EnumPublicFolders2File()");
			FSTrace.Trace(FSTrace.SEVR_INFO,
				"eaddress : '{0}'", eaddress);
			FSTrace.Trace(FSTrace.SEVR_INFO,
				"fileName : '{0}'", fileName);
			try
			{
				string dir = fileName.Remove(fileName.LastIndexOf(Path.DirectorySeparatorChar) + 1);
				tempName = dir + "ODS" + Environment.TickCount;

				FileStream fs = new FileStream(tempName, FileMode.Create, FileAccess.Write, FileShare.None);
				using(TextWriter tw = new StreamWriter(fs, System.Text.Encoding.Unicode))
				{
					ExchangeServiceBinding esb;
					using(esb = EwsSupport.GetESB(eaddress))
					{
						DistinguishedFolderIdType dfPfRoot = new DistinguishedFolderIdType();
						dfPfRoot.Id = DistinguishedFolderIdNameType.publicfoldersroot;
						DumpTree(esb, dfPfRoot, "\\", 1, tw);
					}

					tw.Flush();
					tw.Close();
				}

				Thread.Sleep(1000);
            
				FileInfo fi = new FileInfo(tempName);
				if(fi.Exists)
				{
					if(File.Exists(fileName))
					{
						File.Delete(fileName);
					}
					fi.MoveTo(fileName);
				}
			}
			catch(Exception ex)
			{
				FSTrace.Trace(FSTrace.SEVR_ERR,
					"Exception : {0}\r\n{1}",
					ex.Message, ex.StackTrace);
			}

			// Removes the temporary file if the move did not happen; errors here are ignored.
			try
			{
				if(tempName!=null && File.Exists(tempName))
				{
					File.Delete(tempName);
				}
			}
			catch(Exception) {}

			FSTrace.Trace(FSTrace.SEVR_INFO,
				"Done.");
		}

		/// <summary>
		/// Sets the local stop so the walk ends at its next check, disposes the pool, then waits
		/// with no timeout for the thread to exit.
		/// </summary>
		public void Dispose()
		{
			mLocalStopEvent.Set();
			if(mThreadPool!=null)
			{
				mThreadPool.Dispose();
			}

			if(mThread!=null && mThread.IsAlive)
			{
				mThread.Join();
			}

			mThread = null;
			mThreadPool = null;
		}
	}
}
