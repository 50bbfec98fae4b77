IF OBJECT_ID('InstallLog') IS NULL
    CREATE TABLE [InstallLog] ([InstallLogID] [int] IDENTITY(1,1) NOT NULL, [Step] [nvarchar](50) NOT NULL, [Region] [nvarchar](10) NULL, [Target] [nvarchar](128) NULL)
INSERT INTO [InstallLog] ([Step], [Region], [Target]) VALUES ('pre-install', '#Region#', '#Connection.Database#')
