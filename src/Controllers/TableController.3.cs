using System.Net.Http;
using TLibs;
using MySql.Data.MySqlClient;
using System.Web.Http;

namespace PosServer.Controllers
{
    public partial class TableController
    {
    }
}
