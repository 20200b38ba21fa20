using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using A;
using TLibs;

namespace TWebApi
{
    /// <summary>
    /// The server's own credentials: Basic authentication with the user and password of the
    /// settings ApiUser and ApiPassword. With no user set, nobody is let in.
    /// </summary>
    public static class ServerAuth
    {
        public static bool Valid(AuthenticationHeaderValue auth)
        {
            string user = TApp.Setting("ApiUser", string.Empty);
            if (user.Length == 0 || auth == null || auth.Scheme != "Basic" || auth.Parameter == null) return false;
            try
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(auth.Parameter)) == user + ":" + TApp.Setting("ApiPassword", string.Empty);
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// Throws unless the current request carries the server's credentials. It reads
        /// HttpContext.Current, so it is called before the request's first await.
        /// </summary>
        public static Task Required()
        {
            AuthenticationHeaderValue.TryParse(HttpContext.Current?.Request.Headers["Authorization"], out AuthenticationHeaderValue auth);
            if (!Valid(auth)) throw new UnauthorizedAccessException("The server's credentials are required.");
            return Task.CompletedTask;
        }

        internal static void Refuse(HttpActionContext context)
        {
            context.Response = context.Request.CreateErrorResponse(HttpStatusCode.Unauthorized, "The server's credentials are required.");
            context.Response.Headers.WwwAuthenticate.Add(new AuthenticationHeaderValue("Basic"));
        }
    }

    public class BasicAuthenticationFilter : AuthorizationFilterAttribute
    {
        public override void OnAuthorization(HttpActionContext context)
        {
            if (!ServerAuth.Valid(context.Request.Headers.Authorization)) ServerAuth.Refuse(context);
        }
    }

    public enum FilterProcCond
    {
        CheckTran = 1
    }

    /// <summary>
    /// CheckTran: a route that writes transactions takes the server's credentials.
    /// </summary>
    public class TWebFilter : AuthorizationFilterAttribute
    {
        readonly FilterProcCond _cond;

        public TWebFilter(FilterProcCond cond)
        {
            _cond = cond;
        }

        public override void OnAuthorization(HttpActionContext context)
        {
            if (_cond == FilterProcCond.CheckTran && !ServerAuth.Valid(context.Request.Headers.Authorization)) ServerAuth.Refuse(context);
        }
    }

    /// <summary>
    /// Refuses a request whose bound arguments are not valid.
    /// </summary>
    public class FilterValid : ActionFilterAttribute
    {
        public override void OnActionExecuting(HttpActionContext context)
        {
            if (!context.ModelState.IsValid)
                context.Response = context.Request.CreateErrorResponse(HttpStatusCode.BadRequest, context.ModelState);
        }
    }

    /// <summary>
    /// Names the application on every response, in the header AppName.
    /// </summary>
    public class HandlerAppName : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
        {
            HttpResponseMessage response = await base.SendAsync(request, cancel);
            response.Headers.Add("AppName", XApp.Name);
            return response;
        }
    }

    /// <summary>
    /// Always answers JSON: with the first formatter that can write the type, else the one given.
    /// </summary>
    public class JsonContentNegotiator : IContentNegotiator
    {
        static readonly MediaTypeHeaderValue Json = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
        readonly MediaTypeFormatter _formatter;

        public JsonContentNegotiator(MediaTypeFormatter formatter)
        {
            _formatter = formatter;
        }

        public ContentNegotiationResult Negotiate(Type type, HttpRequestMessage request, IEnumerable<MediaTypeFormatter> formatters)
        {
            foreach (MediaTypeFormatter f in formatters)
                if (f.CanWriteType(type)) return new ContentNegotiationResult(f, Json);
            return new ContentNegotiationResult(_formatter, Json);
        }
    }
}
