-- DataAccess schema (SQL Server): the tables of Models.System's entities and of the raw SQL, and the manual draw ticket function.
CREATE TABLE [dbo].[Site]([ID] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY, [Name] [nvarchar](max) NULL, [Code] [nvarchar](50) NULL, [ProviderType] [int] NOT NULL,
	[ProviderAddress] [nvarchar](max) NULL, [SecondaryProviderAddress] [nvarchar](max) NULL, [ActiveProviderAddress] [int] NOT NULL)
CREATE TABLE [dbo].[Area]([ID] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY, [Code] [nvarchar](50) NULL)
CREATE TABLE [dbo].[Feature]([ID] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY, [Name] [nvarchar](max) NULL)
CREATE TABLE [dbo].[Tier]([ID] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY, [Code] [nvarchar](50) NOT NULL, [Name] [nvarchar](max) NOT NULL)
CREATE TABLE [dbo].[PointsType]([ID] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY, [UID] [uniqueidentifier] NOT NULL DEFAULT (newid()), [Name] [nvarchar](max) NOT NULL,
	[Code] [nvarchar](50) NOT NULL, [CanDeduct] [bit] NOT NULL DEFAULT ((0)))
CREATE TABLE [dbo].[SpecialDay]([ID] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY, [Name] [nvarchar](max) NULL, [Day] [int] NOT NULL, [Month] [int] NOT NULL)
CREATE TABLE [dbo].[Group]([ID] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY, [Name] [nvarchar](max) NOT NULL, [DynamicGroup] [bit] NOT NULL DEFAULT ((0)),
	[SearchCriteria] [nvarchar](max) NULL, [ExpiryDate] [datetime] NOT NULL, [LastUpdatedDateTime] [datetime] NULL)
CREATE TABLE [dbo].[GroupMember]([ID] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY, [UID] [uniqueidentifier] NOT NULL DEFAULT (newid()),
	[GroupID] [int] NOT NULL REFERENCES [dbo].[Group] ([ID]) ON DELETE CASCADE, [AccountNumber] [nvarchar](50) NULL)
CREATE TABLE [dbo].[KioskGroupLink]([ID] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY, [KioskGroupID] [int] NOT NULL)
CREATE TABLE [dbo].[KioskGroupSettings]([ID] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY, [KioskGroupID] [int] NOT NULL, [GameType] [int] NULL,
	[StandAloneType] [int] NULL, [Show] [bit] NOT NULL DEFAULT ((0)))
CREATE TABLE [dbo].[Games]([ID] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY, [Type] [int] NOT NULL)
CREATE TABLE [dbo].[Promotion]([ID] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY, [UID] [uniqueidentifier] NOT NULL DEFAULT (newid()), [Name] [nvarchar](max) NULL,
	[PromotionRules] [nvarchar](max) NULL, [PromotionStatus] [int] NOT NULL, [CreatedByUserID] [nvarchar](128) NULL, [LastUpdatedByUserID] [nvarchar](128) NULL,
	[Authorised] [bit] NOT NULL DEFAULT ((0)), [AuthorisedByUserID] [nvarchar](128) NULL, [LastUpdatedDateTime] [datetime] NULL, [Complete] [bit] NOT NULL DEFAULT ((0)))
CREATE TABLE [dbo].[PromotionItem]([ID] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY, [PromotionID] [int] NOT NULL REFERENCES [dbo].[Promotion] ([ID]) ON DELETE CASCADE,
	[Type] [int] NOT NULL, [Status] [int] NOT NULL, [Complete] [bit] NOT NULL DEFAULT ((0)), [GameID] [int] NULL REFERENCES [dbo].[Games] ([ID]))
CREATE TABLE [dbo].[PromotionItemDetail]([ID] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY, [PromotionItemID] [int] NOT NULL REFERENCES [dbo].[PromotionItem] ([ID]) ON DELETE CASCADE,
	[Name] [nvarchar](max) NULL, [UseFree] [bit] NOT NULL DEFAULT ((0)), [UsePoints] [bit] NOT NULL DEFAULT ((0)), [UseVisits] [bit] NOT NULL DEFAULT ((0)),
	[UsePurchase] [bit] NOT NULL DEFAULT ((0)), [UseBonus] [bit] NOT NULL DEFAULT ((0)))
