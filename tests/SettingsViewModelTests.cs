using Fennotor.Common.Utils;
using Fennotor.Sync.ValbeLix;
using Fennotor.Sync.ValbeLix.Settings;
using Xunit;

namespace Enterprise.Tests
{
    /// <summary>001's settings view model: the ConnectionInfo XML the host stores, and the fields the panel binds.</summary>
    public class ValbeLixSettingsViewModelTests
    {
        [Fact]
        public void ConnectionInfo_xml_goes_to_the_fields_and_an_edit_comes_back_in_the_xml()
        {
            var vm = new TransportoppdragSyncConnectionInfoViewModel { ConnectionInfo = TestHost.Settings("10.0.0.5", "Valbe") };

            Assert.Equal(new[] { "10.0.0.5", "1433", "MSSQL", "Valbe" },
                new[] { vm.SpeedyCraftDataBaseIP, vm.SpeedyCraftDataBasePort, vm.SpeedyCraftDataBaseEngine, vm.SpeedyCraftServerName });

            vm.SpeedyCraftDataBasePort = "1500";
            var back = vm.ConnectionInfo.FromXmlString<TransportoppdragSyncConnectionInfo>();
            Assert.Equal("1500", back.SpeedyCraftDataBasePort);
            Assert.Equal("Valbe", back.SpeedyCraftServerName);

            // No XML gives an empty info object.
            vm.ConnectionInfo = null;
            Assert.Null(vm.SpeedyCraftServerName);
        }
    }
}
