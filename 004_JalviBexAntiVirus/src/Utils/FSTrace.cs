/*
 * Static trace log, with all state held in process-wide static fields. Defining DEBUG keeps this
 * file's System.Diagnostics.Debug calls, which are conditional on that symbol. init reads the
 * module's Debug registry subkey under HKLM for a trace switch, a severity mask and a log path. It
 * then sends Debug output to a log file opened for append, or removes every listener. WriteLine
 * and the Trace overloads drop a message unless tracing is on and its severity shares a bit with
 * the mask. Kept messages are written with severity, thread id, time and tick count, and nothing
 * is written before init succeeds.
 */
#define DEBUG

using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Diagnostics;

namespace JalviBex.AntiVirus.Utils {
	public sealed class FSTrace
	{
		static internal string szProductKey = "";
		/// <summary>
		/// After init this holds the resolved log path. A later init that is forced, or finds no
		/// registry subkey, starts from this previous value.
		/// </summary>
		static internal string szDebugLogFile = "";

		/// <summary>
		/// A message is written only if its severity shares at least one bit with uiTraceSeverity.
		/// </summary>
		static internal uint SEVR_ERR  = 0x01;
		static internal uint SEVR_WARN = 0x02;
		static internal uint SEVR_INFO = 0x04;
		static internal uint SEVR_ALL  = SEVR_ERR | SEVR_WARN | SEVR_INFO;

		/// <summary>
		/// Stays false until init opens the log file, and every write path checks it first.
		/// </summary>
		public static bool bTraceEnabled = false;
		public static uint uiTraceSeverity = SEVR_ALL;

		public static void init( string moduleName )
		{
			FSTrace.init( moduleName, "Anti-Virus for Microsoft Exchange", false );
		}

		public static void init( string moduleName, string productName )
		{
			FSTrace.init( moduleName, productName, false );
		}