CREATE TABLE [dbo].[PromotionItemPeriod]([ID] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY, [PromotionItemID] [int] NOT NULL REFERENCES [dbo].[PromotionItem] ([ID]) ON DELETE CASCADE,
	[StartDateTime] [datetime] NOT NULL, [EndDateTime] [datetime] NOT NULL, [EarnStartDateTime] [datetime] NOT NULL, [EarnEndDateTime] [datetime] NOT NULL,
	[EventDateTime] [datetime] NULL, [Expires] [bit] NOT NULL DEFAULT ((0)), [ExpiryDateTime] [datetime] NULL)
CREATE TABLE [dbo].[PromotionItemPrize]([ID] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY, [PromotionItemID] [int] NOT NULL REFERENCES [dbo].[PromotionItem] ([ID]) ON DELETE CASCADE,
	[Name] [nvarchar](max) NULL, [Stock] [int] NULL, [Cost] [decimal](18, 2) NOT NULL)
CREATE TABLE [dbo].[PromotionItemParticipant]([ID] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY, [PromotionItemID] [int] NOT NULL REFERENCES [dbo].[PromotionItem] ([ID]) ON DELETE CASCADE,
	[GroupID] [int] NULL, [TierID] [int] NULL, [Limited] [bit] NOT NULL DEFAULT ((0)), [Limit] [int] NULL)
CREATE TABLE [dbo].[PromotionItemSpecialFilter]([ID] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[PromotionItemID] [int] NOT NULL REFERENCES [dbo].[PromotionItem] ([ID]) ON DELETE CASCADE, [UseBirthday] [bit] NOT NULL DEFAULT ((0)), [BirthDayType] [int] NOT NULL,
	[UseAge] [bit] NOT NULL DEFAULT ((0)), [AgeStart] [int] NOT NULL, [AgeEnd] [int] NOT NULL, [UseGender] [bit] NOT NULL DEFAULT ((0)), [Male] [bit] NOT NULL DEFAULT ((0)),
	[Female] [bit] NOT NULL DEFAULT ((0)), [UseAniversary] [bit] NOT NULL DEFAULT ((0)), [AniversaryDayType] [int] NOT NULL, [useSignup] [bit] NOT NULL DEFAULT ((0)),
	[SignupStartDate] [datetime] NULL, [SignupEndDate] [datetime] NULL)
CREATE TABLE [dbo].[PromotionItemArea]([ID] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY, [PromotionItemID] [int] NOT NULL REFERENCES [dbo].[PromotionItem] ([ID]) ON DELETE CASCADE,
	[AreaID] [int] NOT NULL)
CREATE TABLE [dbo].[PointsCriteriaHeader]([ID] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY, [PromotionItemID] [int] NOT NULL REFERENCES [dbo].[PromotionItem] ([ID]) ON DELETE CASCADE,
	[PointsTypeID] [int] NOT NULL)
CREATE TABLE [dbo].[PointsCriteriaDetail]([ID] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[PointsCriteriaHeaderID] [int] NOT NULL REFERENCES [dbo].[PointsCriteriaHeader] ([ID]) ON DELETE CASCADE, [TierID] [int] NULL, [GroupID] [int] NULL,
	[PromotionItemPrizeID] [int] NULL, [PointsRequired] [int] NOT NULL, [EntryCount] [int] NOT NULL, [UseBase] [bit] NOT NULL DEFAULT ((0)),
	[BasePointsRequired] [int] NOT NULL DEFAULT ((0)), [SubtractBasePoints] [bit] NOT NULL DEFAULT ((0)))
CREATE TABLE [dbo].[VisitsCriteriaHeader]([ID] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY, [PromotionItemID] [int] NOT NULL REFERENCES [dbo].[PromotionItem] ([ID]) ON DELETE CASCADE)
CREATE TABLE [dbo].[VisitsCriteriaDetail]([ID] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[VisitsCriteriaHeaderID] [int] NOT NULL REFERENCES [dbo].[VisitsCriteriaHeader] ([ID]) ON DELETE CASCADE, [TierID] [int] NULL, [GroupID] [int] NULL,
	[PromotionItemPrizeID] [int] NULL, [VisitsRequired] [int] NOT NULL, [EntryCount] [int] NOT NULL)
