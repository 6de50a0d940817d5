/*
 * Tests the EF-backed DataService repositories for Group and GroupMember, raw Dapper SQL through
 * TestDatabase, and a table-valued function. Each test uses names or account numbers starting with
 * "DA" so that its rows can be told apart in the shared database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataAccess.Context;
using DataAccess.DataSource;
using Models.System;
using Xunit;

namespace Backend.Tests
{
    /// DataAccess (EF6) and raw Dapper SQL on the SQL Server stand-in with DataAccess/Schema.sql.
    [Collection("Database")]
    public class DataAccessTests
    {
        /// <summary>
        /// xUnit builds a new instance per test, so every test makes sure the database server is
        /// running first.
        /// </summary>
        public DataAccessTests() { TestDatabase.EnsureStarted(); }

        [Fact]
        public void Group_AddFindWalkUpdateClearAndDelete()
        {
            // Each step opens a fresh DataService and context, so later reads come from the
            // database and not from entities an earlier context already tracks.
            using (var ds = new DataService(new DbContext()))
                ds.Group.Add(new Group { Name = "DA expired", ExpiryDate = DateTime.Now.AddDays(-60),
                    GroupMembers = new List<GroupMember> { new GroupMember { AccountNumber = "DA1", UID = Guid.NewGuid() }, new GroupMember { AccountNumber = "DA2", UID = Guid.NewGuid() } } }, true);
            using (var ds = new DataService(new DbContext()))
            {
                // The expiry date of 60 days ago meets the 28-day cutoff.
                var group = ds.Group.Find(m => m.Name == "DA expired" && m.ExpiryDate <= DateTime.Now.AddDays(-28)).Single();
                Assert.Equal(new[] { "DA1", "DA2" }, group.GroupMembers.Select(m => m.AccountNumber).OrderBy(a => a));
                group.LastUpdatedDateTime = DateTime.Now;
                // The test expects Update with a null member collection to remove the stored
                // members. The next block checks both the navigation property and the GroupMember
                // table.
                group.GroupMembers = null;
                Assert.True(ds.Group.Update(group, true));
            }
            using (var ds = new DataService(new DbContext()))
            {
                var group = ds.Group.Find(m => m.Name == "DA expired").Single();
                Assert.NotNull(group.LastUpdatedDateTime);
                Assert.Empty(group.GroupMembers);
                Assert.Empty(ds.GroupMember.Find(m => m.GroupID == group.ID));
                // The delete goes through a separate service while ds is still open; the Find that
                // follows must still see the row gone.
                using (var other = new DataService(new DbContext())) other.Group.Delete(group, true);
                Assert.Empty(ds.Group.Find(m => m.Name == "DA expired"));
            }
        }

        [Fact]
        public void RawQuery_WithParametersAndBracketedTable()
        {
            // Group is a reserved word in SQL, so the table name is bracketed. SCOPE_IDENTITY cast
            // to int returns the new row's ID.
            int id = TestDatabase.Query<int>("INSERT INTO [Group] ([Name], [ExpiryDate]) VALUES (@Name, @Expiry); SELECT CAST(SCOPE_IDENTITY() AS int)",
                new { Name = "DA raw", Expiry = new DateTime(2030, 1, 2) }).Single();
            TestDatabase.Exec("INSERT INTO GroupMember (GroupID, AccountNumber) VALUES (@id, @AccountNumber)", new { id, AccountNumber = "DA3" });
            var group = TestDatabase.Query<Group>("SELECT * FROM [Group] INNER JOIN GroupMember ON GroupMember.GroupID = [Group].ID WHERE AccountNumber = @AccountNumber AND [Group].ID = @id",
                new { AccountNumber = "DA3", id }).Single();
            Assert.Equal("DA raw", group.Name);
            Assert.Equal(new DateTime(2030, 1, 2), group.ExpiryDate);
        }

        [Fact]
        public void ManualDrawFunction_ReturnsOneStringPerTicket()
        {
            int id = TestDatabase.Query<int>("INSERT INTO ManualDrawTicket (PromotionItemID, EntryDetailTxID, StartTicketNumber, EndTicketNumber, TicketCount) VALUES (12, 0, 345, 347, 3); SELECT CAST(SCOPE_IDENTITY() AS int)").Single();
            // MAXRECURSION 0 lifts SQL Server's default limit of 100 recursion levels for this
            // query.
            var tickets = TestDatabase.Query<string>("SELECT * FROM [dbo].[fn_ManualDraw_GetTransactionTickets] (@ManualDrawTicketID) OPTION(MAXRECURSION 0)", new { ManualDrawTicketID = id });
            // Tickets 345 to 347 give three rows in ticket order. Each row is expected as item 12
            // and the ticket number, both zero-padded and joined.
            Assert.Equal(new[] { "0012000345", "0012000346", "0012000347" }, tickets);
        }
    }
}
