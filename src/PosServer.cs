/*
 * Keeps per-card-type lookup tables and hooks, and runs the hooks that follow a save or a file
 * upload. Most arrays have eleven slots indexed by card type 1 to 10, with slot 0 left empty or
 * null, so one card type number selects its table names, label, save hook (ExecAfter) and upload
 * hook (ExecAfterUpload). Save hooks parse request parameters, update im_pos_sales and its item
 * tables, log the operation and pass item counts to im_cacl_item_times through NewItemTimes.
 * Upload hooks store a file, return its text, or import spreadsheet rows into im_pos_sales,
 * inserting or updating by image id. UserSql holds setup scripts that must run in order, because
 * the last copies the table the one before it creates.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.OleDb;
using System.IO;
using System.Web;
using System.Linq;
using System.Resources;
using System.Security.Cryptography;
using System.Drawing.Imaging;
using Jil;
using MySql.Data.MySqlClient;
using TWebApi;
using TLibs;
using MyExcelLib;
using ExcelDataReader;

namespace PosServer {
  public class Program {
    public static string SiasDb;
    public static TConnection CalvanorDb;
    /// <summary>
    /// The company's accounts, a table of TApp.Database.
    /// </summary>
    public static readonly string dbAccounts = "accounts";
    /// <summary>
    /// Separates the parts of a ticket's state that a client sends in one parameter.
    /// </summary>
    public const char SplitCode = '|';
    /// <summary>
    /// Setup scripts by step; slot 0 is empty. Step 1 uses replace, so re-running it overwrites the
    /// five im_pos_type rows by id instead of failing. Step 3 uses create table like and needs step
    /// 2's im_pos_sales to exist. In im_pos_sales, idx_src and idx_shift are unique, so a second
    /// ticket with the same src, machine_id and ticket_id is rejected.
    /// </summary>
    public static readonly Func<string>[] UserSql = new Func<string>[] {
      ()=>string.Empty,
      ()=>@"
        replace im_pos_type (id,c_name,c_desc,confirm_mode,exp_print)
        values
        (4,'餐饮','餐饮',2,0),
        (2,'超市','超市',2,0),
        (3,'影院','影院',2,0),
        (5,'娱乐','娱乐',2,0),
        (1,'百货','百货',2,0)
      ",
      ()=>@"
        create table im_pos_sales (
          id int unsigned not null default 0 comment '关联单号',
          src tinyint unsigned not null default 0 comment '来源类型',
          dept_id tinyint unsigned not null default 0 comment '门店编码',
          ticket_id smallint unsigned not null default 0 comment '业务单号',
          cashier tinyint unsigned not null default 0 comment '收款员',
          shift tinyint unsigned not null default 0 comment '交班序号',
          machine_id tinyint unsigned not null default 0 comment '机号',
          is_past enum ('0','1') not null default '0' comment '是否过班',
          rec_date timestamp not null default current_timestamp comment '记录时间',
          pos_date date not null default '1000-1-1' comment '交易日期',
          manual_id int unsigned not null default 0 comment '手工单号',
          member_no varchar(30) not null default '' comment '会员卡号',
          amount decimal(12,2) not null default 0 comment '交易金额',
          sales_qty int not null default 0 comment '商品数量',
          discount_qty int not null default 0 comment '折扣数量',
          giveaway_qty int not null default 0 comment '赠送数量',
          discount decimal(12,2) not null default 0 comment '折扣金额',
          giveaway decimal(12,2) not null default 0 comment '赠送金额',
          rounding decimal(10,2) not null default 0 comment '舍入金额',
          cash_alt decimal(12,2) not null default 0 comment '现金找补',
          change_return decimal(12,2) not null default 0 comment '找零金额',
          service_charges decimal(12,2) not null default 0 comment '服务费',
          invoice_flag enum ('0','1') not null default '0' comment '自动开票',
          invoice_no int unsigned not null default 0 comment '电子发票号码',
          rcv_user varchar(20) not null default '' comment '收款员',
          company_code varchar(30) not null default '' comment '',
          integral_balance int not null default 0 comment '当前积分类余额',
          share_user varchar(4) not null default '' comment '介绍人',
          is_medicare enum ('0','1') not null default '0' comment '是否医保',
          medicare_no varchar(10) not null default '' comment '医保卡号',
          echeck_amount decimal(12,2) not null default 0 comment '医保结算金额',
          height decimal(12,2) not null default 0 comment '身高',
          weight decimal(12,2) not null default 0 comment '体重',
          card_type tinyint unsigned not null default 0 comment '卡类型',
          carry_scene enum ('0','1') not null default '0' comment '挂账场景',
          bankcard_name varchar(50) not null default '' comment '银行卡名称',
          bankcard_flag varchar(30) not null default '' comment '银行卡标志',
          bankcard_class varchar(30) not null default '' comment '银行卡分类',
          pay_account_no varchar(10) comment '个人账号',
          pay_date date not null default '1000-1-1' comment '原始日期',
          posting_id varchar(20) not null default '' comment '刷卡凭证号',
          pos_time time not null default '00:00:00' comment '交易时间',
          pos_date2 date not null default '1000-1-1' comment '交易日期',
          ecard_no varchar(20) not null default '' comment '会员卡号',
          card_book_no varchar(20) not null default '' comment '卡账户',
          check_date date not null default '1000-1-1' comment '检查日期',
          check_time time not null default '00:00:00' comment '检查时间',
          card_pwd varchar(10) not null default '' comment '卡密码',
          pos_card_no varchar(20) not null default '' comment 'POS机卡号',
          pos_posting_id varchar(20) not null default '' comment 'POS机凭证号',
          pos_terminal_id varchar(20) not null default '' comment 'POS终端号',
          pos_time2 time not null default '00:00:00' comment 'POS交易时间',
          pos_date3 date not null default '1000-1-1' comment 'POS交易日期',
          ref_no varchar(20) not null default '' comment '回收单号',
          order_no varchar(20) not null default '' comment '订单号',
          seats_info varchar(30) not null default '' comment '影院座位信息',
          printed enum ('0','1') not null default '0' comment '小票已打印',
          user_def_info varchar(200) not null default '' comment '影院自定义信息',
          ref_id int not null default 0 comment '源单号',
          serial_no int unsigned not null default 0 comment '收银序号',
          status int unsigned not null default 0 comment '状态',
          mark varchar(200) not null default '' comment '备注',
        primary key (id),
        unique key idx_src (src,machine_id,ticket_id),
        unique key idx_shift (machine_id,shift,cashier,pos_date,serial_no),
        key idx_dept (dept_id,pos_date,cashier,serial_no),
        key idx_date (pos_date,dept_id,src,machine_id,cashier,shift,serial_no),
        key idx_user (cashier,pos_date,dept_id,src,machine_id,shift,serial_no),
        key idx_ref (ref_id)
        ) engine=MyISAM default charset utf8mb4 comment '前端单据（普通销售/非销/预存卡等）';
      ",
      ()=>@"
        create table im_pos_sales4 like im_pos_sales;
        alter table im_pos_sales4 comment='前端单据（服务销售）';
      "
    };
    /// <summary>
    /// Eleven slots, one per card type index 0 to 10, none of them filled here.
    /// </summary>
    public static readonly Action<TConnection, uint>[] BeforeDelete = new Action<TConnection, uint>[11];
    /// <summary>
    /// Header table per card type; types 1 to 9 share im_pos_sales and only type 10 uses
    /// im_pos_sales4.
    /// </summary>
    public static readonly string[] CardIdTables = new string[] {
      string.Empty,
      "im_pos_sales", "im_pos_sales", "im_pos_sales", "im_pos_sales", "im_pos_sales",
      "im_pos_sales", "im_pos_sales", "im_pos_sales", "im_pos_sales",
      "im_pos_sales4"
    };
    /// <summary>
    /// Detail table per card type, index-aligned with CardIdTables and CardTypes.
    /// </summary>
    public static readonly string[] CardSubTables = new string[] {
      string.Empty,
      "im_pos_sales_item", "im_pos_sales_pay", "im_pos_sales_pay", "im_pos_sales_pay", "im_pos_sales_pay",
      "im_pos_sales_pay_card", "im_pos_sales_pay_card", "im_pos_sales_pay_card", "im_pos_sales_pay_card",
      "im_pos_sales4_item"
    };
    /// <summary>
    /// Holds the same names in the same order as CardSubTables.
    /// </summary>
    public static readonly string[] CardImageTables = new string[] {
      string.Empty,
      "im_pos_sales_item", "im_pos_sales_pay", "im_pos_sales_pay", "im_pos_sales_pay", "im_pos_sales_pay",
      "im_pos_sales_pay_card", "im_pos_sales_pay_card", "im_pos_sales_pay_card", "im_pos_sales_pay_card",
      "im_pos_sales4_item"
    };
    /// <summary>
    /// Display label per card type, with the same indexing as the table arrays.
    /// </summary>
    public static string[] CardTypes = new string[] {
      string.Empty,
      "前端商品销售", "前端商品非销", "前端退货", "前端押金", "前端挂账",
      "前端充值", "会员卡转账", "预存卡充值", "预存卡消费",
      "前端服务销售"
    };
    /// <summary>
    /// Hook run after a save, chosen by card type; a null slot means no follow-up work for that
    /// type.
    /// </summary>
    public static readonly Action<TConnection, RequestParam[], short, SqlTranType, uint>[] ExecAfter = new Action<TConnection, RequestParam[], short, SqlTranType, uint>[] {
      null,
      SaveVoucher, SaveSales, null, null,
      null, null, null, null, null,
      SaveSales4
    };
    /// <summary>
    /// Upload hook per card type: type 1 stores the file, type 2 returns its text, type 10 imports
    /// rows.
    /// </summary>
    public static Func<TConnection, string, NameValueCollection, string>[] ExecAfterUpload = new Func<TConnection, string, NameValueCollection, string>[] {
      null, UpData, DownData, null, null,
      null, null, null, null, null,
      ImportSales4
    };

    /// <summary>
    /// Imports a spreadsheet row by row, upserting each row into im_pos_sales keyed by its image
    /// id; the request parameters give the column header names to look for.
    /// </summary>
    static string ImportSales(TConnection conn, string file, NameValueCollection param) {
      string cardType = param["cardType"];
      string imageIdName = param["image_id"], dataTypeName = param["data_type"],
          machineIdName = param["machine_id"], posIdName = param["pos_id"];
      using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read))
      using (IExcelDataReader reader = ExcelLib.CreateReader(stream, file)) {
        // The first Read consumes the header row, so an empty file fails here with the card type
        // in the message.
        if (!reader.Read()) throw new Exception(string.Concat("数据文件内容为空：", cardType));
        // Column positions are resolved once from the header row, with the indices 0 to 3 passed
        // alongside each name.
        ImportColumns cols = new ImportColumns {
          ImageId = reader.Col(imageIdName, 0), DataType = reader.Col(dataTypeName, 1),
          MachineId = reader.Col(machineIdName, 2), PosId = reader.Col(posIdName, 3)
        };
        while (reader.Read()) {
          string imageId = reader.GetColValue(cols.ImageId);
          // Rows without an image id are skipped without error.
          if (string.IsNullOrEmpty(imageId)) continue;
          string dataType = reader.GetColValue(cols.DataType),
              machineId = reader.GetColValue(cols.MachineId), posId = reader.GetColValue(cols.PosId);
          // Each list gets a leading comma from SetField; Substring(1) below strips it before the
          // SQL is built.
          string fields = string.Empty, values = string.Empty, updates = string.Empty; List<MySqlParameter> dataArr = new List<MySqlParameter>();
          SetField(ref fields, ref values, ref updates, dataArr, "image_id", MySqlDbType.String, imageId);
          SetField(ref fields, ref values, ref updates, dataArr, "data_type", MySqlDbType.String, dataType);
          SetField(ref fields, ref values, ref updates, dataArr, "machine_id", MySqlDbType.String, machineId);
          SetField(ref fields, ref values, ref updates, dataArr, "pos_id", MySqlDbType.String, posId);
          MySqlParameter imageIdParam = Field("image_id", MySqlDbType.String, imageId);
          // A missing row or a null id reads as 0, which selects the insert branch.
          uint id = ToUInt(conn.ExecuteScalar(@"
          select id from im_pos_sales where image_id=?image_id
          ", imageIdParam));
          if (id == 0) {
            long newId = 0; int rows = 0;
            conn.Execute(string.Concat(@"
              insert into im_pos_sales (", fields.Substring(1), @")
              values (", values.Substring(1), ")"), ref newId, ref rows, dataArr.ToArray());
            id = (uint)newId;
          } else {
            // record_id is appended after the four SetField parameters, so it binds only the where
            // clause.
            dataArr.Add(Field("record_id", MySqlDbType.UInt32, id));
            conn.Execute(string.Concat(@"
              update im_pos_sales set ", updates.Substring(1), @"
              where id=?record_id"), dataArr.ToArray());
          }
        }
      }
      return string.Empty;
    }

    /// <summary>
    /// Reads pos_posting_id as a decimal; a missing row or null gives 0, and text that isn't
    /// numeric makes Convert throw.
    /// </summary>
    static Decimal GetCarryId(TConnection conn, uint id) {
      return ToDecimal(conn.ExecuteScalar("select pos_posting_id from im_pos_sales where id=?id", Field("id", MySqlDbType.UInt32, id)));
    }

    /// <summary>
    /// Only even positions get empty strings; odd positions stay null. For cols=5, indices 0, 2 and
    /// 4 are empty and 1 and 3 are null.
    /// </summary>
    public static void AddBlank(List<string[]> list, int cols) {
      string[] row = new string[cols];
      for (int i = 0; i < cols; i += 2) row[i] = string.Empty;
      list.Add(row);
    }

    /// <summary>
    /// The three-column helpers build rows as label, amount, total, each cell a non-null string.
    /// </summary>
    public static void AddBlank3(List<string[]> list) {
      list.Add(new string[] { string.Empty, string.Empty, string.Empty });
    }

    public static void AddLabel3(List<string[]> list, string name) {
      list.Add(new string[] { name, string.Empty, string.Empty });
    }

    /// <summary>
    /// The label gets a fixed prefix, and the amount goes in the middle column formatted by ToAmt.
    /// </summary>
    public static void AddItem3(List<string[]> list, string name, decimal amount) {
      list.Add(new string[] { string.Concat("成本商品", name), ToAmt(amount), string.Empty });
    }

    /// <summary>
    /// The total goes in the last column, leaving the middle cell empty.
    /// </summary>
    public static void AddTotal3(List<string[]> list, string name, decimal total) {
      list.Add(new string[] { name, string.Empty, ToAmt(total) });
    }

    public static void LoadSetup(TConnection conn) { }

    public static MySqlParameter Field(string name, MySqlDbType type, object value) {
      return TSQL.Parameter(name, type, value);
    }

    /// <summary>
    /// Adds the field to an insert's field and value lists and to an update's list, each part
    /// after a comma, and its parameter to pars.
    /// </summary>
    static void SetField(ref string fields, ref string values, ref string updates, List<MySqlParameter> pars, string name, MySqlDbType type, object value) {
      // After calls for a and b: fields is ",a,b", values is ",?a,?b" and updates is ",a=?a,b=?b";
      // callers drop the first character.
      fields = string.Concat(fields, ",", name);
      values = string.Concat(values, ",?", name);
      updates = string.Concat(updates, ",", name, "=?", name);
      pars.Add(Field(name, type, value));
    }

    /// <summary>
    /// These converters map null and DBNull to zero; for strings, Convert parses the text and
    /// throws on empty or non-numeric input.
    /// </summary>
    static uint ToUInt(object o) {
      return o == null || o is DBNull ? 0 : Convert.ToUInt32(o);
    }

    static byte ToByte(object o) {
      return o == null || o is DBNull ? (byte)0 : Convert.ToByte(o);
    }

    static int ToInt(object o) {
      return o == null || o is DBNull ? 0 : Convert.ToInt32(o);
    }

    static ushort ToUInt16(object o) {
      return o == null || o is DBNull ? (ushort)0 : Convert.ToUInt16(o);
    }

    static decimal ToDecimal(object o) {
      // The invariant culture makes "12.50" read as 12.50 whatever the server's locale is.
      return o == null || o is DBNull ? 0m : Convert.ToDecimal(o, System.Globalization.CultureInfo.InvariantCulture);
    }

    static string ToAmt(decimal amount) {
      return amount.ToMoney(2, true, false);
    }

    static void SaveVoucher(TConnection conn, RequestParam[] param, short group, SqlTranType type, uint id) {
      // The parameter index comes from the group number: group 703 uses param[3]. That parameter's
      // name becomes the column and its value, converted by its type, the stored id.
      int col = group - 700;
      string field = param[col].Name;
      conn.Execute(string.Concat(@"
        replace im_pos_type (", QuoteIdentifier(field), @") values (?id)
      "), Field("id", MySqlDbType.UInt32, TWebUtil.ParamValue[param[col].Type](param[col].Value))
      );
    }

    /// <summary>
    /// Wraps the name in backticks and doubles any backtick inside it: a`b becomes `a``b`.
    /// </summary>
    private static string QuoteIdentifier(string name) {
      return string.Concat("`", name.Replace("`", "``"), "`");
    }

    static void SaveSales(TConnection conn, RequestParam[] param, short group, SqlTranType type, uint id) {
      // The last parameter carries the ticket state as pipe-separated parts: record id, tran type,
      // operation, card type, is_near, then four item parts for service sales. "15|1|4|3|0" gives
      // id 15, type 1, operation 4, card type 3, is_near 0; fewer than five parts throws
      // IndexOutOfRangeException.
      int col = param.Length - 1;
      string field = param[col].Name;
      string field2 = string.Concat(field, "2");
      string[] arr = param[col].Value.Split(new char[] { SplitCode });
      uint record_id = ToUInt(arr[0]); TranType i_type = (TranType)ToByte(arr[1]); byte operation = ToByte(arr[2]);
      int card_type = ToInt(arr[3]); byte is_near = ToByte(arr[4]);
      // The log mark is empty for sales and refunds and "_qty" for every other type.
      bool is_sale_or_refund = i_type == TranType.Sales || i_type == TranType.Refund;
      string qty_field = is_sale_or_refund ? string.Empty : "_qty";
      MySqlParameter[] param2 = new MySqlParameter[] {
        Field("id", MySqlDbType.UInt32, record_id),
        Field("src", MySqlDbType.UByte, (byte)i_type)
      };
      MySqlParameter cardParam = Field("card_type", MySqlDbType.Int32, card_type);
      // The status procedure and the item placeholder run for every call, before the is_near
      // check.
      conn.Execute("im_cacl_carry_status", param2);
      conn.Execute("replace im_pos_sales_item (sales_id,src) values (?id,?src)", param2);

      if (is_near == 0) {
        // The operation is ORed into status, so bits accumulate: status 1 with operation 4 becomes
        // 5.
        conn.Execute("update im_pos_sales set status=status|?status,card_type=?card_type where id=?id and src=?src",
          param2[0], param2[1], Field("status", MySqlDbType.UInt32, operation), cardParam);
        // The logged operation pairs the field names: field "amount" gives "amount2:amount".
        conn.Execute(@"
            insert im_oplog (c_type,c_cashier,t_time,c_id,c_mark,c_operation)
            values (?src,'',now(),?id,?c_mark,?c_operation)",
          param2[0], param2[1], Field("c_mark", MySqlDbType.String, qty_field),
          Field("c_operation", MySqlDbType.String, string.Concat(field2, ":", field)));
      }
      // Service sales need all nine parts; parts 5 to 8 are item type, item id, amount and gift
      // flag.
      if (i_type == TranType.ServiceSales) {
        byte itemType = ToByte(arr[5]);
        uint itemId = ToUInt(arr[6]);
        decimal amount = ToDecimal(arr[7]);
        ushort isGift = ToUInt16(arr[8]);
        // Replace makes sure the sales4 item row exists before its src is set.
        conn.Execute("replace im_pos_sales4_item (sales_id) values (?id)", param2[0]);
        conn.Execute(@"
          update im_pos_sales4_item set src=?src
          where sales_id=?id
        ", param2);
        if (is_near == 0) {
          // Item type 0 rewrites the item only when the stored item_id differs from the one sent.
          if (itemType == 0) {
            conn.Execute(@"
              update im_pos_sales4_item set item_id=?item_id,card_type=?card_type,amount=?amount,item_type=?item_type
              where sales_id=?id
              and item_id!=?item_id
            ", param2[0], Field("item_id", MySqlDbType.UInt32, itemId), cardParam,
              Field("amount", MySqlDbType.Decimal, amount), Field("item_type", MySqlDbType.UInt16, isGift));
          }
          // Item type 2 passes the card type as the times count and the amount negated, so 30.00
          // is sent as -30.00.
          if (itemType == 2)
            NewItemTimes(conn, record_id, (byte)i_type, itemId, card_type, -amount, isGift);
        }
      }
    }

    /// <summary>
    /// Bundles the six values as named parameters and runs im_cacl_item_times with them.
    /// </summary>
    static void NewItemTimes(TConnection conn, uint saleId, byte tranType, uint itemId, int qty, decimal amount, ushort item_type) {
      MySqlParameter[] param = new MySqlParameter[] {
        Field("sales_id", MySqlDbType.UInt32, saleId),
        Field("tran_type", MySqlDbType.UByte, tranType),
        Field("item_id", MySqlDbType.UInt32, itemId),
        Field("times", MySqlDbType.Int32, qty),
        Field("amount", MySqlDbType.Decimal, amount),
        Field("item_type", MySqlDbType.UInt16, item_type)
      };
      conn.Execute("im_cacl_item_times", param);
    }

    /// <summary>
    /// Reads fixed positions param[3] to param[7], so it needs at least eight parameters; the
    /// uint16 at param[4] goes in as item_type.
    /// </summary>
    static void SaveSales4(TConnection conn, RequestParam[] param, short group, SqlTranType type, uint id) {
      uint item_id = ToUInt(param[7].Value);
      int times = ToInt(param[6].Value);
      decimal amount = ToDecimal(param[5].Value);
      ushort card_type = ToUInt16(param[4].Value);
      byte tran_type = ToByte(param[3].Value);
      NewItemTimes(conn, id, tran_type, item_id, times, amount, card_type);
    }

    /// <summary>
    /// Hands the file to FileData.Save and returns the saved image id as text.
    /// </summary>
    static string UpData(TConnection conn, string file, NameValueCollection data) {
      var saved = FileData.Save(conn, file, data);
      return saved.ImageId.ToString();
    }

    static string DownData(TConnection conn, string file, NameValueCollection data) {
      string cardType = data["cardType"];
      string result = File.ReadAllText(file);
      // An empty file is an error that carries the card type, not an empty result.
      if (result.Length == 0) {
        throw new Exception(string.Concat("数据文件为空，请重试：", cardType));
      }
      return result;
    }

    /// <summary>
    /// Type 10 uploads use the same import as ImportSales, so they also write into im_pos_sales.
    /// </summary>
    static string ImportSales4(TConnection conn, string file, NameValueCollection data) {
      return ImportSales(conn, file, data);
    }

    /// <summary>
    /// Column indices found once from the header row and reused for every data row.
    /// </summary>
    private struct ImportColumns {
      public int ImageId;
      public int DataType;
      public int MachineId;
      public int PosId;
    }
  }

  public class Dept {
    private uint id;
    private string code;
    private string name;

    public Dept() { }
    public uint Id { get { return id; } set { id = value; } }
    public string Code { get { return code; } set { code = value; } }
    public string Name { get { return name; } set { name = value; } }
  }
  public class Product {
    private uint id;
    private string code;
    private string name;

    public Product() { }
    public uint Id { get { return id; } set { id = value; } }
    public string Code { get { return code; } set { code = value; } }
    public string Name { get { return name; } set { name = value; } }
  }

}
