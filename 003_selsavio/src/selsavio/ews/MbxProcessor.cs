using System;
using System.Threading;
using System.Text;
using System.Collections.Generic;

using JalviBex.AntiVirus.Utils;
using JalviBex.AntiVirus.EXSharedMode;

using ExchangeWebServices;

namespace selsavio.ews
{
	/// <summary>
	/// Mailbox processor class
	/// </summary>
	class MbxProcessor : IDisposable
    {
		// Settings object
		private Settings mSettings;
		// Statistics object
		private Statistics mStatistics;

		// Event, shared with other processors, to indicate all queued jobs be terminated
		private ManualResetEvent mGlobalStopEvent;

		// Local event to signal that all processing should stop
		private ManualResetEvent mLocalStopEvent;

		// Done event
		private ManualResetEvent mDoneEvent;
		public ManualResetEvent DoneEvent { get { return mDoneEvent; } }

		// Cached list of protected/bypassed mailboxes.
		// We don't want to depend on processing result of user lookup by these event logging(etc) processing threads
		private List<FSProtectedMailbox> mProtectedMailboxes;

		// Processing thread
		private Thread mThread;
		// Processing thread pool
		private ManagedThreadPool mThreadPool;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="settings">Settings object reference</param>
		/// <param name="statistics">Statistics object reference</param>
		/// <param name="stopEvent">Event signaled by main thread when all processing should stop</param>
		internal MbxProcessor(Settings settings, Statistics statistics, ManualResetEvent stopEvent)
		{
			mSettings = settings;
			mStatistics = statistics;

			mGlobalStopEvent = stopEvent;
			mLocalStopEvent = new ManualResetEvent(false);
			mDoneEvent = new ManualResetEvent(false);

			if (mSettings.MB.Mode == Settings.MB_MODES.MBS_DISABLED)
			{
                FSTrace.Trace(FSTrace.SEVR_INFO, "Mailboxes scanning is disabled");
				mDoneEvent.Set();
				return;
			}

			using (FSMailboxStorage fsmailboxes = new FSMailboxStorage())
                mProtectedMailboxes = fsmailboxes.getProtectedMailboxes();

			if (mProtectedMailboxes == null || mProtectedMailboxes.Count <= 0)
			{
                FSTrace.Trace(FSTrace.SEVR_INFO, "Protected mailboxes list is empty");
				mDoneEvent.Set();
				return;
			}

			long counter = GetMailboxesToBeProcessedCounter();

			mStatistics.MB.EntriesToScan = counter;
			mStatistics.MB.EntriesScanned = 0;

			if (counter <= 0)
			{
                FSTrace.Trace(FSTrace.SEVR_INFO, "There is no mailboxes to be processed");
				mDoneEvent.Set();
				return;
			}

			mThreadPool = new ManagedThreadPool(mSettings.ConcurrentTransactionsCount, mGlobalStopEvent);

			mThread = new System.Threading.Thread(new ThreadStart(mainThreadStart));
			mThread.Start();
		}

		/// <summary>
		/// Check requests for stopping processing
		/// </summary>
		/// <returns>Status of requests</returns>
		private bool IsStopSignaled()
		{
			if (mGlobalStopEvent != null && mGlobalStopEvent.WaitOne(0))
			{
                FSTrace.Trace(FSTrace.SEVR_INFO, "mGlobalStopEvent is signaled");
				return true;
			}

			if (mLocalStopEvent != null && mLocalStopEvent.WaitOne(0))
			{
                FSTrace.Trace(FSTrace.SEVR_INFO, "mLocalStopEvent is signaled");
				return true;
			}

			return false;
		}

		/// <summary>
		/// Count how many mailboxes will be processed
		/// </summary>
		/// <returns>counter value</returns>
		private long GetMailboxesToBeProcessedCounter()
		{
			long count = 0;

			if (mProtectedMailboxes != null && mProtectedMailboxes.Count > 0)
			{
				foreach (var mailbox in mProtectedMailboxes)
				{
					if (ShouldMailboxBeProcessed(mailbox.Name))
						count++;
				}
			}

            FSTrace.Trace(FSTrace.SEVR_INFO, "Mailboxes to be processed:{0}", count);
			return count;
		}

