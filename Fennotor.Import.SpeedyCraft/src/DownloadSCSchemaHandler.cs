/*
 * Exports one quality-control form from the SC library as a PDF and files it with SCUniFileImport
 * against the form's order. DoImport deserializes Data into an SCSchemaModel whose DocID picks the
 * form. It reads sync settings through Connection and opens the form, its owning assignment and
 * its quality-control definition. It then exports the PDF to a temporary folder, imports it,
 * clears the form's UpdateInfoExt and saves it. The result is the bool return plus Error, and any
 * non-empty Error ends as false; ShowDetails only displays Data.
 */
using Fennotor.Import.Data;
using Fennotor.Import.SpeedyCraft.Model;
using Fennotor.Interop.UniV3.UserConnections;
using NSSCImpExpLibBuilder;
using NSSCUniFileImport;
using SCImpExpNET;
using System;
using System.Data;
using System.IO;

namespace Fennotor.Import.SpeedyCraft
{


    public class DownloadSCSchemaHandler : IDownloadSCSchemaHandler
    {
        public IUniClientConnection Connection { get; set; }
        public DataTable ImportData { get; set; }
        public string InternalID { get; set; }
        public string ExternalID { get; set; }
        public string Data { get; set; }
        public string Error { get; set; }
        public int DataID { get; set; }
        public int Import_HandlerRef { get; set; }
        public int Import_SourceRef { get; set; }

        /// <summary>
        /// All properties are filled by the caller before DoImport runs; DoImport reads Data and
        /// Connection and writes Error.
        /// </summary>
        public DownloadSCSchemaHandler()
        {
        }

        /// <summary>
        /// Returns true unconditionally, so the guard at the start of DoImport lets every call
        /// through.
        /// </summary>
        public bool Validate()
        {
            return true;
        }

        /// <summary>
        /// Hands the raw serialized Data to the details window; Setup must run before Show.
        /// </summary>
        public void ShowDetails()
        {
            var detailsWindow = new DownloadSCSchemaDetailsWindow { Data = Data };
            detailsWindow.Setup();
            detailsWindow.Show();
        }

