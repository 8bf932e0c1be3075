using System;
using System.IO;
using Fenvovan.LORRERIX.Installers.FenvovanCustomActions.ADS;
using Xunit;

namespace Fenvovan.LORRERIX.Tests
{
    public class AdsSettingsTesterTests : IDisposable
    {
        private readonly AdsSettingsTester _tester = new AdsSettingsTester();
        private readonly string _versionFile = Path.Combine(TestFolder.Create(), "Version.xml");

        public AdsSettingsTesterTests()
        {
            File.WriteAllText(_versionFile, "<HmiVersion><HmiMajor>11</HmiMajor><HmiMinor>13</HmiMinor></HmiVersion>");
        }

        public void Dispose() => AdsStandIn.Remove();

        [Fact]
        public void ValidateAdsSettingsRejectsBadAddressesAndPorts()
        {
            // A six-part net ID with port 801 passes with null; four parts fail the net ID format,
            // and a non-numeric port or 65536 fail the port rules.
            Assert.Null(_tester.ValidateAdsSettings("5.1.2.3.1.1", "801"));
            Assert.Equal((int)AdsErrors.IpNotParsable, _tester.ValidateAdsSettings("5.1.2.3", "801").ErrorCode);
            Assert.Equal((int)AdsErrors.PortNotParsable, _tester.ValidateAdsSettings("5.1.2.3.1.1", "x801").ErrorCode);
            Assert.Equal((int)AdsErrors.InvalidPort, _tester.ValidateAdsSettings("5.1.2.3.1.1", "65536").ErrorCode);
        }

        [Fact]
        public void ValidateAdsReportsTheTargetsState()
        {
            AdsStandIn.Remove();
            Assert.Equal((int)AdsErrors.NoTwinCatFound, _tester.ValidateTwinCatIsInstalled().ErrorCode);

            AdsStandIn.Plc("Run", "PDC.bEnabled=true", "BDE.nVersion=3", "PDC.bIdleTimeCapture=true");
            Assert.Null(_tester.ValidateTwinCatIsInstalled());
            var ok = _tester.ValidateAds(AdsStandIn.NetId, "801", _versionFile);
            Assert.Equal("OK", ok.ErrorLevel);
            Assert.Equal("PDC, BDE, IdleTime", ok.ShortMessage);
            Assert.Equal((int)AdsErrors.AdsNotStarted, _tester.ValidateAds("5.1.2.3.1.1", "801", _versionFile).ErrorCode);
            Assert.Equal((int)AdsErrors.AdsNotStarted, _tester.ValidateAds(AdsStandIn.NetId, "802", _versionFile).ErrorCode);
            Assert.Equal((int)AdsErrors.InvalidPort, _tester.ValidateAds(AdsStandIn.NetId, "0", _versionFile).ErrorCode);
            // A missing version file and version 10.20 are both reported as too old, while 11.13
            // passes.
            Assert.Equal((int)AdsErrors.ToOldHmiVersion, _tester.ValidateAds(AdsStandIn.NetId, "851", _versionFile + ".missing").ErrorCode);
            File.WriteAllText(_versionFile, "<HmiVersion><HmiMajor>10</HmiMajor><HmiMinor>20</HmiMinor></HmiVersion>");
            Assert.Equal((int)AdsErrors.ToOldHmiVersion, _tester.ValidateAds(AdsStandIn.NetId, "851", _versionFile).ErrorCode);

            // The Stop state is expected to give TwinCatNotReady even on a reachable target.
            AdsStandIn.Plc("Stop", "PDC.bEnabled=true");
            Assert.Equal((int)AdsErrors.TwinCatNotReady, _tester.ValidateAds(AdsStandIn.NetId, "801", _versionFile).ErrorCode);
        }

        [Fact]
        public void ValidateAdsTellsAMissingOrDisabledPdcInterface()
        {
            // Without PDC symbols only BDE is listed, and the result is INFO, not an error.
            AdsStandIn.Plc("Run", "BDE.nVersion=3");
            var partial = _tester.ValidateAds(AdsStandIn.NetId, "801", _versionFile);
            Assert.Equal((int)AdsErrors.PartialPdcInterface, partial.ErrorCode);
            Assert.Equal("INFO", partial.ErrorLevel);
            Assert.Equal("BDE", partial.ShortMessage);

            // PDC present but disabled is INFO too; ValidateVersion with false still lists PDC and
            // IdleTime.
            AdsStandIn.Plc("Run", "PDC.bEnabled=false", "PDC.bIdleTimeCapture=true");
            var disabled = _tester.ValidateAds(AdsStandIn.NetId, "801", _versionFile);
            Assert.Equal((int)AdsErrors.PdcDisabled, disabled.ErrorCode);
            Assert.Equal("INFO", disabled.ErrorLevel);
            Assert.Equal("PDC, IdleTime", _tester.ValidateVersion(AdsStandIn.NetId, "801", false).ShortMessage);
            Assert.Equal((int)AdsErrors.AdsNotStarted, _tester.ValidateVersion(AdsStandIn.NetId, "9999", false).ErrorCode);
        }
    }
}
