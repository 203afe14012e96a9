using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;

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
              // Callers may send "taskstatus" in any case; it is rewritten to "Status" before
              // filtering. This mutates the caller's FilterProperty object.
              if (filter.Property.ToLower().Equals("taskstatus")) filter.Property = "Status";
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
        IList<TaskScheduleItem> taskScheduleList = new List<TaskScheduleItem>();

        // Both ends of the time frame are inclusive. Unlike GetPagedTasks, no sorter is applied
        // here, and offset or limit is skipped when it is null.
        IList<TaskHistory> taskHistoryList = StubDataSource.Instance.TaskHistories.Where(taskHistory => taskHistory.DateTime >= startDateTime && taskHistory.DateTime <= endDateTime).ToList();

        if (filterBy != null)
        {
          foreach (FilterProperty filter in filterBy)
          {
            taskHistoryList = StubUtils.Instance.FilterList(taskHistoryList, filter);
          }
        }
        // The count is taken after filtering and before paging, so it is the full number of
        // matches for the time frame.
        int totalCount = taskHistoryList.Count;

        if (offset != null)
        {
          taskHistoryList = taskHistoryList.Skip(offset.Value).ToList();
        }
        if (limit != null)
        {
          taskHistoryList = taskHistoryList.Take(limit.Value).ToList();
        }
        foreach (TaskHistory taskHistory in taskHistoryList)
        {
          taskScheduleList.Add(new TaskScheduleItem()
          {
            StartTime = taskHistory.DateTime,
          });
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
            Failed = StubDataSource.Instance.Tasks.Count(task => task.lastRunOutcome == " "),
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
        IList<TaskScheduleSummary> taskScheduleSummary = new List<TaskScheduleSummary>(1);

        // Only the calendar date of start is compared; end and filterBy are not used.
        IList<WindowsTask> taskList = StubDataSource.Instance.Tasks.Where(task => task.lastRun.HasValue && task.lastRun.Value.Date == start.Date).ToList();

        int count = 0;
        foreach (WindowsTask task in taskList)
        {
          if (task.scheduled)
          {
            count++;
          }
        }
        taskScheduleSummary.Add(new TaskScheduleSummary());

        return taskScheduleSummary;
      }

      public IList<TaskScheduleItem> GetTaskSchedulesByRange(DateTime start, DateTime end, int limit, int slot, IList<FilterProperty> filterBy)
      {
        return (new List<TaskScheduleItem>());
      }

      public ICollection<TaskSchedule> GetTasksSchedules()
      {
        return (new System.Collections.ObjectModel.Collection<TaskSchedule>());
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
