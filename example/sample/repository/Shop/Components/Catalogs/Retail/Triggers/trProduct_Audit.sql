CREATE TRIGGER [dbo].[trProduct_Audit] ON [dbo].[Product] AFTER UPDATE
AS
BEGIN
    SET NOCOUNT ON
END
GO
