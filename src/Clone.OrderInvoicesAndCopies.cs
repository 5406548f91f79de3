/*
 * Builds invoices, and copies of orders, proposals, repair orders and recurring orders, from
 * existing rows, all as SQL CLR procedures over shared helper routines. An invoice header is
 * filled in memory first, from the order or the recurring record, its customer and the Defaults
 * table. Its lines are then cloned through connection-scoped temp tables: details, tasks, services
 * and materials each get new rows. A temp map of old to new UIDs is used to rewrite parent,
 * material and package links once every row exists. The header is only inserted after its lines.
 * Each step logs a failure with a text form of its call and rethrows, and the public clone
 * procedures also remove whatever was partly made.
 */
using Microsoft.SqlServer.Server;
using System;
using System.Data;
using System.Data.SqlClient;

public partial class Clone {
	/// <summary>
	/// Copies one recurring record's detail, task, service and material lines onto an invoice whose
	/// UID and number are already assigned, then adds one service line per recurHours row. The
	/// invoice header is not inserted here; the caller does that.
	/// </summary>
	private static void CloneRecurDetailsToInvoice(DataRow dRecurring, DataRow dInvoice, out int result) {
		String rDetailTable;
		String tDetailTable;
		String sDetailTable;
		String iDetailTable;
		String tWhere;
		String idTable;

		DataSet dSet = null;
		DataRow dDetail = null;
		DataRow dInv = null;
		DataRow dMat = null;
		System.Collections.Generic.List<System.Object> VarsList = new System.Collections.Generic.List<System.Object>();

		result = 0;
		
		// A readable form of this call, used only as the error log entry.
		String methodSQL = "Clones.CloneRecurDetailsToInvoice " + globals.QuotedStr(dRecurring["UID"].ToString()) +
			", " + globals.QuotedStr(dInvoice["UID"].ToString());
		try {
			// Loaded up front and used only at the end, where each hours row becomes an extra
			// service line.
			DataTable dRecurHours = dbRoutines.getDataTable("Select * from recurHours where Recurringuid = @p1", dRecurring["UID"].ToString());
			String orderUID = "";
			orderUID = dRecurring["UID"].ToString();

			// GetUID gives each temp table a unique name with a single "#" prefix, so the tables
			// are local to this connection and do not clash between concurrent calls.
			rDetailTable = globals.GetUID("#od");
			tDetailTable = globals.GetUID("#ot");
			sDetailTable = globals.GetUID("#os");
			iDetailTable = globals.GetUID("#oi");
			// @p1 is bound to the recurring UID, which is the only value put in VarsList before
			// the call.
			tWhere = "Where OrderUID = @p1";
			
			VarsList.Clear();
			VarsList.Add(dRecurring["UID"]);
			// Fills rDetailTable with copies of this recurring record's RecurDetail rows aimed at
			// the invoice; the copies keep the source UID in OldUID, which the map below joins on.
			CloneOrderDetails("RecurDetail", rDetailTable, tWhere, dInvoice["UID"].ToString(), false, VarsList);
			CreateRecurLink(iDetailTable, dInvoice, dRecurring);
			// Builds the task copies in tDetailTable from the rows in rDetailTable, stamped with
			// the invoice's UID, number and customer.
			CloneaDetail(tDetailTable, rDetailTable, "recurTask", dInvoice["UID"].ToString(), dInvoice["INVOICENUMBER"].ToString(), dInvoice["CUSTUID"].ToString(), dInvoice["CUSTNAME"].ToString(), true, false, false, false, false);
				
			//11/8/12; this will be a read only field, so when creating an order as a Completed order, this is needed
			VarsList.Clear();
			VarsList.Add(DateTime.Now);
			// Every copied task gets the current time as DateIn, because the field cannot be set
			// later once the order exists.
			dbRoutines.execQuery("Update " + tDetailTable + " Set DateIn = @p1", DateTime.Now);

			CloneaDetail(sDetailTable, rDetailTable, "recurServices", dInvoice["UID"].ToString(), dInvoice["INVOICENUMBER"].ToString(), dInvoice["CUSTUID"].ToString(), dInvoice["CUSTNAME"].ToString(), false, false, false, false, false);

			//11/8/12; this will be a read only field, so when creating an order as a Completed order, this is needed
			dbRoutines.execQuery("Update " + sDetailTable + " Set DateIn = @p1", DateTime.Now);
			// Moves the link rows gathered in iDetailTable into OrderInvLink in one batch.
			dbRoutines.BatchDump(iDetailTable,"OrderInvLink");
			// Walking the source rows in sequence order makes the new OrderDetail rows go in the
			// same order.
			dSet = dbRoutines.getDataSet("Select * from RecurDetail Where OrderUID = @p1 order by sequence",dRecurring["UID"]);
			
			idTable = globals.GetUID("#ID");
			// The SELECT INTO creates the old-to-new UID map. Detail rows bring their parent;
			// material rows from recurMat come in through the union with empty parents, since
			// materials are not nested.
			dbRoutines.execQuery("Select RecUID as OldRecUID, UID as OldUID, ParentUID as OldParentUID, " +
				"UID as NewUID, parentUID as newParentUID, RecUID  as newRecUID into " + idTable +
				" from recurdetail where OrderUID = @p1 " +
				"union Select RecUID as OldRecUID, UID as OldUID, '' as OldParentUID, "+
				"UID as NewUID,  '' as newParentUID, RecUID  as newRecUID  from recurMat where OrderUID = @p1", orderUID);

			// New columns start as copies of the old ones, so they are cleared first; any row the
			// later steps do not match keeps an empty NewUID instead of pointing back at a
			// recurring row.
			dbRoutines.ExecQuery("Update " + idTable + " set NewUID = '', NewParentUID ='', newRecUID = 0");
			// Plain detail lines map to their copies in rDetailTable; material lines are mapped
			// inside the loop instead.
			dbRoutines.ExecQuery("Update a set a.NewUID = b.UID from " +
				idTable + " a, " + rDetailTable + " b where a.OldUID = b.OldUID");
			if (dSet != null) {
				foreach (DataRow iRow in dSet.Tables["Table"].Rows) {
					// A source row with no copy in rDetailTable is skipped entirely.
					dDetail = dbRoutines.getDataRow("Select * from " + rDetailTable + " where oldUID = @p1", iRow["UID"]);
					if (dDetail != null) {
						// Material, kit and package lines get no plain OrderDetail row here,
						// because AddMatItemToOrder makes their detail row itself.
						if (globals.GetInt(iRow["itemTypeCode"].ToString()) != (Int16)globals.DetailTypeCodes.tMaterialDetail &&
						    globals.GetInt(iRow["itemTypeCode"].ToString()) != (Int16)globals.DetailTypeCodes.tKitMat &&
						    globals.GetInt(iRow["itemTypeCode"].ToString()) != (Int16)globals.DetailTypeCodes.tMatPackage) {
							
							dInv = dbRoutines.NewRec("OrderDetail", "CO");
							cloneRecord(dInvoice, dDetail, dInv, "", true);
							dbRoutines.InsertRecord(dInv, "OrderDetail");
						}
						if (globals.GetInt(iRow["itemTypeCode"].ToString()) == (Int16)globals.DetailTypeCodes.tTaskDetail ||
						    globals.GetInt(iRow["ItemTypeCode"].ToString()) == (Int16)globals.DetailTypeCodes.tTaskAddOnDetail) {
							// The task copy is found by the detail's DetailUID, which is the
							// OldUID of the task row in tDetailTable.
							dDetail = dbRoutines.getDataRow("select * from " + tDetailTable + " where oldUID = @p1", iRow["DetailUID"]);
							dInv = dbRoutines.NewRec("OrderTask", "CO");
							cloneRecord(dInvoice, dDetail, dInv, "CustName", true);
							// Labor totals are worked out before prepaid hours are applied, and
							// both happen before the insert, so the stored task holds the final
							// figures.
							OrderTask.CalcLaborRecordTotals(dInv, false, "orderMat");
							CustHour.applyPrepaidHours(dInv, true, dInvoice["CustUID"].ToString(), dInvoice["BillingUID"].ToString());
							dbRoutines.InsertRecord(dInv, "OrderTask");
						} else if (globals.GetInt(iRow["itemTypeCode"].ToString()) == (Int16)globals.DetailTypeCodes.tServiceDetail ||
						           globals.GetInt(iRow["ItemTypeCode"].ToString()) == (Int16)globals.DetailTypeCodes.tServiceAddOnDetail) {

							dDetail = dbRoutines.getDataRow("select * from " + sDetailTable + " where oldUID = @p1", iRow["DetailUID"]);
							dInv = dbRoutines.NewRec("OrderServices", "CO");
							cloneRecord(dInvoice, dDetail, dInv, "CustName", true);
							dbRoutines.InsertRecord(dInv, "Orderservices");
						} else if (globals.GetInt(iRow["itemTypeCode"].ToString()) == (Int16)globals.DetailTypeCodes.tMaterialDetail ||
						           globals.GetInt(iRow["itemTypeCode"].ToString()) == (Int16)globals.DetailTypeCodes.tKitMat ||
						           globals.GetInt(iRow["itemTypeCode"].ToString()) == (Int16)globals.DetailTypeCodes.tMatPackage) {

							// Materials are read straight from RecurMat, not from a temp copy, and
							// are added as sold with the recurring quantity.
							dMat = dbRoutines.getDataByUID("RecurMat", iRow["DetailUID"].ToString());
							if (dMat != null) {
								dInv = dbRoutines.NewRec("OrderMat", "PC");
								// ItemPack keeps the new OrderMat UID from NewRec, and is passed
								// on as the package parent if the item expands.
								String ItemPack = dInv["UID"].ToString();
								AddMatItemToOrder(dInvoice, dMat, dInv, "OrderMat", "",
								                  globals.tMatLinkStatus.tMatSold,
								                  globals.GetDecimal(dMat["Quantity"].ToString()),
								                  true, dInvoice["ZoneUID"].ToString());
								// Rereads the stored material row by its UID, so ISPACKAGE,
								// ISBREAKOUT and OrderDetailUID reflect what AddMatItemToOrder
								// wrote.
								dInv = dbRoutines.getDataByUID("orderMat", dInv["UID"].ToString());
								// Only a package that is not broken out is expanded into its
								// component lines, using the same recurring quantity.
								if (globals.GetBoolean(dInv["ISPACKAGE"].ToString()) &&
								    !globals.GetBoolean(dInv["ISBREAKOUT"].ToString()))
								{
									Boolean mismatchedQuantity;
									Package.AddMatPackItems("OrderMat", "OrderPack",
									                        "OrderServices", "OrderTask", "OrderDetail",
									                        globals.GetDecimal(dMat["Quantity"].ToString()),
									                        true, false, false, ItemPack, out mismatchedQuantity,
									                        false, "", globals.GetString(dInvoice["ZoneUID"].ToString()), 0);
								}

								// The recurring detail line maps to the detail row made for the
								// material, and the RecurMat row maps to the new OrderMat row, so
								// the MatUID and PackDetail rewrites below find them.
								dbRoutines.execQuery("Update " + idTable + "  set NewUID = " + globals.QuotedStr(dInv["OrderDetailUID"].ToString()) +
								                    " where OldUID = @p1", iRow["UID"]);
								dbRoutines.execQuery("Update " + idTable + "  set NewUID = " + globals.QuotedStr(dInv["UID"].ToString()) +
								                    " where OldUID = @p1", dMat["UID"]);
							}
						}
					}
				}
			}
			// Self-join of the map: a row whose old parent is another mapped row takes that row's
			// new UID as its new parent.
			dbRoutines.ExecQuery("Update a set a.NewParentUID = b.NewUID from " +
				idTable + " a, " + idTable + " b where a.OldParentUID = b.OldUID");
			// The length test treats both NULL and empty NewParentUID as no parent, so top-level
			// lines keep theirs. ParentRecUID is taken from the new parent row as well.
			dbRoutines.ExecQuery("Update a set a.ParentUID = b.UID, a.ParentRecUID = b.RecUID from orderDetail a, orderDetail b, " +
				idTable + " c where a.UID = c.NewUID and b.UID = c.NewParentUID and coalesce(len(c.NewParentUID), 0) > 0");
			// Services, tasks and materials that pointed at old recurring UIDs are repointed to
			// the new rows, limited to this invoice's rows.
			dbRoutines.execQuery("Update a set a.MatUID = b.NewUID from orderServices a, " +
				idTable + " b   Where a.matUID =  b.oldUID and a.OrderUID = @p1", dInvoice["UID"]);
			dbRoutines.execQuery("Update a set a.MatUID = b.NewUID from orderTask  a, " +
				idTable + " b   Where a.matUID =  b.oldUID and a.OrderUID = @p1", dInvoice["UID"]);
			dbRoutines.execQuery("Update a set a.PackDetail = b.NewUID from orderMat a, " +
				idTable + " b   Where a.PackDetail =  b.oldUID and a.OrderUID = @p1", dInvoice["UID"]);
			// Hide flag, description and line number are copied back from the recurring detail
			// wherever the clone differs, so these three come out exactly as on the source line.
			dbRoutines.ExecQuery("Update a set a.PrintHide = b.PrintHide from orderdetail a, recurdetail b, " +
				idTable + " c where a.UID = c.NewUID and b.UID = c.OldUID and a.PrintHide <> b.PrintHide");
			dbRoutines.ExecQuery("Update a set a.Description = b.Description from orderdetail a, recurdetail b, " +
				idTable + " c where a.UID = c.NewUID and b.UID = c.OldUID and a.Description <> b.Description");
			dbRoutines.ExecQuery("Update a set a.LineNumber = b.LineNumber from orderdetail a, recurdetail b, " +
				idTable + " c where a.UID = c.NewUID and b.UID = c.OldUID and (a.LineNumber is null or a.LineNumber <> b.LineNumber)");
			// A no-change update of each type 9 line on the invoice, so any update trigger on
			// orderdetail runs for them after their parent links have been rewritten.
			dbRoutines.execQuery("update orderdetail set UID = UID where orderUID = @p1 and " +
				"ItemTypeCode = 9",dInvoice["UID"]);

			if (dRecurHours != null) {
				foreach (DataRow orderRecur in dRecurHours.Rows) {
					// Each hours row becomes its own service line. The header fields come from the
					// invoice, the DateIn is the invoice date and the service item is added if one
					// is named.
					dInv = dbRoutines.NewRec("OrderServices", "RH");
					
					dMat = null;
					if (!globals.IsEmpty(orderRecur["ServiceItemUID"].ToString()))
						dMat = dbRoutines.getDataByUID("ServiceItem", orderRecur["ServiceItemUID"].ToString());

					dbRoutines.CopyRec(dInvoice, dInv);

					dInv["OrderUID"] = dInvoice["UID"];
					dInv["OrderNumber"] = dInvoice["InvoiceNumber"];

					//11/8/12; this will be a read only field, so when creating an order as a Completed order, this is needed
					dInv["DateIn"] = dInvoice["InvoiceDate"];
					if (dMat != null) dInv["ServiceUID"] = dMat["UID"];

					dInv["Quantity"] = orderRecur["Quantity"];
					// InitRec runs after Quantity is set, and Retail is written after it, so the
					// recurring rate wins over whatever InitRec puts there.
					OrderService.InitRec(dInv);
					dInv["Retail"] = orderRecur["Rate"];

					dbRoutines.InsertRecord(dInv, "Orderservices");
				}
			}
		} catch (Exception ex) {
			dbglobals.writeELog(methodSQL, ex.Message, ex);
			throw ex;
		}
	}

