using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    /// <summary>
    /// Class that represents the model of a sql job step.
    /// </summary>
    [DataContract]
    public class Step
    {
        /// <summary>
        /// The unique id of the step that is comprised of its instance id and id within that instance.
        /// </summary>
        [DataMember(Name = "id"), SpArguments(Name = "@step_id", Type = ArgumentType.sqlInt)]
        public int Id { get; set; }
        /// <summary>
        /// The name of the step.
        /// </summary>
        [DataMember(Name = "name"), SpArguments(Name = "@step_name", Type = ArgumentType.nVarChar)]
        public string Name { get; set; }

        /// <summary>
        /// Has no DataMember or SpArguments, so it is neither sent to clients nor passed as a
        /// stored procedure argument.
        /// </summary>
        public int JobId { get; set; }

        /// <summary>
        /// The subsystem that will be executed.
        /// </summary>
        [DataMember(Name = "subSystem"), SpArguments(Name = "@subsystem", Type = ArgumentType.nVarChar)]
        public string SubSystem { get; set; }

        /// <summary>
        /// Command to be execute, can be null.
        /// </summary>
        [DataMember(Name = "command"), SpArguments(Name = "@command", Type = ArgumentType.nVarChar)]
        public string Command { get; set; }

        /// <summary>
        /// Additional parameters.
        /// </summary>
        [DataMember(Name = "additionalParameters"), SpArguments(Name = "@additional_parameters", Type = ArgumentType.nVarChar)]
        public string AdditionalParameters { get; set; }

        /// <summary>
        /// command execute success code
        /// </summary>
        [DataMember(Name = "cmdExecSuccessCode"), SpArguments(Name = "@cmdexec_success_code", Type = ArgumentType.sqlInt)]
        public int CmdexecSuccessCode { get; set; }

        /// <summary>
        /// action on success
        /// </summary>
        [DataMember(Name = "onSuccessAction"), SpArguments(Name = "@on_success_")]
        public ActionConfiguration OnSuccessAction { get; set; }

        /// <summary>
        /// action on fail
        /// </summary>
        [DataMember(Name = "onFailAction"), SpArguments(Name = "@on_fail_")]
        public ActionConfiguration OnFailAction { get; set; }

        /// <summary>
        /// Not mapped to a stored procedure argument; it travels only in the JSON contract.
        /// </summary>
        [DataMember(Name = "server")]
        public ServerConfiguration Server { get; set; }

        /// <summary>
        /// indicator for if the step includes output
        /// </summary>
        [DataMember(Name = "flags"), SpArguments(Name = "@flags", Type = ArgumentType.sqlInt)]
        public int Flags { get; set; }

        /// <summary>
        /// sets the number of attempt to retry the step if it has failed
        /// </summary>
        [DataMember(Name = "retryAttempts"), SpArguments(Name = "@retry_attempts", Type = ArgumentType.sqlInt)]
        public int RetryAttempts { get; set; }

        /// <summary>
        /// sets the length of time between retry attempts
        /// </summary>
        [DataMember(Name = "retryInterval"), SpArguments(Name = "@retry_interval", Type = ArgumentType.sqlInt)]
        public int RetryInterval { get; set; }

        /// <summary>
        /// priority that the job will run
        /// </summary>
        [DataMember(Name = "osRunPriority"), SpArguments(Name = "@os_run_priority", Type = ArgumentType.sqlInt)]
        public Priority OsRunPriority { get; set; }

        /// <summary>
        /// the file the step output will save to
        /// </summary>        
        [DataMember(Name="outputFileName"), SpArguments( Name = "@output_file_name", Type = ArgumentType.nVarChar)]
        public string OutputFileName { get; set; }
        
        /// <summary>
        /// step details
        /// </summary>
        [DataMember(Name = "stepDetails")]
        public StepRunDetails StepDetails { get; set; }

        /// <summary>
        /// proxy name
        /// </summary>
        [DataMember(Name = "proxy"), SpArguments(Name = "@proxy_name", Type = ArgumentType.nVarChar)]
        public string ProxyName { get; set; }

        /// <summary>
        /// the step status
        /// </summary>
        [DataMember(Name = "status")]
        public EditStatus Status { get; set; }

        /// <summary>
        /// Instance Name that the step belongs to
        /// </summary>
        public string InstanceName { get; set; }


        public Step() { }


        /// <summary>
        /// Shallow copy; the action, server and details objects are shared with the source step.
        /// Status is not copied and resets to its default.
        /// </summary>
        public Step(Step step)
        {
            Id = step.Id;
            Name = step.Name;
            JobId = step.JobId;
            SubSystem = step.SubSystem;
            Command = step.Command;
            AdditionalParameters = step.AdditionalParameters;
            CmdexecSuccessCode = step.CmdexecSuccessCode;
            OnSuccessAction = step.OnSuccessAction;
            OnFailAction = step.OnFailAction;
            Server = step.Server;
            Flags = step.Flags;
            RetryAttempts = step.RetryAttempts;
            RetryInterval = step.RetryInterval;
            OsRunPriority = step.OsRunPriority;
            OutputFileName = step.OutputFileName;
            StepDetails = step.StepDetails;        
            ProxyName = step.ProxyName;
            InstanceName = step.InstanceName;
        }
    }
}
