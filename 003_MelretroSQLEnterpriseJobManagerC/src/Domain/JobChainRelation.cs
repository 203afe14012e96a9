/*
 * Holds one edge of a job chain graph: the predecessor and successor jobs and nodes it links, its
 * layout level and coordinates, the condition on the edge, and optional run details. Members
 * tagged with DataMember are serialized under the given names. The two Original*Id strings and
 * multiParentCheck have no tag, so they stay out of the contract. Three constructors fill
 * different subsets of fields, and every field a constructor skips keeps its type default. Check
 * which constructor built an instance before relying on fields such as JobChainId or RootJobId.
 */
using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
	[DataContract]
	public class JobChainRelation
	{
		[DataMember(Name = "jobChainId")]
		public int JobChainId
		{ get; set; }

		[DataMember(Name = "instanceId")]
		public int InstanceId
		{ get; set; }

		[DataMember(Name = "rootJobId")]
		public int RootJobId
		{ get; set; }

		[DataMember(Name = "jobId")]
		public int JobId
		{ get; set; }

		[DataMember(Name = "jobname")]
		public string JobName
		{ get; set; }

		[DataMember(Name = "predecessorJobId")]
		public int PredecessorJobId
		{ get; set; }

		[DataMember(Name = "successorJobId")]
		public int SuccessorJobId
		{ get; set; }

		[DataMember(Name = "isexecuted")]
		public bool IsExecuted
		{ get; set; }

		public string OriginalPredecessorJobId
		{ get; set; }

		public string OriginalSuccessorJobId
		{ get; set; }

		[DataMember(Name = "relationId")]
		public int RelationID
		{ get; set; }

		[DataMember(Name = "successorNodeId")]
		public int SuccessorNodeID
		{ get; set; }

		[DataMember(Name = "predecessorNodeId")]
		public int PredecessorNodeID
		{ get; set; }

		[DataMember(Name = "level")]
		public int Level
		{ get; set; }

		[DataMember(Name = "xCoordinate")]
		public int Xcoordinate
		{ get; set; }

		[DataMember(Name = "yCoordinate")]
		public int Ycoordinate
		{ get; set; }

		[DataMember(Name = "condition")]
		public JobChainRelationCondition Condition
		{ get; set; }

		/// <summary>
		/// The Name argument, not the property name, sets the serialized key, so renaming this
		/// property leaves the snake-case contract name unchanged.
		/// </summary>
		[DataMember(Name = "successor_Execution_Condition")]
		public int successor_Execution_Condition
		{ get; set; }

		[DataMember(Name = "jobRunDetails")]
		public JobRunDetails JobRunDetails
		{ get; set; }

		/// <summary>
		/// A public field without DataMember, so it is never serialized and is false on any new
		/// instance.
		/// </summary>
		public bool multiParentCheck = false;

		/// <summary>
		/// Fills the layout and run-detail fields. It leaves JobChainId, JobId, InstanceId,
		/// RootJobId, JobName and successor_Execution_Condition at their defaults.
		/// </summary>
		public JobChainRelation(int relationid, int successornodeid, int predecessornodeid, JobChainRelationCondition condition,
			int x_cordinate, int y_cordinate, int predecessorjobid, int successorjobid, int joblevel, JobRunDetails rundetails)
		{
			RelationID = relationid;
			SuccessorNodeID = successornodeid;
			PredecessorNodeID = predecessornodeid;
			Condition = condition;
			Xcoordinate = x_cordinate;
			Ycoordinate = y_cordinate;
			PredecessorJobId = predecessorjobid;
			SuccessorJobId = successorjobid;
			Level = joblevel;
			JobRunDetails = rundetails;
		}

		/// <summary>
		/// Sets the graph layout fields and the root job, but leaves JobChainId, JobId, InstanceId,
		/// JobName and JobRunDetails at their defaults.
		/// </summary>
		public JobChainRelation(int relationID, int successornodeid, int predecessornodeid, int predecessorjobid, int successorjobid, int rootJobID, int level,
			int x_coordinate, int y_coordinate, JobChainRelationCondition condition)
		{
			RelationID = relationID;
			SuccessorNodeID = successornodeid;
			PredecessorNodeID = predecessornodeid;
			PredecessorJobId = predecessorjobid;
			SuccessorJobId = successorjobid;
			RootJobId = rootJobID;
			Level = level;
			Xcoordinate = x_coordinate;
			Ycoordinate = y_coordinate;
			Condition = condition;
		}

		/// <summary>
		/// Leaves every field at its default so that property setters can fill it afterwards.
		/// </summary>
		public JobChainRelation()
		{
		}

		/// <summary>
		/// Fills the chain and identity fields and sets IsExecuted to false. It leaves RelationID,
		/// Condition, Xcoordinate and Ycoordinate at their defaults.
		/// </summary>
		public JobChainRelation(int jobchainId, int successor_execution_condition, int predecessorjobid, int successorjob_id, int jobchain_level,
			int job_id, int rootjob_id, int instance_id, string name, int successornode_id, int predecessornode_id, JobRunDetails jobRun)
		{
			JobChainId = jobchainId;
			successor_Execution_Condition = successor_execution_condition;
			JobId = job_id;
			RootJobId = rootjob_id;
			PredecessorJobId = predecessorjobid;
			SuccessorJobId = successorjob_id;
			Level = jobchain_level;
			JobRunDetails = jobRun;
			InstanceId = instance_id;
			IsExecuted = false;
			JobName = name;
			SuccessorNodeID = successornode_id;
			PredecessorNodeID = predecessornode_id;
		}
	}
}
