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
			string text = speedyCraftSyncManager.SyncConnectionInfo.DefaultExportedOrderProductsStorage;
			// An empty or null default storage becomes the SQL keyword NULL, so the final ISNULL
			// yields no storage and the line is reported as missing a storage location.
			text = ((text ?? "") == "") ? "NULL" : text;
			List<SyncRecordResult> list = new List<SyncRecordResult>();
			string statusDescription = "";
			SyncHandlerStatus handlerStatus = SyncHandlerStatus.Success;
			DateTime dateTime = DateTime.Now;
			DateTime dateTime2 = new DateTime(1999, 1, 1, 0, 0, 0, 0);
			bool flag = true;
			// Example: a missing LastChange gives MinValue, which is raised to 1999-01-01 and
			// returned unchanged if no rows are found.
			DateTime dateTime3 = (args.LastChange.HasValue ? args.LastChange.GetValueOrDefault() : DateTime.MinValue);
			if (dateTime3 < dateTime2)
			{
				flag = false;
				dateTime3 = dateTime2;
			}
			dateTime = dateTime3;
			string sqlKmd = "";
			sqlKmd += "set dateformat dmy; ";
			sqlKmd += " select vl.TrackingID, ";
			sqlKmd += " vl.Varetekst as ModProductName, ";
			sqlKmd += " vl.Varenr as ProductIDText, ";
			sqlKmd += " ISNULL((SELECT TOP 1 vlg.lager FROM c..VareLager vlg WHERE vlg.ID IN (SELECT vr.LagerID FROM c..VareReservasjon vr WHERE vr.plukkid=vl.plukkid)), ";
			// Storage falls back from reservation, to delivery line, to any stock row for the
			// product, then to the configured default. The default is inserted as raw SQL text, so
			// an empty setting becomes the literal NULL; a non-numeric default must be valid SQL
			// here.
			sqlKmd = sqlKmd + " ISNULL((SELECT TOP 1 vlg.lager FROM c..VareLager vlg WHERE vlg.ID IN (SELECT ll.VarelagerId FROM c..leveringslinje ll where ll.pickid = vl.plukkID)), ISNULL((SELECT TOP 1 vlg.lager FROM c..VareLager vlg WHERE vlg.Vareident = vl.Varenr)," + text + ") )) as StorageID, ";
			sqlKmd += " isnull(vl.Antall,0) as Quantity, ";
			sqlKmd += " isnull(vl.Pris,0.0) as ModPriceOut, ";
			sqlKmd += " vl.Ordrenr as AssignmentIDExt, ";
			sqlKmd += " rh.DownloadedAt AS DownloadedAt,";
			sqlKmd += " vl.LastEdit AS LastEdit";
			sqlKmd += " from c..VareLnordre vl ";
			sqlKmd += " left join t..sc_OrdreHead oh on oh.uniOrdreNo = vl.Ordrenr ";
			// The inner join on type 8 restricts upload to lines whose order already has a history
			// row of that type.
			sqlKmd = sqlKmd + " inner join t..SpeedycraftRegistryHistory srh on srh.IDRef = vl.Ordrenr and srh.TypeRef=" + (int)RegistryHistoryTypes.Order;
			sqlKmd = sqlKmd + " LEFT JOIN t..SpeedycraftRegistryHistory AS rh ON rh.IDRef = vl.TrackingId AND rh.TypeRef=" + (int)RegistryHistoryTypes.OrderProduct;
			sqlKmd += " where vl.MS_GroupInvoiceRef = 0 ";
			// TrackingID values 0 and -1 are excluded; any other negative or positive ID is
			// uploaded.
			sqlKmd += " and vl.varenr <> '***' and abs(isnull(oh.ExportOrderlinesToSC,0)) = 1 AND (isnull(vl.TrackingID,0) > 0 OR isnull(vl.TrackingID,0) < -1) ";
			sqlKmd += (exportAutofaktOrderProductsToSC ? "" : " and (vl.ExternalInvoiceRowID IS NULL OR ExternalInvoiceRowID=0) ");
			sqlKmd += (exportOrderProductsWithZeroAmount ? "" : " and vl.Antall <> 0 ");
			if (flag)
			{
				sqlKmd = sqlKmd + " and " + ((args.IncludeIDs.Count > 0) ? "(" : "") + " (convert(datetime,vl.LastEdit,121)>convert(datetime,'" + HelpFunctions.DateTime2CustomStringFormat(dateTime3) + "',121)) ";
			}
			if (args.IncludeIDs.Count > 0 && flag)
			{
				string text2 = "";
				foreach (SyncFailedRecord includeID in args.IncludeIDs)
				{
					if (text2 != "")
					{
						text2 += ",";
					}
					text2 += includeID.ID.ToString();
				}
				// Previously failed TrackingIDs are OR-ed in so they are retried even if
				// unchanged; the closing parenthesis pairs with the one opened in the LastEdit
				// clause, so they keep the other filters. A first run has no LastEdit clause
				// and sends every line that passes the filters anyway.
				sqlKmd = sqlKmd + " OR vl.TrackingID in (" + text2 + ") ) ";
			}
			try
			{
				DataTable dataTable = speedyCraftSyncManager.Connection.ExecuteDataTable(sqlKmd);
				if (dataTable != null && dataTable.Rows.Count > 0)
				{
					OnMessage("Opplasting av Vare Ln Ordre startet.");
					CSCAssignment cSCAssignment = speedyCraftSyncManager.objSCImpExp.CreateAssignmentObject();
					CSCAssignmentProduct cSCAssignmentProduct = speedyCraftSyncManager.objSCImpExp.CreateAssignmentProductObject();
					CSCProduct cSCProduct = speedyCraftSyncManager.objSCImpExp.CreateProductObject();
					RegistryHistoryHelpLib registryHistoryHelpLib = new RegistryHistoryHelpLib(speedyCraftSyncManager.Connection);
					int num = 0;
					int count = dataTable.Rows.Count;
					foreach (DataRow row in dataTable.Rows)
					{
						num++;
						string text3 = "";
						// Every 100th row the settings lock is renewed; a failure is only reported
						// so the run keeps going.
						if (num % 100 == 0)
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
						DateTimeOffset? dateTimeOffset = row.Field<DateTimeOffset?>("DownloadedAt");
						DateTime? dateTime4 = row.Field<DateTime?>("LastEdit");
						// Skips lines whose last upload (DownloadedAt, typeref 10) is at or after
						// LastEdit. A line with no history row, or no LastEdit, is always
						// uploaded.
						if (dateTimeOffset.HasValue && dateTime4.HasValue && !(dateTimeOffset.Value < (DateTimeOffset)dateTime4.Value))
						{
							continue;
						}
						string text4 = row["TrackingID"].ToString();
						string text5 = row["ModProductName"].ToString();
						string text6 = row["ProductIDText"].ToString();
						string text7 = row["StorageID"].ToString();
						string text8 = row["Quantity"].ToString();
						string text9 = row["ModPriceOut"].ToString();
						string text10 = row["AssignmentIDExt"].ToString();
						// Pushes the product's newer LastEdit onto its stock rows, so a later
						// stock sync sees them as changed.
						speedyCraftSyncManager.Connection.Execute("\r\n                        UPDATE vl\r\n                        SET LastEdit = v.LastEdit\r\n                        FROM c..VareLager AS vl\r\n                        INNER JOIN c..VARER AS v ON vl.Vareident = v.Varenr\r\n                        WHERE v.LastEdit > vl.LastEdit\r\n                        AND v.Varenr = @1 ", text6);
						SyncRecordResult syncRecordResult = new SyncRecordResult();
						syncRecordResult.PK = text4;
						syncRecordResult.Status = SyncHandlerStatus.Fail;
						bool success = cSCAssignment.Open("AssignmentIDExt='" + text10.Replace("'", "''") + "'", "");
						if (!success || cSCAssignment.Count == 0)
						{
							// The order is touched in ORDRE so the next order upload sends it;
							// this line stays failed and is retried through IncludeIDs.
							text3 = "FEIL: Ordrenr: " + text10 + " finnes ikke SpeedyCraft men har blitt merket til oppdatering for neste synkronisering. Vennligst prøv å kjør synken på nytt.";
							string sql = "\r\nUPDATE c..ORDRE\r\nSET LastEdit = GETDATE()\r\nWHERE Ordrenr = @1\r\n;";
							speedyCraftSyncManager.Connection.Execute(sql, text10);
							success = false;
						}
						if (success)
						{
							success = cSCProduct.Open("ProductIDExt='" + text6.Replace("'", "''") + "'", "");
							if (!success || cSCProduct.Count == 0)
							{
								text3 = "FEIL: Varenr " + text6 + " finnes ikke SpeedyCraft men har blitt merket til oppdatering for neste synkronisering. Vennligst prøv å kjør synken på nytt.";
								// Same idea for a missing product: touching VARER makes the
								// product upload pick it up before this line is tried again.
								string sql2 = "\r\n                                            UPDATE c..VARER\r\n                                            SET LastEdit = GetDate()\r\n                                            WHERE Varenr = @1";
								speedyCraftSyncManager.Connection.Execute(sql2, text6);
								success = false;
							}
						}
						// Checked even after an earlier failure, so the storage message can
						// replace the order or product message.
						if (text7 == "")
						{
							text3 = "FEIL: Varenr " + text6 + " hører ikke til noe lager! Vennligst definer et lager på varen, eller definer et standardlager i synk innstillingene.";
							success = false;
						}
						if (success)
						{
							success = cSCAssignmentProduct.Open("AssignmentProductIDExt='" + text4.Replace("'", "''") + "'", "");
							if (!success)
							{
								text3 = "Failed open tblAssignmentProduct table?";
							}
							// A new assignment product is created only when none exists for this
							// TrackingID; existing ones are updated in place, and the order link
							// is set only on creation.
							if (success && cSCAssignmentProduct.Count == 0)
							{
								success = cSCAssignmentProduct.Add(text4);
								if (!success)
								{
									text3 = "Failed add order product!";
								}
								else
								{
									success = cSCAssignmentProduct.SetAssignmentIDExt(text10);
									if (!success)
									{
										text3 = "Failed set ordernr!";
									}
								}
							}
						}
						if (success)
						{
							cSCAssignmentProduct.ModProductName = text5;
							success = cSCAssignmentProduct.SetProductIDExt(text6);
							if (!success)
							{
								text3 = "Failed set product!";
							}
							else
							{
								success = cSCAssignmentProduct.SetStorageIDExt(text7);
								if (!success)
								{
									text3 = "Failed set storage!";
								}
								else
								{
									// StringToFloat returns a nullable; .Value throws if the text
									// cannot be parsed, which aborts the whole loop through the
									// outer catch.
									cSCAssignmentProduct.Quantity = (float)HelpFunctions.StringToFloat(text8).Value;
									cSCAssignmentProduct.ModPriceOut = (float)HelpFunctions.StringToFloat(text9).Value;
									success = cSCAssignmentProduct.Save();
									if (!success)
									{
										text3 = "Failed save order product!";
									}
								}
							}
						}
						if (!success)
						{
							syncRecordResult.StatusDescription = "Failed!";
							speedyCraftSyncManager.log.Error((object)("Error upload order ID:" + text10 + " product ID:" + text6 + " Tracking ID:" + text4 + " " + text3));
							OnMessage("Error upload order ID:" + text10 + " product ID:" + text6 + " Tracking ID:" + text4 + " " + text3);
						}
						else
						{
							syncRecordResult.Status = SyncHandlerStatus.Success;
							OnMessage("Vare ln ordre " + text4 + " lastet opp ok");
							// Records the upload time for this TrackingID so the DownloadedAt
							// check skips it until LastEdit changes again.
							registryHistoryHelpLib.UpdateOrInsertRegistryHistoryItem(text4, (int)RegistryHistoryTypes.OrderProduct, "1", "");
						}
						list.Add(syncRecordResult);
						OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, num, count, "VareLnOrdre")));
					}
					cSCAssignmentProduct.Close();
					string text11 = "";
					try
					{
						// The watermark is the newest LastEdit among the rows read, so a line
						// edited while this run was working stays above it; it only ever moves
						// forward, and a failed read keeps the previous value.
						text11 = HelpFunctions.NewestDateString(dataTable, "LastEdit");
					}
					catch (Exception ex2)
					{
						text11 = "";
						OnMessage("LastEditDateAndTime feilet: " + ex2.Message.ToString());
						speedyCraftSyncManager.log.Fatal((object)("LastEditDateAndTime feilet: " + ex2.Message.ToString()));
					}
					if (text11 != null && text11 != "")
					{
						DateTime dateTime5 = HelpFunctions.DTString2DateTime2(text11);
						if (dateTime < dateTime5)
						{
							dateTime = dateTime5;
						}
					}
					OnMessage("Opplasting av vare ln ordre ferdig.");
				}
			}
			catch (Exception ex3)
			{
				handlerStatus = SyncHandlerStatus.Fail;
				statusDescription = ex3.Message;
				OnMessage(ex3.ToString());
				OnMessage(sqlKmd);
				speedyCraftSyncManager.log.Fatal((object)ex3.ToString());
				// Any unhandled error stops the other handlers for this session; the returned
				// LastChange stays at the starting value so nothing is lost.
				speedyCraftSyncManager.DisableAllHandlersinThisSession = true;
			}
			return new SyncRegisterResult
			{
				Status = handlerStatus,
				StatusDescription = statusDescription,
				RecordResults = list,
				LastChange = dateTime
			};
		}
	}
}
