/*
 * Checks that notification requests are grouped by alert rule id, and that a request's message
 * text changes with whether an instance name is set. One test feeds three requests for two rules
 * into a consolidator, dequeues the groups and checks the rule 1 group, then checks that a second
 * dequeue is empty. The other test builds one request and reads its body message before and after
 * setting InstanceName.
 */
using System.Linq;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Services.Notifications;
using Xunit;

namespace Melretro.SQLEnterpriseJobManager.Tests.Core
{
    /// <summary>
    /// Alert notifications are consolidated into one e-mail per alert rule before they are sent.
    /// </summary>
    public class NotificationTests
    {
        /// <summary>
        /// The rule name is built from the id, so rule 3 is named "rule 3"; the expected message
        /// text in the second test relies on that.
        /// </summary>
        private static AlertNotificationRequest Request(int ruleId, Severity severity, string affected)
        {
            return new AlertNotificationRequest { AlertRuleId = ruleId, AlertRuleName = "rule " + ruleId, AlertRuleSeverity = severity, AffectedObjectName = affected };
        }

        [Fact]
        public void ConsolidatorGroupsRequestsByRuleAndStartsOverAfterDequeue()
        {
            var consolidator = new NotificationConsolidator();
            consolidator.AddNotificationRequest(Request(1, Severity.Critical, "job a"));
            consolidator.AddNotificationRequest(Request(2, Severity.Warning, "job b"));
            consolidator.AddNotificationRequest(Request(1, Severity.Informational, "job c"));

            // Dequeueing hands back the groups gathered so far and empties the consolidator, which
            // the last assertion checks.
            var groups = consolidator.DequeueConsolidatedData();

            // The ids are sorted before comparing, so the check does not depend on the order the
            // groups come back in.
            Assert.Equal(new[] { 1, 2 }, groups.Select(g => g.AlertRuleId).OrderBy(id => id));
            AlertRuleData first = groups.Single(g => g.AlertRuleId == 1);
            // Rule 1 received Critical first and Informational later, and the group reports
            // Critical.
            Assert.Equal(Severity.Critical, first.AlertSeverity);
            // Both affected names of rule 1 are kept in the order they were added, with job b's
            // request left in the rule 2 group.
            Assert.Equal(new[] { "job a", "job c" }, first.GetRequests().Select(r => r.AffectedObjectName));
            Assert.Empty(consolidator.DequeueConsolidatedData());
        }

        [Fact]
        public void NotificationTextNamesTheInstanceOnlyWhenKnown()
        {
            AlertNotificationRequest request = Request(3, Severity.Warning, "nightly");
            request.Type = AlertType.Job;
            // With no InstanceName set, the text leaves out the "from Instance" part.
            Assert.Equal("Job [nightly] has been affected by Alert Rule [rule 3] with [Warning] severity.", request.BodyMessage);

            request.InstanceName = "SQL1";
            Assert.Equal("Job [nightly] from Instance [SQL1] has been affected by Alert Rule [rule 3] with [Warning] severity.", request.BodyMessage);
        }
    }
}
