IF OBJECT_ID(N'dbo.p_GetJobChainProperty') IS NOT NULL DROP PROCEDURE dbo.p_GetJobChainProperty
GO
CREATE PROCEDURE dbo.p_GetJobChainProperty
    @Field_Name nvarchar(128)
AS
BEGIN
    SET NOCOUNT ON
    -- runduration gives the range of the durations as "min|max", the form p_GetJobChains filters on
    IF LOWER(@Field_Name) = N'runduration'
        SELECT CAST(MIN(ISNULL(last_run_duration, 0)) AS nvarchar(20)) + N'|' + CAST(MAX(ISNULL(last_run_duration, 0)) AS nvarchar(20)) AS id,
            CAST(MIN(ISNULL(last_run_duration, 0)) AS nvarchar(20)) + N'|' + CAST(MAX(ISNULL(last_run_duration, 0)) AS nvarchar(20)) AS value
        FROM dbo.job_chains HAVING COUNT(*) > 0
    ELSE
        SELECT DISTINCT v AS id, v AS value
        FROM (SELECT CASE LOWER(@Field_Name)
                WHEN N'name' THEN jc.jobchain_name
                WHEN N'jobchainname' THEN jc.jobchain_name
                WHEN N'description' THEN jc.description
                WHEN N'instance' THEN i.name
              END AS v
              FROM dbo.job_chains jc LEFT JOIN dbo.instance i ON i.instance_id = jc.instance_id) p
        WHERE v IS NOT NULL
END
GO
IF OBJECT_ID(N'dbo.p_GetJobChainByIdFull') IS NOT NULL DROP PROCEDURE dbo.p_GetJobChainByIdFull
GO
CREATE PROCEDURE dbo.p_GetJobChainByIdFull
    @JobChain_ID int
AS
BEGIN
    SET NOCOUNT ON
    SELECT jc.jobchain_id, jc.jobchain_name, jc.instance_id, jc.description, jc.rootjob_id, i.name AS instance_name, jc.status,
        jc.scheduled, jc.enabled, jc.next_run, jc.last_run, jc.last_run_duration, jc.last_run_outcome
    FROM dbo.job_chains jc LEFT JOIN dbo.instance i ON i.instance_id = jc.instance_id
    WHERE jc.jobchain_id = @JobChain_ID
END
GO
IF OBJECT_ID(N'dbo.p_GetJobChainsByIdFull') IS NOT NULL DROP PROCEDURE dbo.p_GetJobChainsByIdFull
GO
CREATE PROCEDURE dbo.p_GetJobChainsByIdFull
    @List_IDs nvarchar(max)
AS
BEGIN
    SET NOCOUNT ON
    SELECT jc.jobchain_id, jc.jobchain_name, jc.instance_id, jc.description, jc.rootjob_id, i.name AS instance_name, jc.status,
        jc.scheduled, jc.enabled, jc.next_run, jc.last_run, jc.last_run_duration, jc.last_run_outcome
    FROM dbo.job_chains jc LEFT JOIN dbo.instance i ON i.instance_id = jc.instance_id
    WHERE CHARINDEX(N',' + CAST(jc.jobchain_id AS nvarchar(12)) + N',', N',' + @List_IDs + N',') > 0
END
GO
IF OBJECT_ID(N'dbo.p_DeleteJobChainRelationship') IS NOT NULL DROP PROCEDURE dbo.p_DeleteJobChainRelationship
GO
CREATE PROCEDURE dbo.p_DeleteJobChainRelationship
    @List_IDs nvarchar(max) = NULL,
    @List_Names nvarchar(max) = NULL
AS
BEGIN
    SET NOCOUNT ON
    DELETE r FROM dbo.jobchain_relationship r INNER JOIN dbo.job_chains jc ON jc.jobchain_id = r.jobchain_id
    WHERE CHARINDEX(N',' + CAST(jc.jobchain_id AS nvarchar(12)) + N',', N',' + @List_IDs + N',') > 0
        OR CHARINDEX(N',' + jc.jobchain_name + N',', N',' + @List_Names + N',') > 0
    SELECT @@ROWCOUNT AS affected_rows
END
GO
IF OBJECT_ID(N'dbo.p_DeleteJobChain') IS NOT NULL DROP PROCEDURE dbo.p_DeleteJobChain
GO
CREATE PROCEDURE dbo.p_DeleteJobChain
    @List_IDs nvarchar(max) = NULL,
    @List_Names nvarchar(max) = NULL
