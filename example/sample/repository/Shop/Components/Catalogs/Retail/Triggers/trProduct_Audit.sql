CREATE TRIGGER [dbo].[trProduct_Audit] ON [dbo].[Product] AFTER UPDATE
AS
BEGIN
    SET NOCOUNT ON
END
GO
-- The audit stays off after the initial load; the first Update finds it disabled and enables it.
ALTER TABLE [dbo].[Product] DISABLE TRIGGER [trProduct_Audit]
GO
