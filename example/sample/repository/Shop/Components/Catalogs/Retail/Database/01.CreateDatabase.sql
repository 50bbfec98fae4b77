IF DB_ID(N'{@cb_TargetDbName}') IS NULL
    CREATE DATABASE [{@cb_TargetDbName}]
GO
ALTER DATABASE [{@cb_TargetDbName}] SET RECOVERY SIMPLE
GO
