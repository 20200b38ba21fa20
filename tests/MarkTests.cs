using System;
using System.Linq;
using System.Text.Json;
using Xunit;
using static PosServer.Tests.Server;

namespace PosServer.Tests
{
    /// <summary>
    /// Marks, the sub-account count, signatories and new codes.
    /// </summary>
    public class MarkTests
    {
        /// <summary>
        /// Products of user 5, 5 and 6 with the time stamps 11, 22 and 33 under a new parent.
        /// </summary>
        static long[] Three(out long parent)
        {
            long p = parent = Exec("insert into products (Code) values ('parent')");
            return new[] { (5, 11), (5, 22), (6, 33) }.Select(r => Exec("insert into products (Code, UserId, TimeStamp, Parent) values ('m', @0, @1, @2)", r.Item1, r.Item2, p)).ToArray();
        }

        static object Marked(long id) => Scalar("select Marked from products where Id = @0", id);

        [Fact]
        public void MarkValueSetsTheValueOnTheUsersRows()
        {
            long[] ids = Three(out _);
            Ask<object>("markvalue", new { TableName = "products", Field = "Marked", Value = 7, UserField = "UserId", User = 5, IdArr = ids });
            Assert.Equal(new object[] { 7, 7, null }, ids.Select(Marked));
        }

        [Fact]
        public void MarkTimeStampsTheCheckedRowsAndClearsTheOthers()
        {
            long[] ids = Three(out _);
            Exec("update products set Marked = 1 where Id = @0", ids[1]);
            var items = ids.Select((id, i) => new { Id = id, Checked = i == 1 ? 0 : 1 }).ToArray();
            Assert.Equal("3 items", Ask<string>("marktime", new { TableName = "products", Field = "Marked", UserField = "UserId", User = 5, Items = items }));
            Assert.InRange((int)Marked(ids[0]), DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 60, DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 60);
            Assert.Null(Marked(ids[1]));
            Assert.Null(Marked(ids[2]));
        }

        [Fact]
        public void CountSubAccountsCountsTheChildren()
        {
            Three(out long parent);
            Assert.Equal(3, Ask<int>("countsubaccts", new { TableName = "products", Parent = parent }));
            Assert.Equal(0, Ask<int>("countsubaccts", new { TableName = "products", Parent = 0 }));
        }

        [Fact]
        public void SignatoriesComeBackAsSaved()
        {
            int user = Random.Shared.Next(1, int.MaxValue);
            object Key(int u) => new { UserId = u, UserType = 1, ActForm = 6 };
            Ask<object>("savesignatories", new { UserId = user, UserType = 1, ActForm = 6, Data = new[] { new[] { "Old", "x", "y", "1" } } });
            Ask<object>("savesignatories", new { UserId = user, UserType = 1, ActForm = 6, Data = new[] { new[] { "Prepared", "Clerk", "Ann", "120" }, new[] { "Approved", "Boss", "Bob", "80" } } });
            Assert.Equal("[{\"No\":0,\"Name\":\"Ann\",\"Position\":\"Clerk\",\"Heading\":\"Prepared\",\"Width\":120},{\"No\":1,\"Name\":\"Bob\",\"Position\":\"Boss\",\"Heading\":\"Approved\",\"Width\":80}]",
                Post("getsignatories", Key(user)).Body);
            Assert.Empty(Ask<JsonElement[]>("getsignatories", Key(0)));
        }

        [Fact]
        public void NewCodeIsThePrefixAndTheNextNumber()
        {
            string prefix = Unique("K");
            Exec("insert into products (Code, Name) values (@0, 'a'), (@1, 'b'), (@2, 'b')", prefix + "007", prefix + "009", prefix + "041");
            Assert.Equal(prefix + "00042", Ask<string>("newcode", new { TableName = "products", Prefix = prefix, Digits = 5, Cond = "" }));
            Assert.Equal(prefix + "008", Ask<string>("newcode", new { TableName = "products", Prefix = prefix, Digits = 3, Cond = "Name = 'a'" }));
            Assert.Equal("none01", Ask<string>("newcode", new { TableName = "products", Prefix = "none", Digits = 2, Cond = "" }));
        }
    }
}
