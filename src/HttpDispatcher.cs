/*
 * Routes each HTTP request to a command: the last path segment of the raw URL names it, the
 * configured factory builds it and the configured processor executes it. Both must be set through
 * the static setters before requests arrive, and every request shares them. A name with no
 * registered command gets a 404 unless it is DUMPREQUEST, which returns an HTML dump of the
 * request; a failure while creating the command gets a 406.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;

using log4net;

using Brarovo.Framework.Common;
using Brarovo.Framework.UI.Common;

namespace Brarovo.Integration
{
  public static class HttpDispatcher
  {
    private static ICommandProcessor commandProcessor;
    private static ICommandFactory commandFactory;
    private static readonly LogWrapper logWrapper = new LogWrapper(typeof(HttpDispatcher));

    public static void SetCommandFactory(ICommandFactory factory)
    {
      commandFactory = factory;
    }

    public static void SetCommandProcessor(ICommandProcessor processor)
    {
      commandProcessor = processor;
    }

    private static string GetCommandName(string rawUrl)
    {
      // For example, /api/orders/?id=5 becomes /api/orders/ once the query is cut, /api/orders
      // once the trailing slash goes, and then orders. An empty URL makes the index below throw,
      // which ProcessRequest answers with a 406.
      var url = rawUrl;
      int indPar = url.LastIndexOf('?');
      if (indPar >= 0)
        url = rawUrl.Substring(0, indPar);
      if (url[url.Length - 1] == '/')
        url = url.Remove(url.Length - 1, 1);

      int indSlash = url.LastIndexOf('/');
      if (indSlash >= 0)
        url = url.Substring(indSlash + 1, url.Length - indSlash - 1);
      return url;
    }

    private static void FireHttpError(HttpListenerContext context, int errorCode, string errorDescription)
    {
      context.Response.StatusCode = errorCode;
      context.Response.StatusDescription = errorDescription;

      logWrapper.Log.Error(errorDescription);

      // Closing the response sends the status code and description to the client.
      context.Response.Close();
    }

    internal static void ProcessRequest(HttpListenerContext context)
    {
      // Starts empty so the 406 message still has a value if reading the URL throws.
      string commandName = string.Empty;
      BaseHttpCommand command;
      try
      {
        commandName = GetCommandName(context.Request.RawUrl);
        command = commandFactory.CreateCommand(commandName, context);
      }
      catch (Exception ex)
      {
        FireHttpError(context, 406, string.Format("Error on command '{0}' creation: {1}", commandName, ex.Message));
        return;
      }
      if (command != null)
        commandProcessor.Exec(command);
      else
        switch (commandName.ToUpper())
        {
          case "DUMPREQUEST":
            DumpRequest(context);
            break;
          default:
            FireHttpError(context, 404,
                    string.Format("Command '{0}' not register in factory '{1}'", commandName,
                                  commandFactory.GetType()));
            break;
        }
    }

    private static void DumpRequest(HttpListenerContext context)
    {
      var html = new StringBuilder();
      string msg = String.Format("[Thread:{0} Domain:{1}] {2} {3}",
                                 Thread.CurrentThread.ManagedThreadId,
                                 AppDomain.CurrentDomain.Id,
                                 context.Request.HttpMethod,
                                 context.Request.Url);
      html.Append("<html><body><h1>" + WebUtility.HtmlEncode(msg) + "</h1>");
      ReflectionHelper.DumpObjectToHtml(context.Request, html);
      html.Append("</body></html>");
      // wrap html response
      // The reply uses the request's content encoding.
      var bytes = context.Request.ContentEncoding.GetBytes(html.ToString());
        // Set Response for requesting client
      context.Response.ContentLength64 = bytes.Length;
      context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        // Close Response stream
      context.Response.OutputStream.Close();
    }
  }
}
