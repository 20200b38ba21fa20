/*
 * Handlers for a table API: returning stored files as base64, reporting progress, stamping rows
 * with a value or the current time, counting child rows, and replacing or reading signatory rows.
 * Table and column names from a request pass through SqlName before being joined into SQL, while
 * values travel as MySqlParameter objects. Each handler catches any exception and returns Error(e)
 * instead of throwing.
 */
using System;
using System.Net.Http;
using System.Web.Http;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using MySql.Data.MySqlClient;
using TLibs;
using TWebApi;
using System.Linq;
using System.IO;
using Jil;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Data;
using System.Web;
using ExcelDataReader;
using System.Drawing;
using System.Runtime;

namespace PosServer.Controllers
{
	public partial class TableController : ApiController
	{
		/// <summary>
		/// Strips every character that is neither a word character nor a dot, so "db.my-table;"
		/// becomes "db.mytable" and a null name stays null.
		/// </summary>
		static string SqlName(string name)
		{
			return name == null ? null : Regex.Replace(name, @"[^\w.]", string.Empty);
		}

		async Task<IHttpActionResult> ReadFile(HttpRequestMessage request)
		{
			RequestRetrieveFile arq;
			try
			{
				arq = await Request.RequestJson<RequestRetrieveFile>();

				// The stored file's path is resolved from the folder, database, table, row id and
				// file name in the request.
				string filename = TUploadServer.FilePath(Connection, arq.SaveFolder, arq.Database, arq.ImageTable, 
					arq.ImageId, arq.FileName);

				// The base64 text is JSON-serialized, so the client receives a quoted string.
				return Ok<string>(Convert.ToBase64String(File.ReadAllBytes(filename)).JsonSerialize());
			}
			catch (Exception e)
			{
				return Error(e); 
			}

		}

		IHttpActionResult SaveFile(string body)
		{
			RequestRetrieveFile arq;
			string filename;
			byte[] bytes;

			try
			{
				arq = JSON.Deserialize<RequestRetrieveFile>(body);

				filename = TUploadServer.FilePath(Connection, arq.SaveFolder, arq.Database, arq.ImageTable, arq.ImageId, arq.FileName);
				// An empty resolved path produces a null result rather than a file read.
				if (filename.Length == 0)
					return Ok<object>(null);

				bytes = File.ReadAllBytes(filename);

				Size size = bytes.DocSize();

				// The array order is height, width, then the base64 content, so a client must read
				// it by position.
				return Ok<string[]>(new string[]
				{
					size.Height.ToString(),
					size.Width.ToString(),
					Convert.ToBase64String(bytes)
				});
			}
			catch (Exception e)
			{
				return Error(e);
			}

		}

		async Task<IHttpActionResult> GetProgress(string body)
		{
			try
			{
				// The raw body must be a bare integer segment number; anything else makes
				// int.Parse throw, which is reported through Error.
				string content = await Request.Content.ReadAsStringAsync();

				int segment = int.Parse(content);
				TWebUtil.ProgressRec rec = TWebUtil.GetProgress(segment);

				// A missing record yields "/", otherwise index over maximum, such as "3/10".
				return Ok<string>(rec == null ? "/" : $"{rec.Index}/{rec.MaxIndex}");
			}
			catch (Exception e)
			{
				return Error(e);
			}

		}

		async Task<IHttpActionResult> MarkValueMicro(string body)
		{
			RequestMarkValue rmv;
			MySqlParameter[] parameters; 
			string sql; 

			try
			{
				rmv = await Request.RequestJson<RequestMarkValue>();

				// One parameter array is built once and reused, with only @Id changed per row.
				parameters = new MySqlParameter[]
				{
					"@Id".ToParameter(MySqlDbType.UInt32, 0),
					"@TimeStamp".ToParameter(MySqlDbType.UByte, rmv.Value),
					"@_User".ToParameter(MySqlDbType.UInt32, rmv.User)
				};

				// The user condition limits the update to rows whose user column matches the
				// caller's user.
				sql = "update " + SqlName(rmv.TableName) + " set " + SqlName(rmv.Field) + " = @TimeStamp where " +
					SqlName(rmv.UserField) + " = @_User && Id = @Id";

				foreach (uint id in rmv.IdArr)
				{
					parameters[0].Value = id;
					Connection.Execute(sql, parameters);
				}

				return Ok<object>(null);
			}
			catch (Exception e)
			{
				return Error(e);
			}

		}

