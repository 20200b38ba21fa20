/*
 * Serves JSON Web API actions for single-row lookups by id, an existence check, a find-or-insert
 * by name, running client-supplied SQL, and a two-step file upload. Most actions read their
 * request body with TWebUtil.RequestJson, run SQL on the shared Connection and send serialized
 * JSON, with exceptions passed to Error. UploadFileProcess logs a handler's result under a numeric
 * fileRootPath key, and a later UploadResult call with the same key gets that text back through
 * DeleteFile.
 */
using Jil;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Threading.Tasks;
using System.Data;
using System.IO;
using MySql.Data.MySqlClient;
using TWebApi;
using TLibs;

namespace PosServer.Controllers
{
	public partial class TableController : System.Web.Http.ApiController
	{

		public async Task<System.Web.Http.IHttpActionResult> FldFromId(string body)
		{
			try
			{
				var requestObject = await TWebUtil.RequestJson<RequestFieldFromId>(Request);
				// Field and table names go through SqlName and only the id is bound as @ID;
				// ExecuteScalar yields the first column of the first row.
				var sql = "select " + SqlName(requestObject.Field) + " from " + SqlName(requestObject.TableName) + " where id=@ID";
				var result = Connection.ExecuteScalar(sql,
						NewParameter("@ID", MySqlDbType.Int64, requestObject.Id)
						);
				// A null result (no matching row) becomes an empty string; any other value is sent
				// as its string form.
				return TWebUtil.OkJson(result == null ? string.Empty : "" + result);
			}
			catch (Exception ex)
			{
				return Error(ex);
			}
		}

		public async Task<System.Web.Http.IHttpActionResult> FldsFromId(string body)
		{
			try
			{
				var requestObject = await TWebUtil.RequestJson<RequestFieldsFromId>(Request);
				var sp = NewParameter("@ID", MySqlDbType.Int64, requestObject.Id);
				var sql = "select " + TQSql.ListToFieldNames(requestObject.Fields) + " from " + SqlName(requestObject.TableName) + " where id=@ID";
				// Stays an empty array when no row matches, so the client gets [] rather than
				// null.
				var result = new string[0];
				using (var reader = Connection.ExecuteReader(sql, sp))
				{
					var f = reader.FieldCount;
					// Only the first row is read; each column becomes a string, and a database
					// null turns into "".
					if (reader.Read())
					{
						result = new string[f];
						for (int i = 0; i < f; i++)
						{
							result[i] = "" + reader.GetValue(i);
						}
					}
				}
				return TWebUtil.OkJson(result);
			}
			catch (Exception ex)
			{
				return Error(ex);
			}
		}

		public async Task<System.Web.Http.IHttpActionResult> IdExist(string body)
		{
			try
			{
				var requestObject = await TWebUtil.RequestJson<RequestIdCheckExist>(Request);
				// Cond is placed into the where clause as sent and no parameters are bound; limit
				// 1 stops at the first match, so the reply is 1 if any row matches and 0
				// otherwise.
				var found = Connection.ExecuteScalar("select id from " + SqlName(requestObject.Table) + " where " + requestObject.Cond + " limit 1", new MySqlParameter[0]);
				return TWebUtil.OkJson(found == null ? 0 : 1);
			}
			catch (Exception ex)
			{
				return Error(ex);
			}
		}

		public async Task<System.Web.Http.IHttpActionResult> GetIdName(string body)
		{
			try
			{
				var requestObject = await TWebUtil.RequestJson<RequestIdName>(Request);
				var nameParam = NewParameter("@NAME", MySqlDbType.String, requestObject.Name);
				// An existing row with this name returns its id and nothing is inserted.
				var found = Connection.ExecuteScalar("select id from " + SqlName(requestObject.TableName) + " where name=@NAME", nameParam);
				if (found != null)
				{
					return this.Ok(JSON.Serialize(Convert.ToUInt32(found), JHelper.Op));
				}

				var newId = 0L;
				var outRows = 0;
				if (requestObject.AutoCode)
				{
					// The code comes from GetAutoNumber for this table, using the value of
					// Name.GetField().
					var code = GetAutoNumber(Connection, requestObject.TableName, requestObject.Name.GetField(), "");
					// newId receives the generated id through ref, and actform is always 0 for the
					// new row.
					Connection.Execute("insert into " + SqlName(requestObject.TableName) + " (code,name,actform) values (@CODE,@NAME,@ACTFORM)",
						ref newId, ref outRows,
						NewParameter("@CODE", MySqlDbType.String, code),
						nameParam,
						NewParameter("@ACTFORM", MySqlDbType.UByte, 0)
						);
				}
				else
				{
					Connection.Execute("insert into " + SqlName(requestObject.TableName) + " (name,actform) values (@NAME,@ACTFORM)",
						ref newId, ref outRows,
						nameParam, NewParameter("@ACTFORM", MySqlDbType.UByte, 0));
				}
				// Cast to uint so both the found and the inserted paths send the same number type.
				return this.Ok(JSON.Serialize((uint)newId, JHelper.Op));
			}
			catch (Exception ex)
			{
				return Error(ex);
			}
		}

