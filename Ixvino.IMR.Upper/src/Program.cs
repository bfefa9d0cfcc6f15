/*
 * Entry point that routes SIGINT and SIGTERM to IMRServer.HandlerRoutine with the signal number,
 * then runs IMRServer.Start.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Ixvino.IMR.Upper
{
    internal static class Program
    {
        /// <summary>
        /// Keeps the registrations referenced so the handlers stay registered while the process
        /// runs.
        /// </summary>
        private static readonly List<PosixSignalRegistration> signals = new List<PosixSignalRegistration>();

        private static int Main(string[] args)
        {
            foreach (var s in new[] { PosixSignal.SIGINT, PosixSignal.SIGTERM })
                signals.Add(PosixSignalRegistration.Create(s, c => IMRServer.HandlerRoutine((int)c.Signal)));
            IMRServer.Start();
            return 0;
        }
    }
}