	/// <summary>
	/// Fills a new invoice header in memory from the customer and the recurring record; the caller
	/// inserts it. fError stays false, and any failure is logged and rethrown instead.
	/// </summary>
	private static void CopyRecurringToInvoice(DataRow dRecurring, out DataRow dInvoice, out bool fError) {
		Int64 nextInvoice;
		DateTime invoiceTo;

		DataRow dCust = null;
		DataRow dDefaults = null;

		// Only the three export flags are read from Defaults, so they apply to every invoice made
		// here.
		dDefaults = dbRoutines.GetDataRow("Select dExportInvoice, dExportBill, dExportInvPO from Defaults");
		
		fError = false;
		String methodSQL;
		methodSQL = "Clones.CopyRecurringToInvoice " + globals.QuotedStr(dRecurring["UID"].ToString());
		try {
			dInvoice = dbRoutines.NewRec("Invoice", "IN");
			
			dCust = dbRoutines.getDataByUID("Cust", globals.GetString(dRecurring["CustUID"].ToString()));
			
			if (dCust != null) {
				// Customer fields go in first, and the recurring record's fields are copied over
				// them later, so where both have a column the recurring value wins.
				dbRoutines.CopyRec(dCust, dInvoice, false, true);
				dInvoice["ACCOUNTID"] = globals.GetString(dCust["IACCOUNTID"].ToString());
				dInvoice["ACCOUNTNAME"] = globals.GetString(dCust["IACCOUNTNAME"].ToString());
			}

			// An empty NextInvoiceDate falls back to today's date with no time.
			if (!globals.IsEmpty(dRecurring["NextInvoiceDate"].ToString()))
				dInvoice["InvoiceDate"] = dRecurring["NextInvoiceDate"];
			else
				dInvoice["INVOICEDATE"] = DateTime.Now.Date;
			nextInvoice = nextNum.getNextNum((int)globals.NextType.tInvoice);

			dbRoutines.CopyRec(dRecurring, dInvoice);
			// The number is set after the recurring copy, so the copy cannot overwrite it.
			dInvoice["INVOICENUMBER"] = nextInvoice;
			dInvoice["QBEXPORT"] = globals.GetBoolean(dDefaults["DEXPORTINVOICE"].ToString());
			dInvoice["INVOICETYPECODE"] = (int)globals.InvoiceTypes.tRecurringInv;
			dInvoice["REFNUM"] = globals.GetString(dRecurring["CONTRACTNUMBER"].ToString());

			// The billed period runs from NextInvoiceDate to the date RecurNextDate works out for
			// the frequency; for example a frequency of Monthly gives a line reading "Monthly
			// services from <next date> through <following date>".
			invoiceTo = globals.RecurNextDate(globals.GetDate(dRecurring["NEXTINVOICEDATE"].ToString()),
			                                              dRecurring["FREQUENCY"].ToString());
			dInvoice["INVOICELINE"] = globals.GetString(dRecurring["FREQUENCY"].ToString())
				+ " services from "
				+ globals.GetString(dRecurring["NEXTINVOICEDATE"].ToString())
				+ " through "
				+ invoiceTo.ToString();
			
			// The balance starts as the recurring record's TOTAL.
			dInvoice["BALANCE"] = globals.GetDecimal(dRecurring["TOTAL"].ToString());
			dInvoice["qbBillExport"] = globals.GetBoolean(dDefaults["dExportBill"].ToString());
			dInvoice["QBPOEXPORT"] = globals.GetBoolean(dDefaults["DEXPORTINVPO"].ToString());
			dInvoice["QBEXPORT"] = globals.GetBoolean(dDefaults["DEXPORTINVOICE"].ToString());
			fError = false;
		} catch (Exception ex) {
			dbglobals.writeELog(methodSQL, ex.Message, ex);
			throw ex;
		}
	}

