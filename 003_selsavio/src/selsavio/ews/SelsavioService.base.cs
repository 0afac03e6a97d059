using System;
using System.Security;
using System.Threading;
using System.Security.Principal;
using System.ServiceProcess;
using JalviBex.AntiVirus.Utils;

namespace selsavio.ews
{
	public class SelsavioServiceBase : ServiceBase
	{
		protected Thread m_thread = null;
		protected ManualResetEvent m_shutdownEvent = null;

		public SelsavioServiceBase() {}

		protected override void OnStart(string[] args)
		{
			base.OnStart(args); // run OnStart action

			StartProcessing(args);
		}

		// start service and run specified code as standalone process
		public void StartProcessing(string[] args)
		{
			// Create Shutdown Handler signal
			m_shutdownEvent = new ManualResetEvent(false);

			// Start the actual work of the windows service in a thread
			m_thread = new Thread(new ParameterizedThreadStart(ServiceMain));
			m_thread.Start(args);
		}

		protected override void OnStop()
		{
			StopProcessing();
			base.OnStop();	// run OnStop action
		}

		public void StopProcessing()
		{
			StopSignal();
			m_thread.Join(10000);
		}

		public void StopSignal()
		{
			m_shutdownEvent.Set();
		}

		// Service main entry
		protected void ServiceMain(Object args)
		{
			Execute((string[])args, m_shutdownEvent);
			m_shutdownEvent.Set();
		}

		// overridden by derived classes to do the actual work
		protected virtual int Execute(string[] args, ManualResetEvent stopEvent)
		{
			return -1;
		}

		// allow shutdown event to be accessed from derived class 
		public ManualResetEvent ShutdownEvent { get {return m_shutdownEvent;} }
	}
}
