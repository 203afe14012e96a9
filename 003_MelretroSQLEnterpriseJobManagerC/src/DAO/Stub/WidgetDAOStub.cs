using System;
using System.Collections.Generic;
using System.Linq;
using Melretro.SQLEnterpriseJobManager.Core.Domain;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Stub
{
  /// <summary>
  /// Dashboard figures counted from the shared StubDataSource lists. An alert is active while it
  /// is not cleared, and it has the severity of its rule.
  /// </summary>
  internal class WidgetDAOStub : IWidgetDAO
  {
    public WidgetsAlertStatus GetAlertsCount()
    {
      List<Severity> severities = ActiveAlerts().Select(a => a.Value).ToList();
      return new WidgetsAlertStatus
      {
        totalalerts = severities.Count,
        totalcriticalalerts = severities.Count(s => s == Severity.Critical),
        totalwarningalerts = severities.Count(s => s == Severity.Warning),
        totalinformationalalerts = severities.Count(s => s == Severity.Informational),
        totalokalerts = severities.Count(s => s == Severity.OK)
      };
    }

    /// <summary>
    /// Up to limit jobs of managed instances whose last run failed, latest first, with the
    /// message of their latest failed run.
    /// </summary>
    public IList<WidgetsFailedJobs> GetFailedJobs(int limit)
    {
      return StubDataSource.Instance.Jobs.Where(j => j.JobRunDetails != null && j.JobRunDetails.LastRunOutcome == RunOutcome.Failed && StubDataSource.Instance.Instances.Any(i => i.Id == j.InstanceId && i.Managed))
        .OrderByDescending(j => j.JobRunDetails.LastRun).Take(limit)
        .Select(j => new WidgetsFailedJobs
        {
          instancename = j.Instance,
          jobname = j.Name,
          LastRun = j.JobRunDetails.LastRun,
          message = StubDataSource.Instance.JobHistories.Where(h => h.JobId == j.Id && h.StepId == 0 && h.RunStatus == RunOutcome.Failed)
            .OrderByDescending(h => h.Run).Select(h => h.Message).FirstOrDefault()
        }).ToList();
    }

    /// <summary>
    /// Monitored instances counted by the worst severity of their active alerts (OK when they
    /// have none); instances not monitored count as disabled.
    /// </summary>
    public WidgetsInstanceStatus GetInstanceStatus()
    {
      List<KeyValuePair<Alert, Severity>> alerts = ActiveAlerts().ToList();
      List<Severity?> worst = StubDataSource.Instance.Instances.Where(i => i.Managed)
        .Select(i => alerts.Where(a => BelongsTo(a.Key, i)).Select(a => (Severity?)a.Value).Max()).ToList();
      return new WidgetsInstanceStatus
      {
        totalMonitoredInstances = worst.Count,
        totalcriticalalerts = worst.Count(s => s == Severity.Critical),
        totalwarningalerts = worst.Count(s => s == Severity.Warning),
        totalinformationalalerts = worst.Count(s => s == Severity.Informational),
        totalokalerts = worst.Count(s => s == null || s == Severity.OK),
        totaldisabledalerts = StubDataSource.Instance.Instances.Count(i => !i.Managed)
      };
    }

    /// <summary>
    /// Up to lmt instances with active alerts, most alerts first.
    /// </summary>
    public IList<WidgetsTopInstanceByAlertCount> GetInstanceAlertCount(int lmt)
    {
      List<Alert> alerts = ActiveAlerts().Select(a => a.Key).ToList();
      return StubDataSource.Instance.Instances
        .Select(i => new WidgetsTopInstanceByAlertCount { instancename = i.Name, alertcount = alerts.Count(a => BelongsTo(a, i)) })
        .Where(i => i.alertcount > 0).OrderByDescending(i => i.alertcount).Take(lmt).ToList();
    }

    /// <summary>
    /// One entry: successful and failed job runs, and scheduled next runs, of today, this week
    /// (from Sunday) and this month.
    /// </summary>
    public IList<WidgetsScheduleOverview> GetScheduleOverview()
    {
      DateTime day = DateTime.Today;
      DateTime week = day.AddDays(-(int)day.DayOfWeek);
      DateTime month = new DateTime(day.Year, day.Month, 1);
      List<JobHistory> runs = StubDataSource.Instance.JobHistories.Where(h => h.StepId == 0).ToList();
      List<DateTime> nextRuns = StubDataSource.Instance.Jobs.Where(j => j.Schedules != null).SelectMany(j => j.Schedules)
        .Where(s => s.NextRun.HasValue).Select(s => s.NextRun.Value).ToList();
      Func<DateTime, DateTime, RunOutcome, int> ran = (start, end, outcome) => runs.Count(h => h.RunStatus == outcome && h.Run >= start && h.Run < end);
      Func<DateTime, DateTime, int> scheduled = (start, end) => nextRuns.Count(n => n >= start && n < end);
      return new List<WidgetsScheduleOverview>
      {
        new WidgetsScheduleOverview
        {
          successfulRunsDay = ran(day, day.AddDays(1), RunOutcome.Succeeded),
          failedRunsDay = ran(day, day.AddDays(1), RunOutcome.Failed),
          scheduledRunsDay = scheduled(day, day.AddDays(1)),
          successfulRunsWeek = ran(week, week.AddDays(7), RunOutcome.Succeeded),
          failedRunsWeek = ran(week, week.AddDays(7), RunOutcome.Failed),
          scheduledRunsWeek = scheduled(week, week.AddDays(7)),
          successfulRunsMonth = ran(month, month.AddMonths(1), RunOutcome.Succeeded),
          failedRunsMonth = ran(month, month.AddMonths(1), RunOutcome.Failed),
          scheduledRunsMonth = scheduled(month, month.AddMonths(1))
        }
      };
    }

    /// <summary>
    /// Every active alert with the severity of its rule.
    /// </summary>
    private IEnumerable<KeyValuePair<Alert, Severity>> ActiveAlerts()
    {
      return StubDataSource.Instance.AlertRules.SelectMany(r => r.Alerts.Where(a => !a.Cleared).Select(a => new KeyValuePair<Alert, Severity>(a, r.SeverityType)));
    }

    /// <summary>
    /// A job alert belongs to the instance of its job (its parent target); an instance alert to
    /// the instance it targets.
    /// </summary>
    private static bool BelongsTo(Alert alert, Instance instance)
    {
      return alert.TargetParentId.HasValue ? alert.TargetParentId == instance.Id : alert.TargetId == instance.Id;
    }
  }
}
