using System.Runtime.InteropServices;
using System.Threading;

namespace Talrotro.Util.Excel
{
    /// <summary>
    /// Runs a command against Excel, trying again while Excel rejects the call as busy.
    /// </summary>
    public class CommandVBA
    {
        public delegate void Command();

        private readonly Command command;

        public CommandVBA(Command command)
        {
            this.command = command;
        }

        /// <summary>
        /// Runs the command; on a COMException waits and tries again, up to attempts in all, then
        /// lets the last exception through.
        /// </summary>
        public void ExecuteCommandRepeat(int attempts, int waitMilliseconds)
        {
            for (int attempt = 1; ; ++attempt)
            {
                try
                {
                    command();
                    return;
                }
                catch (COMException)
                {
                    if (attempt >= attempts)
                    {
                        throw;
                    }
                    Thread.Sleep(waitMilliseconds);
                }
            }
        }
    }
}
