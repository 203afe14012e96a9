using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using TaskTriggerType = Microsoft.Win32.TaskScheduler.TaskTriggerType;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Stub
{
   internal partial class TaskDAOStub : ITaskDAO
   {
      public PaginationWrapper<WindowsTask> GetPagedTasks(int offset, int limit, Sorter sorter)
      {
         return GetPagedTasks(offset, limit, sorter, null);
      }

      /// <summary>
      /// Filters run in list order, each narrowing the result of the previous one. Sorting and
      /// paging come after the count and summary, so totalCount and the summary reflect every
      /// filtered task, not just the returned page.
      /// </summary>
      public PaginationWrapper<WindowsTask> GetPagedTasks(int offset, int limit, Sorter sorter, IList<FilterProperty> filterBy)
      {
        PaginationWrapper<WindowsTask> page = null;

        IList<WindowsTask> taskList = StubDataSource.Instance.Tasks;
        if (taskList != null)
        {
          //Filter first
          if (filterBy != null)
          {
            // Maps each filter comparison type to its matcher. "equals" needs an exact key match,
            // while "like" accepts a key that is a substring of the property text.
            Dictionary<string, Func<object, IEnumerable<FilterTuple>, bool>> comparisonTypeMap = new Dictionary<string, Func<object, IEnumerable<FilterTuple>, bool>>()
            {
              {"equals", ListElementsAreEqualToTaskProperty},
              {"like", ListElementsContainsTaskProperty},
            };

            foreach (FilterProperty filter in filterBy)
            {
              // The filter list offers the task's status and name as "TaskStatus" and "TaskName"
              // (any case); they are rewritten to "Status" and "name" before filtering. This
              // mutates the caller's FilterProperty object.
              if (filter.Property.ToLower().Equals("taskstatus")) filter.Property = "Status";
              if (filter.Property.ToLower().Equals("taskname")) filter.Property = "name";
              taskList = StubUtils.Instance.FilterList(taskList, filter, comparisonTypeMap);
            }
          }
          int totalCount = taskList.Count;

          //Extract Summary from the filtered list so the summary contains only the remaining tasks
          StringHashMap<string> summary = new StringHashMap<string>();
          summary.Add("Task.Ready", taskList.Count(j => j.status == TaskStatus.Ready).ToString(CultureInfo.InvariantCulture));
          summary.Add("Task.Scheduled", taskList.Count(j => j.scheduled == true).ToString(CultureInfo.InvariantCulture));

          //Then do paging
          if (sorter != null)
          {
            taskList = SortHelper.Instance.SortList(taskList, sorter);
          }

          // A negative offset or limit turns paging off and returns the whole filtered, sorted
          // list. A limit of 0 returns an empty page while totalCount still holds the full
          // filtered count.
          if (offset >= 0 && limit >= 0)
          {
            taskList = taskList.Skip(offset).Take(limit).ToList();
          }
          page = new PaginationWrapper<WindowsTask>(taskList, totalCount, summary);
      }
     return page;
      }
      public WindowsTask GetTaskByIdFull(int taskId)
      {
       // Single throws if no task, or more than one task, has this id.
       return StubDataSource.Instance.Tasks.Single(task => task.id == taskId);
      }
      public WindowsTask GetTaskFull(WindowsTask windowtask,string taskName, string serverName)
    {
      // Only windowtask.id is used for the lookup; taskName and serverName take no part in it.
      return StubDataSource.Instance.Tasks.Single(task => task.id == windowtask.id);

    }
    public PaginationWrapper<TaskScheduleItem> GetTaskScheduleForTimeFrame(DateTime startDateTime, DateTime endDateTime, int? offset, int? limit, Sorter sorter, IList<FilterProperty> filterBy)
      {
        // The runs of the time frame (both ends inclusive) as GetTaskSchedulesByRange gives them,
        // filtered. Unlike GetPagedTasks, no sorter is applied here, and offset or limit is
        // skipped when it is null. The count is taken before paging, so it is the full number of
        // matches for the time frame.
        IList<TaskScheduleItem> taskScheduleList = GetTaskSchedulesByRange(startDateTime, endDateTime, 0, 0, filterBy);
        int totalCount = taskScheduleList.Count;

        if (offset != null)
        {
          taskScheduleList = taskScheduleList.Skip(offset.Value).ToList();
        }
        if (limit != null)
        {
          taskScheduleList = taskScheduleList.Take(limit.Value).ToList();
        }
        return new PaginationWrapper<TaskScheduleItem>(taskScheduleList, totalCount);
      }

      public IList<FilterTuple> GetPropertySummary(string stringProperty)
      {
        if (string.IsNullOrEmpty(stringProperty))
        {
          throw new DAOException(Messages.FilterInvalidProperty);
        }

        // The first character is upper-cased so that a name such as "status" resolves to the
        // property "Status". An unknown name throws a DAOException.
        PropertyInfo property = typeof(WindowsTask).GetProperty(StringHelper.Instance.FirstCharToUpper(stringProperty));
        if (property == null)
        {
          throw new DAOException(Messages.FilterJobsInvalidProperty);
        }

        // An Instance-typed property lists every instance as (Id, Name). Any other property lists
        // each distinct non-null task value, using its ToString for both key and label.
        return property.PropertyType == typeof(Instance) ? StubDataSource.Instance.Instances.Select(i => new FilterTuple(i.Id.ToString(CultureInfo.InvariantCulture), i.Name)).ToList() : StubDataSource.Instance.Tasks.Where(j => property.GetValue(j, null) != null).GroupBy(j => property.GetValue(j, null)).Select(g => new FilterTuple(g.Key.ToString(), g.Key.ToString())).ToList();
      }

      public TaskSummary GetTaskSummary()
      {
        try
        {
          TaskSummary summary = new TaskSummary()
          {
            // A last result other than 0 is a failed run; a task not run yet has none.
            Failed = StubDataSource.Instance.Tasks.Count(task => !string.IsNullOrWhiteSpace(task.lastRunOutcome) && task.lastRunOutcome.Trim() != "0"),
            DisabledTask = StubDataSource.Instance.Tasks.Count(task => !task.enabled),
            Running = StubDataSource.Instance.Tasks.Count(task => task.status == TaskStatus.Running),
            Scheduled = StubDataSource.Instance.Tasks.Count(task => task.scheduled),
            Total = StubDataSource.Instance.Tasks.Count
          };
          return summary;
        }
        catch (Exception e)
        {
          throw new DAOException(Messages.DatabaseReadError, e);
        }
      }

      public PaginationWrapper<WindowsTask> GetHistoryTaskPage(int offset, int limit, Sorter sorter)
      {
        return GetHistoryTaskPage(offset, limit, sorter, null);
      }

    public IList<TaskScheduleSummary> GetTaskScheduleSummary(DateTime start, DateTime end, IList<FilterProperty> filterBy)
      {
        // One summary of the runs in the range, counted by the status of their task.
        IList<TaskScheduleItem> runs = GetTaskSchedulesByRange(start, end, 0, 0, filterBy);
        return new List<TaskScheduleSummary>
        {
          new TaskScheduleSummary
          {
            Scheduled = runs.Count,
            Running = runs.Count(r => r.Status == TaskStatus.Running),
            Completed = runs.Count(r => r.Status == TaskStatus.RanToCompletion),
            Canceled = runs.Count(r => r.Status == TaskStatus.Canceled),
            Failed = runs.Count(r => r.Status == TaskStatus.Faulted)
          }
        };
      }

      /// <summary>
      /// The runs from start to end, in time order, each with its task's name, server and instance:
      /// before now the task history's, with the status its level gives (as TaskDAO reads
      /// p_GetPastTaskSchedules); from now the runs of the enabled triggers of the enabled stored
      /// tasks, with their task's status. Limit and slot are not used.
      /// </summary>
      public IList<TaskScheduleItem> GetTaskSchedulesByRange(DateTime start, DateTime end, int limit, int slot, IList<FilterProperty> filterBy)
      {
        DateTime now = DateTime.Now;
        IList<TaskScheduleItem> runs = (from history in StubDataSource.Instance.TaskHistories
                                        where history.DateTime >= start && history.DateTime <= end && history.DateTime < now
                                        join task in StubDataSource.Instance.Tasks on history.TaskId equals task.id
                                        select new TaskScheduleItem { StartTime = history.DateTime, TaskName = task.name, ServerName = task.serverName, InstanceName = task.instanceName,
                                          Status = history.TaskLevel == "Error" ? TaskStatus.Faulted : history.TaskLevel == "Information" || history.TaskLevel == "Warning" ? TaskStatus.RanToCompletion : TaskStatus.Ready })
                                       .Concat(from task in StubDataSource.Instance.Tasks
                                        from trigger in task.triggers ?? new List<TaskTriggers>()
                                        where task.enabled && trigger.enabled && trigger.taskStartDateTime.HasValue
                                        from run in RunTimes(trigger, start > now ? start : now, end)
                                        select new TaskScheduleItem { StartTime = run, TaskName = task.name, ServerName = task.serverName, Status = task.status, InstanceName = task.instanceName })
                                       .OrderBy(run => run.StartTime).ToList();
        return FilterRuns(runs, filterBy);
      }

      /// <summary>
      /// Filters narrow the runs one after another; the schedule filters offer the run's status as
      /// "ScheduleStatus" (any case), which is the run's "Status"; the caller's filters are left as given.
      /// </summary>
      private static IList<TaskScheduleItem> FilterRuns(IList<TaskScheduleItem> runs, IList<FilterProperty> filterBy)
      {
        foreach (FilterProperty filter in filterBy ?? new List<FilterProperty>())
        {
          string property = string.Equals(filter.Property, "ScheduleStatus", StringComparison.OrdinalIgnoreCase) ? "Status" : filter.Property;
          runs = StubUtils.Instance.FilterList(runs, new FilterProperty(property, filter.FilterOperator) { Values = filter.Values });
        }
        return runs;
      }

      /// <summary>
      /// At the start's time of day, as the Task Scheduler runs them: a one-time trigger on its
      /// start day; a daily one every so many days from it; a weekly one on its days of every so
      /// many weeks (Sunday to Saturday) from the start's week; a monthly one on its days of its
      /// months; a monthly day-of-week one on its days of its weeks of its months; none after the
      /// trigger's expiry (the end TaskDAO gives the trigger). Other triggers (at logon, on an
      /// event...) have no run times.
      /// </summary>
      private static IEnumerable<DateTime> RunTimes(TaskTriggers trigger, DateTime start, DateTime end)
      {
        DateTime first = trigger.taskStartDateTime.Value;
        // The days of the week are the flags, or the OR of the listed days when there are none.
        int days = trigger.taskDaysOfWeek != 0 ? (int)trigger.taskDaysOfWeek : trigger.taskDaysOfWeeks?.Aggregate(0, (all, day) => all | (int)day) ?? 0;
        Func<DateTime, bool> onDay = run => (days & (1 << (int)run.DayOfWeek)) != 0;
        Func<DateTime, bool> inMonth = run => ((int)trigger.taskRecurMonths & (1 << (run.Month - 1))) != 0;
        Func<DateTime, bool> runs;
        switch (trigger.triggerType)
        {
          case TaskTriggerType.Time: runs = run => run == first; break;
          case TaskTriggerType.Daily: runs = run => (run - first).Days % Math.Max(1, trigger.taskRecurDays) == 0; break;
          case TaskTriggerType.Weekly: runs = run => onDay(run) && ((run - first).Days + (int)first.DayOfWeek) / 7 % Math.Max(1, trigger.taskRecurWeeks) == 0; break;
          case TaskTriggerType.Monthly: runs = run => inMonth(run) && trigger.taskDaysOfMonth != null && trigger.taskDaysOfMonth.Contains(run.Day); break;
          // The week of the month is the first to fourth seven days, or the last seven days.
          case TaskTriggerType.MonthlyDOW: runs = run => inMonth(run) && onDay(run) && ((int)trigger.taskMonthOnWeek & (1 << ((run.Day - 1) / 7) | (run.AddDays(7).Month != run.Month ? 0x10 : 0))) != 0; break;
          default: yield break;
        }
        // No expiry, or MinValue, is none (as TaskDAO.SetEndBoundary).
        if (trigger.taskExpireDateTime > DateTime.MinValue && trigger.taskExpireDateTime < end) end = trigger.taskExpireDateTime.Value;
        for (DateTime run = first.AddDays(Math.Max(0, (start - first).Days)); run <= end; run = run.AddDays(1))
        {
          if (run >= start && runs(run)) yield return run;
        }
      }

      /// <summary>
      /// One schedule for each trigger of each stored task.
      /// </summary>
      public ICollection<TaskSchedule> GetTasksSchedules()
      {
        return StubDataSource.Instance.Tasks.SelectMany(task => (task.triggers ?? new List<TaskTriggers>()).Select(trigger => new TaskSchedule { TaskId = task.id, TriggerId = trigger.id })).ToList();
      }

      /// <summary>
      /// The history filters and summaries know these three fields, by the names the real
      /// procedures take, whatever their case.
      /// </summary>
      private static readonly Dictionary<string, Func<WindowsTask, object>> HistoryFields = new Dictionary<string, Func<WindowsTask, object>>(StringComparer.OrdinalIgnoreCase)
      {
        {"taskstatus", t => t.status},
        {"servername", t => t.serverName},
        {"taskname", t => t.name},
      };

      /// <summary>
      /// One row per task history entry, carrying its task's fields; lastRun is the entry's time.
      /// </summary>
      private IList<WindowsTask> GetTaskHistoryRows()
      {
        return StubDataSource.Instance.TaskHistories.Join(StubDataSource.Instance.Tasks, h => h.TaskId, t => t.id, (h, t) => new WindowsTask
        {
          id = t.id,
          historyid = h.Id,
          name = t.name,
          status = t.status,
          serverName = t.serverName,
          nextRun = t.nextRun,
          lastRun = h.DateTime,
          lastRunOutcome = t.lastRunOutcome,
          level = h.TaskLevel
        }).ToList();
      }

      /// <summary>
      /// Filters narrow the rows one after another; the page is the rows from offset up to
      /// offset + limit, and the total is the number of filtered rows.
      /// </summary>
      public PaginationWrapper<WindowsTask> GetHistoryTaskPage(int offset, int limit, Sorter sorter, IList<FilterProperty> filterBy)
      {
        IList<WindowsTask> rows = GetTaskHistoryRows();
        if (filterBy != null)
        {
          foreach (FilterProperty filter in filterBy)
          {
            Func<WindowsTask, object> field;
            if (HistoryFields.TryGetValue(filter.Property, out field))
            {
              Func<object, IEnumerable<FilterTuple>, bool> matches = filter.FilterOperator == FilterOperator.Like ? (Func<object, IEnumerable<FilterTuple>, bool>)ListElementsContainsTaskProperty : ListElementsAreEqualToTaskProperty;
              rows = rows.Where(t => matches(field(t), filter.Values)).ToList();
            }
          }
        }
        if (sorter != null)
        {
          rows = SortHelper.Instance.SortList(rows, sorter);
        }
        return new PaginationWrapper<WindowsTask>(rows.Skip(offset).Take(limit).ToList(), rows.Count);
      }

      public IList<FilterTuple> GetHistoryPropertySummary(string stringProperty)
      {
        Func<WindowsTask, object> field;
        if (string.IsNullOrEmpty(stringProperty))
        {
          throw new DAOException(Messages.FilterInvalidProperty);
        }
        if (!HistoryFields.TryGetValue(stringProperty, out field))
        {
          throw new DAOException(Messages.FilterJobsInvalidProperty);
        }
        return ToFilterTuples(GetTaskHistoryRows().Select(field));
      }

      /// <summary>
      /// Values of a TaskScheduleItem property over the tasks' schedule items.
      /// </summary>
      public IList<FilterTuple> GetSchedulePropertySummary(string property)
      {
        if (string.IsNullOrEmpty(property))
        {
          throw new DAOException(Messages.FilterInvalidProperty);
        }
        string name = StringHelper.Instance.FirstCharToUpper(property);
        // TaskScheduleItem's own Status hides the inherited one, so its own properties come first.
        PropertyInfo info = typeof(TaskScheduleItem).GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly) ?? typeof(TaskScheduleItem).GetProperty(name);
        if (info == null)
        {
          throw new DAOException(Messages.FilterJobsInvalidProperty);
        }
        return ToFilterTuples(StubDataSource.Instance.Tasks.Select(t => info.GetValue(new TaskScheduleItem { ServerName = t.serverName, TaskName = t.name, Status = t.status, InstanceName = t.instanceName }, null)));
      }

      /// <summary>
      /// One tuple per distinct non-null value; an enum's key is its number, as the filters
      /// compare it.
      /// </summary>
      private IList<FilterTuple> ToFilterTuples(IEnumerable<object> values)
      {
        return values.Where(v => v != null).Distinct().Select(v => new FilterTuple(v is Enum ? Convert.ToInt32(v).ToString(CultureInfo.InvariantCulture) : v.ToString(), v.ToString())).ToList();
      }

      public IList<TaskHistoryRecord> GetTaskHistoryById(int taskHistoryId)
      {
        return StubDataSource.Instance.TaskHistories.Where(h => h.Id == taskHistoryId).Select(h => new TaskHistoryRecord
        {
          taskHistoryId = h.Id,
          taskId = h.TaskId,
          serverName = StubDataSource.Instance.Tasks.Where(t => t.id == h.TaskId).Select(t => t.serverName).FirstOrDefault(),
          taskEventId = h.EventId,
          taskCategory = h.TaskCategory,
          taskLevel = h.TaskLevel,
          taskOperationalCode = h.OperationalCode,
          Run = h.DateTime
        }).ToList();
      }

      /// <summary>
      /// Registers the task on a task-monitored instance: a task with the same name and path on the
      /// server is replaced (and may not be there when creating), any other is added with a new id.
      /// </summary>
      public void CreateTask(WindowsTask remoteTask)
      {
        Instance instance = StubDataSource.Instance.Instances.FirstOrDefault(i => i.Name == remoteTask.instanceName);
        if (instance == null || !instance.MonitoredTask)
        {
          throw new DAOException($@"Tasks are not monitored on {remoteTask.instanceName}");
        }
        IList<WindowsTask> tasks = StubDataSource.Instance.Tasks;
        WindowsTask old = tasks.FirstOrDefault(t => t.serverName == remoteTask.serverName && string.Equals(t.name, remoteTask.name, StringComparison.OrdinalIgnoreCase) && string.Equals(t.path, remoteTask.path, StringComparison.OrdinalIgnoreCase));
        if (old != null && remoteTask.createOrUpdate == TaskCreateOrUpdate.Create)
        {
          throw new DAOException("Error: A task with this name already exists.");
        }
        remoteTask.instanceId = instance.Id;
        if (old != null)
        {
          remoteTask.id = old.id;
          tasks[tasks.IndexOf(old)] = remoteTask;
        }
        else
        {
          remoteTask.id = tasks.Select(t => t.id).DefaultIfEmpty(0).Max() + 1;
          tasks.Add(remoteTask);
        }
      }

      /// <summary>
      /// Only acts when the action has an "execute" entry; "true" runs the task, anything else
      /// stops it.
      /// </summary>
      public void StartStopTask(int taskId, TaskAction taskAction)
      {
        if (taskAction.Action.ContainsKey("execute"))
        {
          FindTask(taskId).status = taskAction.Action["execute"] == "true" ? TaskStatus.Running : TaskStatus.Ready;
        }
      }

      /// <summary>
      /// Only acts when the action has an "enable" entry; "true" enables the task, anything else
      /// disables it. A disabled task is Disabled, and becomes Ready when enabled again.
      /// </summary>
      public void EnableDisableTask(int taskId, TaskAction taskAction)
      {
        if (taskAction.Action.ContainsKey("enable"))
        {
          WindowsTask task = FindTask(taskId);
          task.enabled = taskAction.Action["enable"] == "true";
          task.status = !task.enabled ? TaskStatus.Disabled : task.status == TaskStatus.Disabled ? TaskStatus.Ready : task.status;
        }
      }

      public void DeleteTask(int taskId)
      {
        StubDataSource.Instance.Tasks.Remove(FindTask(taskId));
      }

      private WindowsTask FindTask(int taskId)
      {
        try
        {
          return StubDataSource.Instance.Tasks.Single(task => task.id == taskId);
        }
        catch (InvalidOperationException exception)
        {
          throw new DAOException(Messages.DatabaseReadError, exception);
        }
      }

      public void BulkStart(IList<WindowsTask> taskList)
      {
        ExecuteTaskAction(StartStopTask, taskList, "execute", "true");
      }

      public void BulkStop(IList<WindowsTask> taskList)
      {
        ExecuteTaskAction(StartStopTask, taskList, "execute", "false");
      }

      public void BulkEnable(IList<WindowsTask> taskList)
      {
        ExecuteTaskAction(EnableDisableTask, taskList, "enable", "true");
      }

      public void BulkDisable(IList<WindowsTask> taskList)
      {
        ExecuteTaskAction(EnableDisableTask, taskList, "enable", "false");
      }

      /// <summary>
      /// Tasks are handled in list order; the first failing task stops the rest.
      /// </summary>
      private void ExecuteTaskAction(Action<int, TaskAction> action, IList<WindowsTask> taskList, string key, string value)
      {
        foreach (WindowsTask task in taskList)
        {
          action(task.id, new TaskAction { Action = new Dictionary<string, string> { { key, value } } });
        }
      }

      /// <summary>
      /// Removes every stored task whose id is in the list; ids not stored are passed over.
      /// </summary>
      public void BulkDelete(IList<WindowsTask> taskList)
      {
        foreach (WindowsTask task in StubDataSource.Instance.Tasks.Where(t => taskList.Any(d => d.id == t.id)).ToList())
        {
          StubDataSource.Instance.Tasks.Remove(task);
        }
      }

      public IList<WindowsTask> BulkRefresh(IList<int> taskIdList)
      {
        return StubDataSource.Instance.Tasks.Where(t => taskIdList.Contains(t.id)).ToList();
      }

      /// <summary>
      /// Every computer has the same event logs, sorted by name; computerName is not used.
      /// </summary>
      public IList<string> GetEventLogs(string computerName)
      {
        return StubDataSource.Instance.EventProviders.Keys.OrderBy(l => l).ToList();
      }

      /// <summary>
      /// The providers of the named log, sorted; an unknown log fails as it would on the host.
      /// </summary>
      public IList<string> GetProvidersforEvents(string log, string computerName)
      {
        IList<string> providers;
        if (log == null || !StubDataSource.Instance.EventProviders.TryGetValue(log, out providers))
        {
          throw new DAOException(string.Format("The event log '{0}' does not exist on {1}.", log, computerName));
        }
        return providers.OrderBy(p => p).ToList();
      }

      /// <summary>
      /// The WMI account of the task's instance, or its own account when there is no WMI account;
      /// null for an unknown instance.
      /// </summary>
      public string GetCurrentAuthor(WindowsTask task)
      {
        Instance instance = StubDataSource.Instance.Instances.FirstOrDefault(i => i.Name == task.instanceName);
        if (instance == null)
        {
          return null;
        }
        return (instance.WmiCredentials != null ? instance.WmiCredentials.Login : null) ?? (instance.Credentials != null ? instance.Credentials.Login : null);
      }

      /// <summary>
      /// Enums are compared as their integer value and bools as 0 or 1, so filter keys must use
      /// those forms. For example, true matches key "1". A null value never matches.
      /// </summary>
      bool ListElementsAreEqualToTaskProperty(Object value, IEnumerable<FilterTuple> list)
      {
        if (value is Instance)
        {
          Instance instance = value as Instance;
          return list.Any(valuePair => valuePair.Key.Equals(instance.Id.ToString(CultureInfo.InvariantCulture)));
        }

        if (value != null && value.GetType().IsEnum)
        {
          return list.Any(valuePair => valuePair.Key.Equals(((int)value).ToString(CultureInfo.InvariantCulture)));
        }

        if (value is bool)
        {
          return list.Any(valuePair => valuePair.Key.Equals(Convert.ToInt32(value).ToString(CultureInfo.InvariantCulture)));
        }
        return value != null && list.Any(valuePair => valuePair.Key.Equals(value.ToString()));
      }

      /// <summary>
      /// Each key matches when it is a substring of the value's text form. For an enum, 12 matches
      /// key "1". An Instance is matched on its Name, not its Id.
      /// </summary>
      bool ListElementsContainsTaskProperty(object value, IEnumerable<FilterTuple> list)
      {
        if (value is Instance)
        {
          Instance instance = value as Instance;
          return list.Any(valuePair => instance.Name.Contains(valuePair.Key));
        }

        if (value != null && value.GetType().IsEnum)
        {
          return list.Any(valuePair => ((int)value).ToString(CultureInfo.InvariantCulture).Contains(valuePair.Key));
        }

        if (value is bool)
        {
          return list.Any(valuePair => Convert.ToInt32(value).ToString(CultureInfo.InvariantCulture).Contains(valuePair.Key));
        }
        return value != null && list.Any(valuePair => value.ToString().Contains(valuePair.Key));
      }
    }
}