		/// <summary>
		/// Main processing thread callback method
		/// </summary>
		private void mainThreadStart()
		{
			foreach (FSProtectedMailbox mailbox in mProtectedMailboxes)
			{
                bool shouldBeProcessed = false;

				try
				{
					shouldBeProcessed = ShouldMailboxBeProcessed(mailbox.Name);
					if (shouldBeProcessed)
					{
                        FSTrace.Trace(FSTrace.SEVR_INFO, "Try to process mailbox:'{0}'/'{1}'", mailbox.Name, mailbox.EMail);
                        mStatistics.MB.CurrentEntry = mailbox.Name;

						using (ExchangeWebServices.ExchangeServiceBinding service = EwsSupport.GetESB(mailbox.EMail))
							ProcessMailbox(service, mailbox.Name, mailbox.EMail);
					}
					else
                        FSTrace.Trace(FSTrace.SEVR_INFO, "Mailbox:'{0}' should not be processed", mailbox.Name);
				}
				catch (Exception ex)
				{
                    FSTrace.Trace(FSTrace.SEVR_ERR, "mb:mainThread exception : {0}\r\n{1}", ex.Message, ex.StackTrace);
				}

				if (IsStopSignaled())
					break;

				if (shouldBeProcessed)
					mStatistics.MB.EntriesScanned++;
			}

			if (mThreadPool != null)
				mThreadPool.Dispose();

            mStatistics.MB.CurrentEntry = "";
			mDoneEvent.Set();
		}

		#region Mailbox processing methods

		/// <summary>
		/// Check if mailbox should be processed
		/// </summary>
		/// <param name="name">Mailbox name</param>
		/// <returns>true if mailbox should be processed</returns>
		private bool ShouldMailboxBeProcessed(string name)
		{

			if (mSettings.MB.Mode == Settings.MB_MODES.MBS_DISABLED)
				return false;

			if (mSettings.MB.Mode == Settings.MB_MODES.MBS_ALL)
				return true;

			bool nameIsEmpty = String.IsNullOrEmpty(name);

			if (mSettings.MB.Mode == Settings.MB_MODES.MBS_INCLUDED)
			{
				if (!nameIsEmpty && mSettings.MB.Included != null)
				{
					foreach (Settings.MailboxItem exchangeMailbox in mSettings.MB.Included)
					{
						if (String.Compare(exchangeMailbox.Name, name, true) == 0)
							return true;
					}
				}

				return nameIsEmpty;
			}

			if (mSettings.MB.Mode == Settings.MB_MODES.MBS_EXCLUDED)
			{

				if (!nameIsEmpty && mSettings.MB.Excluded != null)
				{
					foreach (Settings.MailboxItem exchangeMailbox in mSettings.MB.Excluded)
					{
						if (String.Compare(exchangeMailbox.Name, name, true) == 0)
							return false;
					}
				}

				return true;
			}

			return true;
		}

		/// <summary>
		/// Walk through whole tree of mailbox folders
		/// </summary>
		/// <param name="service">EWS service class instance</param>
		/// <param name="mailboxName">Private mailbox name</param>
		/// <param name="emailAddress">Primary SMTP address of mailbox</param>
		private void ProcessMailbox(ExchangeServiceBinding service, string mailboxName, string emailAddress)
		{
			try
			{
				DistinguishedFolderIdType folderId = new DistinguishedFolderIdType();
				folderId.Id = DistinguishedFolderIdNameType.msgfolderroot;

				ProcessTree(service, folderId, mailboxName, emailAddress, mailboxName, 1);
			}
			catch (Exception ex)
			{
				FSTrace.Trace(FSTrace.SEVR_ERR, "ProcessMailbox() Failed {0}\r\n{1}", ex.Message, ex.StackTrace);
			}

			mThreadPool.WaitForIdle();
		}

