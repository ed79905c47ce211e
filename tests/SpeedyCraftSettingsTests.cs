using Fennotor.Common.Utils;
using Fennotor.Sync.SpeedyCraft;
using Fennotor.Sync.SpeedyCraft.Enum;
using Fennotor.Sync.SpeedyCraft.Settings;
using Xunit;

namespace Enterprise.Tests
{
    /// <summary>007's settings view model: the ConnectionInfo XML the host stores, and the fields the panel binds.</summary>
    public class SpeedyCraftSettingsViewModelTests
    {
        private const string Xml =
            "<ConnectionInfo><SpeedyCraftServerName>Test</SpeedyCraftServerName><SpeedyCraftDataBaseIP>127.0.0.1</SpeedyCraftDataBaseIP>"
            + "<SpeedyCraftDataBasePort>1433</SpeedyCraftDataBasePort><SpeedyCraftDataBaseEngine>MSSQL</SpeedyCraftDataBaseEngine>"
            + "<SpeedyCraftImpExpLib>SCImpExpNET</SpeedyCraftImpExpLib><SyncOrderNotes>true</SyncOrderNotes>"
            + "<CustomerNumberSerie>Kunder</CustomerNumberSerie><SynchronizeCustomerNotes>false</SynchronizeCustomerNotes>"
            + "<OrderTypeToDimension>Dim4</OrderTypeToDimension></ConnectionInfo>";

        [Fact]
        public void ConnectionInfo_xml_goes_to_the_fields_and_edits_come_back_with_the_other_settings_kept()
        {
            var vm = new SpeedyCraftSyncConnectionInfoViewModel { ConnectionInfo = Xml };

            Assert.Equal(new[] { "127.0.0.1", "1433", "MSSQL", "Test", "SCImpExpNET", "Kunder" },
                new[] { vm.SpeedyCraftDataBaseIP, vm.SpeedyCraftDataBasePort, vm.SpeedyCraftDataBaseEngine, vm.SpeedyCraftServerName, vm.SpeedyCraftImpExpLib, vm.CustomerNumberSerie });
            Assert.Equal(OrderTypeToDimensionEnum.Dim4, vm.OrderTypeToDimension);

            // Order-type combo, number-series dialog and the hidden rectangle, as the sync reads them back.
            vm.OrderTypeToDimension = OrderTypeToDimensionEnum.Dim10;
            vm.CustomerNumberSerie = "Privat";
            vm.ClickSecretRequisitionRectangle();
            var back = vm.ConnectionInfo.FromXmlString<SpeedyCraftSyncConnectionInfo>();
            Assert.Equal(OrderTypeToDimensionEnum.Dim10, back.OrderTypeToDimension);
            Assert.True(back.ImportRequisitionFromOrderDescription);
            Assert.Equal("Privat", vm.ConnectionInfo.FromXmlString<Fennotor.Import.SpeedyCraft.Model.ConnectionInfo>().CustomerNumberSerie);
            // Settings the panel has no field for pass through unchanged.
            Assert.True(back.SyncOrderNotes);
            Assert.False(back.SynchronizeCustomerNotes);
            Assert.Equal("Test", back.SpeedyCraftServerName);

            // A second click on the rectangle turns it off again.
            vm.ClickSecretRequisitionRectangle();
            Assert.False(vm.ConnectionInfo.FromXmlString<SpeedyCraftSyncConnectionInfo>().ImportRequisitionFromOrderDescription);

            // No XML gives an empty info object with its defaults.
            vm.ConnectionInfo = null;
            Assert.Null(vm.SpeedyCraftServerName);
            Assert.Equal(OrderTypeToDimensionEnum.None, vm.OrderTypeToDimension);
        }
    }
}
