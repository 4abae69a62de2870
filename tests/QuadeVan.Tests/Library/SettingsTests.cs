/*
 * Checks that program settings persist and read back by several routes: ConfigReader.SaveSetting
 * and GetSetting, the CawContext properties, a freshly built Settings instance and MyContext, plus
 * the SupportLog's lines of text. The tests share process-wide state, such as Settings.Default,
 * the static CawContext values and the single SupportLog. Each test therefore sets or clears what
 * it asserts on before reading it back.
 */
using System;
using System.Linq;
using System.Text;
using QuadeVan.Common;
using QuadeVan.Context;
using QuadeVan.Helpers;
using QuadeVan.Properties;
using Xunit;

namespace QuadeVan.Tests.Library
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another, so tests in "Library" never touch
    /// the shared settings and log at the same time.
    /// </summary>
    [Collection("Library")]
    public class SettingsTests
    {
        [Fact]
        public void SavedSettingsSurviveAReload()
        {
            // App start: carry older settings over once.
            if (Settings.Default.UpgradeRequired)
            {
                // Upgrade carries the values kept by an earlier build into the current store. The
                // flag is cleared and saved right after so the carry-over happens once, and the
                // fresh Settings instance below must read it as false.
                Settings.Default.Upgrade();
                Settings.Default.UpgradeRequired = false;
                Settings.Default.Save();
            }
            ConfigReader.SaveSetting(Constants.ServerKey, "caw.example:8443");

            // A new Settings instance loads from the saved store rather than from Settings.Default
            // in memory, so these asserts show that SaveSetting persisted the value;
            // MyContext.ServerURL is expected to read the same key.
            var reloaded = new Settings();
            Assert.False(reloaded.UpgradeRequired);
            Assert.Equal("caw.example:8443", reloaded[Constants.ServerKey]);
            Assert.Equal("caw.example:8443", MyContext.ServerURL);
        }

        [Fact]
        public void CawContextKeepsItsValuesUnderTheirKeys()
        {
            // Every CawContext setter is matched below by a read of its ConfigReader key, so a
            // property moved to another key fails its own assert.
            CawContext.ServerUrl = "caw.example";
            CawContext.AccountName = "acme";
            CawContext.AccountGuid = "g-1";
            CawContext.Token = "tok";
            CawContext.CommSerial = "C0102";
            CawContext.LastNonce = "n-1";
            CawContext.TrustedCertInfo = "caw.example\tAB12";
            CawContext.AcceptSelfSignedCerts = true;
            CawContext.IssueNumImport = "42";
            CawContext.UsingDefaultAccount = true;
            CawContext.ServerVersion = "2.4";
            // SyncAccess keeps the session cookie through ConfigReader.
            ConfigReader.SaveSetting(Constants.SessionKey, "sess");

            Assert.Equal("caw.example", ConfigReader.GetSetting(Constants.CawServerKey));
            Assert.Equal("acme", ConfigReader.GetSetting(Constants.AccountKey));
            Assert.Equal("g-1", ConfigReader.GetSetting(Constants.AccountGuid));
            Assert.Equal("tok", ConfigReader.GetSetting(Constants.TokenKey));
            Assert.Equal("C0102", ConfigReader.GetSetting(Constants.CommSerialKey));
            Assert.Equal("n-1", ConfigReader.GetSetting(Constants.NonceKey));
            Assert.Equal("caw.example\tAB12", ConfigReader.GetSetting(Constants.TrustedCertInfoKey));
            // Assert.Equal(true, ...) compares as objects here, so the two flags must come back as
            // booleans, not as text such as "True".
            Assert.Equal(true, ConfigReader.GetSetting(Constants.AcceptSelfSignedCerts));
            Assert.Equal("42", ConfigReader.GetSetting(Constants.IssueNumImport));
            Assert.Equal(true, ConfigReader.GetSetting(Constants.UsingDefaultKey));
            Assert.Equal("2.4", ConfigReader.GetSetting(Constants.ServerVersion));
            Assert.Equal("sess", CawContext.Session);
            // Reading through a new Settings instance shows that the tab-separated value reached
            // the saved store and not only memory.
            Assert.Equal("caw.example\tAB12", new Settings()[Constants.TrustedCertInfoKey]);
        }

        [Fact]
        public void SupportLogLinesAreWrittenReadAndCleared()
        {
            // Clearing first leaves the log holding only this test's lines, whatever earlier tests
            // wrote.
            SupportLog.clear();
            SupportLog.log("first line", false);
            try
            {
                throw new InvalidOperationException("boom");
            }
            catch (Exception e)
            {
                // Logging an exception writes its type and message and, as asserted below, the
                // name of this method, which the thrown exception's stack trace carries.
                SupportLog.log(e);
            }

            var sb = new StringBuilder();
            SupportLog.getLines(sb);
            string text = sb.ToString();
            // The assert pins only the colon, the text and the CR LF ending; whatever comes before
            // the colon is not checked.
            Assert.Contains(": first line\r\n", text);
            Assert.Contains("System.InvalidOperationException: boom", text);
            Assert.Contains(nameof(SupportLogLinesAreWrittenReadAndCleared), text);

            SupportLog.clear();
            sb.Clear();
            SupportLog.getLines(sb);
            Assert.DoesNotContain("first line", sb.ToString());
        }

        [Fact]
        public void SupportLogKeepsTheNewest1024Lines()
        {
            SupportLog.clear();
            // 1100 entries overflow the 1024-line limit by 76, so entries 0 to 75 must be dropped
            // and entry 76 becomes the oldest line kept.
            for (int i = 0; i < 1100; i++)
            {
                SupportLog.log("entry " + i + ".", false);
            }

            var sb = new StringBuilder();
            SupportLog.getLines(sb);
            // RemoveEmptyEntries drops the empty piece after the final CR LF, so only lines of
            // text are counted.
            string[] lines = sb.ToString().Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(1024, lines.Length);
            Assert.EndsWith(": entry 76.", lines.First());
            Assert.EndsWith(": entry 1099.", lines.Last());
        }
    }
}
