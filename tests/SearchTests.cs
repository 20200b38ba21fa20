using System.Linq;
using System.Net;
using Xunit;
using static PosServer.Tests.Server;

namespace PosServer.Tests
{
    /// <summary>
    /// company, login, the searches and changepassword.
    /// </summary>
    public class SearchTests
    {
        static object LoginBody(string code, string password, bool revalidate = false) => new
        {
            Cc = code, Pp = password, TableName = "users", PpField = "Pp", Select = 0, Cond = "", AppSettings = "db,ApiUser", Revalidate = revalidate
        };

        static long NewUser(string code, string password) =>
            Exec("insert into users (Code, Pp, Name, Position) values (@0, sha2(@1, 256), 'Ann', ' Cook ')", code, password);

        [Fact]
        public void CompanyIsTheFirstActiveAccount()
        {
            Exec("update accounts set IsActive = 0");
            Exec("insert into accounts (Name, Description, IsActive) values ('Old', 'Closed', 0)");
            Assert.Equal("null", Get("company"));
            Exec("insert into accounts (Name, Description, IsActive) values ('Shop', ' Main shop ', 1)");
            Assert.Equal(new[] { "Shop", "Main shop", "calvanor" }, System.Text.Json.JsonSerializer.Deserialize<string[]>(Get("company")));
        }

        [Fact]
        public void LoginAnswersTheRowOnlyForTheRightPassword()
        {
            string code = Unique("u");
            long id = NewUser(code, "secret");
            string[] row = Ask<string[]>("login", LoginBody(code, "secret"));
            string salt = decimal.Truncate((id * 2.7m - decimal.Truncate(id * 2.7m)) * 7).ToString();
            Assert.Equal(new[] { salt + "." + id, code }, row[..2]);
            Assert.Equal(new[] { "Ann", "Cook", salt, "calvanor", "TRUE|pos" }, row[3..]);
            Assert.Equal(new[] { id.ToString() }, Ask<string[]>("login", LoginBody(code, "secret", true)));
            Assert.Null(Ask<string[]>("login", LoginBody(code, "wrong")));
        }

        [Fact]
        public void SearchIdTakesEachSqlForm()
        {
            string code = Unique("S");
            long id = Exec("insert into products (Code, Name) values (@0, 'Pear')", code);
            Assert.Equal(new[] { code, "Pear" }, Ask<string[]>("searchid", new { TableName = "products", Id = id, Sql = "", OtherFields = "Code, Name", Cond = "Id = ?id" }));
            Assert.Equal(new[] { id.ToString(), code, "Pear" }, Ask<string[]>("searchid", new { TableName = "products", Id = id, Sql = "*", Cond = "Id = ?id" })[..3]);
            Assert.Equal(new[] { "Pear" }, Ask<string[]>("searchid", new { TableName = "products", Id = id, Sql = "SELECT Name FROM products", Cond = "Code = ?pp0", Pars = new[] { Par("c", 0, code) } }));
            Assert.Null(Ask<string[]>("searchid", new { TableName = "products", Id = 0, Sql = "SELECT Name FROM products", Cond = "" }));
        }

        [Fact]
        public void SearchCodeTakesEachSqlForm()
        {
            string code = Unique("C");
            long id = Exec("insert into products (Code, Name) values (@0, 'Plum')", code);
            Assert.Equal(new[] { id.ToString(), "Plum" }, Ask<string[]>("searchcode", new { TableName = "products", Code = code, Sql = "", OtherFields = "Id, Name", Cond = "Code = ?code" }));
            Assert.Equal(new[] { id.ToString(), code, "Plum" }, Ask<string[]>("searchcode", new { TableName = "products", Code = code, Sql = "*", Cond = "Code = ?code" })[..3]);
            Assert.Equal(new[] { "Plum" }, Ask<string[]>("searchcode", new { TableName = "products", Code = code, Sql = "SELECT Name FROM products", Cond = "" }));
            Assert.Empty(Ask<string[]>("searchcode", new { TableName = "products", Code = "none", Sql = "SELECT Name FROM products", Cond = "" }));
        }

        [Fact]
        public void SearchNextStepsByCodeWithinTheCondition()
        {
            string p = Unique("N");
            foreach (string c in new[] { "1", "2", "3" }) Exec("insert into products (Code, Name) values (@0, @1)", p + c, "n" + c);
            object Body(string code, string op, string sql) => new
            {
                TableName = "products", Code = code, Sql = sql, OtherFields = "Code, Name", Operator = op, Cond = " AND Code LIKE ?pre", Pars = new[] { Par("pre", 0, p + "%") }
            };
            Assert.Equal(new[] { p + "3", "n3" }, Ask<string[]>("searchnext", Body(p + "2", ">", "-")));
            Assert.Equal(new[] { "n1" }, Ask<string[]>("searchnext", Body(p + "2", "<", "-SELECT Name FROM products")));
            Assert.Equal(HttpStatusCode.NoContent, Post("searchnext", Body(p + "3", ">", "-")).Status);
        }

        [Fact]
        public void SearchLikeFindsNamesStartingWithTheValue()
        {
            string p = Unique("L");
            foreach (string n in new[] { "b", "a", "c" }) Exec("insert into products (Code, Name) values (@0, @1)", p + n, p + n);
            var rows = Ask<string[][]>("searchlike", new { TableName = "products", Field = "Name", Value = p, Sql = "-", OtherFields = "Code", Cond = "" });
            Assert.Equal(new[] { p + "a", p + "b", p + "c" }, rows.Select(r => r[0]));
            Assert.Single(Ask<string[][]>("searchlike", new { TableName = "products", Field = "Name", Value = p + "a,", Sql = "-", OtherFields = "Code", Cond = "" }));
        }

        [Fact]
        public void ChangePasswordNeedsTheOldOne()
        {
            string code = Unique("u");
            long id = NewUser(code, "old");
            object Change(string oldPp) => new { TableName = "users", PpField = "Pp", UserId = id, OldPp = oldPp, NewPp = "new" };
            Assert.Equal(HttpStatusCode.Unauthorized, Post("changepassword", Change("old"), auth: false).Status);
            Assert.Equal(HttpStatusCode.NoContent, Post("changepassword", Change("wrong")).Status);
            Assert.NotNull(Ask<string[]>("login", LoginBody(code, "old")));
            Assert.Equal("null", Post("changepassword", Change("old")).Body);
            Assert.NotNull(Ask<string[]>("login", LoginBody(code, "new")));
            Assert.Null(Ask<string[]>("login", LoginBody(code, "old")));
        }
    }
}
