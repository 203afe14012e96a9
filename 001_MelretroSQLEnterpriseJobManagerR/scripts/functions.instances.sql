IF OBJECT_ID(N'dbo.f_GenerateScheduledDateTime') IS NOT NULL DROP FUNCTION dbo.f_GenerateScheduledDateTime
GO
-- The runs of a SQL Agent schedule between @Range_Start and @Range_End (after @From when given), in order;
-- days and times of day as msdb works them out, from the active start and end datetimes.
CREATE FUNCTION dbo.f_GenerateScheduledDateTime (
    @Range_Start datetime2, @Range_End datetime2, @From datetime2, @Enabled bit,
    @Freq_Type int, @Freq_Interval int, @Freq_Subday_Type int, @Freq_Subday_Interval int,
    @Freq_Relative_Interval int, @Freq_Recurrence_Factor int,
    @Active_Start_Datetime datetime2, @Active_End_Datetime datetime2)
RETURNS @runs TABLE (next_run datetime2 PRIMARY KEY)
AS
BEGIN
    IF @Enabled = 0 RETURN
    DECLARE @first date = CAST(ISNULL(@Active_Start_Datetime, @Range_Start) AS date),
            @last date = CAST(ISNULL(@Active_End_Datetime, @Range_End) AS date),
            @start_s int = DATEDIFF(second, 0, CAST(CAST(ISNULL(@Active_Start_Datetime, @Range_Start) AS time) AS datetime)),
            @end_s int = DATEDIFF(second, 0, CAST(CAST(ISNULL(@Active_End_Datetime, '23:59:59') AS time) AS datetime)),
            @every int = CASE WHEN @Freq_Recurrence_Factor > 1 THEN @Freq_Recurrence_Factor ELSE 1 END,
            @step int, @day date, @runs_today bit, @dow int, @months int, @d int, @nth int, @total int, @s int, @run datetime2
    SET @step = CASE WHEN @Freq_Type = 1 THEN 0 WHEN @Freq_Subday_Type = 2 THEN @Freq_Subday_Interval
                     WHEN @Freq_Subday_Type = 4 THEN @Freq_Subday_Interval * 60 WHEN @Freq_Subday_Type = 8 THEN @Freq_Subday_Interval * 3600 ELSE 0 END
    SET @day = CASE WHEN CAST(@Range_Start AS date) > @first THEN CAST(@Range_Start AS date) ELSE @first END
    WHILE @day <= CAST(@Range_End AS date) AND @day <= @last
    BEGIN
        SET @dow = DATEDIFF(day, '19000107', @day) % 7 -- 0 is Sunday
        SET @months = DATEDIFF(month, @first, @day)
        SET @runs_today = CASE
            WHEN @Freq_Type = 1 THEN CASE WHEN @day = @first THEN 1 ELSE 0 END
            WHEN @Freq_Type = 4 THEN CASE WHEN DATEDIFF(day, @first, @day) % (CASE WHEN @Freq_Interval > 1 THEN @Freq_Interval ELSE 1 END) = 0 THEN 1 ELSE 0 END
            WHEN @Freq_Type = 8 THEN CASE WHEN @Freq_Interval & POWER(2, @dow) <> 0 AND DATEDIFF(week, @first, @day) % @every = 0 THEN 1 ELSE 0 END
            WHEN @Freq_Type = 16 THEN CASE WHEN DAY(@day) = @Freq_Interval AND @months % @every = 0 THEN 1 ELSE 0 END
            ELSE 0 END
        IF @Freq_Type = 32 AND @months % @every = 0
        BEGIN
            SELECT @d = 1, @nth = 0, @total = 0
            WHILE @d <= DAY(DATEADD(day, -1, DATEADD(month, 1, DATEADD(day, 1 - DAY(@day), @day))))
            BEGIN
                IF @Freq_Interval = 8
                   OR (@Freq_Interval = 9 AND (@dow - DAY(@day) + @d + 35) % 7 NOT IN (0, 6))
                   OR (@Freq_Interval = 10 AND (@dow - DAY(@day) + @d + 35) % 7 IN (0, 6))
                   OR (@Freq_Interval BETWEEN 1 AND 7 AND (@dow - DAY(@day) + @d + 35) % 7 = @Freq_Interval - 1)
                BEGIN
                    SET @total = @total + 1
                    IF @d = DAY(@day) SET @nth = @total
                END
                SET @d = @d + 1
            END
            SET @runs_today = CASE WHEN @nth > 0 AND ((@Freq_Relative_Interval = 16 AND @nth = @total)
                OR @nth = CASE @Freq_Relative_Interval WHEN 1 THEN 1 WHEN 2 THEN 2 WHEN 4 THEN 3 WHEN 8 THEN 4 END) THEN 1 ELSE 0 END
        END
        SET @s = @start_s
        WHILE @runs_today = 1
        BEGIN
            SET @run = DATEADD(second, @s, CAST(@day AS datetime2))
            IF @run >= @Range_Start AND @run <= @Range_End AND (@From IS NULL OR @run > @From)
                INSERT INTO @runs (next_run) VALUES (@run)
            IF @step <= 0 OR @s + @step > @end_s SET @runs_today = 0
            SET @s = @s + @step
        END
        SET @day = DATEADD(day, 1, @day)
    END
    RETURN
END
GO
