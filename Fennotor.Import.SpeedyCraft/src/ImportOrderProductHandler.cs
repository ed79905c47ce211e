/*
 * Imports one serialized order product into Uni as an order line, links it to the matching
 * SpeedyCraft assignment product, and records the sync in registry history. Validate checks the
 * required fields and looks up the product and storage in Uni. DoImport runs Validate again and
 * loads the SpeedyCraft settings and connection. It then moves the Uni tracking series past the
 * highest numeric external ID and adds the line inside a transaction. Next it writes the new
 * tracking ID into the assignment product's AssignmentProductIDExt, and it commits only if every
 * step succeeds. Callers supply Connection, Data and ExternalID, and read InternalID and Error
 * afterwards.
 */
using System;
using System.Data;
using System.Globalization;
using Fennotor.Import.Data;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Import.Data.UniV3.Orders;
using Fennotor.Sync.SpeedyCraft.History;
using System.Text;
using Fennotor.Import.SpeedyCraft.Model;
using NSSCImpExpLibBuilder;
using SCImpExpNET;


namespace Fennotor.Import.SpeedyCraft
{
    /// <summary>
    /// Serves as both an order-product handler and a generic import handler, so one instance
    /// carries the input, the resulting Uni tracking ID and the last error between calls.
    /// </summary>
    class ImportOrderProductHandler : IImportOrderProductHandler, IImportHandler
    {
        /// <summary>
        /// Gets or sets the connection.
        /// </summary>
        /// <value>
        /// The connection.
        /// </value>
        public IUniClientConnection
            Connection
        { get; set; }



        public DataTable ImportData { get; set; }

        /// <summary>
        /// Gets or sets the internal identifier.
        /// </summary>
        /// <value>
        /// The internal identifier.
        /// </value>
        public string InternalID { get; set; }

        /// <summary>
        /// Holds the SpeedyCraft assignment product ID as text; DoImport parses it as a long and
        /// fails with an error naming this value if it is not a whole number.
        /// </summary>
        public string ExternalID { get; set; }

        /// <summary>
        /// Both Validate and DoImport deserialize this text into an OrderProductModel, and
        /// ShowDetails passes it unchanged to the details window.
        /// </summary>
        public string Data { get; set; }

        /// <summary>
        /// Gets or sets the error.
        /// </summary>
        /// <value>
        /// The error.
        /// </value>
        public string Error { get; set; }

        /// <summary>
        /// Gets or sets the data identifier.
        /// </summary>
        /// <value>
        /// The data identifier.
        /// </value>
        public int DataID { get; set; }

        /// <summary>
        /// Gets or sets the import handler reference.
        /// </summary>
        /// <value>
        /// The import handler reference.
        /// </value>
        public int Import_HandlerRef { get; set; }

        /// <summary>
        /// Gets or sets the import source reference.
        /// </summary>
        /// <value>
        /// The import source reference.
        /// </value>
        public int Import_SourceRef { get; set; }

        public ImportOrderProductHandler()
        {
        }

        /// <summary>
        /// Validates the data before import
        /// </summary>
        /// <returns></returns>
        public bool Validate()
        {
            // Collects one line per failed check so that every problem found is reported together
            // instead of stopping at the first.
            var sb = new StringBuilder();
            bool success = true;
            try
            {
                // A null result sends control to the else branch, so none of the field checks run.
                var op = Data.DeserializeFromString<OrderProductModel>();
                if (op != null)
                {
                    if (op.ordrenr == null)
                    {
                        sb.AppendLine("OrdreNr is missing!");
                        success = false;
                    }

                    if (op.varenr != null)
                    {
                        // Counts products in VARER with this varenr, passed as a parameter; zero
                        // matches fails validation.
                        if (Connection.GetSQL<int>("select count(0) from c..VARER where varenr = @1;",
                                                   op.varenr) == 0)
                        {
                            sb.AppendLine("Product with ID: " + op.varenr + " not exist in Uni!");
                            success = false;
                        }
                    }
                    else
                    {
                        sb.AppendLine("Varenr is missing!");
                        success = false;
                    }

                    // A lager that is null, zero or negative skips the storage lookup and does not
                    // fail validation.
                    if (op.lager != null && op.lager>0)
                    {
                        if (Connection.GetSQL<int>($"select count(0) from c..Lager where ID = {op.lager};") == 0)
                        {
                            sb.AppendLine($"Storage with ID: {op.lager} not exist in Uni!");
                            success = false;
                        }
                    }
                }
                else
                {
                    success = false;
                    Error = "Could not load XML to object!";
                }
            }
            catch (Exception e)
            {
                // Any exception ends validation at once with only the exception message; lines
                // already collected are dropped.
                Error = e.Message;
                return false;
            }

            // Error is replaced by the collected lines, which are empty when every field check
            // passed.
            Error = sb.ToString();

            return success;
        }

