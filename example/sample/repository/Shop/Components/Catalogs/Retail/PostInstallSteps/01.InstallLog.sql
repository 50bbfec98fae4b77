INSERT INTO [InstallLog] ([Step], [Region], [Target]) VALUES ('post-install', '#Region#', '#Connection.Database#')
