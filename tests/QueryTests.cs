using System.Linq;
using Xunit;
using static PosServer.Tests.Server;

namespace PosServer.Tests
{
    /// <summary>
    /// The client's queries and the look-ups by id, field and name.
    /// </summary>
    public class QueryTests
    {
        /// <summary>
        /// Three products whose codes start with a prefix of their own, named n1 to n3.
        /// </summary>
        static string Three()
        {
            string p = Unique("Q");
            foreach (string c in new[] { "1", "2", "3" }) Exec("insert into products (Code, Name, Price) values (@0, @1, @2)", p + c, "n" + c, int.Parse(c));
            return p;
        }

        static object Sql(string sql, params object[] pars) => new { Sql = sql, Pars = pars };

        [Fact]
        public void QueryAnswersEveryRow()
        {
            string p = Three();
            var rows = Ask<string[][]>("query", Sql("SELECT Code, Price FROM products WHERE Code LIKE @p\\nORDER BY Code", Par("p", 0, p + "%")));
            Assert.Equal(new[] { p + "1", "1.00" }, rows[0]);
            Assert.Equal(3, rows.Length);
        }

        [Fact]
        public void QueryProgressIsFollowedByProgress()
        {
            string p = Three();
            var rows = Ask<string[][]>("queryprogress", new { Sql = "SELECT Name FROM products WHERE Code LIKE @p", Pars = new[] { Par("p", 0, p + "%") }, ProgressId = 4711, ProgressMaxValue = 3, SendInterval = 2 });
            Assert.Equal(new[] { "n1", "n2", "n3" }, rows.Select(r => r[0]));
            Assert.Equal("3/3", Post("progress", "4711").Body);
            Assert.Equal("/", Post("progress", "4712").Body);
        }

        [Fact]
        public void QueriesAnswersOneListASelect()
        {
            string p = Three();
            var lists = Ask<string[][][]>("queries", Sql("SELECT Name FROM products WHERE Code = @p;SELECT 1, 2;", Par("p", 0, p + "2")));
            Assert.Equal(new[] { "n2" }, lists[0].Single());
            Assert.Equal(new[] { "1", "2" }, lists[1].Single());
        }

        [Fact]
        public void QueryRowAnswersTheFirstRowOrNone()
        {
            string p = Three();
            Assert.Equal(new[] { p + "1", "n1" }, Ask<string[]>("queryrow", Sql("SELECT Code, Name FROM products WHERE Code LIKE @p ORDER BY Code", Par("p", 0, p + "%"))));
            Assert.Empty(Ask<string[]>("queryrow", Sql("SELECT Code FROM products WHERE Code = 'none'")));
        }

        [Fact]
        public void QueryColAnswersTheFirstColumnsValues()
        {
            string p = Three();
            Exec("insert into products (Code, Name) values (@0, '')", p + "4");
            Assert.Equal(new[] { "n1", "n2", "n3" }, Ask<string[]>("querycol", Sql("SELECT Name FROM products WHERE Code LIKE @p ORDER BY Code", Par("p", 0, p + "%"))));
        }

        [Fact]
        public void QueryScalarAnswersTheValueOrNull()
        {
            string p = Three();
            Assert.Equal("6.00", Ask<string>("queryscalar", Sql("SELECT SUM(Price) FROM products WHERE Code LIKE @p", Par("p", 0, p + "%"))));
            Assert.Null(Ask<string>("queryscalar", Sql("SELECT Name FROM products WHERE Code = 'none'")));
        }

        [Fact]
        public void IdFromFieldAnswersTheIdOrZero()
        {
            string p = Three();
            Assert.Equal(Scalar("select Id from products where Code = @0", p + "2"), Ask<uint>("idfromfld", new { TableName = "products", Field = "Code", Value = p + "2" }));
            Assert.Equal(0u, Ask<uint>("idfromfld", new { TableName = "products", Field = "Code", Value = "none" }));
        }

        [Fact]
        public void FieldFromIdAnswersTheFieldOrEmpty()
        {
            long id = Exec("insert into products (Code, Name) values ('f', 'fig')");
            Assert.Equal("fig", Ask<string>("fldfromid", new { TableName = "products", Field = "Name", Id = id }));
            Assert.Equal("", Ask<string>("fldfromid", new { TableName = "products", Field = "Name", Id = 0 }));
        }

        [Fact]
        public void FieldsFromIdAnswersTheFieldsOrNone()
        {
            long id = Exec("insert into products (Code, Name) values ('g', 'guava')");
            Assert.Equal(new[] { "guava", "g" }, Ask<string[]>("fldsfromid", new { TableName = "products", Fields = "Name, Code", Id = id }));
            Assert.Empty(Ask<string[]>("fldsfromid", new { TableName = "products", Fields = "Name, Code", Id = 0 }));
        }

        [Fact]
        public void CheckExistAnswersOneOrZero()
        {
            string p = Three();
            Assert.Equal(1, Ask<int>("checkexist", new { Table = "products", Cond = $"Code = '{p}3'" }));
            Assert.Equal(0, Ask<int>("checkexist", new { Table = "products", Cond = $"Code = '{p}4'" }));
        }

        [Fact]
        public void IdNameFindsOrInsertsTheName()
        {
            string name = Unique("Zeta");
            long id = Ask<long>("idname", new { TableName = "products", Name = name, AutoCode = true });
            Assert.Equal(id, Ask<long>("idname", new { TableName = "products", Name = name }));
            string code = (string)Scalar("select Code from products where Id = @0", id);
            Assert.Matches("^Z[0-9]{4}$", code);
            long next = Ask<long>("idname", new { TableName = "products", Name = Unique("Zeta"), AutoCode = true });
            Assert.Equal("Z" + (int.Parse(code[1..]) + 1).ToString("0000"), Scalar("select Code from products where Id = @0", next));
            long plain = Ask<long>("idname", new { TableName = "products", Name = Unique("plain") });
            Assert.Equal("", Scalar("select Code from products where Id = @0", plain));
        }

        [Fact]
        public void NonQueryRunsEachStatementAndLogs()
        {
            string code = Unique("NQ");
            long[] answer = Ask<long[]>("nonquery", new { Sql = "INSERT INTO products (Code, Name) VALUES (@c, 'nq')", Pars = new[] { Par("c", 0, code) }, UserId = 9, ActInfo = " nq" });
            Assert.Equal(new[] { System.Convert.ToInt64(Scalar("select Id from products where Code = @0", code)), 1L }, answer);
            Assert.Equal("2 @" + answer[0] + " nq", Scalar("select concat(Action, ' ', Info) from useract where UserId = 9 order by Id desc limit 1"));
            string sql = $"UPDATE products SET Price = 1 WHERE Code = '{code}';UPDATE products SET Price = Price + 1 WHERE Code = '{code}'";
            Assert.Equal(new[] { 0L, 1L }, Ask<long[]>("nonquery", new { Sql = sql, Multiple = 1 }));
            Assert.Equal(2m, Scalar("select Price from products where Code = @0", code));
        }
    }
}
