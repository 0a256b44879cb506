/*
 * Runs CutKeycard.CutKey for folio 1 of a hotel seeded with the Adel provider. Each test judges
 * the outcome only by the log text and the booking's KeyCardCreated flag. Every test reseeds
 * first, then changes at most one thing: the registry entry for the lock software or the user
 * table.
 */
using Microsoft.Win32;
using SdlBase.LordaliaWCF.Enums;
using Xunit;

namespace CutKeycard.Tests
{
    /// <summary>
    /// Adel cuts through the encoder library stand-in (stubs/AdelDll), which App.config maps.
    /// </summary>
    public class AdelTests
    {
        [Fact]
        public void CutFlagsTheBookingWithoutMessage()
        {
            Hotel.Seed(KeyCardProvider.ADEL);
            CutKeycard.CutKey(1);
            Assert.Contains("Cutting card completed.", Hotel.Log);
            Assert.True(Hotel.KeyCardCreated);
        }

        [Fact]
        public void UnknownLockSoftwareIsRefusedByInit()
        {
            Hotel.Seed(KeyCardProvider.ADEL);
            // A VingCardID of 99 under LocalMachine is expected to make the Adel init refuse, so
            // no cut happens.
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Lordalia\LO77").SetValue("VingCardID", "99");
            CutKeycard.CutKey(1);
            Assert.Contains("This version of the lock software is not supported !", Hotel.Log);
            Assert.False(Hotel.KeyCardCreated);
        }

        [Fact]
        public void ExceptionIsNotLoggedAsACompletedCut()
        {
            Hotel.Seed(KeyCardProvider.ADEL);
            // With no SdUsers rows, the exception's name, not the completion line, must reach the
            // log.
            Hotel.Execute("DELETE FROM SdUsers");
            CutKeycard.CutKey(1);
            Assert.Contains("NullReferenceException", Hotel.Log);
            Assert.DoesNotContain("Cutting card completed.", Hotel.Log);
        }
    }
}
