/*
 * Records each MVC action request at trace level through a logger created under the "ActionLogger"
 * category, then lets the base filter run.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Logging;

namespace Elratra.Infrastructure {
  public class ActionLoggerFilter : ActionFilterAttribute {

    private readonly ILogger _logger;

    public ActionLoggerFilter(ILoggerFactory loggerFactory) {
      _logger = loggerFactory.CreateLogger("ActionLogger");
    }

    public override void OnActionExecuting(ActionExecutingContext context) {
      // The placeholders are filled by position: method, host, path, then query string.
      _logger.LogTrace("{0} | {1}/{2}?{3}", context.HttpContext.Request.Method,
        context.HttpContext.Request.Host, context.HttpContext.Request.Path,
        context.HttpContext.Request.QueryString);

      base.OnActionExecuting(context);
    }

  }
}