        public void ShowDetails()
        {
            // ShowDialog is modal, so this call returns only after the window is closed.
            var detailsWindow = new ImportOrderProductDetailsWindow { Data = Data };

            detailsWindow.ShowDialog();
        }

        /// <summary>
        /// Does the import.
        /// </summary>
        /// <returns>bool</returns>
        public bool DoImport()
        {
            // Validate deserializes Data and queries Uni on its own, so a record that fails there
            // never reaches the transaction below.
            if (!Validate())
                return false;

            bool success;
            // Created before the try so the outer catch can roll it back; it is begun only before
            // AddProduct, so the settings and series checks return without beginning it.
            var activeTransaction = new ManageUSTransaction(Connection);

            // Clears whatever Validate left in Error, so only messages from this run remain.
            Error = "";
            try
            {
                var op = Data.DeserializeFromString<OrderProductModel>();
                if (op != null)
                {
                    var syncSettings = new SpeedycraftSyncSettings(Connection);
                    if (syncSettings.Setting == null)
                    {
                        Error = syncSettings.Error;
                        return false;
                    }
                    var scImpExpLibBuilder = new SCImpExpLibBuilder();
                    // Builds the SpeedyCraft import/export object from the IP, port, engine and
                    // server name in the sync settings; a null result returns the builder's ERROR
                    // text.
                    var objSCImpExp = scImpExpLibBuilder.CreateSCImpExpObject(syncSettings.Setting.SpeedyCraftDataBaseIP
                        , syncSettings.Setting.SpeedyCraftDataBasePort, syncSettings.Setting.SpeedyCraftDataBaseEngine, syncSettings.Setting.SpeedyCraftServerName);
                    if (objSCImpExp == null)
                    {
                        Error = scImpExpLibBuilder.ERROR;
                        return false;
                    }

                    try
                    {
                        var n = syncSettings.Setting.ImportOrderProductAsNotDelivered;
                    }
                    catch { }
                    // The new line's tracking ID becomes AssignmentProductIDExt below, so the
                    // series must already be past every numeric value there or the duplicate check
                    // would reject the import.
                    if (!CheckTrackingIdNumberSerie(objSCImpExp))
                        return false;

                    // A true ImportOrderProductAsNotDelivered setting gives IsOrderDelivery false,
                    // and a false setting gives true.
                    var uo = new UniOrder(Connection)
                    {
                        IsOrderDelivery = !(syncSettings.Setting.ImportOrderProductAsNotDelivered)
                    };

                    // Validate already rejects a missing ordrenr, so this branch always runs here;
                    // each header total is copied only when present.
                    if (op.ordrenr != null)
                    {
                        uo.Header["ordrenr"] = op.ordrenr.Value;
                        if (op.header_totalsum != null)
                            uo.Header["totalsum"] = op.header_totalsum;

                        if (op.header_mvagrunnlag != null)
                            uo.Header["mvagrunnlag"] = op.header_mvagrunnlag;

                        if (op.header_moms != null)
                            uo.Header["moms"] = op.header_moms;

                        if (op.header_nettosum != null)
                            uo.Header["nettosum"] = op.header_nettosum;

                        if (op.header_valutasum != null)
                            uo.Header["valutasum"] = op.header_valutasum;
                    }
                    if (!string.IsNullOrWhiteSpace(op.varenr))
                        uo.Product["varenr"] = op.varenr;

                    if (!string.IsNullOrWhiteSpace(op.varetekst))
                        uo.Product["varetekst"] = HelpMethods.TruncateString(op.varetekst, 150);

                    if (op.trackingid != null)
                        uo.Product["trackingid"] = op.trackingid;

                    if (op.pris != null)
                        uo.Product["pris"] = op.pris;

                    if (op.InnPris != null)
                        uo.Product["InnPris"] = op.InnPris;

                    if (op.antall != null)
                        uo.Product["antall"] = op.antall;

                    if (op.lager != null)
                        uo.Product["lager"] = op.lager;

                    if (op.itemnr != null)
                        uo.Product["itemnr"] = HelpMethods.TruncateString(op.itemnr, 20);

                    if (op.leveringsdato != null)
                        uo.Product["leveringsdato"] = op.leveringsdato;

                    if (op.rabatt != null)
                        uo.Product["rabatt"] = op.rabatt;

                    activeTransaction.beginTransaction();
                    try
                    {
                        // Only SyncCreateFailedUniOrderException is handled here; any other
                        // exception reaches the outer catch, which also rolls back.
                        success = uo.AddProduct();
                    }
                    catch (SyncCreateFailedUniOrderException e)
                    {
                        Error = e.Message;
                        activeTransaction.rollbackTransaction();
                        return false;
                    }


                    if (!success)
                    {
                        Error = uo.m_error;
                        activeTransaction.rollbackTransaction();
                        return false;
                    }

                    // The tracking ID of the created line becomes the shared key in varelnordre,
                    // tblAssignmentProduct and registry history.
                    InternalID = uo.TrackinID.ToString();


                    // Re-reads varelnordre within the same transaction to confirm the line exists;
                    // a count of zero rolls everything back.
                    if ((int)Connection.US.db.GetSql("select count(0) as it from c..varelnordre where trackingid = '" + InternalID + "'", "it", 0) == 0)
                    {
                        Error = "Order product with TrackingID: " + InternalID + " was not found in database after creation!";
                        activeTransaction.rollbackTransaction();
                        return false;
                    }
                    var objAssignmentProduct = objSCImpExp.CreateAssignmentProductObject();
                    var objGeneric = objSCImpExp.CreateGenericObject();
                    // Counts SpeedyCraft assignment products already linked to this tracking ID; a
                    // failed query or any match aborts so one Uni line is never linked twice.
                    success = objGeneric.Open($"SELECT COUNT(0) as it FROM tblAssignmentProduct WHERE AssignmentProductIDExt = '{InternalID}' ");
                    if (!success)
                    {
                        Error = "Failed check does TrackingID: " + InternalID + " already exist in AssignmentProductIDExt!";
                        activeTransaction.rollbackTransaction();
                        return false;
                    }

                    // A null field is read as 0, meaning no existing link.
                    var existingAssignmentProducts = (int?)objGeneric.GetField("it") ?? 0;

                    if (existingAssignmentProducts > 0)
                    {
                        Error = "Record with same TrackingID: " + InternalID +  " already exist in AssignmentProductIDExt!";
                        activeTransaction.rollbackTransaction();
                        return false;
                    }

                    // The three checks short-circuit in order: parse, open, then row count. With
                    // ExternalID "1234" the filter becomes AssignmentProductID=1234, formatted
                    // with invariant culture so no culture-specific separators appear.
                    if (!long.TryParse(ExternalID, NumberStyles.Integer, CultureInfo.InvariantCulture, out long externalAssignmentProductId)
                        || !objAssignmentProduct.Open("AssignmentProductID=" + externalAssignmentProductId.ToString(CultureInfo.InvariantCulture), "")
                        || objAssignmentProduct.Count <= 0)
                    {
                        Error = "Failed to open assignmentproduct: " + ExternalID;
                        activeTransaction.rollbackTransaction();
                        return false;
                    }

                    if (objAssignmentProduct.MoveFirst())
                    {
                        // The tracking ID is written only when the current external ID does not
                        // parse as an int, for example when it is empty; an existing numeric link
                        // is kept, but the record is still saved.
                        if (!int.TryParse(objAssignmentProduct.AssignmentProductIDExt, out int syncedOrderproductId))
                        {
                            success = objAssignmentProduct.SetAssignmentProductIDExt(InternalID);
                            if (!success)
                            {
                                Error = "Failed set AssignmentProductIDExt: " + InternalID + " on assignmentproduct: " + ExternalID;
                                activeTransaction.rollbackTransaction();
                                return false;
                            }
                        }


                        if (!objAssignmentProduct.Save())
                        {
                            Error = "Failed save assignmentproduct: " + ExternalID;
                            activeTransaction.rollbackTransaction();
                            return false;
                        }
                    }

                    // Marks the order line, its order and its product in registry history with the
                    // same status and options, keyed by tracking ID, ordrenr and varenr.
                    var registryHistory = new RegistryHistoryHelpLib(Connection);

                    registryHistory.UpdateOrInsertRegistryHistoryItem(InternalID, (int)HistoryEntityType.Orderproduct, "1", "", UpdateRegistryHistoryOptions.OverwriteOutboundSyncStatus);

                    registryHistory.UpdateOrInsertRegistryHistoryItem(op.ordrenr.ToString(), (int)HistoryEntityType.Order, "1", "", UpdateRegistryHistoryOptions.OverwriteOutboundSyncStatus);

                    if (!string.IsNullOrWhiteSpace(op.varenr))
                    {
                        registryHistory.UpdateOrInsertRegistryHistoryItem(op.varenr, (int)HistoryEntityType.Product, "1", "", UpdateRegistryHistoryOptions.OverwriteOutboundSyncStatus);
                    }
                }
                else
                {
                    // DataID identifies the source import row in the message, since no fields
                    // could be read.
                    Error = "Failed load XML to OrderProductModel: Import_Data.ID " + DataID;
                    activeTransaction.rollbackTransaction();
                    return false;
                }
            }
            catch (Exception e)
            {
                // Unlike Validate, the full exception text is kept here, not only its message.
                Error = e.ToString();
                activeTransaction.rollbackTransaction();
                return false;
            }
            // Reached only when no step returned early, so the order line, the assignment product
            // link and the history entries are committed together.
            activeTransaction.commitTransaction();
            return true;
        }