	[SqlProcedure]
	public static void CreateInvoiceFromOrder(string aUID, decimal ipct, bool IsService, String tDetailName, String tMatLink, Int64 aNum, out String result) {
		bool fError;
		String tCust;
		int iCount;

		DataRow dOrder = null;
		DataRow dInvoice = null;

		result = "";

		String methodSQL = "Clones.CreateInvoiceFromOrder " + globals.QuotedStr(aUID) + ", " +
			ipct.ToString() + ", " +
			globals.QuotedStr(IsService.ToString()) + ", " +
			globals.QuotedStr(tDetailName) + ", " +
			globals.QuotedStr(tMatLink) + ", " +
			aNum.ToString();
		try {
			if (IsService) dOrder = dbRoutines.getDataByUID("Service", aUID);
			else dOrder = dbRoutines.getDataByUID("Install", aUID);

			if (dOrder != null) {
				// The inner handler also undoes partial work before rethrowing; the outer one then
				// logs the same failure a second time.
				try {
					CopyOrderToInvoice(dOrder ,out dInvoice, aNum, out fError);
					if (!fError) {
						CloneOrderDetailsToInvoice(tDetailName, dOrder, dInvoice, tMatLink, out iCount);

						// The order's type code replaces the one CopyOrderToInvoice set, including
						// the non-billable code chosen there.
						dInvoice["INVOICETYPECODE"] = globals.GetInt(dOrder["INVOICETYPECODE"].ToString());
						dInvoice["ISFROMORDER"] = true;

						if (globals.GetInt(dInvoice["INVOICETYPECODE"].ToString()) == (int)globals.InvoiceTypes.tFixedFeeInv)
							dInvoice["ISFIXED"] = true;

						// Fixed-fee invoices skip CalcOrderFields. The percentage is passed as a
						// fraction, so an ipct of 50 goes in as 0.5.
						if (!(globals.GetInt(dInvoice["INVOICETYPECODE"].ToString())
						      == (int) globals.InvoiceTypes.tFixedFeeInv))
							CalcOrderFields(dOrder, dInvoice, ipct / 100, true);

						result = dInvoice["UID"].ToString();

						tCust = dInvoice["CUSTUID"].ToString();

						// Totals are set on the in-memory header after the lines exist, before the
						// header is inserted.
						Invoice.SetTotals(dInvoice, false);

						if (IsService) {
							// Each branch starts the invoice's custom fields and copies them over
							// from the matching order module.
							dbglobals.newCustom(globals.tSubModule.tsInvoices, dInvoice);
							dbglobals.CopyCustoms(globals.tSubModule.tsService,
								globals.tSubModule.tsInvoices, dOrder["UID"].ToString(), dInvoice["UID"].ToString());
						} else {
							dbglobals.newCustom(globals.tSubModule.tsInvoices, dInvoice);
							dbglobals.CopyCustoms(globals.tSubModule.tsInstall,
								globals.tSubModule.tsInvoices, dOrder["UID"].ToString(), dInvoice["UID"].ToString());
						}	
						// The header is only written after all its lines, totals and customs are
						// in place.
						dbRoutines.InsertRecord(dInvoice, "Invoice");
					
						// Runs last, after the invoice row exists, with the invoice number read
						// back from the header.
						ProcessOrderInvoiced(true, true, tDetailName, tMatLink, dInvoice["UID"].ToString(), dOrder["UID"].ToString(),
						                     IsService, globals.GetLongInt(dInvoice["InvoiceNumber"].ToString()));
					}
				} catch (Exception ex) {
					dbglobals.writeELog(methodSQL, ex.Message, ex);
					// Cleans up using the order UID and whatever result holds at this point, which
					// is the invoice UID only once the details have been cloned.
					cleanFailed(aUID, result);
					throw ex;
				}
			}
		} catch (Exception ex) {
			dbglobals.writeELog(methodSQL, ex.Message, ex);
			throw ex;
		}
	}

