/*
 * Holds the result of a step's most recent run for the JSON contract: when it ran, its retry
 * count, its duration and its outcome. No member maps to stored-procedure parameters.
 */
using System;
using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    [DataContract]
    public class StepRunDetails
    {
        [DataMember(Name = "lastRun")]
        public DateTime LastRun { get; set; }

        [DataMember(Name = "lastRunRetries")]
        public int LastRunRetries { get; set; }

        [DataMember(Name = "lastRunDuration")]
        public int LastRunDuration { get; set; }

        [DataMember(Name = "lastRunOutcome")]
        public RunOutcome LastRunOutcome { get; set; }

    }
}
