-- The company database tables and function that UPRequestHandler reads and writes.
CREATE TABLE [dbo].[UP_OnLine_Requests] (
    [RequestGUID] [nvarchar](64) NOT NULL,
    [RequestDate] [datetime] NOT NULL,
    [RequestUser] [nvarchar](64) NULL,
    [RequestDescription] [nvarchar](256) NULL,
    [RequestJob] [nvarchar](max) NULL,
    [RunAtDate] [datetime] NULL,
    [RunOnIdleTime] [bit] NOT NULL DEFAULT (0),
    [ResponseDone] [bit] NOT NULL DEFAULT (0),
    [ResponseDate] [datetime] NULL,
    [ResponseEndDate] [datetime] NULL,
    [ResponseRecordCount] [int] NULL,
    [ResponseDoneRecord] [int] NULL,
    [ResponseBadRecord] [int] NULL,
    [ResponseMessage] [nvarchar](max) NULL,
    [ResponseLogFile] [nvarchar](256) NULL,
    [ResponseLogErrors] [int] NULL,
    [ResponseLogWarnings] [int] NULL,
    [ResponseLogMessages] [int] NULL,
    CONSTRAINT [PK_UP_OnLine_Requests] PRIMARY KEY ([RequestGUID], [RequestDate])
)
GO
CREATE TABLE [dbo].[UP_Tasks] (
    [Code] [nvarchar](64) NOT NULL PRIMARY KEY,
    [Description] [nvarchar](256) NULL,
    [User] [nvarchar](64) NULL,
    [NextRun] [datetime] NULL,
    [IsDisabled] [bit] NOT NULL DEFAULT (0)
)
GO
CREATE TABLE [dbo].[UP_OnLine_Notify] (
    [NotifyUser] [nvarchar](64) NULL,
    [NotifyDate] [datetime] NOT NULL,
    [NotifyGUID] [uniqueidentifier] NOT NULL PRIMARY KEY,
    [NotifyType] [int] NOT NULL,
    [RequestUser] [nvarchar](64) NULL,
    [RequestDate] [datetime] NULL,
    [RequestGUID] [nvarchar](64) NULL,
    [RequestRunAtDate] [datetime] NULL,
    [RequestDescription] [nvarchar](512) NULL,
    [Task] [nvarchar](64) NULL,
    [TaskStep] [int] NULL,
    [EMailTo] [nvarchar](512) NULL,
    [EMailCC] [nvarchar](512) NULL,
    [EMailBCC] [nvarchar](512) NULL,
    [ResponseDate] [datetime] NULL,
    [ResponseEndDate] [datetime] NULL,
    [ResponseMessage] [nvarchar](max) NULL,
    [ResponseRecordCount] [int] NULL,
    [ResponseDoneRecord] [int] NULL,
    [ResponseBadRecord] [int] NULL,
    [ResponseLogFile] [nvarchar](256) NULL,
    [ResponseLogErrors] [int] NULL,
    [ResponseLogWarnings] [int] NULL,
    [ResponseLogMessages] [int] NULL,
    [TBCreated] [datetime] NOT NULL,
    [TBModified] [datetime] NOT NULL,
    [TBCreatedID] [int] NOT NULL,
    [TBModifiedID] [int] NOT NULL
)
GO
-- 1 when the request has bad records or logged errors, else 0.
CREATE FUNCTION [dbo].[UP_RequestFailed] (@RequestDate datetime, @RequestGUID nvarchar(64))
RETURNS int
AS
BEGIN
    RETURN (SELECT CASE WHEN EXISTS (SELECT 1 FROM [dbo].[UP_OnLine_Requests] WHERE [RequestDate]=@RequestDate AND [RequestGUID]=@RequestGUID AND ([ResponseBadRecord]>0 OR [ResponseLogErrors]>0)) THEN 1 ELSE 0 END)
END
GO
