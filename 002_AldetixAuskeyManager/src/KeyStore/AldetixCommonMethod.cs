/*
 * Wraps key-store operations so each runs under one shared policy: a delegate and its arguments go
 * to VMethod or Method, which optionally serialise the call on a caller-supplied lock object and
 * then sort failures into two kinds. Aldetix exceptions are optionally trace-logged and rethrown
 * unchanged. Any other exception is optionally trace-logged and replaced by an
 * UnknownKeyStoreException built from it. The flags and log are fixed at construction, so one
 * instance applies the same policy to every call it wraps.
 */
using System;
using System.Globalization;
using Aldetix.AuskeyManager.Exceptions;
using Aldetix.AuskeyManager.KeyStore.Exceptions;
using Common.Logging;

namespace Aldetix.AuskeyManager.KeyStore
{
    /// <summary>
    /// Runs key-store calls through one policy: optional locking on a shared object, optional trace
    /// logging, and translation of any non-Aldetix exception into UnknownKeyStoreException.
    /// </summary>
    internal class AldetixCommonMethod
    {
        /// <summary>
        /// Delegate shapes used by the wrappers list the result type first and then the argument
        /// types, so MethodDelegate&lt;string, int&gt; is a method taking an int and returning a
        /// string. Variance lets a delegate that returns a derived type, or accepts a base type, be
        /// used in place.
        /// </summary>
        public delegate TR MethodDelegate<out TR>();
        public delegate TR MethodDelegate<out TR, in T>(T arg);
        public delegate TR MethodDelegate<out TR, in T1, in T2>(T1 arg1, T2 arg2);
        public delegate R MethodDelegate<out R, in T1, in T2, in T3>(T1 arg1, T2 arg2, T3 arg3);
        public delegate TR MethodDelegate<out TR, in T1, in T2, in T3, in T4>(T1 arg1, T2 arg2, T3 arg3, T4 arg4);
        /// <summary>
        /// Void-returning shapes for the VMethod overloads, covering one and two arguments.
        /// </summary>
        public delegate void MethodVDelegate<in T1>(T1 arg1);
        public delegate void MethodVDelegate<in T1, in T2>(T1 arg1, T2 arg2);
        /// <summary>
        /// _locking decides whether calls are serialised on _syncRoot. The two log flags separately
        /// switch trace logging for Aldetix exceptions and for all other exceptions.
        /// </summary>
        private readonly bool _locking;
        private readonly ILog _log;
        private readonly bool _logOnAldetixException;
        private readonly bool _logOnException;
        /// <summary>
        /// The lock target belongs to the caller, so instances or other code sharing one object
        /// exclude one another's locked sections.
        /// </summary>
        private readonly object _syncRoot;

        /// <summary>
        /// No argument is checked here. With locking on, a null syncRoot makes the lock statement
        /// throw ArgumentNullException at call time, and the general catch then wraps it as
        /// UnknownKeyStoreException. The log is only used when a log flag is on and an exception
        /// occurs.
        /// </summary>
        public AldetixCommonMethod(ILog log, bool logOnAldetixException, bool logOnException, bool locking, object syncRoot)
        {
            _log = log;
            _logOnAldetixException = logOnAldetixException;
            _logOnException = logOnException;
            _locking = locking;
            _syncRoot = syncRoot;
        }

        /// <summary>
        /// Runs a two-argument void operation under the policy; the overloads below repeat this
        /// structure, differing only in arity and whether a value is returned.
        /// </summary>
        public void VMethod<T1, T2>(MethodVDelegate<T1, T2> method, T1 arg1, T2 arg2)
        {
            try
            {
                // Monitor locks are reentrant, so a wrapped method that calls back into another
                // wrapper sharing this syncRoot on the same thread does not deadlock. The lock is
                // released even when method throws.
                if (_locking)
                {
                    lock (_syncRoot)
                    {
                        method(arg1, arg2);
                    }
                }
                else
                {
                    method(arg1, arg2);
                }
            }
            catch (AldetixException e)
            {
                if (_logOnAldetixException)
                {
                    // The lambda form lets Common.Logging build the message only when trace level
                    // is enabled for _log.
                    _log.Trace(CultureInfo.CurrentCulture, m => m(e.Message));
                }
                // Rethrow keeps the original Aldetix exception type and stack trace, so callers
                // can still catch specific key-store errors.
                throw;
            }
            catch (Exception e)
            {
                // Only exceptions that are not AldetixException reach here, because the earlier
                // catch takes those.
                if (_logOnException)
                {
                    _log.Trace(CultureInfo.CurrentCulture, m => m(e.Message));
                }
                // The caught exception is passed as the second argument, so callers get a single
                // exception type for every non-Aldetix failure, whatever its source.
                throw new UnknownKeyStoreException(null, e);
            }
        }