		public async Task<System.Web.Http.IHttpActionResult> executeNonQuery(string body)
		{
			try
			{
				var requestObject = await TWebUtil.RequestJson<RequestNonQuery>(Request);
				// Removes every "postgres." occurrence from the SQL text.
				var sql = requestObject.Sql.Replace("postgres.", "");

				// A nonzero ExecPar binds only the first ExecPar entries of Pars, so with 5 Pars
				// and ExecPar 3, three parameters are bound; zero binds them all. An ExecPar above
				// Pars.Length throws in the loop and is reported through Error.
				var spc = requestObject.ExecPar == 0 ? requestObject.Pars.Length : requestObject.ExecPar;
				var sp = new MySqlParameter[0];
				if (spc > 0)
				{
					sp = new MySqlParameter[spc];
					for (var i = 0; i < spc; i++)
					{
						var type = requestObject.Pars[i].Type;
						// The Type index picks both the MySQL type and the converter for the raw
						// value.
						sp[i] = NewParameter(requestObject.Pars[i].Name, TWebUtil.SqlDataTypes[type], TWebUtil.ParamValue[type](requestObject.Pars[i].Value));
					}
				}
				if (requestObject.Multiple != 0)
				{
					// Each ';'-terminated piece runs separately with the same parameters: "a;b;c"
					// runs a and b here and c below, while "a;b;" leaves an empty string for the
					// final Execute.
					while (true)
					{
						var st = sql.IndexOf(';');
						if (st == -1) break;
						Connection.Execute(sql.Substring(0, st), sp);
						sql = sql.Substring(st + 1);
					}
				}
				long nextId = 0;
				int outRows = 0;
				Connection.Execute(sql, ref nextId, ref outRows, sp);

				if (requestObject.ExecAfter != 0)
				{
					// The hook chosen by ExecAfter receives the same Pars, ExecPar and the new id.
					Program.ExecAfter[requestObject.ExecAfter](Connection, requestObject.Pars, requestObject.ExecPar, SqlTranType.Update, (uint)nextId);
				}
				if (requestObject.UserId != 0)
				{
					// The activity text is prefixed with "@" and the id when one was generated.
					TLib.UserAct(Connection, requestObject.UserId, requestObject.UserType, requestObject.ActForm, (byte)(UserLogType.Update),
						(nextId == 0 ? string.Empty : ("@" + nextId)) + requestObject.ActInfo);
				}

				// The reply is [nextId, outRows].
				return Ok(JSON.Serialize(new long[] { nextId, outRows }, JHelper.Op));
			}
			catch (Exception ex)
			{
				return Error(ex);
			}
		}

		[HttpPost]
		public async Task<System.Web.Http.IHttpActionResult> UploadFileProcess(HttpPostedFile posted)
		{
			// Stays 0 until the form is read, so a failure before that writes no log entry.
			var fileRootPath = 0;
			var provider = new MultipartFormDataStreamProvider(Path.GetTempPath());
			try
			{
				if (!Request.Content.IsMimeMultipartContent())
				{
					throw new HttpResponseException(HttpStatusCode.UnsupportedMediaType);
				}
				await Request.Content.ReadAsMultipartAsync(provider);
				var files = provider.FileData.GetEnumerator();
				while (files.MoveNext())
				{
					var file = files.Current;
					var nv = provider.FormData;
					fileRootPath = Convert.ToInt32(nv["fileRootPath"]);
					var execAfterUpload = Convert.ToInt32(nv["execAfterUpload"]);
					// The posted file is saved beside the temp part under the same name plus the
					// posted file's extension.
					var saved = file.LocalFileName + Path.GetExtension(posted.FileName);
					posted.SaveAs(saved);
					var result = Program.ExecAfterUpload[execAfterUpload](Connection, saved, nv);
					AddLog(FileLog, fileRootPath, "" + result);
					// Only the first file part is processed.
					break;
				}

				return Ok((object)null);
			}
			catch (Exception ex)
			{
				if (fileRootPath != 0)
				{
					// The stack trace is added only in debug builds, with its line breaks replaced
					// by ": @<".
					AddLog(FileLog, fileRootPath, "Error: " + ex.Message + (ex.InnerException == null ? string.Empty : ": <" + ex.InnerException.Message) +
												  (TApp.IsDebug ? ": @<" + ex.StackTrace.Replace("\r\n", ": @<") : string.Empty));
				}
				// The client gets an empty bad request, and any details are only in the log.
				return BadRequest(string.Empty);
			}
			finally
			{
				// Runs on success and failure alike, removing each temp part and its extension
				// copy.
				foreach (var file in provider.FileData)
				{
					File.Delete(file.LocalFileName);
					File.Delete(file.LocalFileName + Path.GetExtension(posted.FileName));
				}
			}
		}

		[HttpPost]
		public async Task<System.Web.Http.IHttpActionResult> UploadResult(HttpRequestMessage request)
		{
			try
			{
				// The body is just the integer key used by UploadFileProcess.
				var fileRootPath = await TWebUtil.RequestJson<int>(Request);
				string deleteLogs = null;
				// DeleteFile fills deleteLogs through ref; when it returns false, an empty string
				// is sent instead of null.
				if (!DeleteFile(FileLog, fileRootPath, ref deleteLogs))
				{
				 deleteLogs = string.Empty;
				}
				return Ok(Jil.JSON.Serialize(deleteLogs, JHelper.Op));
			}
			catch (Exception ex)
			{
				return Error(ex);
			}
		}

	}
}
