--DO NOT DELETE THIS OR THE FOLLOWING LINE --
--vProduct
CREATE VIEW [dbo].[vProduct]
AS
SELECT p.[ProductID], p.[CategoryID], p.[Code], p.[Name], p.[Price], c.[Name] AS [CategoryName]
FROM [{@cb_TargetDbName}].[dbo].[Product] p
JOIN [{@cb_TargetDbName}].[dbo].[Category] c ON c.[CategoryID] = p.[CategoryID]