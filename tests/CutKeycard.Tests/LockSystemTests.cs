using SdlBase.LordaliaWCF.Enums;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace CutKeycard.Tests
{
    /// <summary>
    /// The lock-system stand-ins of stubs/Encoders, one process a mode, each on a free port.
    /// </summary>
    public sealed class StandIns : IDisposable
    {
        private readonly List<Process> mProcesses = new List<Process>();
        public readonly Dictionary<string, int> Ports = new Dictionary<string, int>();

        public StandIns()
        {
            foreach (string mode in new[] { "miwa", "vingcard", "salto" })
            {
                string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Encoders.exe");
                // The quotes keep a base directory with spaces as one argument. UseShellExecute
                // must be false for standard output to be redirected.
                Process process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + mode + " 0") { UseShellExecute = false, RedirectStandardOutput = true });
                mProcesses.Add(process);
                // "<mode> stand-in listening on 127.0.0.1:<port>"; what it prints after is drained.
                string line = process.StandardOutput.ReadLine();
                Ports[mode] = int.Parse(line.Substring(line.LastIndexOf(':') + 1));
                process.StandardOutput.ReadToEndAsync();
            }
        }

        public void Dispose()
        {
            foreach (Process process in mProcesses)
                process.Kill();
        }
    }

    /// <summary>
    /// xUnit builds one StandIns for all tests of this class and passes it to the constructor.
    /// </summary>
    public class LockSystemTests : IClassFixture<StandIns>
    {
        private readonly StandIns mStandIns;

        public LockSystemTests(StandIns pStandIns)
        {
            mStandIns = pStandIns;
        }

        [Theory]
        [InlineData(KeyCardProvider.MIWA, "miwa")]
        [InlineData(KeyCardProvider.HOTELTRONIX, "vingcard")]
        [InlineData(KeyCardProvider.VINGCARD, "vingcard")]
        [InlineData(KeyCardProvider.SALTO, "salto")]
        public void CutFlagsTheBooking(KeyCardProvider pProvider, string pMode)
        {
            Hotel.Seed(pProvider, mStandIns.Ports[pMode]);
            CutKeycard.CutKey(1);
            Assert.Contains("Successfully Completed!", Hotel.Log);
            Assert.True(Hotel.KeyCardCreated);
        }

        [Fact]
        public void MiwaCutsABookingWithoutStartAndEndTime()
        {
            Hotel.Seed(KeyCardProvider.MIWA, mStandIns.Ports["miwa"]);
            Hotel.Execute("UPDATE SdReservations SET StartTime = '', EndTime = ''");
            CutKeycard.CutKey(1);
            Assert.Contains("Successfully Completed!", Hotel.Log);
        }

        [Theory]
        [InlineData(KeyCardProvider.MIWA, "miwa", "UPDATE SdReservations SET DateDeparture = DateArrival", "Failed to write!")]
        [InlineData(KeyCardProvider.HOTELTRONIX, "vingcard", "UPDATE SdProducts SET Name = ''", "Invalid room number")]
        [InlineData(KeyCardProvider.SALTO, "salto", "UPDATE SdProducts SET Name = ''", "Unknown room")]
        public void FailureAnswerIsLoggedAndTheBookingStaysUnflagged(KeyCardProvider pProvider, string pMode, string pChange, string pMessage)
        {
            Hotel.Seed(pProvider, mStandIns.Ports[pMode]);
            Hotel.Execute(pChange);
            CutKeycard.CutKey(1);
            Assert.Contains(pMessage, Hotel.Log);
            Assert.False(Hotel.KeyCardCreated);
        }
    }
}