        public bool DoImport()
        {
            // Starts as false and stays false unless the setting below is read without an
            // exception.
            bool AddDateToSchemaFileName = false;

            if (!Validate()) return false;
            // Cleared before any work so that a message left over from an earlier call cannot turn
            // this call into a failure.
            Error = "";
            try
            {
                // A null record skips all work and falls through to the final return true, so it
                // counts as success with an empty Error.
                var record = StringsSerializationMethods.DeserializeFromString<SCSchemaModel>(Data);
                if (record != null)
                {
                    // Settings are loaded on every call; a null Setting means they could not be
                    // read, and settings.Error explains why.
                    var settings = new SpeedycraftSyncSettings(Connection);
                    if (settings.Setting == null)
                    {
                        //Setting to sync is missing
                        Error = settings.Error;
                        return false;
                    }

                    // Any exception while reading this flag is swallowed and the timestamp suffix
                    // is simply left off.
                    try
                    {
                        AddDateToSchemaFileName = settings.Setting.EnableAddDateToSchemaFileNameOnImportsFromSCToUNI;
                    }
                    catch
                    {
                        AddDateToSchemaFileName = false;

                    }
                    var libBuilder = new SCImpExpLibBuilder();

                    // Builds the library object from the database address, port, engine and server
                    // name in settings; on null the builder's own ERROR text is reported.
                    var SCImpExp = libBuilder.CreateSCImpExpObject(settings.Setting.SpeedyCraftDataBaseIP, settings.Setting.SpeedyCraftDataBasePort, settings.Setting.SpeedyCraftDataBaseEngine, settings.Setting.SpeedyCraftServerName);
                    if (SCImpExp == null)
                    {
                        Error = libBuilder.ERROR;
                        return false;
                    }

                    // Reset again so that only messages from the form processing below decide the
                    // result.
                    Error = "";

                    // One flag is reused for each step in turn (open, export, import, save), and
                    // each step overwrites it.
                    bool Found = false;
                    string BetweenErrors = "";
                    // Created before the try so the finally block can close all three on every
                    // exit path.
                    var oAssignmentQualityControl = SCImpExp.CreateAssignmentQualityControlObject();
                    var oQualityControl = SCImpExp.CreateQualityControlObject();
                    var oAssignment = SCImpExp.CreateAssignmentObject();
                    try
                    {

                        var TempLocation = settings.Setting.TemporaryImportFileFolder;
                        var LinkToCustomer = settings.Setting.LinkImportedFileToCustomer;
                        // An empty or null folder setting falls back to the system temp path. A
                        // set value gets a backslash appended, so "D:\Imp" becomes "D:\Imp\" and
                        // file names can be concatenated directly.
                        TempLocation = ((TempLocation ?? "") != "") ? TempLocation + @"\" : Path.GetTempPath();

                        if (!Directory.Exists(TempLocation))
                        {
                            Error = "Temporary directory not exist: " + TempLocation;
                        }
                        else if (!HelpMethods.HasWritePermission(TempLocation))
                        {
                            Error = "Temporary directory do not have permissions to write! Path: " + TempLocation;
                        }
                        else
                        {
                            var UniFileImport = new SCUniFileImport(Connection);

                            // The filter is built from record.DocID; Open returns false when the
                            // table cannot be opened.
                            Found = oAssignmentQualityControl.Open("AssignmentQualityControlID=" + record.DocID + " ");

                            if (!Found)
                            {
                                Error = "Error on open assignment quality control table!";
                                return false;
                            }

                            // With zero rows nothing is exported, Error stays empty, and the call
                            // returns true.
                            if (oAssignmentQualityControl.Count > 0)
                            {
                                long ParsedOrdreNr;
                                int i = 0;
                                int j = oAssignmentQualityControl.Count;
                                // Only the row at the first position is processed; there is no
                                // loop over further rows.
                                if (oAssignmentQualityControl.MoveFirst())
                                {
                                    i++;
                                    int? DimForOrdre = 0;
                                    string OrdreEierExt = "";
                                    string OrdreNr = "";
                                    string Filename = "";
                                    string Description = "";
                                    string FileDescription = "";
                                    string RelatedToOrderNr = "";
                                    string QualityControlName = "";
                                    bool OrderSynchronized = true;
                                    BetweenErrors = "";
                                    if (oAssignment.Open("AssignmentID ='" + oAssignmentQualityControl.OwnerID + "'"))
                                    {
                                        // An AssignmentIDExt that does not parse as a long marks
                                        // an order that is not yet synchronized, and the form is
                                        // skipped with a message in Error.
                                        if (!long.TryParse(oAssignment.AssignmentIDExt, out ParsedOrdreNr))
                                        {
                                            Error = "Ordre " + oAssignmentQualityControl.OwnerID + " er ikke synkroniser ennå. Nedlasting Vare Ln Ordre: " + oAssignmentQualityControl.AssignmentQualityControlID + " for import hoppet";
                                            OrderSynchronized = false;
                                        }
                                    }
                                    else 
                                    {
                                        // Without its order the form is skipped and reported; it
                                        // keeps its flag for a later run.
                                        BetweenErrors += "Failed open order!";
                                        Found = false;
                                        OrderSynchronized = false;
                                        Error = "Error syncronizing order " + oAssignmentQualityControl.OwnerID + " skjema ERROR: " + BetweenErrors;
                                    }

                                    if (OrderSynchronized)
                                    {
                                        // OrdreNr is the external assignment number that passed
                                        // the parse check above, so it is non-empty here.
                                        OrdreNr = oAssignment.AssignmentIDExt;
                                        oAssignment.GetCustomerIDExt(ref OrdreEierExt);
                                        // When the contracting module is in use, the dimension is
                                        // taken from the parent order if there is one. For
                                        // example, an empty parent number with OrdreNr "1042"
                                        // queries order "1042".
                                        if (settings.Setting.ClientNotUseContractingModule == false)
                                        {
                                            oAssignment.GetParentAssignmentIDExt(ref RelatedToOrderNr);
                                            RelatedToOrderNr = (RelatedToOrderNr == "") ? OrdreNr : RelatedToOrderNr;
                                            if (RelatedToOrderNr != "")
                                            {
                                                // Single quotes in the number are doubled before it
                                                // goes into the SQL literal, and top 1 keeps only
                                                // the first matching row.
                                                DimForOrdre = Connection.GetSQL<int?>("select top 1 dim1 from c..ordre where ordrenr = '" + HelpMethods.RemoveSQLNotCompatibleSymbols(RelatedToOrderNr ?? "") + "'");
                                                // A missing or non-positive value becomes 0, so the
                                                // import below receives "0" as the dimension text.
                                                DimForOrdre = (DimForOrdre == null || DimForOrdre <= 0) ? 0 : DimForOrdre;
                                            }
                                        }

                                        string AddDateToDescription = "";
                                        string AddDateToFileName = "";

                                        if (AddDateToSchemaFileName)
                                        {
                                            // The description gets a space and the time with dots
                                            // in the time part; the file name gets underscores, so
                                            // it contains no spaces and no colons, which Windows
                                            // file names cannot hold.
                                            AddDateToDescription = " " + DateTime.Now.ToString("dd-MM-yyyy HH.mm.ss");
                                            AddDateToFileName = "_" + DateTime.Now.ToString("dd-MM-yyyy_HH.mm.ss");
                                        }


                                        // With TempLocation "C:\Tmp\", OrdreNr "1042" and no
                                        // timestamp, this gives "C:\Tmp\Ordre1042.pdf"; without
                                        // the timestamp every export for the same order uses the
                                        // same path.
                                        Filename = TempLocation + "Ordre" + OrdreNr + AddDateToFileName + ".pdf";


                                        // 'Hent dok navn (bg)....
                                        if (oQualityControl.Open("QualityControlID = '" + oAssignmentQualityControl.QualityControlID + "'"))
                                        {
                                            // QualityControlName stays empty when the definition
                                            // cannot be opened or has no rows, and the
                                            // descriptions then start with a space.
                                            if (oQualityControl.Count > 0)
                                            {
                                                if (oQualityControl.MoveFirst())
                                                {
                                                    QualityControlName = oQualityControl.QualityControlDescription;
                                                }
                                            }
                                        }

                                        // The setting swaps the two texts. By default the document
                                        // name is "Ordre 1042" plus any timestamp, and the file
                                        // description is the form name, its own description and
                                        // its registration time in parentheses.
                                        if (!settings.Setting.EnableOnImportSchemaSetDescriptionAsDocumentName)
                                        {
                                            Description = "Ordre " + OrdreNr + AddDateToDescription;
                                            FileDescription = QualityControlName + " " + oAssignmentQualityControl.AssignmentQualityControlDescription + "(" + oAssignmentQualityControl.RegTime.ToString("dd/MM/yyyy HH:mm:ss") + ")";
                                        }
                                        else
                                        {
                                            Description = QualityControlName + " " + oAssignmentQualityControl.AssignmentQualityControlDescription + "(" + oAssignmentQualityControl.RegTime.ToString("dd/MM/yyyy HH:mm:ss") + ")";
                                            FileDescription = "Ordre " + OrdreNr + AddDateToDescription;
                                        }

                                        // Only Description gets the extension; FileDescription and
                                        // the actual file name are unchanged.
                                        if(settings.Setting.EnableOnImportSchemaAddFileExtensionToDocumentName)
                                        {
                                            Description = Description + ".pdf";
                                        }
                                       


                                        // Each non-zero export result turns into its own message
                                        // in BetweenErrors and leaves Found false, so the import
                                        // and the save are skipped.
                                        switch (oAssignmentQualityControl.ExportToFile("pdf", Filename))
                                        {
                                            case 0:
                                                Found = true;
                                                break;
                                            case -1:
                                                BetweenErrors = "Failed. No active assignment!";
                                                Found = false;
                                                break;
                                            case -2:
                                                BetweenErrors = "Failed. SCAssignmentDocument not installed!";
                                                Found = false;
                                                break;
                                            case -3:
                                                BetweenErrors = "Failed. Error starting SCAssignmentDocument!";
                                                Found = false;
                                                break;
                                            default:
                                                BetweenErrors = "Failed set. Unhandled exception.! Temp location: " + TempLocation;
                                                Found = false;
                                                break;
                                        }

                                        if (Found)
                                        {
                                            // The dimension is passed as text, for example "0"
                                            // when no usable value was found, together with the
                                            // customer's external ID and the link-to-customer
                                            // setting.
                                            Found = UniFileImport.ImportFileToUni(Filename, Description, FileDescription, OrdreNr, DimForOrdre.ToString(), OrdreEierExt, LinkToCustomer);
                                            if (!Found)
                                            {
                                                BetweenErrors = BetweenErrors + " Failed import file to Uni! " + UniFileImport.ERROR;
                                            }
                                            else
                                            {
                                                // The flag is cleared and saved only after a
                                                // successful import, so a form whose export or
                                                // import fails keeps it for a later run.
                                                oAssignmentQualityControl.UpdateInfoExt = 0;
                                                Found = oAssignmentQualityControl.Save();
                                                if (!Found)
                                                {
                                                    BetweenErrors += " Failed save oAssignmentQualityControl!";
                                                }
                                            }
                                        }

                                        //Need remove file just on new created files 
                                        File.Delete(Filename);
                                        // The temporary PDF is deleted before this point whether
                                        // or not the export or import succeeded.
                                        if (!Found)
                                        {
                                            // A failure in the export, the import or the save
                                            // ends here with the collected BetweenErrors.
                                            Error = "Error syncronizing order " + OrdreNr + " skjema " + QualityControlName + " ERROR: " + BetweenErrors;
                                        }
                                    }

                                }
                            }
                        }



                        // A non-empty Error at this point is treated as failure, including the
                        // "not synchronized" skip message.
                        if (Error.Trim() != "") return false;
                    }
                    catch (Exception ex)
                    {
                        // The full exception text, stack trace included, replaces any message
                        // collected so far.
                        Error = ex.ToString();
                        return false;
                    }
                    finally
                    {
                        // Closed on every way out, the early returns and exceptions included.
                        oAssignmentQualityControl.Close();
                        oQualityControl.Close();
                        oAssignment.Close();
                    }
                }
                // Reached for a null record, for an empty result and for a fully successful
                // import.
                return true;
            }
            catch (Exception ex)
            {
                // Catches failures from deserialization, from loading settings and from building
                // the library object.
                Error = ex.ToString();
                return false;
            }
        }
    }

}
