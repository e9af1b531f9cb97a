/*
 * Writes paired entry and exit trace lines through a Common.Logging logger, indenting nested calls
 * on each thread. A subclass constructor calls WriteEntry, which logs a '+' line and deepens the
 * thread's indent. Disposing the tracer restores the indent and logs the matching '-' line, so a
 * using block brackets the traced work. Nothing is written when the trace level is off.
 */
using System;
using System.Globalization;
using Common.Logging;

namespace Aldetix.AuskeyManager.Shared
{
    internal abstract class Tracer : IDisposable
    {
        private static readonly ILog _log = LogManager.GetCurrentClassLogger();

        private const string _IndentBaseText = "";
        private const string _EntryPrefix = "+";
        private const string _ExitPrefix = "-";
        private const int _IndentFactor = 3;

        /// <summary>
        /// This flag is shared by all threads and false by default, so IndentLevel stays 0 until
        /// indenting is turned on; the depth itself is kept per thread.
        /// </summary>
        private static bool _IndentEnabled;
        [ThreadStatic] private static int _Indent;

        private string _Text;
        private string _InText;
        private string _OutText;
        private string _EntryText;

        public static ILog Logger
        {
            get { return _log; }
        }

        public static bool IsActive
        {
            get { return _log.IsTraceEnabled; }
        }

        public static bool IsIndentEnabled
        {
            get { return _IndentEnabled; }
            set { _IndentEnabled = value; }
        }

        public static int IndentLevel
        {
            get { return !IsIndentEnabled ? 0 : _Indent; }
        }

        public static int IndentFactor
        {
            get { return _IndentFactor; }
        }

        public static string IndentText
        {
            // Three spaces per level, so at depth 2 this is six spaces.
            get { return _IndentBaseText.PadRight(IndentLevel* _IndentFactor); }
        }

        public Tracer(string text, string inText, string outText)
        {
            // With tracing off the text fields stay null, and WriteEntry and WriteExit return
            // early.
            if (!IsActive)
            {
                return;
            }

            _Text = text ?? String.Empty;

            _InText = inText ?? String.Empty;

            _OutText = outText ?? String.Empty;
        }

        public Tracer(string text) : this(text, String.Empty, String.Empty)
        {
        }

        public Tracer() : this(String.Empty, String.Empty, String.Empty)
        {
        }

        private bool disposed;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                // The finalizer runs on its own thread, where the exit line and the thread-static
                // depth do not belong, so only an explicit Dispose writes it.
                if (!IsActive || !disposing)
                {
                    return;
                }

                // disposed is set only after an exit line is written, so a tracer disposed while
                // tracing is off can still write one on a later Dispose.
                WriteExit();
                disposed = true;
            }
        }

        virtual public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~Tracer()
        {
            Dispose(false);
        }

        protected void WriteEntry(string text)
        {
            _EntryText = text;

            if (!IsActive)
            {
                return;
            }

            // With entry text "Void X.Run()", text "load" and inText " in", this logs "+Void
            // X.Run(). load in". The indent is raised only after the line and lowered before the
            // exit line, so the two lines align.
            Write(String.Format(
                CultureInfo.CurrentCulture,
                "{0}{1}{2}{3}{4}",
                _EntryPrefix,
                _EntryText,
                String.IsNullOrEmpty(_EntryText) ? String.Empty : ". ",
                _Text,
                _InText));

            _Indent++;
        }

        protected void WriteExit()
        {
            if (!IsActive)
            {
                return;
            }

            _Indent--;

            Write(String.Format(
                CultureInfo.CurrentCulture,
                "{0}{1}{2}{3}{4}",
                _ExitPrefix,
                _EntryText,
                String.IsNullOrEmpty(_EntryText) ? String.Empty : ". ",
                _Text,
                _OutText));
        }

        public static void Write(string text)
        {
            if (!IsActive)
            {
                return;
            }

            _log.Trace(IndentText + text);
        }
    }
}