	/// <summary>
	/// Fills a new invoice header in memory from an order. fError starts true and turns false only
	/// on the last step, though failures are rethrown rather than returned.
	/// </summary>
	private static void CopyOrderToInvoice(DataRow dOrder, out DataRow dInvoice, long aNum, out bool fError) {
		DataRow dDefaults = null;
		DataRow dSetup = null;
		DataRow dCustParent = null;
		
		fError = true;

		String methodSQL = "Clones.CopyOrderToInvoice " + globals.QuotedStr(dOrder["UID"].ToString()) + ", " + aNum.ToString();
		try {
			dDefaults = dbRoutines.GetDataRow("Select dExportInvPO, dExportInvoice, defPrint, defEmail, dExportBill from Defaults");
			dInvoice = dbRoutines.NewRec("Invoice", "IN");

			// An aNum of 0 draws the next invoice number; any other value is used as given.
			if (aNum == 0) aNum = nextNum.getNextNum((int)globals.NextType.tInvoice);

			dbRoutines.CopyRec(dOrder, dInvoice);

			// The account number comes from the billing customer when one is set, and otherwise
			// from the order's own customer. Only AccountNumber is selected, so only that column
			// is copied.
			if (!globals.IsEmpty(dOrder["BillingUID"]))
				dCustParent = dbRoutines.getDataRow("Select AccountNumber from cust where UID = @p1", dOrder["BillingUID"]);
			else if (!globals.IsEmpty(dOrder["CustUID"]))
				dCustParent = dbRoutines.getDataRow("Select AccountNumber from cust where UID = @p1", dOrder["CustUID"]);
			if (dCustParent != null)
				dbRoutines.CopyRec(dCustParent, dInvoice);

			// These resets come after the order copy, so the order's project, fixed flag, type and
			// date never carry over.
			dInvoice["INVOICENUMBER"] = aNum;
			dInvoice["PROJECTUID"] = null;
			dInvoice["ISFIXED"] = false;
			dInvoice["INVOICETYPECODE"] = 0;
			dInvoice["INVOICEDATE"] = DateTime.Now.Date;
			dInvoice["QBPOEXPORT"] = globals.GetBoolean(dDefaults["DEXPORTINVPO"].ToString());
			dInvoice["QBEXPORT"] = globals.GetBoolean(dDefaults["DEXPORTINVOICE"].ToString());
			dInvoice["BILLINGSTATUSUID"] = dOrder["BILLINGSTATUID"].ToString();
			dInvoice["BILLINGSTATUS"] = dOrder["BILLINGSTAT"].ToString();
			// A billing status UID of exactly "NonBillable" marks the invoice as a non-billable
			// type.
			if (dInvoice["BILLINGSTATUSUID"].ToString() == "NonBillable")
				dInvoice["INVOICETYPECODE"] = (int)globals.InvoiceTypes.tNonBillableInv;
			dInvoice["ToBePrinted"] = dDefaults["DefPrint"];
			dInvoice["ToBeEmailed"] = dDefaults["DefEmail"];

			dSetup = dbRoutines.GetDataRow("Select exportorderbills from smplinksetup");
			// Bill export takes the default only when a smplinksetup row exists and has
			// ExportOrderBills off; otherwise it is false.
			if (dSetup != null && !globals.GetBoolean(dSetup["ExportOrderBills"].ToString()))
				dInvoice["qbBillExport"] = globals.GetBoolean(dDefaults["dExportBill"].ToString());
			else
				dInvoice["qbBillExport"] = false;

			fError = false;
		} catch (Exception ex) {
			dbglobals.writeELog(methodSQL, ex.Message, ex);
			throw ex;
		}
	}		