CREATE TABLE [dbo].[PurchaseCriteriaHeader]([ID] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY, [PromotionItemID] [int] NOT NULL REFERENCES [dbo].[PromotionItem] ([ID]) ON DELETE CASCADE,
	[PointsTypeID] [int] NOT NULL)
CREATE TABLE [dbo].[PurchaseCriteriaDetail]([ID] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[PurchaseCriteriaHeaderID] [int] NOT NULL REFERENCES [dbo].[PurchaseCriteriaHeader] ([ID]) ON DELETE CASCADE, [TierID] [int] NULL, [GroupID] [int] NULL,
	[PromotionItemPrizeID] [int] NULL, [PointsCost] [int] NOT NULL)
CREATE TABLE [dbo].[FreeCriteriaHeader]([ID] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY, [PromotionItemID] [int] NOT NULL REFERENCES [dbo].[PromotionItem] ([ID]) ON DELETE CASCADE)
CREATE TABLE [dbo].[FreeCriteriaDetail]([ID] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[FreeCriteriaHeaderID] [int] NOT NULL REFERENCES [dbo].[FreeCriteriaHeader] ([ID]) ON DELETE CASCADE, [TierID] [int] NULL, [GroupID] [int] NULL, [FreeCount] [int] NOT NULL)
CREATE TABLE [dbo].[PointsBonusCriteriaHeader]([ID] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[PromotionItemID] [int] NOT NULL REFERENCES [dbo].[PromotionItem] ([ID]) ON DELETE CASCADE, [PointsTypeID] [int] NOT NULL)
CREATE TABLE [dbo].[PointsBonusCriteriaDetail]([ID] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[PointsBonusCriteriaHeaderID] [int] NOT NULL REFERENCES [dbo].[PointsBonusCriteriaHeader] ([ID]) ON DELETE CASCADE, [TierID] [int] NULL, [GroupID] [int] NULL,
	[PointsRequired] [int] NOT NULL, [EntryCount] [int] NOT NULL)
CREATE TABLE [dbo].[ScheduledBonusCriteriaHeader]([ID] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[PromotionItemID] [int] NOT NULL REFERENCES [dbo].[PromotionItem] ([ID]) ON DELETE CASCADE)
CREATE TABLE [dbo].[ScheduledBonusCriteriaDetail]([ID] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[ScheduledBonusCriteriaHeaderID] [int] NOT NULL REFERENCES [dbo].[ScheduledBonusCriteriaHeader] ([ID]) ON DELETE CASCADE,
	[Monday] [bit] NOT NULL DEFAULT ((0)), [Tuesday] [bit] NOT NULL DEFAULT ((0)), [Wednesday] [bit] NOT NULL DEFAULT ((0)), [Thursday] [bit] NOT NULL DEFAULT ((0)),
	[Friday] [bit] NOT NULL DEFAULT ((0)), [Saturday] [bit] NOT NULL DEFAULT ((0)), [Sunday] [bit] NOT NULL DEFAULT ((0)), [StartTime] [datetime] NOT NULL,
	[EndTime] [datetime] NOT NULL, [EntryCount] [int] NOT NULL)
CREATE TABLE [dbo].[ContributingBonusCriteriaHeader]([ID] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[PromotionItemID] [int] NOT NULL REFERENCES [dbo].[PromotionItem] ([ID]) ON DELETE CASCADE, [ContributeToPromotionItemID] [int] NOT NULL,
	[ContributingCriteriaType] [int] NOT NULL, [ContributingEntryType] [int] NULL, [EntryCount] [int] NOT NULL)
