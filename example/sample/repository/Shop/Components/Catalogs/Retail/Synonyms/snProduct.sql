--DO NOT DELETE THIS OR THE FOLLOWING LINE --
--snProduct
CREATE SYNONYM [dbo].[snProduct] FOR [{@cb_TargetDbName}].[dbo].[Product]