		/// <summary>
		/// Go to the subfolders of mailbox root
		/// </summary>
		/// <param name="service">EWS service class instance</param>
		/// <param name="fId">Folder identifier</param>
		/// <param name="mailboxName">Private mailbox name</param>
		/// <param name="emailAddress">Primary SMTP address of mailbox</param>
		/// <param name="folderPath">Folder path</param>
		/// <param name="depth">Tree depth level</param>
		private void ProcessTree(ExchangeServiceBinding service, BaseFolderIdType fId, string mailboxName,
            string emailAddress, string folderPath, int depth)
		{
			int maxEntries = 128; // limit number of entries to be processed in one response
			int offset = 0; // skip offset entries from result

			bool moreItemsAvailable = false; // To indicate that FindFolder server operation wasn't completed

			BaseFolderType[] folders = null;
			do
			{
				folders = EwsSupport.FindFolders(service, fId, maxEntries, offset, out moreItemsAvailable);
				if (folders == null)
					break;

				if (folders.Length <= 0)
					return;

				foreach (BaseFolderType folder in folders)
				{
					StringBuilder builder = new StringBuilder();
					builder.Append(folderPath);
					if (string.Compare(folderPath, @"\") != 0)
						builder.Append(@"\");
					builder.Append(folder.DisplayName);
					string folderPath1 = builder.ToString();

					ProcessItems(service, folder, mailboxName, emailAddress, folderPath1);

					if (IsStopSignaled())
						break;

					ProcessTree(service, folder.FolderId, mailboxName, emailAddress, folderPath1, depth + 1);

					if (IsStopSignaled())
						break;
				}

				offset += folders.Length;
				if (IsStopSignaled())
					return;

			} while (!moreItemsAvailable);
		}

		/// <summary>
		/// Walk through all items in particular folder
		/// </summary>
		/// <param name="service">EWS service class instance</param>
		/// <param name="f">Folder instance</param>
		/// <param name="mailboxName">Private mailbox name</param>
		/// <param name="emailAddress">Primary SMTP address of mailbox</param>
		/// <param name="folderPath">Folder path</param>
		private void ProcessItems(ExchangeServiceBinding service, BaseFolderType f, string mailboxName,
            string emailAddress, string folderPath)
		{
			try
			{
                FSTrace.Trace(FSTrace.SEVR_INFO, "ProcessFolder: {0}", folderPath);

				int maxEntries = 128; // limit number of entries to be processed in one response
				int offset = 0; // skip offset entries from result

				bool moreItemsAvailable = false; // To indicate that FindItem server operation wasn't completed

				DateTime folderTimestamp = new DateTime(0);
				DateTime maxDateTime = new DateTime(0);

				RestrictionType restriction = new RestrictionType();
				PathToUnindexedFieldType unindexedFieldURI = new PathToUnindexedFieldType();

				unindexedFieldURI.FieldURI = UnindexedFieldURIType.itemItemClass;

				// IPM.Note
				ConstantValueType searchValue1 = new ConstantValueType();
				searchValue1.Value = "IPM.Note";

				ContainsExpressionType searchExpression1 = new ContainsExpressionType();
				searchExpression1.ContainmentComparison = ContainmentComparisonType.IgnoreCase;
				searchExpression1.ContainmentComparisonSpecified = true;
				searchExpression1.ContainmentMode = ContainmentModeType.FullString;
				searchExpression1.ContainmentModeSpecified = true;

				searchExpression1.Item = unindexedFieldURI;
				searchExpression1.Constant = searchValue1;

				// IPM.Post
				ConstantValueType searchValue2 = new ConstantValueType();
				searchValue2.Value = "IPM.Post";

				ContainsExpressionType searchExpression2 = new ContainsExpressionType();
				searchExpression2.ContainmentComparison = ContainmentComparisonType.IgnoreCase;
				searchExpression2.ContainmentComparisonSpecified = true;
				searchExpression2.ContainmentMode = ContainmentModeType.FullString;
				searchExpression2.ContainmentModeSpecified = true;

				searchExpression2.Item = unindexedFieldURI;
				searchExpression2.Constant = searchValue2;

				// Union searchExpression1 and searchExpression2
				OrType orTypeItem = new OrType();
				orTypeItem.Items = new SearchExpressionType[2];
				orTypeItem.Items[0] = searchExpression1;
				orTypeItem.Items[1] = searchExpression2;

				restriction.Item = orTypeItem;

				bool hasTimestamp = EwsSupport.GetFolderTimestamp(f, out folderTimestamp);

				if (mSettings.IncrementalScan)
				{
					if (hasTimestamp)
					{
						PathToUnindexedFieldType modifiedTimeURI = new PathToUnindexedFieldType();
						modifiedTimeURI.FieldURI = UnindexedFieldURIType.itemLastModifiedTime;

						FieldURIOrConstantType tsConstant = new FieldURIOrConstantType();
						tsConstant.Item = new ConstantValueType();
						(tsConstant.Item as ConstantValueType).Value = EwsSupport.DateTimeToXSDateTime(folderTimestamp);

						IsGreaterThanType greaterThanType = new IsGreaterThanType();
						greaterThanType.Item = modifiedTimeURI;
						greaterThanType.FieldURIOrConstant = tsConstant;

						AndType andTypeItem = new AndType();
						andTypeItem.Items = new SearchExpressionType[2];
						andTypeItem.Items[0] = restriction.Item;  // previous filter
						andTypeItem.Items[1] = greaterThanType;  // add new filter

						// Add filters together
						restriction.Item = andTypeItem;
					}
				}

				ItemType[] items = null;

				do
				{
					items = EwsSupport.FindItems(service, f.FolderId, restriction, maxEntries, offset, out moreItemsAvailable);
					if (items == null || items.Length <= 0)
						break;

					foreach (ItemType item in items)
					{
						string itemClass = item.ItemClass;
						DateTime modifiedTime = item.LastModifiedTime.ToUniversalTime();

                        FSTrace.Trace(FSTrace.SEVR_INFO, "ProcessItem: {0} HasAttachments:{1}, LastModifiedTime:{2}",
                            itemClass, item.HasAttachments, modifiedTime.ToString("dd.MM.yyyy HH:mm:ss"));

						if (modifiedTime > maxDateTime)
							maxDateTime = modifiedTime;

						ItemScanningParams scanParams = new ItemScanningParams(mailboxName, emailAddress, folderPath,
							service, EwsSupport.LoadItem(service, item), mSettings, mStatistics, ((mGlobalStopEvent != null) ? mGlobalStopEvent : mLocalStopEvent));
						mThreadPool.QueueUserWorkItem(new WaitCallback(ProcessItem), scanParams);
					}

					offset += items.Length;
				} while (!IsStopSignaled() && !moreItemsAvailable);

				mThreadPool.WaitForIdle();

				if (!IsStopSignaled())
					EwsSupport.SetFolderTimestamp(service, f, maxDateTime);
			}
			catch (Exception ex)
			{
                FSTrace.Trace(FSTrace.SEVR_ERR, "mb:mainThread:ProcessItems({0}) exception : {1}\r\n{2}", folderPath, ex.Message, ex.StackTrace);
			}
		}

		/// <summary>
		/// Send item data to EXShared
		/// </summary>
		/// <param name="param">Scanning parameters</param>
		private void ProcessItem(object param)
		{
			try
			{
				ItemScanner scanner = new ItemScanner((ItemScanningParams)param);
				scanner.Scan();
			}
			catch (Exception ex)
			{
                FSTrace.Trace(FSTrace.SEVR_ERR, "mb:mainThread:ProcessItem() exception : {0}\r\n{1}\r\n{2}", ex.Message, ex.InnerException, ex.StackTrace);
			}
		}

		#endregion Mailbox processing methods

		#region IDispose

		/// <summary>
		/// CA1063: Properly implement IDisposable
		/// </summary>
		public void Dispose()
		{
			this.mLocalStopEvent.Set();

			if (mThreadPool != null)
				mThreadPool.Dispose();

			if (mThread != null && mThread.IsAlive)
				mThread.Join();

			mThread = null;
		}

		#endregion IDispose
	}
}
