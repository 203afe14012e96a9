/*
 * Wraps a task data-access object with service-level checks, paging parsing and error translation.
 * The constructor fetches the DAO once, and every method then goes through it. Most read methods
 * follow one path: parse the string offset and limit with ConvertHelper, build a sorter with
 * SortHelper, call the DAO, and rethrow DAOException as ServiceException, often after logging it.
 * The filter-list methods seed fixed FilterProperty entries and let FilterService append more from
 * a DAO property summary. The day and week schedule methods cut time into windows and query the
 * DAO once per window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melretro.SQLEnterpriseJobManager.Common;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Core.DAO;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
using Melretro.SQLEnterpriseJobManager.Core.Facade;

namespace Melretro.SQLEnterpriseJobManager.Core.Services {

  public class TaskService {
    /// <summary>
    /// Shared static logger, used by the catch blocks that call ExceptionLogger before rethrowing.
    /// </summary>
    private static TracerX.Logger logger = TracerX.Logger.GetLogger(typeof(JobService));

    /// <summary>
    /// Assigned only in the constructor; every method below depends on it being set.
    /// </summary>
    private ITaskDAO taskDao;

    public TaskService(IDAOProvider daoProvider) {
      try {
        taskDao = daoProvider.GetTaskDAO();
      }
      catch (Exception e) {
        // Any failure from the provider is wrapped, so a service without a DAO is never handed
        // out.
        throw new ServiceException("Error to get DaoProvider", e);
      }
    }

    /// <summary>
    /// Finds a task using the id
    /// </summary>
    public WindowsTask GetTaskById(WindowsTask task) {
      // Escapes the caller's own object in place, before the id check runs, so the name and path
      // stay changed even when the check then throws; calling twice escapes twice.
      task.name = SqlServerHelper.EscapeQuotes(task.name);
      task.path = SqlServerHelper.EscapeQuotes(task.path);
      
      // Only negative ids are rejected here; zero passes through to the DAO.
      if (task.id < 0)
        throw new ArgumentException("Id must be positive");

      try {
        // Any exception is wrapped here without being logged, unlike the paged reads below.
        return taskDao.GetTaskFull(task, task.name, task.serverName);
      }
      catch (Exception e) {
        throw new ServiceException(Messages.DatabaseReadError, e);
      }
    }

    public PaginationWrapper<WindowsTask> GetFilteredTasks(string stringOffset, string stringLimit, string sortBy, IList<FilterProperty> filterBy) {
      int offset;
      int limit;

      try {
        // Passes 0 and 100 to the helper as the offset and limit defaults; a conversion failure is
        // logged and rethrown as ServiceException.
        offset = ConvertHelper.Instance.ConvertStringToPositiveInteger(stringOffset, 0);
        limit = ConvertHelper.Instance.ConvertStringToPositiveInteger(stringLimit, 100);
      }
      catch(Exception e) {
        ExceptionLogger.Log(logger, Messages.GetPageInvalidParameters, e);

        throw new ServiceException(Messages.GetPageInvalidParameters, e);
      }

      // Built outside the try, so an exception from the sorter propagates unwrapped.
      var sorter = SortHelper.Instance.GetSingleSorter(sortBy);

      try {
        // Only a null filterBy selects the unfiltered overload; an empty list still goes to the
        // filtered one.
        return filterBy == null ? taskDao.GetPagedTasks(offset, limit, sorter) : taskDao.GetPagedTasks(offset, limit, sorter, filterBy);
      }
      catch (DAOException ex) {
        ExceptionLogger.Log(logger, Messages.DatabaseReadError, ex);

        throw new ServiceException(Messages.DatabaseReadError, ex);
      }
    }

    public PaginationWrapper<WindowsTask> GetTasks(string stringOffset, string stringLimit, string sortBy) {
      return GetFilteredTasks(stringOffset, stringLimit, sortBy, null);
    }

    public PaginationWrapper<TaskScheduleItem> GetTaskForTimeFrame(
        DateTime startTime,
        DateTime endTime,
        string offset,
        string limit,
        string sortBy,
        IList<FilterProperty> filterBy = null) {
      // Equal start and end times are rejected as well.
      if (startTime >= endTime)
        throw new ArgumentException("StartDateTime must be less than endDateTime");
      
      // Nullable results go to the DAO as they are; these calls sit outside any try, so a
      // conversion error is not wrapped.
      int? intOffset = ConvertHelper.Instance.ConvertStringToOptionalPositiveInteger(offset);
      int? intLimit = ConvertHelper.Instance.ConvertStringToOptionalPositiveInteger(limit);

      try {
        var sorter = SortHelper.Instance.GetSingleSorter(sortBy);
        return taskDao.GetTaskScheduleForTimeFrame(startTime, endTime, intOffset, intLimit, sorter, filterBy);
      } catch (DAOException e) {
          throw new ServiceException(Messages.DatabaseReadError, e);
      }
    }

      public IList<FilterProperty> GetTaskFilters() {
      // Fixed filters, each built from a key, an optional second name and an operator.
      IList<FilterProperty> filterList = new List<FilterProperty> {
          new FilterProperty("TaskStatus", "status", FilterOperator.Equals),
          new FilterProperty("TaskName", "Name", FilterOperator.Like),
          new FilterProperty("Enabled", "enabled", FilterOperator.Equals),
          new FilterProperty("ServerName", FilterOperator.Like)
      };

      // FilterService appends further WindowsTask filters; the DAO's GetPropertySummary is passed
      // as a method group for it to call.
      ServiceFacade.Instance.FilterService.AddFiltersTo(typeof(WindowsTask), filterList, taskDao.GetPropertySummary);

      return filterList;
    }

    public TaskSummary GetTaskSummary() {
      try {
        var summary = taskDao.GetTaskSummary();
        return summary;
      }
      catch (DAOException ex) {
        ExceptionLogger.Log(logger, Messages.DatabaseReadError, ex);
        throw new ServiceException(Messages.DatabaseReadError, ex);
      }
    }

    public PaginationWrapper<WindowsTask> GetTaskhistory(String offset, String limit, String sortProperty, IList<FilterProperty> filterBy) {
      int intOffset;
      int intLimit;

      try {
        intOffset = ConvertHelper.Instance.ConvertStringToPositiveInteger(offset, 0);
        intLimit = ConvertHelper.Instance.ConvertStringToPositiveInteger(limit, 100);
      }
      catch (Exception e) {
        ExceptionLogger.Log(logger, Messages.GetPageInvalidParameters, e);

        throw new ServiceException(Messages.GetPageInvalidParameters, e);
      }

      var sorter = SortHelper.Instance.GetSingleSorter(sortProperty);

      try {
        return filterBy == null ? taskDao.GetHistoryTaskPage(intOffset, intLimit, sorter) : taskDao.GetHistoryTaskPage(intOffset, intLimit, sorter, filterBy);
      }
      catch (DAOException ex) {
        ExceptionLogger.Log(logger, Messages.DatabaseReadError, ex);

        throw new ServiceException(Messages.DatabaseReadError, ex);
      }
    }

    public IList<FilterProperty> GetTaskHistoryFilterProperties() {
      IList<FilterProperty> filterList = new List<FilterProperty>{
          new FilterProperty("TaskStatus", "status", FilterOperator.Equals),
          new FilterProperty("TaskName", FilterOperator.Like),
          new FilterProperty("ServerName", FilterOperator.Like)
        };

        ServiceFacade.Instance.FilterService.AddFiltersTo(typeof(WindowsTask), filterList, taskDao.GetPropertySummary);

        return filterList;
      }

    public IList<FilterProperty> GetTaskScheduleFilters() {
      IList<FilterProperty> filterList = new List<FilterProperty> {
          new FilterProperty("ScheduleStatus", "Status", FilterOperator.Equals),
          new FilterProperty("ServerName", FilterOperator.Like),
          new FilterProperty("TaskName", FilterOperator.Like),
          new FilterProperty("RunDuration", FilterOperator.Range)
      };

      // Uses the schedule-specific summary and TaskScheduleItem instead of the task ones.
      ServiceFacade.Instance.FilterService.AddFiltersTo(typeof(TaskScheduleItem), filterList, taskDao.GetSchedulePropertySummary);

      return filterList;
    }

    public IList<TaskScheduleSummary> GetTaskScheduleSummary(DateTime start, DateTime end) {
      return GetFilteredTaskScheduleSummary(start, end, null);
    }

    public IList<TaskScheduleSummary> GetFilteredTaskScheduleSummary(DateTime start, DateTime end, IList<FilterProperty> filterBy) {
      try {
        return taskDao.GetTaskScheduleSummary(start, end, filterBy);
      } catch (DAOException e) {
        ExceptionLogger.Log(logger, "Failure while retrieving schedules from db.", e);
        // Reuses the DAO message instead of the generic read-error text.
        throw new ServiceException(e.Message, e);
      }
    }

    public IList<TaskScheduleItem> GetTaskSchedulesByRange(DateTime start, DateTime end, int limit, int slot) {
      return GetFilteredTaskSchedulesByRange(start, end, limit, slot, null);
    }

    public IList<TaskScheduleItem> GetFilteredTaskSchedulesByRange(DateTime start, DateTime end, int limit, int slot, IList<FilterProperty> filterBy) {
      try {
        return taskDao.GetTaskSchedulesByRange(start, end, limit, slot, filterBy);
      } catch (DAOException e) {
        ExceptionLogger.Log(logger, "Failure while retrieving schedules from db.", e);
        throw new ServiceException(e.Message, e);
      }
    }

    public ICollection<PaginationWrapper<TaskScheduleItem>> GetTaskSchedulesForDay(DateTime date, string offset, string limit, int slot) {
      return GetFilteredTaskSchedulesForDay(date, offset, limit, slot, null);
    }

    public ICollection<ICollection<PaginationWrapper<TaskScheduleItem>>> GetTaskSchedulesForWeek(DateTime date, string offset, string limit, int slot) {
      return GetFilteredTaskSchedulesForWeek(date, offset, limit, slot, null);
    }

    public ICollection<PaginationWrapper<TaskScheduleItem>> GetFilteredTaskSchedulesForDay(DateTime date, string stringOffset, string stringLimit, int slot, IList<FilterProperty> filterBy) {
      int? offset = ConvertHelper.Instance.ConvertStringToOptionalPositiveInteger(stringOffset);
      int? limit = ConvertHelper.Instance.ConvertStringToOptionalPositiveInteger(stringLimit);
      DateTime windowStart = date;
      DateTime dtEnd;
      // With a date at midnight this is 23:59:59 on the same day; the loop below stops before it.
      DateTime dateupTo = date.AddSeconds(86399);

      // Clamps slot to 1..6, e.g. 0 becomes 1 and 9 becomes 6.
      if (slot < 1) { slot = 1; } else if (slot > 6) { slot = 6;}

      // Capacity 24*slot matches the number of windows, e.g. slot 4 gives 96.
      var unitPerDay = new List<PaginationWrapper<TaskScheduleItem>>(24 * slot);

      // Window length in minutes: slot 1, 2, 3, 4, 5, 6 gives 60, 30, 20, 15, 12, 10.
      int timeSlot = 60 / slot;

      while (windowStart < dateupTo) {
        // End is inclusive and one second short of the next start, e.g. 15-minute windows run
        // 00:00:00–00:14:59, so no schedule falls in two windows.
        dtEnd = windowStart.AddSeconds(timeSlot*60-1);
        // Offset and limit apply separately inside each window, no sorter is given, and DAO
        // exceptions are not wrapped here.
        var schedulesInWindow = taskDao.GetTaskScheduleForTimeFrame(windowStart, dtEnd, offset, limit, null, filterBy);

        // Empty windows are dropped, so a list position does not map to a time of day.
        if (schedulesInWindow.TotalCount > 0) {
          unitPerDay.Add(schedulesInWindow);
        }
        
        windowStart = windowStart.AddMinutes(timeSlot);
      }
      return unitPerDay;
    }

    public ICollection<ICollection<PaginationWrapper<TaskScheduleItem>>> GetFilteredTaskSchedulesForWeek(DateTime date, string offset, string limit, int slot, IList<FilterProperty> filterBy) {
        DateTime startDay = date;
        // The end is one second before the same time seven days later, so the loop below runs
        // exactly seven times.
        DateTime endDay = startDay.AddDays(7).AddSeconds(-1);

        var unitPerWeek = new List<ICollection<PaginationWrapper<TaskScheduleItem>>>(7);

        for (; startDay < endDay; startDay = startDay.AddDays(1)) {
            ICollection<PaginationWrapper<TaskScheduleItem>> tasksPerDay = GetFilteredTaskSchedulesForDay(startDay, offset, limit, slot, filterBy);
            // Days with no schedules are omitted, so the result can hold fewer than seven entries.
            if (tasksPerDay.Count > 0) { unitPerWeek.Add(tasksPerDay); }
        }
        return unitPerWeek;
    }

    public ICollection<TaskSchedule> GetTaskSchedules() {
      try {
        return taskDao.GetTasksSchedules();
      } catch (DAOException ex) {
        ExceptionLogger.Log(logger, Messages.DatabaseReadError, ex);
        throw new ServiceException(Messages.DatabaseReadError, ex);
      }
    }

    public IList<TaskHistoryRecord> GetTaskHistoryById(string taskHistoryId) {
      // Falls back to id 1 through the helper's default argument.
      int id = ConvertHelper.Instance.ConvertStringToPositiveInteger(taskHistoryId, 1);
      try {
        return taskDao.GetTaskHistoryById(id);
      }
      catch (DAOException ex) {
        ExceptionLogger.Log(logger, Messages.DatabaseReadError, ex);
        // Reuses the DAO message for the service exception.
        throw new ServiceException(ex.Message, ex);
      }
    }

    public void BulkStart(IList<WindowsTask> taskList) {
      // The bulk operations call the DAO directly, with no logging or exception translation.
      taskDao.BulkStart(taskList);
    }

    public void BulkStop(IList<WindowsTask> taskList) {
      taskDao.BulkStop(taskList);
    }

    public void BulkEnable(IList<WindowsTask> taskList) {
      taskDao.BulkEnable(taskList);
    }

    public void BulkDisable(IList<WindowsTask> taskList) {
      taskDao.BulkDisable(taskList);
    }

    public void BulkDelete(IList<WindowsTask> taskList) {
      taskDao.BulkDelete(taskList);
    }

    public IList<WindowsTask> BulkRefresh(IList<WindowsTask> taskList) {
      // Only the ids are sent; the DAO returns fresh task objects for them, and a null list fails
      // in Select before the DAO is reached.
      List<int> taskIdList = taskList.Select(task => task.id).ToList();
      return taskDao.BulkRefresh(taskIdList);
    }

    public IList<string> GetEventLogs(string computerName) {
        try {
            return taskDao.GetEventLogs(computerName);
        } catch (DAOException e) {
            // Translated without logging, keeping the DAO message.
            throw new ServiceException(e.Message, e);
        }
    }


    public IList<string> GetProvidersforEvents(string log, string computerName) {
        try {
            return taskDao.GetProvidersforEvents(log, computerName);
        } catch (DAOException e) {
            throw new ServiceException(e.Message, e);
        }

    }


    public string GetCurrentAuthor(WindowsTask task) {
        try {
            // Returns whatever author string the DAO reports for the given task; only DAOException
            // is translated.
            return taskDao.GetCurrentAuthor(task);
        } catch (DAOException e) {
            throw new ServiceException(e.Message, e);
        }
    }
  }
}
