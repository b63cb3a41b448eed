using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using DorleNix;
using Elratra.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PelsaLia;

namespace Background
{
    /// <summary>
    /// Runs the loop on its own thread: every 10 seconds carries out each stored auto action whose
    /// filter matched at least MinEventsCount threats within its window.
    /// </summary>
    public class AutoActionExecutor
    {
        private Thread _thread;
        private AppSettings _settings;
        private ILogger _log;
        /// <summary>
        /// Set by Finish and polled by the loop between sleeps.
        /// </summary>
        private bool _doExit = false;
        /// <summary>
        /// Time of each action's previous run (Unix microseconds); threats up to it are not counted
        /// again.
        /// </summary>
        private Dictionary<uint, ulong> _lastRuns = new Dictionary<uint, ulong>();

        public AutoActionExecutor(AppSettings settings, ILoggerFactory loggerFactory)
        {
            _settings = settings;
            _log = loggerFactory.CreateLogger("AutoActions");
        }

        public void Start()
        {
            _thread = new Thread(Running);
            _thread.Start();
        }

        /// <summary>
        /// Blocks until the loop has ended; does nothing if the executor was never started.
        /// </summary>
        public void Finish()
        {
            if (_thread == null)
            {
                return;
            }

            _doExit = true;
            _thread.Join();
            _thread = null;
            _doExit = false;
        }

        private void Running()
        {
            DateTime lastRun = DateTime.MinValue;
            while (_doExit == false)
            {
                if (DateTime.Now - lastRun > new TimeSpan(0, 0, 10))
                {
                    lastRun = DateTime.Now;
                    try
                    {
                        RunActions();
                    }
                    catch (Exception ex)
                    {
                        _log.LogError(1, ex, ex.Message);
                    }
                }
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// One pass over the stored auto actions. A run sends the mails, then runs the command,
        /// and is recorded in the Log table, a failure with its exception.
        /// </summary>
        internal void RunActions()
        {
            using (AppDbContext db = AppDbContextFactory.Create(options => options.UseSqlite(_settings.GetConnectionString())))
            {
                var threats = new DbThreatProvider(db);
                var filters = new DbFilterProvider(db);
                var log = new DbLogProvider(db);
                var mail = new AuthMessageSender(_settings);

                foreach (AutoAction action in new DbAutoActionProvider(db, threats).GetAll())
                {
                    Filter filter = filters.GetById(action.FilterId);
                    if (filter == null)
                    {
                        continue;
                    }

                    ulong now = DateTimeOffset.Now.ToUnixTimeMicroseconds();
                    ulong since = now - (ulong)action.DuringMinutes * 60 * 1000000;
                    if (_lastRuns.TryGetValue(action.Id, out ulong previous) && previous > since)
                    {
                        since = previous;
                    }

                    int count = threats.Count(filter, since);
                    if (count < action.MinEventsCount)
                    {
                        continue;
                    }

                    _lastRuns[action.Id] = now;
                    string message = string.Format("Auto action \"{0}\": {1} threats matched the filter \"{2}\" within {3} minutes.",
                        action.Name, count, filter.Name, action.DuringMinutes);
                    try
                    {
                        foreach (string email in (action.Emails ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            mail.SendEmailAsync(email, "Auto action: " + action.Name, message).Wait();
                        }
                        if (!string.IsNullOrEmpty(action.Command))
                        {
                            RunCommand(action.Command);
                        }
                        log.Log(LoggerType.AutoAction, LogLevel.Information, message);
                    }
                    catch (Exception ex)
                    {
                        log.Log(LoggerType.AutoAction, LogLevel.Error, message, null, ex.GetBaseException());
                    }
                }
            }
        }

        /// <summary>
        /// Runs the command with /bin/sh and throws when it exits with an error.
        /// </summary>
        private static void RunCommand(string command)
        {
            var start = new ProcessStartInfo("/bin/sh") { UseShellExecute = false };
            start.ArgumentList.Add("-c");
            start.ArgumentList.Add(command);
            using (Process proc = Process.Start(start))
            {
                proc.WaitForExit();
                if (proc.ExitCode != 0)
                {
                    throw new Exception("Command exited with code " + proc.ExitCode);
                }
            }
        }
    }
}
