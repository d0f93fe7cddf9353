/*
 * Base class for sync workers that holds the application settings and a cancellation source whose
 * token subclasses pass to their remote calls.
 */
using Zennetec.Services.DmsService.FileSync.Application;
using System.Threading;

namespace Zennetec.Services.DmsService.FileSync.Workers
{
    public abstract class BaseSyncWorker
    {
        protected readonly ApplicationSettings _settings;
        protected CancellationTokenSource _tokenSource;

        public BaseSyncWorker(ApplicationSettings settings)
        {
            _settings = settings;
            _tokenSource = new CancellationTokenSource();
        }

        public void Stop()
        {
            _tokenSource.Cancel();
        }

        /// <summary>
        /// A cancelled source cannot be reset, so this must run after Stop and before the next
        /// sync, or that sync starts with a cancelled token.
        /// </summary>
        public void ResetToken()
        {
            _tokenSource.Dispose();
            _tokenSource = new CancellationTokenSource();
        }
    }
}
