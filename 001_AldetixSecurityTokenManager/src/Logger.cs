using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace Aldetix.SecurityTokenManager
{
	/// <summary>
	/// This class provides framework for logging, tracing and debugging
	/// </summary>
	public static class Logger
	{
		/// <summary>
		/// Property that indicates if logging of error messages are enabled or not
		/// </summary>
		public static bool TraceError
		{
			// Read from a field set once when the class is first used, so later changes to the
			// "SDK_logger" switch level are not picked up.
			get { return traceError; }
		}

		/// <summary>
		/// Property that indicates if logging of Information messages are enabled or not
		/// </summary>
		public static bool TraceInfo
		{
			get { return traceInfo; }
		}

		/// <summary>
		/// Property that indicates if logging of Verbose messages are enabled or not
		/// </summary>
		public static bool TraceVerbose
		{
			get { return traceVerbose; }
		}

		/// <summary>
		/// Property that indicates if logging of Warning messages are enabled or not
		/// </summary>
		public static bool TraceWarning
		{
			get { return traceWarning; }
		}

		/// <summary>
		/// Method to print a message to the output stream
		/// </summary>
		/// <param name="message">string : Message to be written to trace output</param>
		/// <param name="condition">boolean : predicate to determine if message should be logged or not</param>
		public static void Write(String message, bool condition)
		{
			// The condition is evaluated by the caller, so the message string is always built even
			// when the level is off.
			Trace.WriteLineIf(condition, message);
		}

		/// <summary>
		/// Method to print "Entering" along with calling method's name to output stream
		/// </summary>
		/// <param name="condition">boolean : predicate to determine if message should be logged or not</param>
		public static void Enter(bool condition)
		{
			// Frame 1 is the direct caller of this method; inlining or a wrapper method would
			// change which name is reported.
			var st = new StackTrace();
			// A stack trace is captured on every call, even when the condition is false, so this
			// costs time on hot paths.
			string methodName = st.GetFrame(1).GetMethod().Name;
			Trace.WriteLineIf(condition, "Entering: " + methodName);
		}

		/// <summary>
		/// Method to print "Exiting" along with calling method's name to the output stream 
		/// </summary>
		/// <param name="condition">boolean : predicate to determine if message should be logged or not</param>
		public static void Exit(bool condition)
		{
			// Same frame rule as Enter: frame 1 is the method that called Exit.
			var st = new StackTrace();
			string methodName = st.GetFrame(1).GetMethod().Name;
			Trace.WriteLineIf(condition, "Exiting: " + methodName);
		}

		/// <summary>
		/// An instance of <seealso cref="TraceSwitch"/>to be used by the class methods
		/// </summary>
		private static TraceSwitch logger = new TraceSwitch("SDK_logger", "SDK logging");

		/// <summary>
		/// <para>Static Trace boolean</para>
		/// <para>Used to write to Trace buffer that is subsequently used by listener for output</para>
		/// </summary>
		private static bool traceError = logger.TraceError;

		/// <summary>
		/// <para>Static Trace boolean</para>
		/// <para>Used to write to Trace buffer that is subsequently used by listener for output</para>
		/// </summary>
		private static bool traceInfo = logger.TraceInfo;

		/// <summary>
		/// <para>Static Trace boolean</para>
		/// <para>Used to write to Trace buffer that is subsequently used by listener for output</para>
		/// </summary>
		private static bool traceVerbose = logger.TraceVerbose;

		/// <summary>
		/// <para>Static Trace boolean</para>
		/// <para>Used to write to Trace buffer that is subsequently used by listener for output</para>
		/// </summary>
		private static bool traceWarning = logger.TraceWarning;
	}
}