	/// <summary>
	/// Clones the selected order lines (rows with Include true in tDetailSelect) onto the invoice,
	/// writing an OrderInvLink row for each invoiced line, and then rewrites the links between the
	/// new rows.
	/// </summary>
	private static void CloneOrderDetailsToInvoice(String tDetailSelect, DataRow dOrder, DataRow dInvoice, String tMatLink, out int result) {
		DataRow dDetail = null;
		DataRow dInv = null;
		String orderUID;

		DataSet dSet = null;
		DataRow dMat;
		String rDetailTable;
		String tDetailTable;
		String sDetailTable;
		String iDetailTable;
		String tWhere;
		String idTable;

		result = 0;

		String methodSQL = "Clones.CopyOrderDetailsToInvoice " + globals.QuotedStr(tDetailSelect) +
			", " + globals.QuotedStr(dOrder["UID"].ToString()) +
			", " + globals.QuotedStr(dInvoice["UID"].ToString()) +
			", " + globals.QuotedStr(tMatLink);
		try {
			orderUID = dOrder["UID"].ToString();

			if (dInvoice == null) {
				result = -100;
				return;
			}

			rDetailTable = globals.GetUID("#td");
			tDetailTable = globals.GetUID("#pt");
			sDetailTable = globals.GetUID("#ps");
			iDetailTable = globals.GetUID("#pi");
			tWhere = "Where Include = 'true'";
			// No parameter list is passed, because the Include filter has no parameter.
			CloneOrderDetails(tDetailSelect, rDetailTable, tWhere, dInvoice["UID"].ToString(), true, null);

			// The invoice carries only the included count, not the full ordered quantity. For
			// example, 10 ordered with 4 included gives an invoice line quantity of 4.
			dbRoutines.ExecQuery("update " + rDetailTable + " Set ItemQuantity = IncludeCount");
			// Link rows are gathered in stages: first for detail rows of type 0, then for the
			// tasks and the services as each is cloned, matched through their OrderDetailUID.
			CreateInvLink(iDetailTable,rDetailTable,"","where ItemTypeCode = 0", true, dOrder, dInvoice);

			CloneaDetail(tDetailTable, rDetailTable, "Ordertask", dInvoice["UID"].ToString(), dInvoice["INVOICENUMBER"].ToString(), dInvoice["CUSTUID"].ToString(), dInvoice["CUSTNAME"].ToString(), true, false, true, false, false);

			CreateInvLink(iDetailTable, rDetailTable, tDetailTable, "where a.UID = b.OrderDetailUID", false, dOrder, dInvoice);
			CloneaDetail(sDetailTable, rDetailTable, "OrderServices", dInvoice["UID"].ToString(), dInvoice["INVOICENUMBER"].ToString(), dInvoice["CUSTUID"].ToString(), dInvoice["CUSTNAME"].ToString(), false, false, true, false, false);

			CreateInvLink(iDetailTable, rDetailTable, sDetailTable, "where a.UID = b.OrderDetailUID", false, dOrder, dInvoice);
			dbRoutines.BatchDump(iDetailTable,"OrderInvLink");
			// Source rows are read from the selection table, not from orderdetail, so only
			// included lines are walked, in sequence order.
			dSet = dbRoutines.GetDataSet("Select * from " + tDetailSelect + " where Include = 'true' order by sequence");

			idTable = globals.GetUID("#ID");
			// Same old-to-new map as for recurring lines, built here from the order's own
			// orderdetail and orderMat rows.
			dbRoutines.execQuery("Select RecUID as OldRecUID, UID as OldUID, ParentUID as OldParentUID, " +
				"UID as NewUID, parentUID as newParentUID, RecUID  as newRecUID into " + idTable +
				" from orderdetail where OrderUID = @p1 " +
				"union Select RecUID as OldRecUID, UID as OldUID, '' as OldParentUID, " +
				"UID as NewUID,  '' as newParentUID, RecUID  as newRecUID  from orderMat where OrderUID = @p1", orderUID);

			dbRoutines.ExecQuery("Update " + idTable + " set NewUID = '', NewParentUID ='', newRecUID = 0");
			dbRoutines.ExecQuery("Update a set a.NewUID = b.UID from " +
				idTable + " a, " + rDetailTable + " b where a.OldUID = b.OldUID");

			if (dSet != null) {
				foreach (DataRow iRow in dSet.Tables["Table"].Rows) {
					dDetail = dbRoutines.getDataRow("Select * from " + rDetailTable + " where oldUID = @p1", iRow["UID"]);
					if (dDetail != null) {
						if (globals.GetInt(iRow["itemTypeCode"].ToString()) != (Int16)globals.DetailTypeCodes.tMaterialDetail &&
						    globals.GetInt(iRow["itemTypeCode"].ToString()) != (Int16)globals.DetailTypeCodes.tKitMat &&
						    globals.GetInt(iRow["itemTypeCode"].ToString()) != (Int16)globals.DetailTypeCodes.tMatPackage)
						{
							dInv = dbRoutines.NewRec("OrderDetail", "CO");
							cloneRecord(dInvoice, dDetail, dInv, "", true);
							dbRoutines.InsertRecord(dInv, "OrderDetail");
						}
						if (globals.GetInt(iRow["itemTypeCode"].ToString()) == (Int16)globals.DetailTypeCodes.tTaskDetail ||
						    globals.GetInt(iRow["ItemTypeCode"].ToString()) == (Int16)globals.DetailTypeCodes.tTaskAddOnDetail)
						{
							// The task is found by DetailUID in the task temp table, and prepaid
							// hours are applied only after its labor totals are known.
							dDetail = dbRoutines.getDataRow("select * from " + tDetailTable + " where oldUID = @p1", iRow["DetailUID"]);
							dInv = dbRoutines.NewRec("OrderTask", "CO");
							cloneRecord(dInvoice, dDetail, dInv, "CustName", true);
							OrderTask.CalcLaborRecordTotals(dInv, false, "Ordermat");
							// look for prepaid hours before closing off the task
							CustHour.applyPrepaidHours(dInv, true, dInvoice["CustUID"].ToString(), dInvoice["BillingUID"].ToString());
							dbRoutines.InsertRecord(dInv, "OrderTask");
						} else if (globals.GetInt(iRow["itemTypeCode"].ToString()) == (Int16)globals.DetailTypeCodes.tServiceDetail ||
						           globals.GetInt(iRow["ItemTypeCode"].ToString()) == (Int16)globals.DetailTypeCodes.tServiceAddOnDetail)
						{
							dDetail = dbRoutines.getDataRow("select * from " + sDetailTable + " where oldUID = @p1", iRow["DetailUID"]);
							dInv = dbRoutines.NewRec("OrderServices", "CO");
							cloneRecord(dInvoice, dDetail, dInv, "CustName", true);
							dbRoutines.InsertRecord(dInv, "Orderservices");
						}	else if (globals.GetInt(iRow["itemTypeCode"].ToString()) == (Int16)globals.DetailTypeCodes.tMaterialDetail ||
						           globals.GetInt(iRow["itemTypeCode"].ToString()) == (Int16)globals.DetailTypeCodes.tKitMat ||
	                               globals.GetInt(iRow["itemTypeCode"].ToString()) == (Int16)globals.DetailTypeCodes.tMatPackage)
						{
							// Materials are added as pending invoice with the included count, and
							// the link to the order follows the material's status name in
							// tMatLink.
							dMat = dbRoutines.getDataByUID("OrderMat", iRow["DetailUID"].ToString());
							if (dMat != null) {
								dInv = dbRoutines.NewRec("OrderMat", "PC");
								String ItemPack = dInv["UID"].ToString();
								AddMatItemToOrder(dInvoice, dMat, dInv, "OrderMat", tMatLink, globals.tMatLinkStatus.tMatPInvoice, 
									globals.GetDecimal(dDetail["IncludeCount"].ToString()), true, dInvoice["ZoneUID"].ToString());
								dInv = dbRoutines.getDataByUID("orderMat", dInv["UID"].ToString());
                                // ItemPack is switched to the new material's detail row UID. An
                                // empty value means no detail row was made, so no link row is
                                // written.
                                ItemPack = dInv["OrderDetailUID"].ToString();
                                if (ItemPack != "")
                                {
                                    DataRow dLink = null;
                                    dLink = dbRoutines.NewRec("OrderInvLink", "CL");
                                    dLink["INVOICEDDATE"] = DateTime.Now.Date;
                                    dLink["INVOICEUID"] = dInvoice["UID"].ToString();
                                    dLink["INVOICENUMBER"] = globals.GetLongInt(dInvoice["INVOICENUMBER"].ToString());
                                    dLink["ORDERUID"] = dOrder["UID"].ToString();
                                    dLink["ORDERNUMBER"] = globals.GetLongInt(dOrder["ORDERNUMBER"].ToString());
                                    dLink["INVOICEDQTY"] = globals.GetDecimal(iRow["INCLUDECOUNT"].ToString());
                                    // The invoiced amount is the included count times the line
                                    // price, for example 3 × 12.50 = 37.50.
                                    dLink["INVOICEDAMT"] = globals.GetDecimal(iRow["IncludeCount"].ToString()) * globals.GetDecimal(iRow["ItemPrice"].ToString());
                                    dLink["DETAILUID"] = iRow["UID"].ToString();
                                    dLink["dUID"] = ItemPack;
                                    dbRoutines.InsertRecord(dLink, "OrderInvLink");
                                }
								if (globals.GetBoolean(dInv["ISPACKAGE"].ToString()) &&
								    !globals.GetBoolean(dInv["ISBREAKOUT"].ToString()))
								{
									Boolean mismatchedQuantity;
									// Packages that are not broken out are expanded for the
									// included count, under the ItemPack detail UID and the
									// order's zone.
									Package.AddMatPackItems("OrderMat", "OrderPack",
									                        "OrderServices", "OrderTask", "OrderDetail",
									                        globals.GetDecimal(dDetail["IncludeCount"].ToString()),
									                        true, false, false, ItemPack, out mismatchedQuantity,
									                        false, "", globals.GetString(dOrder["ZoneUID"].ToString()), 0);
								}
								// The order detail line maps to the material's new detail row, and
								// the old OrderMat row maps to the new one, so the MatUID and
								// PackDetail rewrites find them.
								dbRoutines.execQuery("Update " + idTable + "  set NewUID = " +
								                    globals.QuotedStr(dInv["OrderDetailUID"].ToString()) +
								                    " where OldUID = @p1", iRow["UID"]);
								dbRoutines.execQuery("Update " + idTable + "  set NewUID = " +
								                    globals.QuotedStr(dInv["UID"].ToString()) +
								                    " where OldUID = @p1", dMat["UID"]);
							}
						}
					}
				}
			}
			dbRoutines.ExecQuery("Update a set a.NewParentUID = b.NewUID from " +
				idTable + " a, " + idTable + " b where a.OldParentUID = b.OldUID");
			dbRoutines.ExecQuery("Update a set a.ParentUID = b.UID, a.ParentRecUID = b.RecUID from orderDetail a, orderDetail b, " +
				idTable + " c where a.UID = c.NewUID and b.UID = c.NewParentUID and coalesce(len(c.NewParentUID), 0) > 0");
			dbRoutines.execQuery("Update a set a.MatUID = b.NewUID from orderServices a, " +
				idTable + " b   Where a.matUID =  b.oldUID and a.OrderUID = @p1", dInvoice["UID"]);
			dbRoutines.execQuery("Update a set a.MatUID = b.NewUID from orderTask  a, " +
				idTable + " b   Where a.matUID =  b.oldUID and a.OrderUID = @p1", dInvoice["UID"]);
			dbRoutines.execQuery("Update a set a.PackDetail = b.NewUID from orderMat a, " +
				idTable + " b   Where a.PackDetail =  b.oldUID and a.OrderUID = @p1", dInvoice["UID"]);
			// Both aliases are orderdetail here: a is the new invoice line and b the order line it
			// came from, joined through the map.
			dbRoutines.ExecQuery("Update a set a.PrintHide = b.PrintHide from orderdetail a, orderdetail b, " +
				idTable + " c where a.UID = c.NewUID and b.UID = c.OldUID and a.PrintHide <> b.PrintHide");
			dbRoutines.ExecQuery("Update a set a.Description = b.Description from orderdetail a, orderdetail b, " +
				idTable + " c where a.UID = c.NewUID and b.UID = c.OldUID and a.Description <> b.Description");
			dbRoutines.ExecQuery("Update a set a.LineNumber = b.LineNumber from orderdetail a, orderdetail b, " +
				idTable + " c where a.UID = c.NewUID and b.UID = c.OldUID and (a.LineNumber is null or a.LineNumber <> b.LineNumber)");
			// Repeats the no-change type 9 update for the lines whose order UID matches dOrder.
			dbRoutines.execQuery("update orderdetail set UID = UID where orderUID = @p1  and " +
				"ItemTypeCode = 9",dOrder["UID"]);
		} catch (Exception ex) {
			dbglobals.writeELog(methodSQL, ex.Message, ex);
			throw ex;
		}
	}

