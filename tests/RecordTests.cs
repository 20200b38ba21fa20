using System.Net;
using Xunit;
using static PosServer.Tests.Server;

namespace PosServer.Tests
{
    /// <summary>
    /// Writing records, transaction numbers and Program's after-save hooks.
    /// </summary>
    public class RecordTests
    {
        static object Text(string name, string value) => Par(name, 0, value);

        static long NewProduct(string code) => Exec("insert into products (Code, Name) values (@0, 'x')", code);

        static object UserAct(string info) => Scalar("select Action from useract where Info = @0", info);

        [Fact]
        public void NewRecordInsertsLogsAndRefusesADuplicate()
        {
            string code = Unique("R");
            object Body() => new { TableName = "products", Pars = new[] { Par("Price", 3, "2.5"), Text("Code", code) }, UniqIndex = 1, ExecPar = 99, UserId = 7, UserType = 1, ActForm = 6, ActInfo = " new" };
            long id = Ask<long>("newrecord", Body());
            Assert.Equal(2.5m, Scalar("select Price from products where Id = @0 and Code = @1", id, code));
            Assert.Equal((byte)1, UserAct("#" + id + " new"));
            var (status, body) = Post("newrecord", Body());
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Contains("Code" + code, body);
            Assert.Equal(1L, Scalar("select count(*) from products where Code = @0", code));
        }

        [Fact]
        public void UpdateRecordChangesTheRowUnlessTheValueIsTaken()
        {
            string code = Unique("U"), taken = Unique("T");
            long id = NewProduct(code);
            NewProduct(taken);
            object Body(string c) => new { TableName = "products", Id = id, Pars = new[] { Text("Name", "renamed"), Text("Code", c) }, UniqIndex = 1, ExecPar = 99, UserId = 7 };
            Assert.Equal(1, Ask<int>("updaterecord", Body(code)));
            Assert.Equal("renamed", Scalar("select Name from products where Id = @0", id));
            Assert.Equal((byte)2, UserAct("#" + id));
            Assert.Equal(HttpStatusCode.BadRequest, Post("updaterecord", Body(taken)).Status);
            Assert.Equal(code, Scalar("select Code from products where Id = @0", id));
        }

        [Fact]
        public void UpdateFieldSetsOneFieldUnderBothUrls()
        {
            long id = NewProduct(Unique("F"));
            Assert.Equal(HttpStatusCode.OK, Post("updatefield", new { TableName = "products", Id = id, Par = Par("Parent", 2, 5) }).Status);
            Assert.Equal(5u, Scalar("select Parent from products where Id = @0", id));
            Assert.Equal(HttpStatusCode.Unauthorized, Post("Table/UpdateField", new { TableName = "products", Id = id, Par = Par("Parent", 2, 6) }, auth: false).Status);
            Assert.Equal(HttpStatusCode.OK, Post("Table/UpdateField", new { TableName = "products", Id = id, Par = Par("Parent", 2, 6) }).Status);
            Assert.Equal(6u, Scalar("select Parent from products where Id = @0", id));
        }

        [Fact]
        public void UpdateFieldsSetsSeveralFieldsUnderBothUrls()
        {
            long id = NewProduct(Unique("M"));
            Assert.Equal(HttpStatusCode.OK, Post("updatefields", new { TableName = "products", Id = id, Pars = new[] { Par("Parent", 2, 8), Text("Name", "both") } }).Status);
            Assert.Equal("8 both", Scalar("select concat(Parent, ' ', Name) from products where Id = @0", id));
            Assert.Equal(HttpStatusCode.OK, Post("Table/MultiUpdateField", new { TableName = "products", Id = id, Pars = new[] { Par("Parent", 2, 9) } }).Status);
            Assert.Equal(9u, Scalar("select Parent from products where Id = @0", id));
        }

        [Fact]
        public void DeleteRecordRefusesARowInUse()
        {
            long used = NewProduct(Unique("D")), free = NewProduct(Unique("D"));
            Exec("insert into sales_head (TranNo, ProductId) values ('D', @0)", used);
            object Body(long id) => new { TableName = "products", TranTables = "sales_head;ProductId", TranCond = "", Id = id, Cond = "", ExecPars = new object[0], UserId = 7, ActInfo = "gone" };
            Assert.Contains("ProductId", Ask<string>("deleterecord", Body(used)));
            Assert.Equal(1L, Scalar("select count(*) from products where Id = @0", used));
            Assert.Equal(1, Ask<int>("deleterecord", Body(free)));
            Assert.Null(Scalar("select Id from products where Id = @0", free));
            Assert.Equal((byte)3, UserAct("Id = " + free + " gone"));
            long other = NewProduct(Unique("D"));
            Assert.Equal(1, Ask<int>("Table/DeleteTableRecord", Body(other)));
        }

        [Fact]
        public void NewTranIdInsertsTheNumberOnce()
        {
            int no = System.Random.Shared.Next(1000, int.MaxValue);
            object Body() => new { TranTable = "sales_head", TranType = 5, TranField = "TranNo", TranNo = no, StationField = "", StationId = 0, User = 3 };
            long id = Ask<long>("newtranid", Body());
            Assert.Equal(no.ToString(), Scalar("select TranNo from sales_head where Id = @0", id));
            Assert.Equal(1, Ask<long>("Table/NewTranId", Body()));
        }