		/// <summary>
		/// With an empty module or product name, init only clears the listeners and leaves
		/// bTraceEnabled as it was. Forcing skips the registry, so the severity stays at all and
		/// the previous log path is reused.
		/// </summary>
		public static void init( string moduleName, string productName, bool bForciblyEnableDebugLogging )
		{
			if ( string.IsNullOrEmpty( moduleName ) || string.IsNullOrEmpty( productName ) )
			{
				clearDebugListeners();
				return;
			}

			string szPref = "[" + moduleName + "] ";
			uint   uiTrace = bForciblyEnableDebugLogging ? 1u : 0u;
			Microsoft.Win32.RegistryKey key = null;
			FSTrace.szProductKey = "SOFTWARE\\PrilaNix\\JalviBex\\" + productName;

			FSTrace.bTraceEnabled = false;
			FSTrace.uiTraceSeverity = FSTrace.SEVR_ALL;

			// A default listener goes in first, so the setup messages below reach debugger output
			// before any file is chosen.
			initDebugListeners();

			Debug.WriteLine( szPref + "Tracing.init()" );

			try
			{
				if ( uiTrace == 0u )
				{
					string path = FSTrace.szProductKey + "\\Debug\\" + moduleName;
					key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey( path, false );
					if ( key != null )
					{
						object obj = null;
						// Missing values fall back to 0, all severities and an empty path. A value
						// Convert.ToInt64 can't convert, or a DebugLogFile that isn't a string,
						// throws. The exception is logged, and the values read before it are kept.
						if ( ( obj = key.GetValue( "DebugOutput", 0 ) ) != null ) 
						{ 
							Debug.WriteLine( szPref + "'DebugOutput' is defined, ='" + obj.ToString() + "' (" + obj.GetType().ToString() + ")" );
							uiTrace = (uint)Convert.ToInt64(obj);
						}
						if ( ( obj = key.GetValue( "DebugSeverity", (int)FSTrace.SEVR_ALL ) ) != null ) 
						{ 
							Debug.WriteLine( szPref + "'DebugSeverity' is defined, ='" + obj.ToString() + "' (" + obj.GetType().ToString() + ")" );
							FSTrace.uiTraceSeverity = (uint)Convert.ToInt64(obj);
						}
						if ( ( obj = key.GetValue( "DebugLogFile", "" ) ) != null ) 
						{ 
							Debug.WriteLine( szPref + "'DebugLogFile' is defined, ='" + obj.ToString() + "' (" + obj.GetType().ToString() + ")" );
							FSTrace.szDebugLogFile = (string)obj;
						}
					}
				}
			}
			catch ( Exception e )
			{
				Debug.WriteLine( szPref + "RegException:" + e.Message );
			}
			finally
			{
				if ( key != null )
				{
					key.Close();
					key = null;
				}
			}

			string moduleFolder = System.Reflection.Assembly.GetExecutingAssembly().Location;
			// Cuts the assembly path after its last separator, leaving the folder with a trailing
			// separator.
			moduleFolder = moduleFolder.Remove( moduleFolder.LastIndexOf(Path.DirectorySeparatorChar) + 1 );
			string logfile;
			if ( ! string.IsNullOrEmpty( szDebugLogFile ) )
			{
				// A path that doesn't start with two backslashes and has no colon at index 1
				// counts as relative. Its leading backslashes are stripped and the rest is
				// appended to the module folder, so \logs\a.log becomes the folder plus
				// logs\a.log. With no path at all, the module name plus .log in that folder is
				// used.
				if ( ! szDebugLogFile.StartsWith( "\\\\" ) && szDebugLogFile.IndexOf(':') != 1 )
				{
					while ( szDebugLogFile.StartsWith("\\") )
					{
						szDebugLogFile = szDebugLogFile.Remove(0,1);
					}
					logfile = moduleFolder + szDebugLogFile;
				}
				else
				{
					logfile = szDebugLogFile;
				}
			}
			else
			{
				logfile = moduleFolder + moduleName + ".log";
			}
			szDebugLogFile = logfile;

			Debug.WriteLine( szPref + "uiTracing:" + uiTrace );
			Debug.WriteLine( szPref + "uiTraceSeverity:" + uiTraceSeverity );
			Debug.WriteLine( szPref + "OutputFile:" + logfile );

			if ( uiTrace != 0u )
			{
				FileStream fs = null;

				try
				{
					// The file is opened for append and stays readable by others while open. If
					// opening fails, tracing stays off.
					fs = new FileStream( logfile, FileMode.Append, FileAccess.Write, FileShare.Read );
				}
				catch ( Exception e )
				{
					Debug.WriteLine( szPref + "FileException:" + e.Message );
				}

				if ( fs != null )
				{
					Debug.WriteLine( szPref + "Debug output is switched to file..." );
					// The default listener is replaced, so output goes only to the file and is
					// flushed after every write.
					clearDebugListeners();
					Debug.AutoFlush = true;
					Debug.Listeners.Add( new TextWriterTraceListener( fs ) );
					bTraceEnabled = true;
				}
			}

			if ( bTraceEnabled )
			{
				WriteLine( "Debug output is initialized..." );
			}
			else
			{
				Debug.WriteLine( szPref + "Debug output is disabled..." );

				// With tracing off, Debug.Listeners is left empty, so Debug output from anywhere
				// in the process has no receiver.
				clearDebugListeners();
			}


		}

		/// <summary>
		/// bTraceEnabled keeps its value here, so later writes still format lines but no listener
		/// receives them.
		/// </summary>
		public static void cleanup()
		{
			Debug.Flush();
			Debug.Close();

			clearDebugListeners();
		}


		public static void WriteLine( string str )
		{
			WriteLine( SEVR_INFO, str );
		}


		/// <summary>
		/// Bits outside the three severities are masked off first, so severity 0 or 8 is never
		/// written. Null or empty text is dropped.
		/// </summary>
		public static void WriteLine( uint severity, string str )
		{
			severity &= SEVR_ALL;

			if ( !bTraceEnabled )
				return;

			if ( ( severity & uiTraceSeverity ) == 0 )
				return;

			if ( str == null )
				return;

			if ( str.Length <= 0 )
				return;

			try
			{
				// The builder is capped at 4096 chars, so a longer line throws and the catch below
				// drops it.
				StringBuilder logEvent = new StringBuilder( 0x200, 0x1000 );

				// The line holds severity in decimal, thread id and tick count in hex padded to 8,
				// and local time in the sortable format 's'.
				logEvent.AppendFormat( "{0,1:D} {1,8:X} {2:s} {3,8:X} : {4}", 
					severity, 
					Thread.CurrentThread.ManagedThreadId, 
					DateTime.Now,
					Environment.TickCount,
					str );

				Debug.WriteLine( logEvent.ToString() );
			}
			catch ( Exception )
			{
				// this means some sort of a crap in Trace()'s args
			}
		}


		public static void Trace(uint severity, string str)
		{
			WriteLine( severity, str );
		}

