--DO NOT DELETE THIS OR THE FOLLOWING LINE --
--vProduct
CREATE VIEW [dbo].[vProduct]
AS
SELECT [ProductID], [CategoryID], [Code], [Name], [Price] FROM [{@cb_TargetDbName}].[dbo].[Product]