--DO NOT DELETE THIS OR THE FOLLOWING LINE --
--uspProductCount
CREATE PROCEDURE [dbo].[uspProductCount]
AS
SELECT COUNT(*) AS [Products] FROM [dbo].[Product]