		/// <summary>
		/// Uses the same gate as WriteLine, checked before formatting so a disabled trace does no
		/// formatting. A format error, such as a placeholder without an argument, is written
		/// instead as an info-severity line, which the mask can also drop.
		/// </summary>
		public static void Trace(uint severity, string fmt, object o1)
		{
			severity &= SEVR_ALL;

			if ( !bTraceEnabled )
				return;

			if ( ( severity & uiTraceSeverity ) == 0 )
				return;

			if ( fmt == null )
				return;

			try
			{
				StringBuilder str = new StringBuilder();

				str.AppendFormat( fmt, o1 );

				WriteLine( severity, str.ToString() );
			}
			catch ( Exception e )
			{
				WriteLine( "Trace exception: " + e.Message );
			}
		}

		/// <summary>
		/// The overloads up to six arguments differ only in how many arguments they pass to
		/// AppendFormat.
		/// </summary>
		public static void Trace(uint severity, string fmt, object o1, object o2)
		{
			severity &= SEVR_ALL;

			if ( !bTraceEnabled )
				return;

			if ( ( severity & uiTraceSeverity ) == 0 )
				return;

			if ( fmt == null )
				return;

			try
			{
				StringBuilder str = new StringBuilder();

				str.AppendFormat( fmt, o1, o2 );

				WriteLine( severity, str.ToString() );
			}
			catch ( Exception e )
			{
				WriteLine( "Trace exception: " + e.Message );
			}
		}

		public static void Trace(uint severity, string fmt, object o1, object o2, object o3)
		{
			severity &= SEVR_ALL;

			if ( !bTraceEnabled )
				return;

			if ( ( severity & uiTraceSeverity ) == 0 )
				return;

			if ( fmt == null )
				return;

			try
			{
				StringBuilder str = new StringBuilder();

				str.AppendFormat( fmt, o1, o2, o3 );

				WriteLine( severity, str.ToString() );
			}
			catch ( Exception e )
			{
				WriteLine( "Trace exception: " + e.Message );
			}
		}

		public static void Trace(uint severity, string fmt, object o1, object o2, object o3, object o4)
		{
			severity &= SEVR_ALL;

			if ( !bTraceEnabled )
				return;

			if ( ( severity & uiTraceSeverity ) == 0 )
				return;

			if ( fmt == null )
				return;

			try
			{
				StringBuilder str = new StringBuilder();

				str.AppendFormat( fmt, o1, o2, o3, o4 );

				WriteLine( severity, str.ToString() );
			}
			catch ( Exception e )
			{
				WriteLine( "Trace exception: " + e.Message );
			}
		}

		public static void Trace(uint severity, string fmt, object o1, object o2, object o3, object o4, object o5)
		{
			severity &= SEVR_ALL;

			if ( !bTraceEnabled )
				return;

			if ( ( severity & uiTraceSeverity ) == 0 )
				return;

			if ( fmt == null )
				return;

			try
			{
				StringBuilder str = new StringBuilder();

				str.AppendFormat( fmt, o1, o2, o3, o4, o5 );

				WriteLine( severity, str.ToString() );
			}
			catch ( Exception e )
			{
				WriteLine( "Trace exception: " + e.Message );
			}
		}

		public static void Trace(uint severity, string fmt, object o1, object o2, object o3, object o4, object o5, object o6)
		{
			severity &= SEVR_ALL;

			if ( !bTraceEnabled )
				return;

			if ( ( severity & uiTraceSeverity ) == 0 )
				return;

			if ( fmt == null )
				return;

			try
			{
				StringBuilder str = new StringBuilder();

				str.AppendFormat( fmt, o1, o2, o3, o4, o5, o6 );

				WriteLine( severity, str.ToString() );
			}
			catch ( Exception e )
			{
				WriteLine( "Trace exception: " + e.Message );
			}
		}

		/// <summary>
		/// Flushes pending output, then closes and removes every listener, which also closes a file
		/// listener's stream.
		/// </summary>
		private static void clearDebugListeners()
		{
			Debug.Flush();

			foreach ( TraceListener listener in Debug.Listeners )
			{
				listener.Close();
			}

			Debug.Listeners.Clear();
		}

		/// <summary>
		/// Leaves exactly one DefaultTraceListener installed.
		/// </summary>
		private static void initDebugListeners()
		{
			clearDebugListeners();

			Debug.Listeners.Add( new DefaultTraceListener() );
		}


	}
}
