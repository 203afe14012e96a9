/*
 * Creates, names and starts threads in one call, returning the already running Thread to the
 * caller. Every overload checks the name and delegate first, then builds the name, marks the
 * thread as background where asked, and sets any priority, all before calling Start. The
 * background overloads produce threads that do not keep the process alive once all foreground
 * threads end. The foreground overloads leave IsBackground at its default of false. Names
 * beginning with @ get the creating thread's name as a prefix through BuildThreadName.
 */
using System;
using System.Threading;

namespace Melretro.SQLEnterpriseJobManager.Common.Helpers
{
	public static class ThreadHelper
	{
        #region ThreadHelper Overloads

        //used for basic parameterless ThreadStart threads

        public static Thread StartBackground(string threadName, ThreadStart start)
        {
            // Validation runs before the Thread is created, so a bad name or null delegate throws
            // without starting anything.
            ArgumentHelper.AssertNotNullOrEmpty(threadName, "threadName");
            ArgumentHelper.AssertNotNull(start, "start");
            Thread retThread = new Thread(start);
            // BuildThreadName runs on the calling thread, so an @ name is prefixed with the
            // caller's name, not the new thread's.
            retThread.Name = BuildThreadName(threadName);
            retThread.IsBackground = true;
            retThread.Start();
            return retThread;
        }

        public static Thread StartBackground(string threadName, ThreadPriority priority, ThreadStart start)
        {
            ArgumentHelper.AssertNotNullOrEmpty(threadName, "threadName");
            ArgumentHelper.AssertNotNull(start, "start");
            Thread retThread = new Thread(start);
            retThread.Name = BuildThreadName(threadName);
            retThread.IsBackground = true;
            // Priority is applied before Start, so the delegate runs at the requested priority
            // from its first instruction.
            retThread.Priority = priority;
            retThread.Start();
            return retThread;
        }
        #endregion

        #region ParameterizedThreadStart Overloads
        //these overloads Used for ParameterizedThreadStart threads

        public static Thread StartBackground(string threadName, ParameterizedThreadStart start, object parameter)
        {
            ArgumentHelper.AssertNotNullOrEmpty(threadName, "threadName");
            ArgumentHelper.AssertNotNull(start, "start");
            Thread retThread = new Thread(start);
            retThread.Name = BuildThreadName(threadName);
            retThread.IsBackground = true;
            // The parameter is handed to the ParameterizedThreadStart delegate as its single
            // object argument, and it is not checked for null.
            retThread.Start(parameter);
            return retThread;
        }

        public static Thread StartBackground(string threadName, ThreadPriority priority, ParameterizedThreadStart start, object parameter)
        {
            ArgumentHelper.AssertNotNullOrEmpty(threadName, "threadName");
            ArgumentHelper.AssertNotNull(start, "start");
            Thread retThread = new Thread(start);
            retThread.Name = BuildThreadName(threadName);
            retThread.IsBackground = true;
            retThread.Priority = priority;
            retThread.Start(parameter);
            return retThread;
        }
        #endregion

        #region Foreground Overloads

        /// <summary>
        /// Because IsBackground is not set, the returned thread keeps the process running until its
        /// delegate returns.
        /// </summary>
        public static Thread StartForeground(string threadName, ThreadStart start)
        {
            ArgumentHelper.AssertNotNullOrEmpty(threadName, "threadName");
            ArgumentHelper.AssertNotNull(start, "start");
            Thread retThread = new Thread(start);
            retThread.Name = BuildThreadName(threadName);
            retThread.Start();

            return retThread;
        }

        public static Thread StartForeground(string threadName, ParameterizedThreadStart start, object parameter)
        {
            ArgumentHelper.AssertNotNullOrEmpty(threadName, "threadName");
            ArgumentHelper.AssertNotNull(start, "start");
            Thread retThread = new Thread(start);
            retThread.Name = BuildThreadName(threadName);
            retThread.Start(parameter);

            return retThread;
        }

        public static Thread StartForeground(string threadName, ThreadPriority priority, ThreadStart start)
        {
            ArgumentHelper.AssertNotNullOrEmpty(threadName, "threadName");
            ArgumentHelper.AssertNotNull(start, "start");
            Thread retThread = new Thread(start);
            retThread.Name = BuildThreadName(threadName);
            retThread.Priority = priority;
            retThread.Start();

            return retThread;
        }
        public static Thread StartForeground(string threadName, ThreadPriority priority, ParameterizedThreadStart start, object parameter)
        {
            ArgumentHelper.AssertNotNullOrEmpty(threadName, "threadName");
            ArgumentHelper.AssertNotNull(start, "start");
            Thread retThread = new Thread(start);
            retThread.Name = BuildThreadName(threadName);
            retThread.Priority = priority;
            retThread.Start(parameter);

            return retThread;
        }
        #endregion

        /// <summary>
        /// Adds a parent component to the thread name so that TracerX can display the thread names.
        /// Used if threadName has a leading @ character.
        /// Example: @[DataProcessor1] Saving stats.
        /// </summary>
        public static string BuildThreadName(string threadName)
        {
            // A lone "@" is returned unchanged, as is any name that does not start with @.
            if (threadName.Length <= 1 || !threadName.StartsWith("@")) return threadName;

            string pattern = "{0}->{1}";
            // An unnamed calling thread contributes its managed thread id instead.
            string parentThread = Thread.CurrentThread.Name ?? Thread.CurrentThread.ManagedThreadId.ToString();
            // For example, "@Saver" started from a thread named "Main" becomes "Main->Saver", and
            // from an unnamed thread with id 7 it becomes "7->Saver".
            return String.Format(pattern, parentThread, threadName.Substring(1));
        }
	}
}