CREATE TABLE [dbo].[SpecialDayBonusCriteriaHeader]([ID] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[PromotionItemID] [int] NOT NULL REFERENCES [dbo].[PromotionItem] ([ID]) ON DELETE CASCADE, [SpecialDayID] [int] NOT NULL, [EntryCount] [int] NOT NULL)
CREATE TABLE [dbo].[VoucherConfig]([ID] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY, [PromotionItemID] [int] NOT NULL REFERENCES [dbo].[PromotionItem] ([ID]) ON DELETE CASCADE,
	[Limited] [bit] NOT NULL DEFAULT ((0)), [LimitedTo] [int] NULL, [Cost] [decimal](18, 2) NOT NULL)
CREATE TABLE [dbo].[ElectronicDrawConfig]([ID] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY, [PromotionItemID] [int] NOT NULL REFERENCES [dbo].[PromotionItem] ([ID]) ON DELETE CASCADE,
	[Limited] [bit] NOT NULL DEFAULT ((0)), [LimitedTo] [int] NULL)
CREATE TABLE [dbo].[ManualDrawConfig]([ID] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY, [PromotionItemID] [int] NOT NULL REFERENCES [dbo].[PromotionItem] ([ID]) ON DELETE CASCADE,
	[Limited] [bit] NOT NULL DEFAULT ((0)), [LimitedTo] [int] NULL)
CREATE TABLE [dbo].[IncentivisorConfig]([ID] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY, [PromotionItemID] [int] NOT NULL REFERENCES [dbo].[PromotionItem] ([ID]) ON DELETE CASCADE)
CREATE TABLE [dbo].[IncentivisorPrize]([ID] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[IncentivisorConfigID] [int] NOT NULL REFERENCES [dbo].[IncentivisorConfig] ([ID]) ON DELETE CASCADE, [PromotionItemPrizeID] [int] NOT NULL,
	[Position] [int] NOT NULL, [Disabled] [bit] NOT NULL DEFAULT ((0)))
CREATE TABLE [dbo].[EntryHeaderTx]([ID] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY, [PromotionItemID] [int] NOT NULL REFERENCES [dbo].[PromotionItem] ([ID]),
	[AccountNumber] [nvarchar](50) NULL, [FullName] [nvarchar](max) NULL, [CardTier] [nvarchar](50) NULL, [Entries] [int] NOT NULL, [IssueDateTime] [datetime] NOT NULL)
CREATE TABLE [dbo].[EntryDetailTx]([ID] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY, [EntryHeaderTxID] [int] NOT NULL, [EntryType] [int] NOT NULL, [Entries] [int] NOT NULL,
	[TierRule] [bit] NOT NULL DEFAULT ((0)), [GroupRule] [bit] NOT NULL DEFAULT ((0)), [QualifyingCriteriaID] [int] NOT NULL, [PointsTypeCode] [nvarchar](50) NULL,
	[FromPromotionItemID] [int] NULL, [SpecialDayID] [int] NULL)
CREATE TABLE [dbo].[EntryInjection]([ID] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY, [PromotionItemID] [int] NOT NULL, [AccountNumber] [nvarchar](50) NULL,
	[Amount] [int] NOT NULL, [Cancelled] [bit] NOT NULL DEFAULT ((0)))
CREATE TABLE [dbo].[VoucherTicket]([ID] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY, [PromotionItemID] [int] NOT NULL, [EntryDetailTxID] [int] NOT NULL,
	[VoucherNumber] [nvarchar](max) NULL, [VoucherNumberFriendly] [nvarchar](max) NULL, [Redeemed] [bit] NOT NULL DEFAULT ((0)), [Cancelled] [bit] NOT NULL DEFAULT ((0)))
CREATE TABLE [dbo].[IncentivisorTicket]([ID] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY, [PromotionItemID] [int] NOT NULL, [PromotionItemPrizeID] [int] NOT NULL,
	[EntryDetailTxID] [int] NOT NULL, [IncentivisorNumber] [nvarchar](max) NULL, [IncentivisorNumberFriendly] [nvarchar](max) NULL,
	[Redeemed] [bit] NOT NULL DEFAULT ((0)), [Cancelled] [bit] NOT NULL DEFAULT ((0)))
