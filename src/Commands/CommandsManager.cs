using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using EVVOLOR.Core;
using EVVOLOR.Networks.Commands;

namespace EVVOLOR.Commands
{
    /// <summary>
    /// Runs the commands that the listeners receive, one after another in the order received, on
    /// a thread of its own so that the listeners go back to receiving at once.
    /// </summary>
    public class CommandsManager : IDisposable
    {
        private readonly BaseWindow window;
        private readonly BlockingCollection<NetworkCommand> queue = new BlockingCollection<NetworkCommand>();
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();

        public CommandsManager(BaseWindow window)
        {
            this.window = window;
            Task.Factory.StartNew(Run, TaskCreationOptions.LongRunning);
        }

        public void Add(NetworkCommand command)
        {
            if (!cancellation.IsCancellationRequested)
            {
                queue.Add(command);
            }
        }

        private void Run()
        {
            try
            {
                foreach (var command in queue.GetConsumingEnumerable(cancellation.Token))
                {
                    try
                    {
                        command.Do(window);
                    }
                    catch (Exception)
                    {
                        // A command that fails must not stop the ones after it.
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// No command runs after this; the one running, if any, ends by itself.
        /// </summary>
        public void Dispose()
        {
            cancellation.Cancel();
        }
    }
}
