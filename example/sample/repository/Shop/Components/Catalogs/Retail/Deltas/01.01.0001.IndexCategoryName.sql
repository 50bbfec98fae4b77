-- Indexes categories by name.
CREATE NONCLUSTERED INDEX [IX_Category_Name] ON [dbo].[Category] ([Name] ASC)
GO