	[SqlProcedure]
	public static void CloneOrder(String mUID, out string rUID, String custUID, Boolean isService) {
		// The UID is made before any copying so that the cleanup in the handler knows which rows
		// to remove if the copy fails partway.
		rUID = globals.GetUID("CL");

		String methodSQL = "Clones.CloneOrder " + globals.QuotedStr(mUID) + ", " +
			globals.QuotedStr(custUID) + ", " +
			globals.QuotedStr(isService.ToString());
		try {
			if (isService)
				CloneDataSets("Service", "OrderDetail", "OrderTask", "OrderServices", "OrderMat", "OrderPack", (int)globals.OrderTypes.tOService, mUID, custUID, rUID);
			else
				CloneDataSets("Install", "OrderDetail", "OrderTask", "OrderServices", "OrderMat", "OrderPack", (int)globals.OrderTypes.tOInstall, mUID, custUID, rUID);
		} catch (Exception ex) {
			dbglobals.writeELog(methodSQL, ex.Message, ex);
			if (isService) {
				// Removes the partial copy from each of its tables and modules before rethrowing.
				cleanClone(rUID, "OrderMat", "orderTask", "orderServices", "orderDetail", "OrderTax", "Service", (int)globals.tSubModule.tsService);
			} else {
				cleanClone(rUID, "OrderMat", "orderTask", "orderServices", "orderDetail", "OrderTax", "Install", (int)globals.tSubModule.tsInstall);
			}
			throw ex;
		}
	}

