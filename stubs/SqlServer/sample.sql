-- Example schema for the SQL Server stand-in (T-SQL, as SQL Server would take it).
SET ANSI_NULLS ON
GO
CREATE TABLE [dbo].[Group](
	[ID] [int] IDENTITY(1,1) NOT NULL,
	[Name] [nvarchar](50) NOT NULL,
	[Active] [bit] NOT NULL DEFAULT ((1)),
	[LastUpdated] [datetime] NOT NULL DEFAULT (getdate()),
 CONSTRAINT [PK_Group] PRIMARY KEY CLUSTERED ([ID] ASC) WITH (PAD_INDEX = OFF) ON [PRIMARY]
) ON [PRIMARY]
GO
CREATE TABLE [dbo].[GroupMember](
	[ID] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[GroupID] [int] NOT NULL,
	[AccountNumber] [nvarchar](max) NULL
)
GO
ALTER TABLE [dbo].[GroupMember] WITH CHECK ADD CONSTRAINT [FK_GroupMember_Group] FOREIGN KEY([GroupID]) REFERENCES [dbo].[Group] ([ID]) ON DELETE CASCADE
GO
CREATE TABLE [dbo].[Prize](
	[ID] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[GroupID] [int] NULL REFERENCES [dbo].[Group] ([ID]),
	[Cost] [decimal](18, 2) NOT NULL,
	[Odds] [float] NULL,
	[Total] [bigint] NULL,
	[UID] [uniqueidentifier] NOT NULL DEFAULT (newid()),
	[StartTicket] [int] NOT NULL,
	[EndTicket] [int] NOT NULL,
	[Awarded] [datetime] NULL
)
GO
-- one string per ticket of a Prize: item prefix then ticket number
CREATE FUNCTION [dbo].[fn_Prize_Tickets](@PrizeID int)
RETURNS TABLE
AS
RETURN
(
	WITH Tickets (Number, LastNumber, PrizeID) AS (
		SELECT StartTicket, EndTicket, ID FROM [dbo].[Prize] WHERE ID = @PrizeID
		UNION ALL
		SELECT Number + 1, LastNumber, PrizeID FROM Tickets WHERE Number < LastNumber
	)
	SELECT FORMAT(PrizeID, '0000') + FORMAT(Number, '000000') AS Ticket FROM Tickets
)
GO
INSERT INTO [dbo].[Group] ([Name], [Active]) VALUES (N'Seed', 1);
GO