AS
BEGIN
    SET NOCOUNT ON
    SELECT jc.jobchain_id INTO #chains FROM dbo.job_chains jc
    WHERE CHARINDEX(N',' + CAST(jc.jobchain_id AS nvarchar(12)) + N',', N',' + @List_IDs + N',') > 0
        OR CHARINDEX(N',' + jc.jobchain_name + N',', N',' + @List_Names + N',') > 0
    DELETE FROM dbo.alert WHERE jobchain_alert_id IN (SELECT ja.id FROM dbo.jobchain_alert ja INNER JOIN #chains c ON c.jobchain_id = ja.jobchain_id)
    DELETE FROM dbo.jobchain_alert WHERE jobchain_id IN (SELECT jobchain_id FROM #chains)
    DELETE FROM dbo.jobchain_node_history WHERE jobchain_id IN (SELECT jobchain_id FROM #chains)
    DELETE FROM dbo.jobchain_history WHERE jobchain_id IN (SELECT jobchain_id FROM #chains)
    DELETE FROM dbo.jobchain_relationship WHERE jobchain_id IN (SELECT jobchain_id FROM #chains)
    DELETE FROM dbo.job_chains WHERE jobchain_id IN (SELECT jobchain_id FROM #chains)
    SELECT @@ROWCOUNT AS affected_rows
END
GO
IF OBJECT_ID(N'dbo.p_GetJobChains') IS NOT NULL DROP PROCEDURE dbo.p_GetJobChains
GO
CREATE PROCEDURE dbo.p_GetJobChains
    @Sort_Field nvarchar(50) = NULL,
    @Sort_Direction int = NULL,
    @Filter_Status nvarchar(max) = NULL,
    @Filter_ChainName nvarchar(max) = NULL,
    @Filter_Enabled nvarchar(max) = NULL,
    @Filter_JobName nvarchar(max) = NULL,
    @Filter_InstanceName nvarchar(max) = NULL,
    @Filter_Duration nvarchar(max) = NULL,
    @Filter_Outcome nvarchar(max) = NULL
AS
BEGIN
    SET NOCOUNT ON
    -- every row: the caller cuts the page; a comma inside a value comes as NCHAR(9835), a duration as "min|max"
    DECLARE @sort nvarchar(50) = REPLACE(LOWER(@Sort_Field), N'jobchainrundetails.', N'')

    SELECT jc.jobchain_id, jc.jobchain_name, jc.instance_id, jc.description, jc.rootjob_id, i.name AS instance_name, jc.status,
        jc.scheduled, jc.enabled, jc.next_run, jc.last_run, jc.last_run_duration, jc.last_run_outcome, s.sort_key
    INTO #chains
    FROM dbo.job_chains jc
        LEFT JOIN dbo.instance i ON i.instance_id = jc.instance_id
        CROSS APPLY (SELECT CASE
            WHEN @sort IN (N'name', N'jobchainname') THEN CAST(jc.jobchain_name AS sql_variant)
            WHEN @sort IN (N'status', N'jobchainstatus') THEN jc.status
            WHEN @sort IN (N'enabled', N'jobchainenabled') THEN jc.enabled
            WHEN @sort = N'scheduled' THEN jc.scheduled
            WHEN @sort IN (N'instance', N'instancename') THEN i.name
            WHEN @sort = N'description' THEN jc.description
            WHEN @sort = N'nextrun' THEN jc.next_run
            WHEN @sort = N'lastrun' THEN jc.last_run
            WHEN @sort = N'runduration' THEN jc.last_run_duration
            WHEN @sort = N'lastrunoutcome' THEN jc.last_run_outcome
        END AS sort_key) s
    WHERE (@Filter_Status IS NULL OR CHARINDEX(N',' + CAST(jc.status AS nvarchar(10)) + N',', N',' + @Filter_Status + N',') > 0)
        AND (@Filter_Enabled IS NULL OR CHARINDEX(N',' + CAST(jc.enabled AS nvarchar(1)) + N',', N',' + @Filter_Enabled + N',') > 0)
        AND (@Filter_Outcome IS NULL OR CHARINDEX(N',' + CAST(jc.last_run_outcome AS nvarchar(10)) + N',', N',' + @Filter_Outcome + N',') > 0)
        AND (@Filter_Duration IS NULL OR ISNULL(jc.last_run_duration, 0)
            BETWEEN CAST(LEFT(@Filter_Duration, CHARINDEX(N'|', @Filter_Duration) - 1) AS bigint)
            AND CAST(SUBSTRING(@Filter_Duration, CHARINDEX(N'|', @Filter_Duration) + 1, 20) AS bigint))
        AND (@Filter_ChainName IS NULL OR EXISTS (SELECT 1 FROM dbo.f_SplitList(@Filter_ChainName) n
            WHERE jc.jobchain_name LIKE N'%' + REPLACE(n.item, NCHAR(9835), N',') + N'%'))
        AND (@Filter_InstanceName IS NULL OR EXISTS (SELECT 1 FROM dbo.f_SplitList(@Filter_InstanceName) n
            WHERE i.name LIKE N'%' + REPLACE(n.item, NCHAR(9835), N',') + N'%'))
        AND (@Filter_JobName IS NULL OR EXISTS (SELECT 1 FROM dbo.jobchain_relationship r
                INNER JOIN dbo.job j ON j.job_id = r.successorjob_id
                CROSS APPLY dbo.f_SplitList(@Filter_JobName) n
            WHERE r.jobchain_id = jc.jobchain_id AND j.name LIKE N'%' + REPLACE(n.item, NCHAR(9835), N',') + N'%'))

    SELECT jobchain_id, jobchain_name, instance_id, description, rootjob_id, instance_name, status, scheduled, enabled,
        next_run, last_run, last_run_duration, last_run_outcome
    FROM #chains
    ORDER BY CASE WHEN @Sort_Direction = 2 THEN sort_key END DESC, sort_key, jobchain_id

    SELECT COUNT(CASE WHEN last_run_outcome = 0 THEN 1 END) AS failed, COUNT(CASE WHEN status = 0 THEN 1 END) AS running,
        COUNT(CASE WHEN scheduled = 1 THEN 1 END) AS scheduled, COUNT(*) AS total
    FROM #chains
END
GO
IF OBJECT_ID(N'dbo.p_GetJobInstanceCountByChainId') IS NOT NULL DROP PROCEDURE dbo.p_GetJobInstanceCountByChainId
GO
CREATE PROCEDURE dbo.p_GetJobInstanceCountByChainId
    @Id int
AS
BEGIN
    SET NOCOUNT ON
    SELECT COUNT(DISTINCT r.successorjob_id) AS job_count FROM dbo.jobchain_relationship r WHERE r.jobchain_id = @Id
    SELECT COUNT(DISTINCT j.instance_id) AS instance_count
    FROM dbo.jobchain_relationship r INNER JOIN dbo.job j ON j.job_id = r.successorjob_id
    WHERE r.jobchain_id = @Id
END
GO
IF OBJECT_ID(N'dbo.p_GetJobChainSummary') IS NOT NULL DROP PROCEDURE dbo.p_GetJobChainSummary
GO
CREATE PROCEDURE dbo.p_GetJobChainSummary
AS
BEGIN
    SET NOCOUNT ON
    SELECT COUNT(CASE WHEN last_run_outcome = 0 THEN 1 END) AS failed, COUNT(*) AS total,
        COUNT(CASE WHEN enabled = 0 THEN 1 END) AS disabled_job_chain
    FROM dbo.job_chains
END
GO
IF OBJECT_ID(N'dbo.p_AddUpdateJobChain') IS NOT NULL DROP PROCEDURE dbo.p_AddUpdateJobChain
GO
CREATE PROCEDURE dbo.p_AddUpdateJobChain
    @JobChain_ID int = NULL,
    @Name nvarchar(256),
    @Description nvarchar(2000) = NULL,
    @RootJob_ID int,
    @Status int,
    @Enabled bit,
    @Scheduled bit,
    @Original_Job_ID uniqueidentifier = NULL,
    @Instance_ID int,
    @Next_Run datetime2 = NULL,
    @Last_Run datetime2 = NULL,
    @Last_Run_Duration bigint = NULL,
    @Last_Run_Outcome int = 2,
    @Start_Datetime datetime2 = NULL
AS
BEGIN
    SET NOCOUNT ON
    IF @JobChain_ID IS NULL
    BEGIN
        INSERT INTO dbo.job_chains (jobchain_name, description, rootjob_id, status, enabled, scheduled, original_job_id, instance_id,
            next_run, last_run, last_run_duration, last_run_outcome, start_datetime)
        VALUES (@Name, @Description, @RootJob_ID, @Status, @Enabled, @Scheduled, @Original_Job_ID, @Instance_ID,
            @Next_Run, @Last_Run, @Last_Run_Duration, @Last_Run_Outcome, @Start_Datetime)
        SELECT CAST(SCOPE_IDENTITY() AS int) AS jobchain_id
        RETURN
    END
    -- the run details are kept where the caller sends none
    UPDATE dbo.job_chains
    SET jobchain_name = @Name, description = @Description, rootjob_id = @RootJob_ID, status = @Status, enabled = @Enabled,
        scheduled = @Scheduled, original_job_id = @Original_Job_ID, instance_id = @Instance_ID,
        next_run = ISNULL(@Next_Run, next_run), start_datetime = ISNULL(@Start_Datetime, start_datetime)
    WHERE jobchain_id = @JobChain_ID
    SELECT @@ROWCOUNT AS affected_rows
END
GO
IF OBJECT_ID(N'dbo.p_add_jobchain') IS NOT NULL DROP PROCEDURE dbo.p_add_jobchain
GO
CREATE PROCEDURE dbo.p_add_jobchain
    @jobchain_name nvarchar(256)
AS
BEGIN
    SET NOCOUNT ON
    INSERT INTO dbo.job_chains (jobchain_name) VALUES (@jobchain_name)
    SELECT CAST(SCOPE_IDENTITY() AS int) AS jobchain_id
END
GO
IF OBJECT_ID(N'dbo.p_update_jobchain') IS NOT NULL DROP PROCEDURE dbo.p_update_jobchain
GO
CREATE PROCEDURE dbo.p_update_jobchain
    @jobchain_id int,
    @jobchain_name nvarchar(256) = NULL,
    @enabled bit = NULL,
    @job_id int = NULL,
    @job_name nvarchar(128) = NULL
AS
BEGIN
    SET NOCOUNT ON
    -- @job_id names the root job
    UPDATE dbo.job_chains SET jobchain_name = ISNULL(@jobchain_name, jobchain_name), enabled = ISNULL(@enabled, enabled),
        rootjob_id = ISNULL(NULLIF(@job_id, 0), rootjob_id)
    WHERE jobchain_id = @jobchain_id
END
GO
IF OBJECT_ID(N'dbo.p_AddJobRelationship') IS NOT NULL DROP PROCEDURE dbo.p_AddJobRelationship
GO
CREATE PROCEDURE dbo.p_AddJobRelationship
    @SuccessorNodeID int,
    @PredecessorNodeID int,
    @JobChainID int,
    @PredecessorJobID int,
    @SuccessorJobID int,
    @RootJobID int,
    @ChainLevel int,
    @Xcoordinate int,
    @Ycoordinate int,
    @Original_Successor_Job_ID uniqueidentifier = NULL,
    @Original_Predecessor_Job_ID uniqueidentifier = NULL,
    @Condition int
AS
BEGIN
    SET NOCOUNT ON
    INSERT INTO dbo.jobchain_relationship (jobchain_id, successornode_id, predecessornode_id, successorjob_id, predecessorjob_id,
        original_successor_job_id, original_predecessor_job_id, rootjob_id, jobchain_level, successor_x_coordinate, successor_y_coordinate,
        successor_execution_condition)
    VALUES (@JobChainID, @SuccessorNodeID, @PredecessorNodeID, @SuccessorJobID, @PredecessorJobID,
        @Original_Successor_Job_ID, @Original_Predecessor_Job_ID, @RootJobID, @ChainLevel, @Xcoordinate, @Ycoordinate, @Condition)
    SELECT CAST(SCOPE_IDENTITY() AS int) AS relation_id
END
GO
IF OBJECT_ID(N'dbo.p_UpdateJobRelationship') IS NOT NULL DROP PROCEDURE dbo.p_UpdateJobRelationship
GO
CREATE PROCEDURE dbo.p_UpdateJobRelationship
    @RelationID int,
    @SuccessorNodeID int,
    @PredecessorNodeID int,
    @JobChainID int,
    @PredecessorJobID int,
    @SuccessorJobID int,
    @RootJobID int,
    @ChainLevel int,
    @Xcoordinate int,
    @Ycoordinate int,
    @Original_Successor_Job_ID uniqueidentifier = NULL,
    @Original_Predecessor_Job_ID uniqueidentifier = NULL,
    @Condition int
AS
BEGIN
    SET NOCOUNT ON
    -- relation 0 is a new one
    IF @RelationID = 0
    BEGIN
        EXEC dbo.p_AddJobRelationship @SuccessorNodeID, @PredecessorNodeID, @JobChainID, @PredecessorJobID, @SuccessorJobID, @RootJobID,
            @ChainLevel, @Xcoordinate, @Ycoordinate, @Original_Successor_Job_ID, @Original_Predecessor_Job_ID, @Condition
        RETURN
    END
    UPDATE dbo.jobchain_relationship
    SET successornode_id = @SuccessorNodeID, predecessornode_id = @PredecessorNodeID, successorjob_id = @SuccessorJobID,
        predecessorjob_id = @PredecessorJobID, original_successor_job_id = @Original_Successor_Job_ID,
        original_predecessor_job_id = @Original_Predecessor_Job_ID, rootjob_id = @RootJobID, jobchain_level = @ChainLevel,
        successor_x_coordinate = @Xcoordinate, successor_y_coordinate = @Ycoordinate, successor_execution_condition = @Condition
    WHERE relation_id = @RelationID AND jobchain_id = @JobChainID
    SELECT @@ROWCOUNT AS affected_rows
END
GO
IF OBJECT_ID(N'dbo.p_DeleteRelationship') IS NOT NULL DROP PROCEDURE dbo.p_DeleteRelationship
GO
CREATE PROCEDURE dbo.p_DeleteRelationship
    @RelationID int
AS
BEGIN
    SET NOCOUNT ON
    DELETE FROM dbo.jobchain_relationship WHERE relation_id = @RelationID
    SELECT @@ROWCOUNT AS affected_rows
END
GO
IF OBJECT_ID(N'dbo.p_AddJobChainRelationship') IS NOT NULL DROP PROCEDURE dbo.p_AddJobChainRelationship
GO
CREATE PROCEDURE dbo.p_AddJobChainRelationship
    @jobChainId int,
    @targetJobChainId int,
    @jobNodeId int
AS
BEGIN
    SET NOCOUNT ON
    -- copies the relations of @jobChainId into @targetJobChainId, its root under the node @jobNodeId, with new node ids
    DECLARE @parentJob int, @parentOriginal uniqueidentifier, @parentLevel int, @rootJob int, @lastNode int
    SELECT @parentJob = successorjob_id, @parentOriginal = original_successor_job_id, @parentLevel = jobchain_level, @rootJob = rootjob_id
    FROM dbo.jobchain_relationship WHERE jobchain_id = @targetJobChainId AND successornode_id = @jobNodeId
    IF @parentJob IS NULL OR NOT EXISTS (SELECT 1 FROM dbo.jobchain_relationship WHERE jobchain_id = @jobChainId)
    BEGIN
        SELECT 'FAILURE' AS result
        RETURN
    END
    SELECT @lastNode = MAX(successornode_id) FROM dbo.jobchain_relationship
    SELECT n.successornode_id AS old_node, @lastNode + ROW_NUMBER() OVER (ORDER BY n.successornode_id) AS new_node
    INTO #nodes
    FROM (SELECT DISTINCT successornode_id FROM dbo.jobchain_relationship WHERE jobchain_id = @jobChainId) n

    INSERT INTO dbo.jobchain_relationship (jobchain_id, successornode_id, predecessornode_id, successorjob_id, predecessorjob_id,
        original_successor_job_id, original_predecessor_job_id, rootjob_id, jobchain_level, successor_x_coordinate, successor_y_coordinate,
        successor_execution_condition)
    SELECT @targetJobChainId, s.new_node,
        CASE WHEN r.jobchain_level = 0 THEN @jobNodeId ELSE ISNULL(p.new_node, r.predecessornode_id) END, r.successorjob_id,
        CASE WHEN r.jobchain_level = 0 THEN @parentJob ELSE r.predecessorjob_id END, r.original_successor_job_id,
        CASE WHEN r.jobchain_level = 0 THEN @parentOriginal ELSE r.original_predecessor_job_id END,
        @rootJob, @parentLevel + 1 + r.jobchain_level, r.successor_x_coordinate, r.successor_y_coordinate, r.successor_execution_condition
    FROM dbo.jobchain_relationship r
        INNER JOIN #nodes s ON s.old_node = r.successornode_id
        LEFT JOIN #nodes p ON p.old_node = r.predecessornode_id
    WHERE r.jobchain_id = @jobChainId
    SELECT 'SUCCESS' AS result
END
GO
IF OBJECT_ID(N'dbo.p_GetJobChainDetail') IS NOT NULL DROP PROCEDURE dbo.p_GetJobChainDetail
GO
CREATE PROCEDURE dbo.p_GetJobChainDetail
    @jobchainid int
AS
BEGIN
    SET NOCOUNT ON
    SELECT j.original_job_id, j.job_id, r.successor_execution_condition, r.predecessorjob_id, r.successorjob_id, r.jobchain_level,
        r.rootjob_id, j.instance_id, j.name AS job_name, r.successornode_id, r.predecessornode_id,
        j.next_run, j.last_run, j.last_run_outcome, j.last_run_duration, j.start_datetime
    FROM dbo.jobchain_relationship r INNER JOIN dbo.job j ON j.job_id = r.successorjob_id
    WHERE r.jobchain_id = @jobchainid
    ORDER BY r.jobchain_level, r.relation_id
END
GO
IF OBJECT_ID(N'dbo.p_AddUpdateJobChainHistory') IS NOT NULL DROP PROCEDURE dbo.p_AddUpdateJobChainHistory
GO
CREATE PROCEDURE dbo.p_AddUpdateJobChainHistory
    @jobchainid int,
    @status int,
    @runoutcome int,
    @startruntime datetime2,
    @message nvarchar(max) = NULL,
    @jobchainhistoryid int = 0
AS
BEGIN
    SET NOCOUNT ON
    -- history 0 starts a run at @startruntime; a later call sets the run's state and its duration up to @startruntime
    IF ISNULL(@jobchainhistoryid, 0) = 0
    BEGIN
        INSERT INTO dbo.jobchain_history (jobchain_id, status, run_outcome, run_datetime, message)
        VALUES (@jobchainid, @status, @runoutcome, @startruntime, @message)
        SELECT CAST(SCOPE_IDENTITY() AS int) AS jobchain_history_id
        RETURN
    END
    UPDATE dbo.jobchain_history
    SET status = @status, run_outcome = @runoutcome, message = @message, run_duration = DATEDIFF(second, run_datetime, @startruntime)
    WHERE jobchain_history_id = @jobchainhistoryid
    SELECT @jobchainhistoryid AS jobchain_history_id
END
GO
IF OBJECT_ID(N'dbo.p_UpdateHistoryWhenChainIsStopped') IS NOT NULL DROP PROCEDURE dbo.p_UpdateHistoryWhenChainIsStopped
GO
CREATE PROCEDURE dbo.p_UpdateHistoryWhenChainIsStopped
    @JobChain_ID int,
    @status int,
    @runoutcome int,
    @startruntime datetime2,
    @message nvarchar(max) = NULL,
    @jobchainhistoryid int
AS
BEGIN
    SET NOCOUNT ON
    UPDATE dbo.jobchain_history
    SET status = @status, run_outcome = @runoutcome, message = @message, run_duration = DATEDIFF(second, run_datetime, @startruntime)
    WHERE jobchain_history_id = @jobchainhistoryid AND jobchain_id = @JobChain_ID
    SELECT @@ROWCOUNT AS affected_rows
END
GO
IF OBJECT_ID(N'dbo.p_StopJob_JobChainNodeHistory') IS NOT NULL DROP PROCEDURE dbo.p_StopJob_JobChainNodeHistory
GO
CREATE PROCEDURE dbo.p_StopJob_JobChainNodeHistory
    @jobchainid int
AS
BEGIN
    SET NOCOUNT ON
    -- the jobs not idle (4) in the chain's executing (0) runs end as cancelled (3)
    UPDATE n SET status = 4, run_outcome = 3, message = N'Job stopped', run_duration = DATEDIFF(second, n.run_datetime, SYSUTCDATETIME())
    FROM dbo.jobchain_node_history n INNER JOIN dbo.jobchain_history h ON h.jobchain_history_id = n.jobchain_history_id
    WHERE n.jobchain_id = @jobchainid AND n.status <> 4 AND h.status = 0
END
GO
IF OBJECT_ID(N'dbo.p_StopJobChain_JobChainHistory') IS NOT NULL DROP PROCEDURE dbo.p_StopJobChain_JobChainHistory
GO
CREATE PROCEDURE dbo.p_StopJobChain_JobChainHistory
    @jobchainid int
AS
BEGIN
    SET NOCOUNT ON
    -- the chain's executing (0) runs end cancelled (3) with an unknown (2) outcome
    UPDATE dbo.jobchain_history SET status = 3, run_outcome = 2, run_duration = DATEDIFF(second, run_datetime, SYSUTCDATETIME())
    WHERE jobchain_id = @jobchainid AND status = 0
END
GO
IF OBJECT_ID(N'dbo.p_AddUpdateJobChain_node_History') IS NOT NULL DROP PROCEDURE dbo.p_AddUpdateJobChain_node_History
GO
CREATE PROCEDURE dbo.p_AddUpdateJobChain_node_History
    @jobchainhistoryid int,
    @jobchainid int,
    @nodeid int,
    @jobid int,
    @status int,
    @runtoutcome int,
    @isLeafNode int,
    @startruntime datetime2,
    @message nvarchar(max) = NULL
AS
BEGIN
    SET NOCOUNT ON
    -- one row per job of a run; its duration is set once the job is idle (4)
    UPDATE dbo.jobchain_node_history
    SET status = @status, run_outcome = @runtoutcome, message = @message,
        is_leaf_node = CASE WHEN @isLeafNode = 1 THEN 1 ELSE is_leaf_node END,
        run_duration = CASE WHEN @status = 4 THEN DATEDIFF(second, run_datetime, @startruntime) ELSE run_duration END
    WHERE jobchain_history_id = @jobchainhistoryid AND node_id = @nodeid AND jobid = @jobid
    IF @@ROWCOUNT = 0
        INSERT INTO dbo.jobchain_node_history (jobchain_history_id, jobchain_id, node_id, jobid, status, run_outcome, is_leaf_node, run_datetime, message)
        VALUES (@jobchainhistoryid, @jobchainid, @nodeid, @jobid, @status, @runtoutcome, @isLeafNode, @startruntime, @message)
END
GO
IF OBJECT_ID(N'dbo.p_UpdateJobChainStatus_JobChain') IS NOT NULL DROP PROCEDURE dbo.p_UpdateJobChainStatus_JobChain
GO
CREATE PROCEDURE dbo.p_UpdateJobChainStatus_JobChain
    @jobchainid int,
    @status int,
    @lastrunoutcome int,
    @jobchainhistoryid int
AS
BEGIN
    SET NOCOUNT ON
    UPDATE jc SET status = @status, last_run_outcome = @lastrunoutcome,
        last_run = ISNULL(h.run_datetime, jc.last_run), last_run_duration = ISNULL(h.run_duration, jc.last_run_duration)
    FROM dbo.job_chains jc LEFT JOIN dbo.jobchain_history h ON h.jobchain_history_id = @jobchainhistoryid
    WHERE jc.jobchain_id = @jobchainid
END
GO
IF OBJECT_ID(N'dbo.p_CheckTriggerOfLeafNodeOfChain') IS NOT NULL DROP PROCEDURE dbo.p_CheckTriggerOfLeafNodeOfChain
GO
CREATE PROCEDURE dbo.p_CheckTriggerOfLeafNodeOfChain
    @JobChain_ID int,
    @Current_Time datetime2
AS
BEGIN
    SET NOCOUNT ON
    SELECT DISTINCT n.jobid FROM dbo.jobchain_node_history n
    WHERE n.jobchain_id = @JobChain_ID AND n.is_leaf_node = 1 AND n.run_datetime >= @Current_Time
END
GO
IF OBJECT_ID(N'dbo.p_GetJobChainOutcomefrom_JobChainNodeHistory') IS NOT NULL DROP PROCEDURE dbo.p_GetJobChainOutcomefrom_JobChainNodeHistory
GO
CREATE PROCEDURE dbo.p_GetJobChainOutcomefrom_JobChainNodeHistory
    @jobchainid int,
    @jobchainhistoryid int
AS
BEGIN
    SET NOCOUNT ON
    SELECT COUNT(*) AS failed FROM dbo.jobchain_node_history
    WHERE jobchain_id = @jobchainid AND jobchain_history_id = @jobchainhistoryid AND run_outcome = 0
END
GO
IF OBJECT_ID(N'dbo.p_UpdateAlertStatusForChain') IS NOT NULL DROP PROCEDURE dbo.p_UpdateAlertStatusForChain
GO
CREATE PROCEDURE dbo.p_UpdateAlertStatusForChain
    @HistoryID int,
    @IsChain int
AS
BEGIN
    SET NOCOUNT ON
    -- a run whose alert was sent is not alerted on again
    IF @IsChain = 1
        UPDATE dbo.jobchain_history SET cleared = 1 WHERE jobchain_history_id = @HistoryID
    ELSE
        UPDATE dbo.jobchain_node_history SET cleared = 1 WHERE jobchain_node_history_id = @HistoryID
END
GO
IF OBJECT_ID(N'dbo.p_AddJobChainAlert') IS NOT NULL DROP PROCEDURE dbo.p_AddJobChainAlert
GO
CREATE PROCEDURE dbo.p_AddJobChainAlert
    @id int = 0,
    @jobchain_id int,
    @name nvarchar(256) = NULL,
    @enabled int = 1,
    @status int = 0,
    @newname nvarchar(256) = NULL,
    @subscribed int = 0,
    @jobchain_execution_alert_enabled int = 0,
    @jobchain_duration_alert_enabled int = 0,
    @jobchain_average_run_alert_enabled int = 0,
    @jobchain_frequency_alert_enabled int = 0,
    @job_execution_alert_enabled int = 0,
    @job_duration_alert_enabled int = 0,
    @job_average_run_alert_enabled int = 0,
    @job_frequency_alert_enabled int = 0,
    @memory int = 0,
    @jobchain_alert_for_status int = 0,
    @jobchain_start_datetime nvarchar(50) = NULL,
    @jobchain_end_datetime nvarchar(50) = NULL,
    @jobchain_average_run_value int = 0,
    @jobchain_fail_for_frequency int = 0,
    @jobchain_fail_count int = 0,
    @jobchain_fail_frequency_count int = 0,
    @job_alert_for_status int = 0,
    @job_start_datetime nvarchar(50) = NULL,
    @job_end_datetime nvarchar(50) = NULL,
    @job_average_run_value int = 0,
    @job_fail_for_frequency int = 0,
    @job_fail_count int = 0,
    @job_fail_frequency_count int = 0
AS
BEGIN
    SET NOCOUNT ON
    -- @status 3 deletes the alert @id; an unknown @id is added, a known one updated (renamed to @newname when given)
    IF @status = 3
    BEGIN
        DELETE FROM dbo.alert WHERE jobchain_alert_id = @id
        DELETE FROM dbo.jobchain_alert WHERE id = @id
        RETURN
    END
    IF EXISTS (SELECT 1 FROM dbo.jobchain_alert WHERE id = @id)
        UPDATE dbo.jobchain_alert
        SET jobchain_id = @jobchain_id, name = ISNULL(@newname, @name), enabled = @enabled, status = @status, subscribed = @subscribed,
            memory = @memory, jobchain_execution_alert_enabled = @jobchain_execution_alert_enabled,
            jobchain_duration_alert_enabled = @jobchain_duration_alert_enabled, jobchain_average_run_alert_enabled = @jobchain_average_run_alert_enabled,
            jobchain_frequency_alert_enabled = @jobchain_frequency_alert_enabled, job_execution_alert_enabled = @job_execution_alert_enabled,
            job_duration_alert_enabled = @job_duration_alert_enabled, job_average_run_alert_enabled = @job_average_run_alert_enabled,
            job_frequency_alert_enabled = @job_frequency_alert_enabled, jobchain_alert_for_status = @jobchain_alert_for_status,
            jobchain_start_datetime = CONVERT(datetime2, @jobchain_start_datetime, 127), jobchain_end_datetime = CONVERT(datetime2, @jobchain_end_datetime, 127),
            jobchain_average_run_value = @jobchain_average_run_value, jobchain_fail_for_frequency = @jobchain_fail_for_frequency,
            jobchain_fail_count = @jobchain_fail_count, jobchain_fail_frequency_count = @jobchain_fail_frequency_count,
            job_alert_for_status = @job_alert_for_status, job_start_datetime = CONVERT(datetime2, @job_start_datetime, 127),
            job_end_datetime = CONVERT(datetime2, @job_end_datetime, 127), job_average_run_value = @job_average_run_value,
            job_fail_for_frequency = @job_fail_for_frequency, job_fail_count = @job_fail_count, job_fail_frequency_count = @job_fail_frequency_count
        WHERE id = @id
    ELSE
        INSERT INTO dbo.jobchain_alert (jobchain_id, name, enabled, status, subscribed, memory, jobchain_execution_alert_enabled,
            jobchain_duration_alert_enabled, jobchain_average_run_alert_enabled, jobchain_frequency_alert_enabled, job_execution_alert_enabled,
            job_duration_alert_enabled, job_average_run_alert_enabled, job_frequency_alert_enabled, jobchain_alert_for_status,
            jobchain_start_datetime, jobchain_end_datetime, jobchain_average_run_value, jobchain_fail_for_frequency, jobchain_fail_count,
            jobchain_fail_frequency_count, job_alert_for_status, job_start_datetime, job_end_datetime, job_average_run_value,
            job_fail_for_frequency, job_fail_count, job_fail_frequency_count)
        VALUES (@jobchain_id, ISNULL(@newname, @name), @enabled, @status, @subscribed, @memory, @jobchain_execution_alert_enabled,
            @jobchain_duration_alert_enabled, @jobchain_average_run_alert_enabled, @jobchain_frequency_alert_enabled, @job_execution_alert_enabled,
            @job_duration_alert_enabled, @job_average_run_alert_enabled, @job_frequency_alert_enabled, @jobchain_alert_for_status,
            CONVERT(datetime2, @jobchain_start_datetime, 127), CONVERT(datetime2, @jobchain_end_datetime, 127), @jobchain_average_run_value,
            @jobchain_fail_for_frequency, @jobchain_fail_count, @jobchain_fail_frequency_count, @job_alert_for_status,
            CONVERT(datetime2, @job_start_datetime, 127), CONVERT(datetime2, @job_end_datetime, 127), @job_average_run_value,
            @job_fail_for_frequency, @job_fail_count, @job_fail_frequency_count)
END
GO
