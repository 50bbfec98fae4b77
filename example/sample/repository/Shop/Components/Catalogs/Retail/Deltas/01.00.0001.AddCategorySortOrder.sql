-- Adds a sort order to categories,
-- ten apart so that new ones fit between.
ALTER TABLE [dbo].[Category] ADD [SortOrder] [int] NULL
GO
UPDATE [dbo].[Category] SET [SortOrder] = [CategoryID] * 10
GO
