/*
 * Imports one serialized order record into the order tables and links it back to an external
 * assignment. Validate turns Data into an OrderModel and checks that the customer number exists in
 * DEBITOR. DoImport runs that check again, then works inside a ManageUSTransaction and an ADO.NET
 * transaction on its own connection: it may create or update a contract project, saves the order
 * header, and writes the status, OrderLink, sc_OrdreHead, sc_Participants and Reporting_SC_Order
 * rows. Last, it stamps the order number onto the assignment. The caller sets Connection, Data,
 * ExternalID and optionally InternalID first, and reads back InternalID and Error. Each failure
 * after the transactions open rolls both back and returns false.
 */
using Dapper;
using Fennotor.Connections.Uni.Extensions;
using Fennotor.Connections.USInterop;
using Fennotor.Import.Data;
using Fennotor.Import.Data.UniV3.Customers;
using Fennotor.Import.Data.UniV3.OrderContracts;
using Fennotor.Import.Data.UniV3.Orders;
using Fennotor.Import.SpeedyCraft.Model;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Sync.SpeedyCraft.History;
using NSSCImpExpLibBuilder;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Windows;

namespace Fennotor.Import.SpeedyCraft
{

    /// <summary>
    /// This class handles orders for the uni import structure
    /// </summary>
    public class ImportOrderHandler : IImportOrderHandler
    {
        /// <summary>
        /// Used for the customer and status queries, to build the order and contract objects and
        /// the settings, and through its US member to open the separate connection that DoImport's
        /// ADO.NET transaction runs on.
        /// </summary>
        public IUniClientConnection Connection { get; set; }
        public DataTable ImportData { get; set; }
        /// <summary>
        /// Order number. If the caller sets it and the model has no ordrenr, DoImport targets that
        /// existing order. After a successful save it is overwritten with the saved order number,
        /// which every later SQL statement uses.
        /// </summary>
        public string InternalID { get; set; }
        /// <summary>
        /// Assignment id on the external side. It is stored in sc_OrdreHead and Reporting_SC_Order
        /// and used to open the assignment. It must parse to a positive int for the Completed flag
        /// to be written.
        /// </summary>
        public string ExternalID { get; set; }
        /// <summary>
        /// Serialized OrderModel. Validate, DoImport and ShowDetails each deserialize it on their
        /// own.
        /// </summary>
        public string Data { get; set; }
        /// <summary>
        /// Replaced by Validate on every call and reset by DoImport, so it holds only the outcome
        /// of the latest call.
        /// </summary>
        public string Error { get; set; }
        /// <summary>
        /// Only appears in the error text when Data cannot be turned into an OrderModel during
        /// DoImport.
        /// </summary>
        public int DataID { get; set; }
        public int Import_HandlerRef { get; set; }
        public int Import_SourceRef { get; set; }

