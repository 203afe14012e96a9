/*
 * Base for collectors: Run resets and times a stopwatch around the subclass's RunInternal, counts
 * every run, and catches any exception into a lock-guarded list. IsDataValid is true only when at
 * least one run has happened and no exception has been recorded. Nothing here clears the list, so
 * after one recorded failure IsDataValid stays false for later runs. The instance name is fixed at
 * construction from the supplied state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading;
using Melretro.SQLEnterpriseJobManager.Common;
using TracerX;

namespace Melretro.SQLEnterpriseJobManager.Core.Services.Collectors
{
    internal abstract class BaseCollector : ICollector
    {
        /// <summary>
        /// Private, so subclasses must go through the state constructor.
        /// </summary>
        private BaseCollector() 
        {
        }

        /// <summary>
        /// InstanceName prefers ConnectionInfo.InstanceName, falls back to the open connection's
        /// data source, and stays empty when state is null or both members are null.
        /// </summary>
        protected BaseCollector(CollectorState state) : this()
        {
            this.State = state;
            this.InstanceName = string.Empty;

            if (state != null)
            {
                if (state.ConnectionInfo != null)
                {
                 InstanceName = state.ConnectionInfo.InstanceName;
                }
                else if (state.Connection != null)
                {
                    this.InstanceName = state.Connection.GetDataSource();
                }
            }
        }

        private string _className = null;
        private int _executionCount;
        /// <summary>
        /// Guards _exceptions, which stays null until the first AddException creates it.
        /// </summary>
        private object _lockExceptions = new object();
        private List<Exception> _exceptions;
        private Stopwatch _stopwatch = new Stopwatch();
        protected CollectorState State { get; private set; }
        public string InstanceName { get; private set; }
        protected abstract void RunInternal();
        private static Logger _logX = Logger.GetLogger("BaseCollector");

        /// <summary>
        /// False both when no list exists yet and when it is empty.
        /// </summary>
        public bool HasException
        {
            get
            {
                var lockTaken = false;
                bool retVal;
                try
                {
                    Monitor.Enter(_lockExceptions, ref lockTaken);
                    retVal = _exceptions != null && _exceptions.Count > 0;
                }
                finally
                {
                    if (lockTaken) Monitor.Exit(_lockExceptions);
                }

                return retVal;
            }
        }

        /// <summary>
        /// Read during a run, this gives the milliseconds since Run reset the stopwatch; after the
        /// run it gives that run's full duration.
        /// </summary>
        protected long LastExecutionDuration => _stopwatch.ElapsedMilliseconds > 0 ? _stopwatch.ElapsedMilliseconds : 0;

        public int ExecutionCount => _executionCount;
        /// <summary>
        /// Example: a collector whose first run threw has ExecutionCount 1 and HasException true,
        /// so this is false.
        /// </summary>
        public bool IsDataValid => ExecutionCount > 0 && !HasException;
        /// <summary>
        /// Runtime type name of the concrete subclass, computed once and cached.
        /// </summary>
        public string ClassName
        {
            get
            {
                if (_className == null)
                {
                    try
                    {
                        _className = GetType().Name;
                    }
                    catch
                    {
                    }
                }

                return _className;
            }
        }

        /// <summary>
        /// The exception is caught and recorded, not rethrown, so callers learn of failures only
        /// through HasException and GetExceptions. The count rises in finally, so failed runs count
        /// too.
        /// </summary>
        public void Run()
        {
            using (_logX.DebugCall($"{ClassName}({InstanceName}).Run"))
            {
                _stopwatch.Reset();
                _stopwatch.Start();
                try
                {
                    RunInternal();
                }
                catch (Exception e)
                {
                    ExceptionLogger.Log(_logX, $"{ClassName}.Run(object state) Exception ", e);
                    AddException(e);
                    _logX.InfoFormat("{0}.Run killed collector ({1})!", ClassName, e.Message);
                }
                finally
                {
                    _stopwatch.Stop();
                    ++_executionCount;
                    LogDebug($"Duration: {_stopwatch.Elapsed} ");
                }
            }
        }

        protected virtual void HandleError(string msg, Exception ex)
        {
            ExceptionLogger.Log(_logX, $"{ClassName}({InstanceName}) - {msg}", ex);
        }
        protected virtual void LogInfo(string msg)
        {
            _logX.InfoFormat("{0}({1}) - {2}", ClassName, InstanceName, msg);
        }
        protected virtual void LogDebug(string msg)
        {
            _logX.DebugFormat("{0}({1}) - {2}", ClassName, InstanceName, msg);
        }

        /// <summary>
        /// Add an execeptions that we want to save for information
        /// </summary>
        /// <param name="msg"></param>
        protected void AddException(string msg)
        {
            AddException(msg, null);
        }
        /// <summary>
        /// Add an execeptions that we want to save for information
        /// </summary>
        /// <param name="msg"></param>
        protected void AddException(string msg, Exception e)
        {
            try
            {
                throw new Exception(msg, e);
            }
            catch (Exception ex)
            {
                AddException(ex);
            }
        }

        /// <summary>
        /// Add an execeptions that we want to save for information
        /// </summary>
        /// <param name="ex"></param>
        protected void AddException(Exception ex)
        {
            var lockTaken = false;
            try
            {
                Monitor.Enter(_lockExceptions, ref lockTaken);
                if (_exceptions == null)
                {
                    _exceptions = new List<Exception>();
                }

                _exceptions.Add(ex);
            }
            finally
            {
                if (lockTaken) Monitor.Exit(_lockExceptions);
            }
        }

        /// <summary>
        /// Returns an Enumerable list of Exceptions or null if no exceptions were logged
        /// </summary>
        public IEnumerable<Exception> GetExceptions()
        {
            var lockTaken = false;
            IEnumerable<Exception> exceptions;
            try
            {
                Monitor.Enter(_lockExceptions, ref lockTaken);
                exceptions = _exceptions == null ? null : new ReadOnlyCollection<Exception>(_exceptions);
            }
            finally
            {
                if (lockTaken) Monitor.Exit(_lockExceptions);
            }
            return exceptions;
        }
    }
}
