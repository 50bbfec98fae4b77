-- Adds the stock of each product; existing products start with none.
ALTER TABLE [dbo].[Product] ADD [Stock] [int] NOT NULL CONSTRAINT [DF_Product_Stock] DEFAULT ((0))
GO
