using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;

using MySql.Data.MySqlClient;
using Jil;

using TWebApi;
using TLibs;
using A;
using static A.XDefine;

namespace PosServer.Controllers
{
    public partial class TableController : ApiController
    {
        public struct IdCheckedRec
        {
            public uint Id;
            public byte Checked;
        }

        /// <summary>
        /// One row of the PostGetSignatories result. Fields are filled from reader columns 0 to 4
        /// in this order, so the query's column order must match.
        /// </summary>
        public struct NoNamePosition
        {
            public byte No;
            public string Name;
            public string Position;
            public string Heading;
            public ushort Width;
        }

        public async Task<IHttpActionResult> GetSignatory(string body)
        {
            try
            {
                var req = await Request.RequestJson<RequestGetSignatories>();
                var p1 = "$UserId".ToParameter(MySqlDbType.UInt32, req.UserId);
                var p2 = "$UserType".ToParameter(MySqlDbType.UByte, req.UserType);
                var p3 = "$ActForm".ToParameter(MySqlDbType.UByte, req.ActForm);
                var list = new List<NoNamePosition>();
                // The using block disposes the reader even if Read or a column read throws. Any
                // such exception goes to the catch and is returned through Error.
                using (var r = Connection.ExecuteReader("PostGetSignatories", p1, p2, p3))
                    while (r.Read())
                        list.Add(new NoNamePosition()
                        {
                            No = r.GetByte(0),
                            Name = r.RString(1),
                            Position = r.RString(2),
                            Heading = r.RString(3),
                            Width = r.UInt16(4)
                        });
                // When the query returns no rows, an empty JSON list is returned rather than an
                // error.
                return Ok(list.JsonSerialize());
            }
            catch (Exception e)
            {
                return Error(e);
            }
        }

        public async Task<IHttpActionResult> PostSearchOrgId()
        {
            try
            {
                return Ok(0);
            }
            catch (Exception e)
            {
                return Error(e);
            }
        }
    }
}