	[SqlProcedure]
	public static void CloneProposal(String mUID, out string rUID, String custUID) {
		rUID = globals.GetUID("CL");

		String methodSQL = "Clones.CloneProposal " + globals.QuotedStr(mUID) + ", " +
			globals.QuotedStr(custUID);
		try {
			CloneDataSets("Proposal", "PropDetail", "PropTask", "PropServices", "PropMat", "PropPack", (int)globals.OrderTypes.tOProposal,
				mUID, custUID, rUID);
		} catch (Exception ex) {
			dbglobals.writeELog(methodSQL, ex.Message, ex);
			cleanClone(rUID, "PropMat", "PropTask", "PropServices", "PropDetail", "PropTax", "Proposal", (int)globals.tSubModule.tsProposal);
			throw ex;
		}
	}

	[SqlProcedure]
	public static void CloneRO(String mUID, out string rUID, String custUID) {
		rUID = globals.GetUID("CL");

		String methodSQL = "Clones.CloneRO " + globals.QuotedStr(mUID) + ", " +
			globals.QuotedStr(custUID);
		try {
			CloneDataSets("ROOrder", "RODetail", "ROTask", "ROServices", "ROMat", "ROPack", (int)globals.OrderTypes.tORepair, mUID, custUID, rUID);
		} catch (Exception ex) {
			dbglobals.writeELog(methodSQL, ex.Message, ex);
			cleanClone(rUID, "ROMat", "RoTask", "RoServices", "RODetail", "", "ROOrder", (int)globals.tSubModule.tsRepairEstimate);
			throw ex;
		}
	}

	[SqlProcedure]
	public static void CloneRI(String mUID, out string rUID, String custUID) {
		rUID = globals.GetUID("CL");

		String methodSQL = "Clones.CloneRI " + globals.QuotedStr(mUID) + ", " +
			globals.QuotedStr(custUID);
		try {
			CloneDataSets("Recurring", "RecurDetail", "RecurTask", "RecurServices", "RecurMat", "recurPack", (int)globals.OrderTypes.tORecurring, mUID, custUID, rUID);
		} catch (Exception ex) {
			dbglobals.writeELog(methodSQL, ex.Message, ex);
			cleanClone(rUID, "RecurMat", "RecurTask", "recurServices", "RecurDetail", "", "Recurring", (int)globals.tSubModule.tsRecurring);
			throw ex;
		}
	}
}