CREATE TABLE [dbo].[PickABoxTicket]([ID] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY, [PromotionItemID] [int] NOT NULL, [EntryDetailTxID] [int] NOT NULL,
	[PickABoxNumber] [nvarchar](max) NULL, [PickABoxNumberFriendly] [nvarchar](max) NULL, [Redeemed] [bit] NOT NULL DEFAULT ((0)), [Cancelled] [bit] NOT NULL DEFAULT ((0)))
CREATE TABLE [dbo].[ElectronicDrawTicket]([ID] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY, [PromotionItemID] [int] NOT NULL, [EntryDetailTxID] [int] NOT NULL,
	[StartTicketNumber] [int] NOT NULL, [EndTicketNumber] [int] NOT NULL, [TicketCount] [int] NOT NULL, [Cancelled] [bit] NOT NULL DEFAULT ((0)))
CREATE TABLE [dbo].[ElectronicDrawTicketHeader]([ID] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY, [PromotionItemID] [int] NOT NULL, [LastTicketNumber] [int] NOT NULL)
CREATE TABLE [dbo].[ElectronicDrawWinner]([ID] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY, [PromotionItemID] [int] NOT NULL, [PromotionItemPrizeID] [int] NOT NULL,
	[Confirmed] [bit] NOT NULL DEFAULT ((0)))
CREATE TABLE [dbo].[ManualDrawTicket]([ID] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY, [PromotionItemID] [int] NOT NULL, [EntryDetailTxID] [int] NOT NULL,
	[StartTicketNumber] [int] NOT NULL, [EndTicketNumber] [int] NOT NULL, [TicketCount] [int] NOT NULL, [Cancelled] [bit] NOT NULL DEFAULT ((0)))
CREATE TABLE [dbo].[ManualDrawTicketHeader]([ID] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY, [PromotionItemID] [int] NOT NULL, [LastTicketNumber] [int] NOT NULL)
CREATE TABLE [dbo].[ManualDrawTicketWinner]([ID] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY, [PromotionItemID] [int] NOT NULL, [PromotionItemPrizeID] [int] NOT NULL,
	[Confirmed] [bit] NOT NULL DEFAULT ((0)))
CREATE TABLE [dbo].[Bonus_PaymentTx]([ID] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY, [AccountNumber] [nvarchar](50) NULL, [DisplayName] [nvarchar](max) NULL,
	[PaymentStatus] [int] NOT NULL, [DistributePaymentType] [int] NOT NULL, [PaymentType] [int] NOT NULL, [PaymentAmount] [float] NOT NULL, [Comments] [nvarchar](max) NULL,
	[PaidToIdentifier] [nvarchar](max) NULL, [IssuedAtTerminalID] [int] NOT NULL, [IssuedAtTerminalName] [nvarchar](max) NULL)
CREATE TABLE [dbo].[ServiceTiming]([ID] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY, [SessionGroup] [uniqueidentifier] NOT NULL, [Module] [nvarchar](max) NULL,
	[Section] [nvarchar](max) NULL, [DateTime] [datetime] NOT NULL, [Hours] [int] NOT NULL, [Minutes] [int] NOT NULL, [Seconds] [int] NOT NULL, [Milliseconds] [int] NOT NULL)
CREATE TABLE [dbo].[LastCheckDate]([ID] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY, [LastCheckDate] [datetime] NOT NULL)
GO
-- One string per ticket of a ManualDrawTicket, as Entry.cs writes ticket ranges: item ID as 0000, then the ticket number as 000000.
CREATE FUNCTION [dbo].[fn_ManualDraw_GetTransactionTickets](@ManualDrawTicketID int)
RETURNS TABLE
AS
RETURN
	WITH Tickets (PromotionItemID, Number, LastNumber) AS (
		SELECT PromotionItemID, StartTicketNumber, EndTicketNumber FROM [dbo].[ManualDrawTicket] WHERE ID = @ManualDrawTicketID
		UNION ALL
		SELECT PromotionItemID, Number + 1, LastNumber FROM Tickets WHERE Number < LastNumber
	)
	SELECT FORMAT(PromotionItemID, '0000') + FORMAT(Number, '000000') AS Ticket FROM Tickets
GO
