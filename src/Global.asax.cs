using A;
using MySql.Data.MySqlClient;
using System;
using System.Web;
using System.Web.Http;

using TLibs;
using static A.XDefine;

namespace PosServer
{
  public class WebApiApplication : System.Web.HttpApplication
  {
    /// <summary>
    /// Runs once per application start. XApp.Init and the TApp values are set before logging
    /// starts, and the database is opened before routes are registered.
    /// </summary>
    protected void Application_Start()
    {
      XApp.Init("Heliotrope");
      TApp.Title = "PosСервер";
      TApp.Version = "5.1.0";
      TApp.UpgradeVersion = "5.1.0";
      "".StartLogs();
      Program.CalvanorDb = @"CalvanorDb".ToDb(@"Data Source=dbserver.example\SQLEXPRESS;Initial Catalog=DevelCalvanor;Integrated Security=True;MultipleActiveResultSets=true;");
      GlobalConfiguration.Configure(WebApiConfig.Register);
    }
  }
  public class QtyRate
  {
    public int Qty;
    public int Rate;
  }
}
