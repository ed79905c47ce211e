/*
 * Uploads order product lines from the local database to the external system through the
 * SCImpExpNET assignment and product objects. DoSync checks the enable flag, builds one SQL query
 * from the settings and the last sync date, then walks the rows. Each row is skipped if already
 * downloaded since its last edit, or checked for its order and product and written as an
 * assignment product. Each row yields a SyncRecordResult, and success also updates registry
 * history. The returned LastChange becomes the newest LastEdit read, and any exception fails the
 * whole run and disables the session's handlers.
 */
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Import.Data;
using Fennotor.Sync.SpeedyCraft.History;
using SCImpExpNET;
using System;
using System.Collections.Generic;
using System.Data;

namespace Fennotor.Sync.SpeedyCraft
{
	interface IUploadOrderProductRegistriesSyncHandler : ISyncHandler
	{
	}

	internal class UploadOrderProductRegistriesSyncHandler : SyncHandler, IUploadOrderProductRegistriesSyncHandler
	{
		/// <summary>
		/// The new modifier hides the base class's MyType member, and the Type property returns
		/// this value.
		/// </summary>
		public new const int MyType = 50230;
		public override int Type
		{
			get
			{
				return MyType;
			}
		}

		public UploadOrderProductRegistriesSyncHandler(ISyncManager syncManager)
			: base(syncManager)
		{
			this.Name = "UploadOrderProductRegistriesSync";
			DisplayName = "Varelinje - Opplasting";
			this.Description = "Varelinje - Opplasting";
		}

		protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
		{
			SpeedyCraftSyncManager speedyCraftSyncManager = SyncManager as SpeedyCraftSyncManager;
			// When export is off, the run reports success with no records and hands back the
			// incoming LastChange, so a later enabled run starts from the same point.
			if (!speedyCraftSyncManager.SyncConnectionInfo.ExportOrderProductsToSC)
			{
				OnMessage("Laster Vare Ln Ordre registre har stoppet! Grunnet: ikke aktivert");
				return new SyncRegisterResult
				{
					Status = SyncHandlerStatus.Success,
					StatusDescription = "Laster Vare Ln Ordre registre har stoppet! Grunnet: ikke aktivert",
					RecordResults = new List<SyncRecordResult>(),
					LastChange = args.LastChange
				};
			}
			bool exportAutofaktOrderProductsToSC = speedyCraftSyncManager.SyncConnectionInfo.ExportAutofaktOrderProductsToSC;
			bool exportOrderProductsWithZeroAmount = speedyCraftSyncManager.SyncConnectionInfo.ExportOrderProductsWithZeroAmount;
			string defaultStorage = speedyCraftSyncManager.SyncConnectionInfo.DefaultExportedOrderProductsStorage;
			// The value is spliced into the SQL as the last ISNULL fallback, so an empty setting
			// becomes the literal NULL; such a row then reads back as DBNull, whose ToString is
			// "", and fails the storage check further down.
			defaultStorage = ((defaultStorage ?? "") == "") ? "NULL" : defaultStorage;
			List<SyncRecordResult> results = new List<SyncRecordResult>();
			string statusDescription = "";
			SyncHandlerStatus handlerStatus = SyncHandlerStatus.Success;
			DateTime newLastSyncDate = DateTime.Now;
			DateTime minSyncDate = new DateTime(1999, 1, 1, 0, 0, 0, 0);
			bool useSyncDate = true;
			DateTime syncDate = (args.LastChange.HasValue ? args.LastChange.GetValueOrDefault() : DateTime.MinValue);
			// A null LastChange maps to DateTime.MinValue and lands here; this first run gets no
			// LastEdit filter, and the 1999-01-01 floor becomes its starting watermark.
			if (syncDate < minSyncDate)
			{
				useSyncDate = false;
				syncDate = minSyncDate;
			}
			// Starting the watermark at the sync date means an empty result returns the same date,
			// or the 1999 floor on a first run.
			newLastSyncDate = syncDate;
			string sqlKmd = "";
			sqlKmd += "set dateformat dmy; ";
			sqlKmd += " select vl.TrackingID, ";
			sqlKmd += " vl.Varetekst as ModProductName, ";
			sqlKmd += " vl.Varenr as ProductIDText, ";
			// StorageID is resolved in order: the storage of a reservation for the line's pick ID,
			// then of a delivery line for that pick ID, then any storage row for the product
			// number, then the default.
			sqlKmd += " ISNULL((SELECT TOP 1 vlg.lager FROM c..VareLager vlg WHERE vlg.ID IN (SELECT vr.LagerID FROM c..VareReservasjon vr WHERE vr.plukkid=vl.plukkid)), ";
			sqlKmd = sqlKmd + " ISNULL((SELECT TOP 1 vlg.lager FROM c..VareLager vlg WHERE vlg.ID IN (SELECT ll.VarelagerId FROM c..leveringslinje ll where ll.pickid = vl.plukkID)), ISNULL((SELECT TOP 1 vlg.lager FROM c..VareLager vlg WHERE vlg.Vareident = vl.Varenr)," + defaultStorage + ") )) as StorageID, ";
			sqlKmd += " isnull(vl.Antall,0) as Quantity, ";
			sqlKmd += " isnull(vl.Pris,0.0) as ModPriceOut, ";
			sqlKmd += " vl.Ordrenr as AssignmentIDExt, ";
			sqlKmd += " rh.DownloadedAt AS DownloadedAt,";
			sqlKmd += " vl.LastEdit AS LastEdit";
			sqlKmd += " from c..VareLnordre vl ";
			sqlKmd += " left join t..sc_OrdreHead oh on oh.uniOrdreNo = vl.Ordrenr ";
			// The inner join keeps only lines whose order has its own registry history row of the
			// Order type; the left join below supplies the line's own row and its DownloadedAt.
			sqlKmd = sqlKmd + " inner join t..SpeedycraftRegistryHistory srh on srh.IDRef = vl.Ordrenr and srh.TypeRef=" + (int)RegistryHistoryTypes.Order;
			sqlKmd = sqlKmd + " LEFT JOIN t..SpeedycraftRegistryHistory AS rh ON rh.IDRef = vl.TrackingId AND rh.TypeRef=" + (int)RegistryHistoryTypes.OrderProduct;
			sqlKmd += " where vl.MS_GroupInvoiceRef = 0 ";
			// Lines must not be group invoiced, must not carry the product number '***', must
			// belong to an order head flagged 1 or -1, and must have a TrackingID other than 0 and
			// -1.
			sqlKmd += " and vl.varenr <> '***' and abs(isnull(oh.ExportOrderlinesToSC,0)) = 1 AND (isnull(vl.TrackingID,0) > 0 OR isnull(vl.TrackingID,0) < -1) ";
			sqlKmd += (exportAutofaktOrderProductsToSC ? "" : " and (vl.ExternalInvoiceRowID IS NULL OR ExternalInvoiceRowID=0) ");
			sqlKmd += (exportOrderProductsWithZeroAmount ? "" : " and vl.Antall <> 0 ");
			if (useSyncDate)
			{
				// The opening parenthesis is added under the same two conditions as the block
				// below, so it is always closed there.
				sqlKmd = sqlKmd + " and " + ((args.IncludeIDs.Count > 0) ? "(" : "") + " (convert(datetime,vl.LastEdit,121)>convert(datetime,'" + HelpFunctions.DateTime2CustomStringFormat(syncDate) + "',121)) ";
			}
			if (args.IncludeIDs.Count > 0 && useSyncDate)
			{
				string includedIds = "";
				foreach (SyncFailedRecord includeID in args.IncludeIDs)
				{
					if (includedIds != "")
					{
						includedIds += ",";
					}
					includedIds += includeID.ID.ToString();
				}
				// Previously failed TrackingIDs are OR-ed in so they are retried even if
				// unchanged; the closing parenthesis pairs with the one opened in the LastEdit
				// clause, so they keep the other filters. A first run has no LastEdit clause
				// and sends every line that passes the filters anyway.
				sqlKmd = sqlKmd + " OR vl.TrackingID in (" + includedIds + ") ) ";
			}
			try
			{
				// A null or empty table skips all upload work and leaves the watermark at the sync
				// date.
				DataTable dataTable = speedyCraftSyncManager.Connection.ExecuteDataTable(sqlKmd);
				if (dataTable != null && dataTable.Rows.Count > 0)
				{
					OnMessage("Opplasting av Vare Ln Ordre startet.");
					// The three objects are created once and reused for every row, each Open call
					// moving them to a new record.
					CSCAssignment cSCAssignment = speedyCraftSyncManager.objSCImpExp.CreateAssignmentObject();
					CSCAssignmentProduct cSCAssignmentProduct = speedyCraftSyncManager.objSCImpExp.CreateAssignmentProductObject();
					CSCProduct cSCProduct = speedyCraftSyncManager.objSCImpExp.CreateProductObject();
					RegistryHistoryHelpLib registryHistoryHelpLib = new RegistryHistoryHelpLib(speedyCraftSyncManager.Connection);
					int rowIndex = 0;
					int count = dataTable.Rows.Count;
					foreach (DataRow row in dataTable.Rows)
					{
						rowIndex++;
						string errorMessage = "";
						// Every 100th row (100, 200, ...) calls GetLock; a failure is only
						// reported and the loop goes on.
						if (rowIndex % 100 == 0)
						{
							try
							{
								speedyCraftSyncManager.SettingProvider.GetLock();
							}
							catch (Exception ex)
							{
								OnMessage(ex.Message);
							}
						}
						DateTimeOffset? downloadedAt = row.Field<DateTimeOffset?>("DownloadedAt");
						DateTime? lastEdit = row.Field<DateTime?>("LastEdit");
						// A line whose DownloadedAt is at or after its LastEdit has not changed
						// since the last download; it is skipped with no result and no progress
						// event, yet still counts toward the watermark.
						if (downloadedAt.HasValue && lastEdit.HasValue && !(downloadedAt.Value < (DateTimeOffset)lastEdit.Value))
						{
							continue;
						}
						string trackingID = row["TrackingID"].ToString();
						string productName = row["ModProductName"].ToString();
						string productID = row["ProductIDText"].ToString();
						string storageID = row["StorageID"].ToString();
						string quantity = row["Quantity"].ToString();
						string priceOut = row["ModPriceOut"].ToString();
						string orderID = row["AssignmentIDExt"].ToString();
						// Where the product's LastEdit is newer than the LastEdit of its storage
						// rows, those rows are set to the product's value.
						speedyCraftSyncManager.Connection.Execute("\r\n                        UPDATE vl\r\n                        SET LastEdit = v.LastEdit\r\n                        FROM c..VareLager AS vl\r\n                        INNER JOIN c..VARER AS v ON vl.Vareident = v.Varenr\r\n                        WHERE v.LastEdit > vl.LastEdit\r\n                        AND v.Varenr = @1 ", productID);
						SyncRecordResult syncRecordResult = new SyncRecordResult();
						syncRecordResult.PK = trackingID;
						// The result starts as Fail and turns to Success only when every step
						// below succeeds.
						syncRecordResult.Status = SyncHandlerStatus.Fail;
						// Single quotes are doubled so the order number stays a valid literal in
						// the filter text.
						bool success = cSCAssignment.Open("AssignmentIDExt='" + orderID.Replace("'", "''") + "'", "");
						if (!success || cSCAssignment.Count == 0)
						{
							errorMessage = "FEIL: Ordrenr: " + orderID + " finnes ikke SpeedyCraft men har blitt merket til oppdatering for neste synkronisering. Vennligst prøv å kjør synken på nytt.";
							// Setting the order's LastEdit to now marks it as changed, which the
							// message describes as flagging it for the next sync; this line still
							// fails in this run.
							string sql = "\r\nUPDATE c..ORDRE\r\nSET LastEdit = GETDATE()\r\nWHERE Ordrenr = @1\r\n;";
							speedyCraftSyncManager.Connection.Execute(sql, orderID);
							success = false;
						}
						if (success)
						{
							success = cSCProduct.Open("ProductIDExt='" + productID.Replace("'", "''") + "'", "");
							if (!success || cSCProduct.Count == 0)
							{
								errorMessage = "FEIL: Varenr " + productID + " finnes ikke SpeedyCraft men har blitt merket til oppdatering for neste synkronisering. Vennligst prøv å kjør synken på nytt.";
								string sql = "\r\n                                            UPDATE c..VARER\r\n                                            SET LastEdit = GetDate()\r\n                                            WHERE Varenr = @1";
								speedyCraftSyncManager.Connection.Execute(sql, productID);
								success = false;
							}
						}
						// The storage check runs even after an earlier failure, so its message
						// replaces a missing-order or missing-product message.
						if (storageID == "")
						{
							errorMessage = "FEIL: Varenr " + productID + " hører ikke til noe lager! Vennligst definer et lager på varen, eller definer et standardlager i synk innstillingene.";
							success = false;
						}
						if (success)
						{
							// An existing assignment product is found by tracking ID; if none
							// exists, one is added and tied to the order, while an existing one
							// keeps its current assignment.
							success = cSCAssignmentProduct.Open("AssignmentProductIDExt='" + trackingID.Replace("'", "''") + "'", "");
							if (!success)
							{
								errorMessage = "Failed open tblAssignmentProduct table?";
							}
							if (success && cSCAssignmentProduct.Count == 0)
							{
								success = cSCAssignmentProduct.Add(trackingID);
								if (!success)
								{
									errorMessage = "Failed add order product!";
								}
								else
								{
									success = cSCAssignmentProduct.SetAssignmentIDExt(orderID);
									if (!success)
									{
										errorMessage = "Failed set ordernr!";
									}
								}
							}
						}
						if (success)
						{
							cSCAssignmentProduct.ModProductName = productName;
							success = cSCAssignmentProduct.SetProductIDExt(productID);
							if (!success)
							{
								errorMessage = "Failed set product!";
							}
							else
							{
								success = cSCAssignmentProduct.SetStorageIDExt(storageID);
								if (!success)
								{
									errorMessage = "Failed set storage!";
								}
								else
								{
									// Quantity and price come from the string form of the
									// ISNULL-guarded columns, so a missing value arrives as 0.
									cSCAssignmentProduct.Quantity = (float)HelpFunctions.StringToFloat(quantity).Value;
									cSCAssignmentProduct.ModPriceOut = (float)HelpFunctions.StringToFloat(priceOut).Value;
									success = cSCAssignmentProduct.Save();
									if (!success)
									{
										errorMessage = "Failed save order product!";
									}
								}
							}
						}
						if (!success)
						{
							syncRecordResult.StatusDescription = "Failed!";
							speedyCraftSyncManager.log.Error("Error upload order ID:" + orderID + " product ID:" + productID + " Tracking ID:" + trackingID + " " + errorMessage);
							OnMessage("Error upload order ID:" + orderID + " product ID:" + productID + " Tracking ID:" + trackingID + " " + errorMessage);
						}
						else
						{
							syncRecordResult.Status = SyncHandlerStatus.Success;
							OnMessage("Vare ln ordre " + trackingID + " lastet opp ok");
							// Writing registry history for the tracking ID is the record that the
							// left join at the top reads back on the next run.
							registryHistoryHelpLib.UpdateOrInsertRegistryHistoryItem(trackingID, (int)RegistryHistoryTypes.OrderProduct, "1", "");
						}
						results.Add(syncRecordResult);
						// Progress counts rows read, so skipped rows leave gaps in the reported
						// index.
						OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, rowIndex, count, "VareLnOrdre")));
					}
					// Close runs only after the loop and is not reached when an exception leaves
					// it early.
					cSCAssignmentProduct.Close();
					string maxLastEdit = "";
					try
					{
						// The watermark is the newest LastEdit among the rows read, so a line
						// edited while this run was working stays above it; it only ever moves
						// forward, and a failed read keeps the previous value.
						maxLastEdit = HelpFunctions.NewestDateString(dataTable, "LastEdit");
					}
					catch (Exception ex)
					{
						maxLastEdit = "";
						OnMessage("LastEditDateAndTime feilet: " + ex.Message.ToString());
						speedyCraftSyncManager.log.Fatal("LastEditDateAndTime feilet: " + ex.Message.ToString());
					}
					if (maxLastEdit != null && maxLastEdit != "")
					{
						// For example, a sync date of 10:00 and a newest LastEdit of 12:30 return
						// 12:30 as LastChange.
						DateTime maxLastEditDate = HelpFunctions.DTString2DateTime2(maxLastEdit);
						if (newLastSyncDate < maxLastEditDate)
						{
							newLastSyncDate = maxLastEditDate;
						}
					}
					OnMessage("Opplasting av vare ln ordre ferdig.");
				}
			}
			catch (Exception ex)
			{
				// Records already collected are still returned with the failed status, and the
				// watermark keeps whatever value it had reached.
				handlerStatus = SyncHandlerStatus.Fail;
				statusDescription = ex.Message;
				OnMessage(ex.ToString());
				// The full query text is reported with the error so the statement that was built
				// can be inspected.
				OnMessage(sqlKmd);
				speedyCraftSyncManager.log.Fatal(ex.ToString());
				// Setting this flag on the shared manager stops the other handlers for the rest of
				// the session.
				speedyCraftSyncManager.DisableAllHandlersinThisSession = true;
			}
			return new SyncRegisterResult
			{
				Status = handlerStatus,
				StatusDescription = statusDescription,
				RecordResults = results,
				LastChange = newLastSyncDate
			};
		}
	}
}
