-- The example company's data: one pending import request, with a follow-up step of task DAILY, and one due task.
INSERT INTO [UP_OnLine_Requests] ([RequestGUID],[RequestDate],[RequestUser],[RequestDescription],[RequestJob],[RunAtDate],[RunOnIdleTime],[ResponseDone])
VALUES ('EXAMPLE-REQUEST-1', '20260101', 'example', 'Import the example items', '{"type":2,"description":"Example items import","OnSuccess":{"task":"DAILY","step":2,"to":"admin@example.com"}}', '20260101', '0', '0')
GO
INSERT INTO [UP_Tasks] ([Code],[Description],[User],[NextRun],[IsDisabled]) VALUES ('NIGHTLY', 'Example nightly task', 'example', '2026-01-01T02:00:00', '0')
GO