        public void VMethod<T1>(MethodVDelegate<T1> method, T1 arg1)
        {
            try
            {
                if (_locking)
                {
                    lock (_syncRoot)
                    {
                        method(arg1);
                    }
                }
                else
                {
                    method(arg1);
                }
            }
            catch (AldetixException e)
            {
                if (_logOnAldetixException)
                {
                    _log.Trace(CultureInfo.CurrentCulture, m => m(e.Message));
                }
                throw;
            }
            catch (Exception e)
            {
                if (_logOnException)
                {
                    _log.Trace(CultureInfo.CurrentCulture, m => m(e.Message));
                }
                throw new UnknownKeyStoreException(null, e);
            }
        }

        /// <summary>
        /// When _locking is false the lock block is skipped and the unlocked return below runs
        /// instead, so method is invoked exactly once either way.
        /// </summary>
        public TR Method<TR, T1, T2, T3, T4>(MethodDelegate<TR, T1, T2, T3, T4> method, T1 arg1, T2 arg2, T3 arg3, T4 arg4)
        {
            try
            {
                if (_locking)
                {
                    lock (_syncRoot)
                    {
                        return method(arg1, arg2, arg3, arg4);
                    }
                }
                return method(arg1, arg2, arg3, arg4);
            }
            catch (AldetixException e)
            {
                if (_logOnAldetixException)
                {
                    _log.Trace(CultureInfo.CurrentCulture, m => m(e.Message));
                }
                throw;
            }
            catch (Exception e)
            {
                if (_logOnException)
                {
                    _log.Trace(CultureInfo.CurrentCulture, m => m(e.Message));
                }
                throw new UnknownKeyStoreException(null, e);
            }
        }

        public TR Method<TR, T1, T2, T3>(MethodDelegate<TR, T1, T2, T3> method, T1 arg1, T2 arg2, T3 arg3)
        {
            try
            {
                if (_locking)
                {
                    lock (_syncRoot)
                    {
                        return method(arg1, arg2, arg3);
                    }
                }
                return method(arg1, arg2, arg3);
            }
            catch (AldetixException e)
            {
                if (_logOnAldetixException)
                {
                    _log.Trace(CultureInfo.CurrentCulture, m => m(e.Message));
                }
                throw;
            }
            catch (Exception e)
            {
                if (_logOnException)
                {
                    _log.Trace(CultureInfo.CurrentCulture, m => m(e.Message));
                }
                throw new UnknownKeyStoreException(null, e);
            }
        }

        public TR Method<TR, T1, T2>(MethodDelegate<TR, T1, T2> method, T1 arg1, T2 arg2)
        {
            try
            {
                if (_locking)
                {
                    lock (_syncRoot)
                    {
                        return method(arg1, arg2);
                    }
                }
                return method(arg1, arg2);
            }
            catch (AldetixException e)
            {
                if (_logOnAldetixException)
                {
                    _log.Trace(CultureInfo.CurrentCulture, m => m(e.Message));
                }
                throw;
            }
            catch (Exception e)
            {
                if (_logOnException)
                {
                    _log.Trace(CultureInfo.CurrentCulture, m => m(e.Message));
                }
                throw new UnknownKeyStoreException(null, e);
            }
        }

        public TR Method<TR, T>(MethodDelegate<TR, T> method, T arg)
        {
            try
            {
                if (_locking)
                {
                    lock (_syncRoot)
                    {
                        return method(arg);
                    }
                }
                return method(arg);
            }
            catch (AldetixException e)
            {
                if (_logOnAldetixException)
                {
                    _log.Trace(CultureInfo.CurrentCulture, m => m(e.Message));
                }
                throw;
            }
            catch (Exception e)
            {
                if (_logOnException)
                {
                    _log.Trace(CultureInfo.CurrentCulture, m => m(e.Message));
                }
                throw new UnknownKeyStoreException(null, e);
            }
        }

        /// <summary>
        /// Zero-argument form, usable with a lambda that captures the values it needs, which also
        /// covers arities the other overloads lack.
        /// </summary>
        public TR Method<TR>(MethodDelegate<TR> method)
        {
            try
            {
                if (_locking)
                {
                    lock (_syncRoot)
                    {
                        return method();
                    }
                }
                return method();
            }
            catch (AldetixException e)
            {
                if (_logOnAldetixException)
                {
                    _log.Trace(CultureInfo.CurrentCulture, m => m(e.Message));
                }
                throw;
            }
            catch (Exception e)
            {
                if (_logOnException)
                {
                    _log.Trace(CultureInfo.CurrentCulture, m => m(e.Message));
                }
                throw new UnknownKeyStoreException(null, e);
            }
        }
    }
}