        [Fact]
        public void NewTranNoGivesTheNextFreeNumber()
        {
            object Body() => new { TranTable = "sales_head", TranType = 77, TranField = "TranNo", StationField = "", StationId = 0, User = 4 };
            uint first = Ask<uint>("newtranno", Body());
            Assert.Equal(first, Ask<uint>("Table/NewTranNo", Body()));
            Exec("insert into sales_head (TranNo) values (@0)", first.ToString());
            Assert.Equal(first + 1, Ask<uint>("newtranno", Body()));
            Assert.Equal(first + 1, Scalar("select MaxTranNo from Track_TranNoInfo where TranType = 77 and User = '4'"));
        }

        [Fact]
        public void NewTranIdAndNoKeepToTheirStation()
        {
            string no = System.Random.Shared.Next(1000, int.MaxValue).ToString();
            foreach (int station in new[] { 3, 7, 0 })
            {
                object Body() => new { TranTable = "sales_head", TranType = 6, TranField = "TranNo", TranNo = no, StationField = "StationId", StationId = station, User = 3 };
                long id = Ask<long>("newtranid", Body());
                Assert.Equal(station, System.Convert.ToInt32(Scalar("select StationId from sales_head where Id = @0 and TranNo = @1", id, no)));
                Assert.Equal(1, Ask<long>("newtranid", Body()));
                Assert.Equal(1u, Ask<uint>("newtranno", Body()));
            }
            Assert.Equal(3L, Scalar("select count(*) from Track_TranNoInfo where TranType = 6"));
        }

        [Fact]
        public void TranExistFindsTheTableThatUsesTheId()
        {
            long id = NewProduct(Unique("E"));
            string no = Unique("E");
            Exec("insert into sales_head (TranNo, ProductId) values (@0, @1)", no, id);
            Assert.Equal("Sales", Ask<string>("tranexist", new { Field = "ProductId", TranTables = "sales_head Sales", Cond = "ProductId", Id = id }));
            Assert.Null(Ask<string>("tranexist", new { Field = "ProductId", TranTables = "sales_head Sales", Cond = "ProductId", Id = id + 1000 }));
            Assert.True(Ask<bool>("Track/TranExist", new { TranNo = no, TableName = "sales_head", TranField = "TranNo", TranWhere = "" }));
            Assert.False(Ask<bool>("Track/TranExist", new { TranNo = no + "x", TableName = "sales_head", TranField = "TranNo", TranWhere = "" }));
        }

        [Fact]
        public void SaveVoucherReplacesTheShopTypeNamedByTheGroup()
        {
            Exec("delete from products where Id = 243; delete from im_pos_type where id = 243");
            Ask<long>("newrecord", new { TableName = "products", Pars = new[] { Par("Id", 1, 243), Text("Name", "voucher") }, ExecAfter = 1, ExecPar = 700 });
            Assert.Equal(1L, Scalar("select count(*) from im_pos_type where id = 243"));
        }

        [Fact]
        public void SaveSalesSetsTheTicketsStateAndLogsIt()
        {
            long id = Exec("insert into im_pos_sales (src, status, pos_posting_id) values (5, 1, 'P1')");
            object Body(string state) => new { TableName = "im_pos_sales", Id = id, Pars = new[] { Text("machine_id", "M"), Text("state", state) }, ExecAfter = 2, ExecPar = 1 };
            Ask<int>("updaterecord", Body(id + "|5|4|3|0"));
            Assert.Equal("5 3 1 M", Scalar("select concat(status, ' ', card_type, ' ', carry_scene, ' ', machine_id) from im_pos_sales where id = @0", id));
            Assert.Equal(5, System.Convert.ToInt32(Scalar("select src from im_pos_sales_item where sales_id = @0", id)));
            Assert.Equal(" state2:state", Scalar("select concat(c_mark, ' ', c_operation) from im_oplog where c_id = @0", id));
        }

        [Fact]
        public void SaveSalesOfServiceSalesKeepsItsItem()
        {
            long id = Exec("insert into im_pos_sales (src) values (10)");
            object Body(string state) => new { TableName = "im_pos_sales", Id = id, Pars = new[] { Text("machine_id", "M"), Text("state", state) }, ExecAfter = 2, ExecPar = 1 };
            Ask<int>("updaterecord", Body(id + "|10|4|3|0|0|55|12.5|1"));
            Assert.Equal("10 55 3 12.50 1", Scalar("select concat(src, ' ', item_id, ' ', card_type, ' ', amount, ' ', item_type) from im_pos_sales4_item where sales_id = @0", id));
            Ask<int>("updaterecord", Body(id + "|10|1|6|0|2|77|3.5|2"));
            Assert.Equal("77 2 6 -3.50", Scalar("select concat(item_id, ' ', item_type, ' ', times, ' ', amount) from im_pos_sales4_item where sales_id = @0", id));
            Assert.Equal("_qty", Scalar("select c_mark from im_oplog where c_id = @0 limit 1", id));
        }

        [Fact]
        public void SaveSales4CountsTheItemTimesOfTheNewTicket()
        {
            long id = Ask<long>("newrecord", new
            {
                TableName = "im_pos_sales", ExecAfter = 10, ExecPar = 2,
                Pars = new[] { Par("src", 1, 10), Text("machine_id", "M4"), Text("pos_id", "-"), Par("type", 1, 10), Par("card", 1, 2), Par("amount", 3, "9.5"), Par("times", 1, 4), Par("item", 2, 66) }
            });
            Assert.Equal("M4", Scalar("select machine_id from im_pos_sales where id = @0", id));
            Assert.Equal("10 66 4 9.50 2", Scalar("select concat(src, ' ', item_id, ' ', times, ' ', amount, ' ', item_type) from im_pos_sales4_item where sales_id = @0", id));
        }
    }
}
