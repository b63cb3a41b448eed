using DorleNix;
using Microsoft.Extensions.Logging;

namespace Background
{
    /// <summary>
    /// Started and finished with the web console; it holds no task yet.
    /// </summary>
    public class BackgroundTasks
    {
        public BackgroundTasks(AppSettings settings, ILoggerFactory loggerFactory)
        {
        }

        public void Start()
        {
        }

        public void Finish()
        {
        }
    }
}