        /// <summary>
        /// Returns false when deserialization yields null, when the customer count is zero, or when
        /// anything throws. For example, kundenr 10001 with no matching DEBITOR row gives false and
        /// one "Customer with ID: 10001 ..." line.
        /// </summary>
        public bool Validate()
        {
            // Collects check messages. Only the customer check feeds it, so it holds at most one
            // line.
            StringBuilder strings = new StringBuilder();
            bool result = true;

            try
            {
                // al odaki stringi objeye cevir
                OrderModel m = StringsSerializationMethods.DeserializeFromString<OrderModel>(Data);
                // An order without kundenr skips the only check and passes validation.
                if (m != null)
                {

                    // import datasinda, tabloda kunne-nr var ise
                    // sunun gercekten geçerli olup olmadıgı kontrol edilmektedir
                    // eger kunne_nr geçerli degilse sistem hata vermektedir
                    if (m.kundenr != null)
                    {
                        // kunne nr geçerli demek
                        // bu kunden geçerli bir numara oldugundan emin olmak gerek
                        // c tablosunda dair kaydi sorguluyoruz
                        if (Connection.GetSQL<int>(string.Format("select count(0) from c..DEBITOR where Kontonr = {0};", m.kundenr)) == 0)
                        {
                            // AppendLine adds a line break, so Error ends with a newline when this
                            // check fails.
                            strings.AppendLine(string.Format("Customer with ID: {0} not exist in Uni!", m.kundenr));

                            // Keeps going instead of returning, so Error is set from the collected
                            // text below.
                            result = false;
                        }
                    }
                }
                else
                {
                    result = false;
                    Error = "Could not load XML to object!";
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is kept here; DoImport keeps the full exception text
                // instead.
                Error = ex.Message;
                // Returns right away, so the exception message is not replaced by the empty
                // builder text below.
                return false;
            }

            // On the normal path Error becomes the collected text, which is empty when validation
            // passes.
            Error = strings.ToString();

            return result;
        }


        /// <summary>
        /// Show details about order (MVA, Contact, phone etc)
        /// </summary>
        public void ShowDetails()
        {
            // Show is non-modal, so this returns at once while the window stays open over the same
            // Data string.
            new ImportOrderDetailsWindow() { Data = this.Data }.Show();
        }

        /// <summary>
        /// Import order
        /// </summary>
        /// <returns>Returns true if success and false if error. Look at the error property for more information</returns>
        public bool DoImport()
        {
            // Reused to hold the result of each save step in turn; only the early failure checks
            // read it.
            bool success = false;

            // contract number of the project saved during this import
            int? ProjectNumber = null;

            // status of the order before it is saved
            int orderStatus = 0;

            // check for errors
            if (!Validate())
            {
                // Returns before any connection or transaction is opened; Error already holds the
                // validation result.
                return false;
            }

            // start a new transaction
            var transaction = new ManageUSTransaction(Connection);

            // open connection and transaction
            using (DbConnection db = new USUniConnectionInfo(Connection.US).OpenConnection())
            using (DbTransaction dbtransaction = db.BeginTransaction())
            {
                // Any exception in the block goes to the catch below, which rolls back both
                // transactions.
                try
                {
                    // reset error
                    this.Error = "";

                    // get our speedy model from string
                    var _m = StringsSerializationMethods.DeserializeFromString<OrderModel>(Data);

                    // A null model takes the else branch at the end, which reports DataID.
                    if (_m != null)
                    {
                        // Setting.Setting is null when the sync settings could not be loaded;
                        // Setting.Error then explains why.
                        SpeedycraftSyncSettings Setting = new SpeedycraftSyncSettings(Connection);
                        if (null == Setting.Setting)
                        {
                            // These two returns happen before transaction.beginTransaction, and
                            // nothing has been written yet, so there is nothing to roll back.
                            Error = Setting.Error;
                            return false;
                        }
                        // The assignment server object is only used at the end. Creating it here
                        // means a connection failure stops the import before any row is written.
                        SCImpExpLibBuilder SrvObjFactory = new SCImpExpLibBuilder();
                        SCImpExpNET.CSCImpExpNET SCImpExpNETsrv = SrvObjFactory.CreateSCImpExpObject(Setting.Setting.SpeedyCraftDataBaseIP, Setting.Setting.SpeedyCraftDataBasePort, Setting.Setting.SpeedyCraftDataBaseEngine, Setting.Setting.SpeedyCraftServerName);
                        if (null == SCImpExpNETsrv)
                        {
                            Error = SrvObjFactory.ERROR;
                            return false;
                        }

                        #region " Erzeuge eine Order - als ersten Prozess wird Order erstellt"

                        // Header values collected on this object are written by _o.Save further
                        // down.
                        UniOrder _o = new UniOrder(Connection);

                        bool ordrenrExist = false;
                        bool isProjectFoundTest = false;
                        // dim1 is the project number. 0, a negative value or null (null > 0 is
                        // false) all count as no project.
                        bool hasProjectNumber = _m.dim1 > 0;

                        if (_m.ordrenr != null)
                        {
                            // The model's ordrenr targets an existing order. isProjectFoundTest
                            // marks it as the project's main order when the order number equals
                            // dim1: ordrenr 5000 with dim1 5000 gives true, with dim1 4000 gives
                            // false.
                            _o.Header["ordrenr"] = _m.ordrenr;
                            this.InternalID = _m.ordrenr.ToString();
                            ordrenrExist = true;
                            isProjectFoundTest = hasProjectNumber && _m.ordrenr == _m.dim1;
                        }
                        else if (!string.IsNullOrEmpty(this.InternalID))
                        {
                            // Falls back to the caller-supplied InternalID and compares it as a
                            // string: "5000" matches dim1 5000 because dim1.ToString() is "5000".
                            _o.Header["ordrenr"] = this.InternalID;
                            ordrenrExist = true;
                            isProjectFoundTest = hasProjectNumber && this.InternalID == _m.dim1.ToString();
                        }
                        //----------------------------------------


                        // the contract project related to sale order
                        UniOrderContract _contract = new UniOrderContract(Connection);

                        // A project number is reserved up front only when the setting asks for it,
                        // contracting is used, the order is a main order, and it has neither a
                        // project number nor an order number, meaning a new project will be
                        // created below.
                        if (
                                Setting.Setting.DefineProjectNumberBeforeTransaction &&
                                !Setting.Setting.ClientNotUseContractingModule &&
                                _m.IsMainOrderInSpeedy && !hasProjectNumber && !ordrenrExist
                        )
                        {

                            // first time creating contract Project and create Project number first
                            _contract.Header["id"] = _contract.GetProjectNumber();

                            // Tells the contract object that its id was already assigned here and
                            // must be used as is.
                            _contract.NewProjectWithSpecifiedId = true;
                        }

                        // there can be multiple transaction attempts in this method
                        transaction.beginTransaction();

                        // All contract work is skipped when contracting is not used or the model
                        // opts out; the order then gets dim1 only from the model.
                        if (!Setting.Setting.ClientNotUseContractingModule && !_m.SkipProjectOnOrderImport)
                        {
                            // The contract is saved only when both flags are true at the end of
                            // this block.
                            bool hasProjectId = false;
                            bool isContractChanged = false;

                            // if the project number is defined
                            // then set the project number header field to found value
                            if (hasProjectNumber)
                            {
                                // An existing project from dim1 becomes the contract's id, so this
                                // import's changes go to that project.
                                _contract.Header["id"] = _m.dim1;
                                hasProjectId = true;
                            }

                            // Only main orders fill or update project fields here. Any order can
                            // still set the finish date further down.
                            if (_m.IsMainOrderInSpeedy)
                            {
                                // new order without project number creates a new project
                                if (!hasProjectNumber && !ordrenrExist)
                                {
                                    // dim 2
                                    if (_m.dim2 != null)
                                        _contract.Header["dim2"] = _m.dim2;

                                    // dim 3
                                    if (_m.dim3 != null)
                                        _contract.Header["dim3"] = _m.dim3;

                                    // dim 4
                                    if (_m.dim4 != null)
                                        _contract.Header["dim4"] = _m.dim4;

                                    // dim 5
                                    if (_m.dim5 != null)
                                        _contract.Header["dim5"] = _m.dim5;

                                    // dim 6
                                    if (_m.dim6 != null)
                                        _contract.Header["dim6"] = _m.dim6;

                                    // dim 7
                                    if (_m.dim7 != null)
                                        _contract.Header["dim7"] = _m.dim7;

                                    // dim 8
                                    if (_m.dim8 != null)
                                        _contract.Header["dim8"] = _m.dim8;

                                    // dim 9
                                    if (_m.dim9 != null)
                                        _contract.Header["dim9"] = _m.dim9;

                                    // dim 10
                                    if (_m.dim10 != null)
                                        _contract.Header["dim10"] = _m.dim10;

                                    // insert contract name
                                    if (!string.IsNullOrWhiteSpace(_m.kommentarer))
                                        _contract.Header["name"] = HelpMethods.TruncateString(_m.kommentarer, 100);
                                    else if (!string.IsNullOrWhiteSpace(_m.kundenavn))
                                        _contract.Header["name"] = _m.kundenavn;

                                    // insert main customer number
                                    if (_m.kundenr != null)
                                        _contract.Header["maincustomerno"] = _m.kundenr;

                                    // insert correct contract comment
                                    if (!string.IsNullOrWhiteSpace(_m.message))
                                        _contract.Header["invoicetext"] = _m.message;

                                    // Same rule as the order header: description is copied only
                                    // when it holds text.
                                    if (!string.IsNullOrWhiteSpace(_m.Jobbeskrivelse))
                                        _contract.Header["description"] = _m.Jobbeskrivelse;

                                    // Null CaseWorker leaves the contract's responsible person
                                    // unset.
                                    if (_m.CaseWorker != null)
                                        _contract.Header["caseworker"] = _m.CaseWorker;

                                    // Marks the new project for saving. When no id was reserved
                                    // above, the header has no id here, and the number is read
                                    // back from OrderContractNumber after Save.
                                    hasProjectId = true;
                                    isContractChanged = true;
                                }

                                // existing main order of the project
                                if (isProjectFoundTest && ordrenrExist)
                                {
                                    // Only the main order of an existing project pushes its
                                    // dimensions to the project, and only when this setting is on.
                                    if (Setting.Setting.UpdateDimensionOnProjectFromMainOrder)
                                    {
                                        // dim 2
                                        if (_m.dim2 != null)
                                        {
                                            _contract.Header["dim2"] = _m.dim2;
                                        }

                                        // dim 3
                                        if (_m.dim3 != null)
                                        {
                                            _contract.Header["dim3"] = _m.dim3;
                                        }

                                        // dim 4
                                        if (_m.dim4 != null)
                                        {
                                            _contract.Header["dim4"] = _m.dim4;
                                        }

                                        // dim 5
                                        if (_m.dim5 != null)
                                            _contract.Header["dim5"] = _m.dim5;

                                        // dim 6
                                        if (_m.dim6 != null)
                                            _contract.Header["dim6"] = _m.dim6;

                                        // dim 7
                                        if (_m.dim7 != null)
                                            _contract.Header["dim7"] = _m.dim7;

                                        // dim 8
                                        if (_m.dim8 != null)
                                            _contract.Header["dim8"] = _m.dim8;

                                        // dim 9
                                        if (_m.dim9 != null)
                                            _contract.Header["dim9"] = _m.dim9;

                                        // dim 10
                                        if (_m.dim10 != null)
                                            _contract.Header["dim10"] = _m.dim10;

                                        // Set even when every dim field is null, so the contract
                                        // is saved whenever the setting is on.
                                        isContractChanged = true;
                                    }

                                    // Like the dimension update, this marks the contract changed
                                    // even when CaseWorker is null.
                                    if (Setting.Setting.UpdateProjectResponsibleFromMainOrder)
                                    {
                                        if (_m.CaseWorker != null)
                                            _contract.Header["caseworker"] = _m.CaseWorker;

                                        isContractChanged = true;
                                    }
                                }

                                // Start and end dates are taken only for the project's main order
                                // and only when the model carries them.
                                if (isProjectFoundTest)
                                {
                                    if (Setting.Setting.UpdateProjectStartEndDateOnImport && _m.StartDateTime.HasValue)
                                    {
                                        _contract.Header["StartDate"] = _m.StartDateTime;
                                        isContractChanged = true;
                                    }

                                    if (Setting.Setting.UpdateProjectStartEndDateOnImport && _m.EndDateTime.HasValue)
                                    {
                                        _contract.Header["FinishDate"] = _m.EndDateTime;
                                        isContractChanged = true;
                                    }
                                }
                            }

                            // Applies to main and non-main orders alike. For example, a non-main
                            // order with dim1 4000 and a ProjectFinishDate updates project 4000,
                            // because hasProjectId is true.
                            if (Setting.Setting.EnableSetProjectCloseDateFromOrderCloseDateInSpeedycraft && _m.ProjectFinishDate.HasValue)
                            {
                                _contract.Header["Finishdate"] = _m.ProjectFinishDate;
                                isContractChanged = true;
                            }

                            // A main order of an existing project with no update settings on
                            // leaves isContractChanged false and saves nothing. After a save,
                            // ProjectNumber fills the order's dim1 only when the model has no
                            // dim1.
                            if (hasProjectId && isContractChanged)
                            {
                                // save contract
                                success = _contract.Save();
                                // Both transactions are rolled back in the same order on every
                                // failure path below: ManageUSTransaction first, then the ADO.NET
                                // transaction.
                                if (!success)
                                {
                                    Error = _contract.m_error;
                                    transaction.rollbackTransaction();

                                    dbtransaction.Rollback();

                                    return false;
                                }

                                // get the contract number here and update 
                                // the dim1 value as contract number
                                ProjectNumber = _contract.OrderContractNumber;
                            }
                        }

                        // remember the status of an existing order
                        int existingOrderNumber;
                        // Reads the order's status before the save so it can be put back
                        // afterwards. A null or non-numeric InternalID leaves orderStatus at 0, as
                        // for a new order.
                        if (this.InternalID != null && int.TryParse(this.InternalID, out existingOrderNumber))
                            orderStatus = Connection.US.db.GetSql(string.Format("select ISNULL(Status,0) it from c..ORDRE where Ordrenr={0}", existingOrderNumber), "it", 0);

                        // Header fields are set only when the model carries a value, so fields it
                        // leaves empty are not assigned here.
                        if (_m.kundenr != null)
                            _o.Header["kundenr"] = _m.kundenr;

                        //     - the date when order was placed
                        if (_m.Ordredato != null)
                            _o.Header["Ordredato"] = HelpMethods.DateTime2StringDMY(_m.Ordredato.Value);

                        if (!string.IsNullOrWhiteSpace(_m.deres_ref))
                            _o.Header["deres_ref"] = _m.deres_ref;

                        if (!string.IsNullOrWhiteSpace(_m.vaar_ref))
                            _o.Header["vaar_ref"] = _m.vaar_ref;

                        //     - the date to ship the order
                        if (_m.leveringsdato != null)
                            _o.Header["leveringsdato"] = HelpMethods.DateTime2StringDMY(_m.leveringsdato.Value);

                        //     - a small comment about order
                        if (!string.IsNullOrWhiteSpace(_m.kommentarer))
                            _o.Header["kommentarer"] = HelpMethods.TruncateString(_m.kommentarer, 100);
                        else if (!string.IsNullOrWhiteSpace(_m.kundenavn))
                            _o.Header["kommentarer"] = _m.kundenavn;

                        //     - an extended comment about the project
                        if (!string.IsNullOrWhiteSpace(_m.fritekst))
                            _o.Header["fritekst"] = _m.fritekst;

                        //     - an description comment about the project
                        if (!string.IsNullOrWhiteSpace(_m.Jobbeskrivelse))
                            _o.Header["jobbBeskrivelse"] = _m.Jobbeskrivelse;

                        //     - the person who job is handled with.
                        if (_m.selgernr1 != null)
                            _o.Header["selgernr1"] = _m.selgernr1;

                        //     - the status 0:= "open order", 12:= "order complete ready to invoice"
                        if (_m.status != null)
                            _o.Header["status"] = _m.status;

                        // The model's dim1 wins, even when it is 0. Otherwise a newly saved
                        // project is used: dim1 null and contract number 7123 gives the order dim1
                        // 7123.
                        if (_m.dim1 != null)
                            _o.Header["dim1"] = _m.dim1;
                        else if (ProjectNumber.HasValue)
                            _o.Header["dim1"] = ProjectNumber;

                        // Dimensions 2 to 10 are copied as provided, the same values given to a
                        // new or updated project above.
                        if (_m.dim2 != null)
                            _o.Header["dim2"] = _m.dim2;

                        if (_m.dim3 != null)
                            _o.Header["dim3"] = _m.dim3;

                        if (_m.dim4 != null)
                            _o.Header["dim4"] = _m.dim4;

                        if (_m.dim5 != null)
                            _o.Header["dim5"] = _m.dim5;

                        if (_m.dim6 != null)
                            _o.Header["dim6"] = _m.dim6;

                        if (_m.dim7 != null)
                            _o.Header["dim7"] = _m.dim7;

                        if (_m.dim8 != null)
                            _o.Header["dim8"] = _m.dim8;

                        if (_m.dim9 != null)
                            _o.Header["dim9"] = _m.dim9;

                        if (_m.dim10 != null)
                            _o.Header["dim10"] = _m.dim10;

                        // the date when job was finished
                        if (_m.finishedDate != null)
                            _o.Header["finishedDate"] = HelpMethods.DateTime2StringDMY(_m.finishedDate.Value);
                        else
                            _o.Header["finishedDate"] = "";

                        // PriceGroup
                        if (_m.ms_pricecollectionref != null)
                            _o.Header["ms_pricecollectionref"] = _m.ms_pricecollectionref;

                        // Discount 
                        if (_m.Rabattavtalenr != null)
                            _o.Header["rabattavtalenr"] = _m.Rabattavtalenr;

                        // Price
                        if (_m.totalsum != null)
                            _o.Header["totalsum"] = _m.totalsum;

                        // Amounts are copied as they come in; nothing here recomputes them from
                        // each other.
                        if (_m.mvagrunnlag != null)
                            _o.Header["mvagrunnlag"] = _m.mvagrunnlag;

                        // MvA
                        if (_m.moms != null)
                            _o.Header["moms"] = _m.moms;

                        if (_m.nettosum != null)
                            _o.Header["nettosum"] = _m.nettosum;

                        if (_m.valutasum != null)
                            _o.Header["valutasum"] = _m.valutasum;

                        // Cut to 60 characters. kundenavn may also have filled kommentarers above
                        // without being cut.
                        if (!string.IsNullOrEmpty(_m.rekvisisjon))
                            _o.Header["rekvisisjon"] = HelpMethods.TruncateString(_m.rekvisisjon, 60);

                        if (!string.IsNullOrEmpty(_m.kundenavn))
                            _o.Header["kundenavn"] = HelpMethods.TruncateString(_m.kundenavn, 60);

                        // Only SyncCreateFailedUniOrderException is handled here; any other
                        // exception from Save reaches the outer catch.
                        try
                        {
                            // save order
                            success = _o.Save();
                        }
                        catch (SyncCreateFailedUniOrderException syncsError)
                        {
                            Error = syncsError.Message;
                            transaction.rollbackTransaction();

                            dbtransaction.Rollback();

                            return false;
                        }

                        // check if saving was a success
                        if (!success)
                        {
                            // Save returned false without throwing; the order object's own error
                            // text is passed on.
                            Error = _o.m_error;
                            transaction.rollbackTransaction();

                            dbtransaction.Rollback();

                            return false;
                        }

                        // From here on InternalID is the order number just saved, and the SQL
                        // below builds on it.
                        InternalID = _o.OrderNumber.ToString();

                        // set the status the model brings, else restore the one the order had before it was saved
                        if (!Connection.US.db.Execute(string.Format("update c..ORDRE set Status={1} where Ordrenr={0}", this.InternalID, _m.status ?? orderStatus)))
                        {
                            // Status written after Save is the model's status or the one read
                            // before saving. With status null and an existing order at 12, it
                            // stays 12; a new order gets 0.
                            Error = "Failed save in c..ORDRE Status: " + Connection.US.db.m_error;

                            transaction.rollbackTransaction();
                            dbtransaction.Rollback();
                            return false;
                        }


                        // The Completed flag is written only when both the order number and
                        // ExternalID parse to positive ints. A non-numeric ExternalID skips it
                        // without an error.
                        if (_m.Completed != null)
                        {
                            int OrderNr = 0;
                            int OrderId = 0;

                            if (!int.TryParse(InternalID, out OrderNr))
                                OrderNr = 0;

                            if (!int.TryParse(ExternalID, out OrderId))
                                OrderId = 0;

                            if ((OrderNr > 0) && (OrderId > 0))
                            {
                                OrderHeadHelpLib OrdHeadHelpLib = new OrderHeadHelpLib(this.Connection);

                                success = OrdHeadHelpLib.SetCompletedStatus(_m.Completed.Value, OrderNr, OrderId);

                                if (!success)
                                {
                                    Error = "Error saving OrdreHead table data: " + OrdHeadHelpLib.Error;
                                    transaction.rollbackTransaction();

                                    dbtransaction.Rollback();

                                    return false;
                                }
                            }
                        }


                        // Finds the OrderLink row for the order, or adds one with ID = max(ID) + 1
                        // (1 when the table is empty). It then sets the name from kommentarer cut
                        // to 254 characters and copies MS_PriceCollectionRef from the order row
                        // just saved.
                        string SQL =
                        " Declare @ID int, @OrdreNr int, @MS_PriceCollectionRef int " +
                        " set @OrdreNr = " + this.InternalID + " " +

                        " set @MS_PriceCollectionRef = (Select top 1 MS_PriceCollectionRef from c..Ordre where Ordrenr =  @OrdreNr) " +

                        " set @ID = isnull((select top 1 ID from t..OrderLink where OrderRef = @OrdreNr),0) " +
                        " if @ID = 0 " +
                        " begin " +
                        " set @ID = isnull((select max(ID) from t..OrderLink),0) + 1 " +
                        " insert into t..OrderLink (ID) values (@ID) " +
                        " end " +
                        " update t..OrderLink set ID = @ID " +
                        " ,OrderRef = @OrdreNr " +
                        " ,OrderName = '" + HelpMethods.RemoveSQLNotCompatibleSymbols(HelpMethods.TruncateString(_m.kommentarer, 254)) + "' " +
                        " ,MS_PriceCollectionRef = @MS_PriceCollectionRef " +

                        " where ID = @ID ";


                        // Runs through Connection.US.db, not through the db connection opened
                        // above.
                        if (!Connection.US.db.Execute(SQL))
                        {
                            Error = "Failed save in t..OrderLink SQL: " + Connection.US.db.m_error;

                            transaction.rollbackTransaction();
                            dbtransaction.Rollback();
                            return false;
                        }


                        // next erstelle Eintrag in Protokolltabelle
                        //----


                        SQL =
                        " Declare @ID int, @uniordreno int,@manager int " +
                        " set    @uniordreno = '" + this.InternalID + "' " +

                        " set @manager = isnull((Select top 1 ansatt_nr as it from c..Selger where nr = " + _m.selgernr1.GetValueOrDefault() + "),0) " +

                        " set @ID = isnull((select top 1 ID from t..sc_OrdreHead where uniordreno = @uniordreno),0) " +
                        " if @ID = 0 " +
                        " begin " +
                        " set @ID = isnull((select max(ID) from t..sc_OrdreHead),0) + 1 " +
                        " insert into t..sc_OrdreHead (ID) values (@ID) " +
                        " end " +
                        " update t..sc_OrdreHead set ID = @ID " +
                        " ,uniordreno = @uniordreno " +
                        " ,scOrdreNo = '" + (this.ExternalID ?? "").Replace("'", "''") + "' " +
                        " ,manager = @manager " +
                        " ,ExportOrderToSC = -1 " +

                        " where ID = @ID ";

                        // The statement above does an upsert on sc_OrdreHead keyed by uniordreno.
                        // It stores ExternalID with single quotes doubled, takes manager from the
                        // Selger row of selgernr1 (0 when none is found), and sets ExportOrderToSC
                        // to -1.
                        if (!Connection.US.db.Execute(SQL))
                        {
                            Error = "Failed save in t..sc_OrdreHead SQL: " + Connection.US.db.m_error;

                            transaction.rollbackTransaction();
                            dbtransaction.Rollback();
                            return false;
                        }

                        //----
                        // write truck driver number
                        SQL =
                        " Declare @ID int, @uni_ordrenr int,@employeeincharge varchar(10) " +
                        " set @uni_ordrenr = " + this.InternalID + " " +
                        " set @employeeincharge = '" + _m.EmployeeInCharge.GetValueOrDefault() + "' " +

                        " delete from t..sc_Participants where uni_ordrenr =  @uni_ordrenr " +

                        " set @ID = isnull((select max(ID) from t..sc_Participants),0) + 1 " +
                        " insert into t..sc_Participants (ID) values (@ID) " +

                         " update t..sc_Participants set ID = @ID " +
                         " ,uni_ordrenr =  @uni_ordrenr " +
                         " ,EmployeeNo = @employeeincharge " +
                         " ,MainParticipant = 1 " +

                         " where ID = @ID ";


                        // The statement above deletes every participant row of the order and
                        // inserts one new main participant with ID = max(ID) + 1. A missing
                        // EmployeeInCharge writes its type's default value.
                        if (!Connection.US.db.Execute(SQL))
                        {
                            Error = "Failed save in t..sc_Participants SQL: " + Connection.US.db.m_error;

                            transaction.rollbackTransaction();
                            dbtransaction.Rollback();
                            return false;

                        }

                        // Upsert keyed by SpeedyCraftId, with values passed as Dapper parameters.
                        // Either branch copies the affected row's ID into @OutputTable, and the
                        // final SELECT returns it.
                        SQL =
                            @"
DECLARE @SCOrderNoExist INT
DECLARE @OutputTable TABLE (ID INT)
SET @SCOrderNoExist = ISNULL((SELECT rsco.ID FROM t..Reporting_SC_Order AS rsco WHERE rsco.SpeedyCraftId = @SpeedyCraftId), 0)
IF @SCOrderNoExist = 0
    BEGIN
        INSERT INTO t..Reporting_SC_Order (UniOrderNo, SpeedyCraftId, Status)
        OUTPUT INSERTED.ID INTO @OutputTable(ID)
        VALUES (@UniOrderNo, @SpeedyCraftId, @Status)
    END
ELSE
    BEGIN
        UPDATE t..Reporting_SC_Order
        SET UniOrderNo = @UniOrderNo
        , SpeedyCraftId = @SpeedyCraftId
        , Status = @Status
        OUTPUT INSERTED.ID INTO @OutputTable(ID)
        WHERE SpeedyCraftId = @SpeedyCraftId
    END
SELECT TOP 1 ISNULL(ID, 0) FROM @OutputTable
";
                        // Runs on db inside dbtransaction, so this row commits or rolls back with
                        // that transaction. A zero result means no row id was captured.
                        if (0 == db.ExecuteScalar<int>(SQL, new { UniOrderNo = InternalID, SpeedyCraftId = ExternalID, Status = _m.SpeedyCraftOrdreStatus }, dbtransaction))
                        {
                            Error = "FEIL: Kunne ikke lagre verdier i t..Reporting_SC_Order for SpeedyId " + ExternalID + " - " + _m.Beskrivelse + ".";

                            transaction.rollbackTransaction();
                            dbtransaction.Rollback();
                            return false;
                        }

                        // The assignment is looked up by ExternalID through the filter string
                        // passed to Open.
                        SCImpExpNET.CSCAssignment oSCOAssignment = SCImpExpNETsrv.CreateAssignmentObject();
                        if (true == oSCOAssignment.Open("AssignmentID=" + ExternalID, ""))
                        {
                            // An empty result counts as a failed open.
                            if (oSCOAssignment.Count > 0)
                            {
                                // If MoveFirst returns false, nothing is saved and the import
                                // still goes on to succeed.
                                if (true == oSCOAssignment.MoveFirst())
                                {
                                    int syncedOrderNumber;

                                    // The order number is written only when AssignmentIDExt does
                                    // not already parse as an int. An empty value gets InternalID;
                                    // "5000" is left alone, keeping the first order linked.
                                    if (!int.TryParse(oSCOAssignment.AssignmentIDExt, out syncedOrderNumber))
                                    {
                                        success = oSCOAssignment.SetAssignmentIDExt(InternalID);

                                        if (!success)
                                        {
                                            Error = "Failed set AssignmentIDExt: " + InternalID + " on assignment: " + ExternalID;
                                            transaction.rollbackTransaction();
                                            dbtransaction.Rollback();

                                            return (false);
                                        }

                                    }

                                    // Save runs even when AssignmentIDExt was left as it was.
                                    if (false == oSCOAssignment.Save())
                                    {
                                        Error = "Failed save assignment: " + ExternalID;

                                        transaction.rollbackTransaction();
                                        dbtransaction.Rollback();
                                        return (false);
                                    }
                                }
                            }
                            else
                            {
                                // Open succeeded but found no assignment with that id.
                                Error = "Failed to open assignment: " + ExternalID;

                                transaction.rollbackTransaction();
                                dbtransaction.Rollback();
                                return (false);
                            }
                        }
                        else
                        {
                            // Open itself returned false.
                            Error = "Failed to open assignment: " + ExternalID;

                            transaction.rollbackTransaction();
                            dbtransaction.Rollback();
                            return (false);
                        }

                        #endregion   " Erzeuge eine Order - als ersten Prozess wird Order erstellt"
                    }
                    else
                    {
                        // DataID identifies the import record whose Data could not be turned into
                        // an OrderModel.
                        Error = "Failed load XML to OrderModel: Import_Data.ID " + DataID.ToString();

                        transaction.rollbackTransaction();
                        dbtransaction.Rollback();
                        return (false);
                    }
                }
                catch (Exception ex)
                {
                    // Keeps the full exception text, stack trace included, not just the message.
                    Error = ex.ToString();

                    transaction.rollbackTransaction();

                    dbtransaction.Rollback();

                    return false;

                }

                // write registry history item for the imported order
                new RegistryHistoryHelpLib(Connection).UpdateOrInsertRegistryHistoryItem(InternalID, (int)HistoryEntityType.Order, "1", "", UpdateRegistryHistoryOptions.UpdateIfNotBlank);

                // The registry entry (type Order, value "1", updated only if not blank) is written
                // first. This Commit then covers what ran on db, such as the Reporting_SC_Order
                // row.
                dbtransaction.Commit();

            }

            // Committed after the connection and ADO.NET transaction are disposed, so it is the
            // last step before reporting success.
            transaction.commitTransaction();

            // everything went well tell mediator
            return true;


        }

    }
}
