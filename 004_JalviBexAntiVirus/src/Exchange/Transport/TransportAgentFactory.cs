/*
 * Runs the scanner's one-time setup on a background thread started by the constructor, and hands
 * each routing agent it creates the same ManualResetEvent, which that thread sets when setup
 * finishes. Close, under a lock, waits for the setup thread, then runs teardown on a second thread
 * and resets the event, so later agents see setup as not done.
 */
using System;
using System.Diagnostics;

using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;

using System.Threading;
using JalviBex.AntiVirus.Utils;

namespace JalviBex.AntiVirus.Exchange.Transport
{
  public class TransportAgentFactory : RoutingAgentFactory
  {
    public TransportAgentFactory()
    {
      _initevent = new ManualResetEvent(false);
      _lock = new Object();

      _thread = new Thread(new ThreadStart(InitThreadProc));
      _thread.Start();
    }

    public override void Close()
    {
      lock (_lock)
      {
        int i;
        i = 0;

        if (_thread != null)
        {
          // Polls once a second; after the sixth sleep the thread is aborted, so Close waits about
          // six seconds at most for setup to end.
          while (_thread.IsAlive)
          {
            Thread.Sleep(1000);

            if (++i >= 6)
            {
              _thread.Abort();
              break;
            }
          }
        }

        // Teardown starts only after setup has stopped, so the two never overlap, and it gets the
        // same six-second limit.
        _thread = new Thread(new ThreadStart(CleanThreadProc));
        _thread.Start();

        i = 0;

        while (_thread.IsAlive)
        {
          Thread.Sleep(1000);

          if (++i >= 6)
          {
            _thread.Abort();
            break;
          }
        }

        _thread = null;
        _initevent.Reset();
        // Close has already torn everything down, so the finalizer, which would call Close again,
        // is switched off.
        GC.SuppressFinalize(this);
      }
    }

    ~TransportAgentFactory()
    {
      Close();
    }

    public override RoutingAgent CreateAgent(SmtpServer server)
    {
      return new TransportAgent(server, _initevent);
    }

    public void InitThreadProc()
    {
      FSTrace.init("FSTRAGNT");
      FSTrace.Trace(FSTrace.SEVR_INFO, "TransportAgentFactory:InitThread");

      FCRC32.init();
      Support.ftrInit();
      Localization.init();
      FSAttInfoSupport.init();

      SYNETRADaemon.init();
      SYNETRAStatistics.init();

      _initevent.Set();
    }

    public void CleanThreadProc()
    {
      FSTrace.Trace(FSTrace.SEVR_INFO, "TransportAgentFactory:CleanThread");
      _initevent.Reset();

      if (SYNETRADaemon.g_stopEvent != null)
      {
        SYNETRADaemon.g_stopEvent.Set();
      }

      int hr = BraveLixLibWrap.dfsm_Destroy();
      FSTrace.Trace(FSTrace.SEVR_INFO, "dfsm_Destroy() result : {0}", hr);

      SYNETRAStatistics.cleanup();
      SYNETRADaemon.cleanup();

      Support.ftrCleanup();

      FCRC32.cleanup();
      FSAttInfoSupport.cleanup();
      FSTrace.cleanup();
    }

    ManualResetEvent _initevent;
    Object _lock;
    Thread _thread;
  }
}
