/*
 * Runs the service as its host would and feeds it requests through the request file. The static
 * Lazy starts it once, on the first Request, after that request's file is written. Request then
 * waits up to 12 s, more than two 5 s polls, and checks the file was consumed.
 */
using SdlBase.LordaliaWCF.Enums;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace CutKeycard.Tests
{
    /// <summary>
    /// The service as mono-service runs it: started once, it polls for the request file every 5 s.
    /// </summary>
    public class ServiceTests
    {
        private class StartedService : CutKeycardService
        {
            public StartedService()
            {
                // OnStart is protected on ServiceBase, so a subclass is needed to start the
                // service without the service runtime.
                OnStart(new string[0]);
            }
        }

        private static readonly Lazy<StartedService> mService = new Lazy<StartedService>(() => new StartedService());

        private static void Request(string pLine, string pLogged)
        {
            File.WriteAllText(Hotel.RequestFile, pLine + Environment.NewLine);
            Assert.NotNull(mService.Value);
            Stopwatch sw = Stopwatch.StartNew();
            while (!Hotel.Log.Contains(pLogged) && sw.ElapsedMilliseconds < 12000)
                Thread.Sleep(100);
            Assert.Contains(pLogged, Hotel.Log);
            Assert.False(File.Exists(Hotel.RequestFile));
        }

        [Fact]
        public void RequestForABookingWithACardIsConsumedAndRefused()
        {
            // The third Seed argument, true, sets up a booking that this test expects to be
            // refused as a re-cut.
            Hotel.Seed(KeyCardProvider.HOTELTRONIX, 0, true);
            Request("1", "Re-cut of key cards not permitted.");
            Assert.Contains("Cutting card for Folio 1.", Hotel.Log);
        }

        [Fact]
        public void RequestThatIsNotANumberIsConsumedAndNothingIsCut()
        {
            Hotel.Seed(KeyCardProvider.HOTELTRONIX);
            Request("abc", "FormatException");
            Assert.DoesNotContain("Cutting card", Hotel.Log);
        }
    }
}
