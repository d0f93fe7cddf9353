/*
 * Sends exceptions that escape the app domain, or that faulted tasks never observed, to Serilog's
 * static Log. Nothing is logged until AddUnhandledExceptionLogging subscribes both handlers, and
 * each extra call subscribes them again, logging every exception once more.
 */
using Serilog;
using System;
using System.Threading.Tasks;

namespace Zennetec.Services.DmsService.FileSync.Helpers
{
    public static class LoggingHelper
    {
        public static void AddUnhandledExceptionLogging()
        {
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
        }

        private static void TaskScheduler_UnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
        {
            Log.Error(e?.Exception, "UnobservedTaskException");
        }

        private static void CurrentDomain_UnhandledException(object? sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is typed object, so a thrown non-Exception value becomes null
            // through the as cast and only the message text is logged.
            Log.Error(e?.ExceptionObject as Exception, "UnhandledException");
        }
    }
}