        /// <summary>
        /// Checks that the order tracking number series is ahead of the highest numeric AssignmentProductIDExt in the database.
        /// </summary>
        /// <returns>bool</returns>
        private bool CheckTrackingIdNumberSerie(CSCImpExpNET objSCImpExp)
        {
            var objGeneric = objSCImpExp.CreateGenericObject();
            // Takes the highest AssignmentProductIDExt that holds digits only, so values that
            // aren't whole numbers (ISNUMERIC would let "1.5" or "$12" through) never break the
            // cast. With no such values, or an empty table, the result is 0.
            var isopen = objGeneric.Open("SELECT ISNULL((SELECT MAX(cast(isnull(AssignmentProductIDExt,0) as integer)) FROM tblAssignmentProduct WHERE AssignmentProductIDExt NOT LIKE '%[^0-9]%'),0) as MAXID ");

            if (!isopen)
            {
                Error = "CheckTrackingIdNumberSerie failed get Max AssignmentProductIDExt!";
                return false;
            }
            // A null result counts as 0, and 0 means there is no numeric external ID to stay ahead
            // of, so the series is left alone.
            var maxAssignmentProductIDExt = (int?)objGeneric.GetField("MAXID") ?? 0;
            if (maxAssignmentProductIDExt == 0)
                return true;
            // Reads the stored next value of the Ordre_Tracking series; null when the row is
            // missing or holds no value.
            var TrackingIDRef = Connection.GetSQL<int?>("SELECT TOP 1 Neste FROM c..[NrSerie] where Navn = 'Ordre_Tracking'");
            if (TrackingIDRef == null)
            {
                Error = "CheckTrackingIdNumberSerie Failed get next tracking id!";
                return false;
            }
            // Numbers are drawn only when the stored next value does not exceed the maximum; with
            // maximum 1005 and Neste 1000 this block runs, while with Neste 1006 it is skipped.
            if (maxAssignmentProductIDExt >= TrackingIDRef)
            {
                // Creates the uniSyncLib.uniSync COM object by ProgID and calls it late-bound
                // through dynamic, then hands it the Uni session from Connection.US.
                dynamic objUniSyncLib = Activator.CreateInstance(Type.GetTypeFromProgID("uniSyncLib.uniSync"));

                if (!objUniSyncLib.Setup(Connection.US))
                {
                    Error = "CheckTrackingIdNumberSerie Failed create library uniSyncLib.uniSync";
                    return false;
                }

                // Each draw of a number from the series is followed by Release with the same
                // series name, both here and inside the loop.
                int trackID = objUniSyncLib.GetSerie("Ordre_Tracking");
                if (trackID <= 0)
                {
                    Error = "CheckTrackingIdNumberSerie Failed get TrackingId";
                    return false;
                }
                objUniSyncLib.Release(true, "Ordre_Tracking");
                if (maxAssignmentProductIDExt >= trackID)
                {
                    // A gap over 50 fails without drawing more; with maximum 1100 and a drawn 1000
                    // the gap is 100, so an error is returned.
                    if ((maxAssignmentProductIDExt - trackID) > 50)
                    {
                        Error = "CheckTrackingIdNumberSerie TrackinIDRef is less as maxAssignmentProductIDExt more than 50!";
                        return false;
                    }

                    int releaseCount = 0;
                    // With maximum 1005 and a drawn 1000, and if each draw returns the next
                    // integer, the loop draws 1001 through 1006 and stops after six draws.
                    while (maxAssignmentProductIDExt >= trackID)
                    {
                        releaseCount = releaseCount + 1;

                        trackID = objUniSyncLib.GetSerie("Ordre_Tracking");
                        objUniSyncLib.Release(true, "Ordre_Tracking");

                        // Guards against a series that does not advance. The loop stops with an
                        // error when 51 draws (enough for the largest accepted gap, 50) have not
                        // passed the external maximum.
                        if (releaseCount > 50 && maxAssignmentProductIDExt >= trackID)
                        {
                            Error = "CheckTrackingIdNumberSerie Failed release Ordre_Tracking more than 50 times. Exiting loop!";
                            return false;
                        }
                    }
                }
            }
            // Returns true when the series was already ahead of the maximum or has been drawn past
            // it.
            return true;
        }
    }
}
