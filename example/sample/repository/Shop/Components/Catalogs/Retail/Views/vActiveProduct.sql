--DO NOT DELETE THIS OR THE FOLLOWING LINE --
--vActiveProduct
CREATE VIEW [dbo].[vActiveProduct]
AS
SELECT [ProductID], [Code], [Name], [Price] FROM [dbo].[vProduct] WHERE [Price] > 0