		/// <summary>
		/// Sets or clears a time column for each listed row, depending on that item's Checked flag.
		/// </summary>
		async Task<IHttpActionResult> MarkDateTime(string body)
		{
			RequestMarkTime rmt;
			int timeStamp;
			MySqlParameter[] parameters;
			string sql;

			try
			{
				rmt = await Request.RequestJson<RequestMarkTime>();

				// Taken once, so every row stamped in this call gets the same time.
				timeStamp = DateTime.Now.ToUnixTime();

				parameters = new MySqlParameter[]
				{
					"@Id".ToParameter(MySqlDbType.UInt32, 0),
					"@TimeStamp".ToParameter(MySqlDbType.Int32, 0),
					"@_User".ToParameter(MySqlDbType.UInt32, rmt.User)
				};

				sql = "update " + SqlName(rmt.TableName) + " set " + SqlName(rmt.Field) + " = if(@TimeStamp = 0, null, @TimeStamp) where " +
					SqlName(rmt.UserField) + " = @_User && Id = @Id";

				foreach (IdCheckedRec rec in rmt.Items)
				{
					parameters[0].Value = rec.Id;
					// An unchecked item sends 0, which the SQL if() turns into null, clearing the
					// column.
					parameters[1].Value = (rec.Checked == 0 ? 0 : timeStamp);

					Connection.Execute(sql, parameters);
				}

				return Ok<string>((rmt.Items.Length + " items").JsonSerialize());
			}
			catch (Exception e)
			{
				return Error(e);
			}

		}	

		async Task<IHttpActionResult> CountSubAccounts(HttpRequestMessage request)
		{
			RequestCountSubAccts rcs;
			object count;

			try
			{
				rcs = await Request.RequestJson<RequestCountSubAccts>();
				// A zero parent returns 0 without querying.
				if (rcs.Parent == 0)
					return Ok<string>(0.JsonSerialize());

				count = Connection.ExecuteScalar($"select count(*) from {SqlName(rcs.TableName)} where Parent = @Parent", 
					"@Parent".ToParameter(MySqlDbType.UInt32, rcs.Parent));

				return Ok<string>(count.ToInt().JsonSerialize());
			}
			catch (Exception e)
			{
				return Error(e);
			}
			
		}

		/// <summary>
		/// Replaces the signatory set for a user, user type and form by deleting the existing rows
		/// and then inserting one row per entry in Data.
		/// </summary>
		async Task<IHttpActionResult> SaveSignatory(RequestSaveSignatories rss)
		{

			MySqlParameter UserId;
			MySqlParameter UserType;
			MySqlParameter ActForm;
			MySqlParameter CanSign;
			MySqlParameter Category;
			MySqlParameter Title;
			MySqlParameter Names;
			MySqlParameter TimeStamp;

            string[][] ar;

            try
			{
				UserId = "@UserId".ToParameter(MySqlDbType.UInt32, rss.UserId);
				UserType = "@UserType".ToParameter(MySqlDbType.Int32, rss.UserType);
				ActForm = "@ActForm".ToParameter(MySqlDbType.Int32, rss.ActForm);
				CanSign = "@CanSign".ToParameter(MySqlDbType.Int32, 1);
				Category = "@Category".ToParameter(MySqlDbType.String, string.Empty);
				Title = "@Title".ToParameter(MySqlDbType.String, string.Empty);
				Names = "@Names".ToParameter(MySqlDbType.String, string.Empty);
				TimeStamp = "@TimeStamp".ToParameter(MySqlDbType.UInt64, 0);

				// The delete runs before the loop, so an empty Data leaves no rows for this key.
				Connection.Execute("delete from signatories where UserId = @UserId && UserType = @UserType && ActForm = @ActForm", UserId, UserType, ActForm);
                ar = rss.Data;


                for (int e = 0; e < ar.Length; e++)
                {
                    // CanSign stores the row's position in Data, 0 for the first entry.
                    CanSign.Value = e;
                    // Each inner array needs at least four entries: category, title, names and a
                    // timestamp string, for example ["A", "Director", "Name", "1700000000"].
                    Category.Value = ar[e][0];
                    Title.Value = ar[e][1];
                    Names.Value = ar[e][2];
                    TimeStamp.Value = ar[e][3].ToULong();

                    Connection.Execute("insert into signatories (UserId, UserType, ActForm, CanSign, Category, Title, Names, TimeStamp) values (@UserId, @UserType, @ActForm, @CanSign, @Category, @Title, @Names, @TimeStamp)", UserId, UserType, ActForm, CanSign, Category, Title, Names, TimeStamp);
                }

				return Ok<object>(null);
			}
			catch (Exception e)
			{
				return Error(e);
			}

		}

		async Task<IHttpActionResult> GetSignatoriesTable()
		{
			RequestGetSignatories rgs;
			MySqlParameter UserId;
			MySqlParameter UserType;
			MySqlParameter ActForm;
			List<NoNamePosition> list;

			try
			{
				rgs = await Request.RequestJson<RequestGetSignatories>();
				// If any key is zero, an empty JSON array is returned without querying.
				if (rgs.UserId == 0 || rgs.UserType == 0 || rgs.ActForm == 0)
					return Ok<string>(Array.Empty<object>().JsonSerialize());

				UserId = "@UserId".ToParameter(MySqlDbType.UInt32, rgs.UserId);
				UserType = "@UserType".ToParameter(MySqlDbType.Int32, rgs.UserType);
				ActForm = "@ActForm".ToParameter(MySqlDbType.Int32, rgs.ActForm);

				list = Connection.SelectList<NoNamePosition>("select Category, Title, Names from signatories where UserId = @UserId && UserType = @UserType && ActForm = @ActForm", UserId, UserType, ActForm);

				return Ok<string>(list.JsonSerialize());
			}
			catch (Exception e)
			{
				return Error(e);
			}

		}
	}
}
