/*
 * Collects per-message scan counters into three slots, which the statistics thread indexes as 0
 * queue, 1 email and 2 content, and hands them every 30 seconds to
 * SYNETRADaemon.updateTransportStatistics. init must run first, since it creates the lock, the
 * slots and the thread. UpdateMsgStatistics and the thread share the slots under StatLock. cleanup
 * stops the thread.
 */
using System;
using System.Threading;


using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Email;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Transport.Smtp;
using Microsoft.Exchange.Data.Mime;

using JalviBex.FSAVCIPC;
using JalviBex.AntiVirus.Utils;

namespace JalviBex.AntiVirus.Exchange.Transport
{
	/// <summary>
	/// Class for statistics handling
	/// </summary>
	internal static class SYNETRAStatistics
	{
		#region static data
		static private object StatLock;
		static private TransportStatistics[] Stat;
		static private bool StatChanged;
		static private Thread MyThread;
		static private ManualResetEvent StopEvent;
		#endregion

		#region Statistics
		internal static void init()
		{
			// Setting the previous event lets a thread started by an earlier init leave its loop
			// before the event is replaced.
			if(StopEvent != null)
				StopEvent.Set();
			StopEvent = new ManualResetEvent(false);
			if(MyThread != null)
			{
				if(MyThread.IsAlive)
					MyThread.Abort();
				MyThread = null;
			}

			StatLock = new object();
			StartNewStatistics();

			MyThread = new Thread(new ThreadStart(StatThreadStart));
			MyThread.Start();
		}

		public static void StartNewStatistics()
		{
			StartNewStatistics(7u);
		}

		/// <summary>
		/// Bit i of mask selects slot i for reset; for example mask 2 resets only slot 1, and the
		/// default 7 resets all three.
		/// </summary>
		public static void StartNewStatistics(UInt32 mask)
		{
			TransportStatistics[] tmpStat;
			int i;

			lock(StatLock)
			{
				tmpStat = new TransportStatistics[3];

				//If Stat is null this should be the first call. Initialize all values.
				if(Stat == null)
					mask = 255u;

				for(i=0; i<tmpStat.Length; ++i)
				{
					// A selected slot gets a fresh entry with an empty last infection and zero
					// time, while an unselected slot keeps its previous entry.
					if(((long)mask&((UInt32)1<<i))!=0)
					{
						tmpStat[i].LastInfection = "";
						tmpStat[i].LastInfectionTime = 0;
					}
					else
						tmpStat[i] = Stat[i];
				}
				StatChanged = false;
				Stat = tmpStat;
			}
		}

		internal static void cleanup()
		{
			if(StopEvent != null)
				StopEvent.Set();
			if(MyThread != null)
			{
				int n = 0;
				// Polls once a second and aborts after the sixth check, so the thread gets about
				// six seconds to finish.
				while(MyThread.IsAlive)
				{
					Thread.Sleep(1000);
					if(++n>=6)					// if thread has not exited after 6 seconds, abort it
					{
						MyThread.Abort();
						break;
					}
				}
				MyThread = null;
			}
		}

		internal static void StatThreadStart()
		{
			// The thread keeps its own reference, so a later init that replaces StopEvent cannot
			// leave this loop without a stop signal.
			ManualResetEvent stop = StopEvent;
			if(stop == null)
				return;

			while(!stop.WaitOne(30000, false))
			{
				TransportStatistics stat_eml,stat_content,stat_queue;
				bool changed = false;

				try
				{
					changed = false;
					// Only the copy is made under the lock, so the daemon call does not block
					// message updates.
					lock(StatLock)
					{
						stat_eml = Stat[1];
						stat_content = Stat[2];
						stat_queue = Stat[0];

						changed = true;
					}

					// Counters restart only after the daemon accepts the snapshot, and a failed
					// call leaves them accumulating until the next 30-second pass.
					if(changed && SYNETRADaemon.updateTransportStatistics(ref stat_eml, ref stat_content, ref stat_queue))
						StartNewStatistics();
				}
				catch (Exception)
				{
				}
			}
		}

		// update statistics in the shared memory
		internal static void UpdateMsgStatistics(FSMessageType mType, FSMsgStatistics mStat)
		{
			UpdateMsgStatistics((int)mType, mStat);
		}
		internal static void UpdateMsgStatistics(int mType, FSMsgStatistics mStat)
		{
			// Before init there are no slots, and updates are dropped.
			if (Stat == null)
				return;
			FSTrace.Trace(FSTrace.SEVR_INFO, "UpdateMsgStatistics()");

			try
			{
				lock(StatLock)
				{
					TransportStatistics stat;

					// mType must be 0 to 2, and any other value is caught below and only traced.
					stat = Stat[mType];

					stat.NumProcessedMessages++;

					if (mStat.IsInfected)
					{
						stat.NumInfectedMessages++;
						stat.LastInfectionTime = DateTime.Now.ToFileTimeUtc();
						if (!String.IsNullOrEmpty(mStat.lastInfection))
						{
							stat.LastInfection = mStat.lastInfection;
							// Names longer than 127 characters are cut to their first 127.
							if (stat.LastInfection.Length > 127)
								stat.LastInfection = stat.LastInfection.Substring(0, 127);
						}
						else
							stat.LastInfection = "";
					}
					if(mStat.IsHighVirusRisk)
						stat.NumHighVirusRiskMessages++;
					if(mStat.IsMediumVirusRisk)
						stat.NumMediumVirusRiskMessages++;
					if(mStat.IsGrayware)
						stat.NumGraywareMessages++;
					if(mStat.IsSpam)
						stat.NumSpamMessages++;
					if(mStat.IsBanned)
						stat.NumBannedMessages++;
					if(mStat.IsSuspicious)
						stat.NumSuspiciousMessages++;
					stat.NumStrippedAttachments += mStat.StrippedAttachments;
					// The changed entry is stored back into its slot.
					Stat[mType] = stat;

					StatChanged = true;
				}
			}
			catch (System.Exception e)
			{
				FSTrace.Trace(FSTrace.SEVR_ERR,"UpdateMsgStatistics() Failed : {0}", e.Message);
			}
		}
		#endregion
	}
}
