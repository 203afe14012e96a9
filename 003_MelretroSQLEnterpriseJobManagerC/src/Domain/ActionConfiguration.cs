using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
   /// <summary>
   /// This class holds data for configuring a step action
   /// </summary>
   [DataContract]
   public class ActionConfiguration
   {
      /// <summary>
      /// Gets or sets the type of action for this step
      /// </summary>
      [DataMember(Name = "action")]
      [SpArguments(Name = "action", Type = ArgumentType.sqlInt)]
      public StepAction Action { get; set; }

      /// <summary>
      /// Gets or sets the ID of the step to which the action is being configured.
      /// </summary>
      [SpArguments(Name = "step_id", Type = ArgumentType.sqlInt)]
      [DataMember(Name = "stepId")]
      public int StepId { get; set; }
   }
}
