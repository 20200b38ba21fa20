/*
 * Configures Web API at startup. It loads options from Parm.db, enables attribute routes, adds
 * HandlerAppName, forces JSON content negotiation, makes the Jil formatter the only formatter and
 * applies FilterValid to every action.
 */
using System.Net.Http.Formatting;
using System.Web.Http;
using TLibs;
using TWebApi;

namespace PosServer {

    public static class WebApiConfig {

        public static void Register(HttpConfiguration config) {

            COptions.Inst.Init("Parm.db");

            config.MapHttpAttributeRoutes();

            config.MessageHandlers.Add(new HandlerAppName());

            var jsonFormatter = new JsonMediaTypeFormatter();

            config.Services.Replace(typeof(IContentNegotiator), new JsonContentNegotiator(jsonFormatter));

            config.Formatters.Clear();
            config.Formatters.Add(new JilFormatter.JilFormatter());
            config.Filters.Add(new FilterValid());
        }
    }
}
