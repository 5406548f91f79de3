using Microsoft.SqlServer.Server;
using System;
using System.Data;
using System.Data.SqlClient;

public partial class Clone {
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
		
		String methodSQL = "Clones.CloneRecurDetailsToInvoice " + DalsaTra.globals.QuotedStr(dRecurring["UID"].ToString()) +
			", " + DalsaTra.globals.QuotedStr(dInvoice["UID"].ToString());
		try {
			DataTable dRecurHours = DalsaTra.dbRoutines.getDataTable("Select * from recurHours where Recurringuid = @p1", dRecurring["UID"].ToString());
			String orderUID = "";
			orderUID = dRecurring["UID"].ToString();

			rDetailTable = DalsaTra.globals.GetUID("#od");
			tDetailTable = DalsaTra.globals.GetUID("#ot");
			sDetailTable = DalsaTra.globals.GetUID("#os");
			iDetailTable = DalsaTra.globals.GetUID("#oi");
			tWhere = "Where OrderUID = @p1";
			
			VarsList.Clear();
			VarsList.Add(dRecurring["UID"]);
			CloneOrderDetails("RecurDetail", rDetailTable, tWhere, dInvoice["UID"].ToString(), false, VarsList);
			CreateRecurLink(iDetailTable, dInvoice, dRecurring);
			CloneaDetail(tDetailTable, rDetailTable, "recurTask", dInvoice["UID"].ToString(), dInvoice["INVOICENUMBER"].ToString(), dInvoice["CUSTUID"].ToString(), dInvoice["CUSTNAME"].ToString(), true, false, false, false, false);
				
			//11/8/12; this will be a read only field, so when creating an order as a Completed order, this is needed
			VarsList.Clear();
			VarsList.Add((object)DateTime.Now);
			DalsaTra.dbRoutines.execQuery("Update " + tDetailTable + " Set DateIn = @p1", DateTime.Now);

			CloneaDetail(sDetailTable, rDetailTable, "recurServices", dInvoice["UID"].ToString(), dInvoice["INVOICENUMBER"].ToString(), dInvoice["CUSTUID"].ToString(), dInvoice["CUSTNAME"].ToString(), false, false, false, false, false);

			//11/8/12; this will be a read only field, so when creating an order as a Completed order, this is needed
			DalsaTra.dbRoutines.execQuery("Update " + sDetailTable + " Set DateIn = @p1", DateTime.Now);
			DalsaTra.dbRoutines.BatchDump(iDetailTable,"OrderInvLink");
			dSet = DalsaTra.dbRoutines.getDataSet("Select * from RecurDetail Where OrderUID = @p1 order by sequence",dRecurring["UID"]);
			
			idTable = DalsaTra.globals.GetUID("#ID");
			DalsaTra.dbRoutines.execQuery("Select RecUID as OldRecUID, UID as OldUID, ParentUID as OldParentUID, " +
				"UID as NewUID, parentUID as newParentUID, RecUID  as newRecUID into " + idTable +
				" from recurdetail where OrderUID = @p1 " +
				"union Select RecUID as OldRecUID, UID as OldUID, '' as OldParentUID, "+
				"UID as NewUID,  '' as newParentUID, RecUID  as newRecUID  from recurMat where OrderUID = @p1", orderUID);

			DalsaTra.dbRoutines.ExecQuery("Update " + idTable + " set NewUID = '', NewParentUID ='', newRecUID = 0");
			DalsaTra.dbRoutines.ExecQuery("Update a set a.NewUID = b.UID from " +
				idTable + " a, " + rDetailTable + " b where a.OldUID = b.OldUID");
			if (dSet != null) {
				foreach (DataRow iRow in dSet.Tables["Table"].Rows) {
					dDetail = DalsaTra.dbRoutines.getDataRow("Select * from " + rDetailTable + " where oldUID = @p1", iRow["UID"]);
					if (dDetail != null) {
						if (DalsaTra.globals.GetInt(iRow["itemTypeCode"].ToString()) != (Int16)DalsaTra.globals.DetailTypeCodes.tMaterialDetail &&
						    DalsaTra.globals.GetInt(iRow["itemTypeCode"].ToString()) != (Int16)DalsaTra.globals.DetailTypeCodes.tKitMat &&
						    DalsaTra.globals.GetInt(iRow["itemTypeCode"].ToString()) != (Int16)DalsaTra.globals.DetailTypeCodes.tMatPackage) {
							
							dInv = DalsaTra.dbRoutines.NewRec("OrderDetail", "CO");
							cloneRecord(dInvoice, dDetail, dInv, "", true);
							DalsaTra.dbRoutines.InsertRecord(dInv, "OrderDetail");
						}
						if (DalsaTra.globals.GetInt(iRow["itemTypeCode"].ToString()) == (Int16)DalsaTra.globals.DetailTypeCodes.tTaskDetail ||
						    DalsaTra.globals.GetInt(iRow["ItemTypeCode"].ToString()) == (Int16)DalsaTra.globals.DetailTypeCodes.tTaskAddOnDetail) {
							dDetail = DalsaTra.dbRoutines.getDataRow("select * from " + tDetailTable + " where oldUID = @p1", iRow["DetailUID"]);
							dInv = DalsaTra.dbRoutines.NewRec("OrderTask", "CO");
							cloneRecord(dInvoice, dDetail, dInv, "CustName", true);
							OrderTask.CalcLaborRecordTotals(dInv, false, "orderMat");
							CustHour.applyPrepaidHours(dInv, true, dInvoice["CustUID"].ToString(), dInvoice["BillingUID"].ToString());
							DalsaTra.dbRoutines.InsertRecord(dInv, "OrderTask");
						} else if (DalsaTra.globals.GetInt(iRow["itemTypeCode"].ToString()) == (Int16)DalsaTra.globals.DetailTypeCodes.tServiceDetail ||
						           DalsaTra.globals.GetInt(iRow["ItemTypeCode"].ToString()) == (Int16)DalsaTra.globals.DetailTypeCodes.tServiceAddOnDetail) {

							dDetail = DalsaTra.dbRoutines.getDataRow("select * from " + sDetailTable + " where oldUID = @p1", iRow["DetailUID"]);
							dInv = DalsaTra.dbRoutines.NewRec("OrderServices", "CO");
							cloneRecord(dInvoice, dDetail, dInv, "CustName", true);
							DalsaTra.dbRoutines.InsertRecord(dInv, "Orderservices");
						} else if (DalsaTra.globals.GetInt(iRow["itemTypeCode"].ToString()) == (Int16)DalsaTra.globals.DetailTypeCodes.tMaterialDetail ||
						           DalsaTra.globals.GetInt(iRow["itemTypeCode"].ToString()) == (Int16)DalsaTra.globals.DetailTypeCodes.tKitMat ||
						           DalsaTra.globals.GetInt(iRow["itemTypeCode"].ToString()) == (Int16)DalsaTra.globals.DetailTypeCodes.tMatPackage) {

							dMat = DalsaTra.dbRoutines.getDataByUID("RecurMat", iRow["DetailUID"].ToString());
							if (dMat != null) {
								dInv = DalsaTra.dbRoutines.NewRec("OrderMat", "PC");
								String ItemPack = dInv["UID"].ToString();
								AddMatItemToOrder(dInvoice, dMat, dInv, "OrderMat", "",
								                  DalsaTra.globals.tMatLinkStatus.tMatSold,
								                  DalsaTra.globals.GetDecimal(dMat["Quantity"].ToString()),
								                  true, dInvoice["ZoneUID"].ToString());
								dInv = DalsaTra.dbRoutines.getDataByUID("orderMat", dInv["UID"].ToString());
								if (DalsaTra.globals.GetBoolean(dInv["ISPACKAGE"].ToString()) &&
								    !DalsaTra.globals.GetBoolean(dInv["ISBREAKOUT"].ToString()))
								{
									Boolean mismatchedQuantity;
									Package.AddMatPackItems("OrderMat", "OrderPack",
									                        "OrderServices", "OrderTask", "OrderDetail",
									                        DalsaTra.globals.GetDecimal(dMat["Quantity"].ToString()),
									                        true, false, false, ItemPack, out mismatchedQuantity,
									                        false, "", DalsaTra.globals.GetString(dInvoice["ZoneUID"].ToString()), 0);
								}

								DalsaTra.dbRoutines.execQuery("Update " + idTable + "  set NewUID = " + DalsaTra.globals.QuotedStr(dInv["OrderDetailUID"].ToString()) +
								                    " where OldUID = @p1", iRow["UID"]);
								DalsaTra.dbRoutines.execQuery("Update " + idTable + "  set NewUID = " + DalsaTra.globals.QuotedStr(dInv["UID"].ToString()) +
								                    " where OldUID = @p1", dMat["UID"]);
							}
						}
					}
				}
			}
			DalsaTra.dbRoutines.ExecQuery("Update a set a.NewParentUID = b.NewUID from " +
				idTable + " a, " + idTable + " b where a.OldParentUID = b.OldUID");
			DalsaTra.dbRoutines.ExecQuery("Update a set a.ParentUID = b.UID, a.ParentRecUID = b.RecUID from orderDetail a, orderDetail b, " +
				idTable + " c where a.UID = c.NewUID and b.UID = c.NewParentUID and coalesce(len(c.NewParentUID), 0) > 0");
			DalsaTra.dbRoutines.execQuery("Update a set a.MatUID = b.NewUID from orderServices a, " +
				idTable + " b   Where a.matUID =  b.oldUID and a.OrderUID = @p1", dInvoice["UID"]);
			DalsaTra.dbRoutines.execQuery("Update a set a.MatUID = b.NewUID from orderTask  a, " +
				idTable + " b   Where a.matUID =  b.oldUID and a.OrderUID = @p1", dInvoice["UID"]);
			DalsaTra.dbRoutines.execQuery("Update a set a.PackDetail = b.NewUID from orderMat a, " +
				idTable + " b   Where a.PackDetail =  b.oldUID and a.OrderUID = @p1", dInvoice["UID"]);
			DalsaTra.dbRoutines.ExecQuery("Update a set a.PrintHide = b.PrintHide from orderdetail a, recurdetail b, " +
				idTable + " c where a.UID = c.NewUID and b.UID = c.OldUID and a.PrintHide <> b.PrintHide");
			DalsaTra.dbRoutines.ExecQuery("Update a set a.Description = b.Description from orderdetail a, recurdetail b, " +
				idTable + " c where a.UID = c.NewUID and b.UID = c.OldUID and a.Description <> b.Description");
			DalsaTra.dbRoutines.ExecQuery("Update a set a.LineNumber = b.LineNumber from orderdetail a, recurdetail b, " +
				idTable + " c where a.UID = c.NewUID and b.UID = c.OldUID and a.Description <> b.Description");
			DalsaTra.dbRoutines.execQuery("update orderdetail set UID = UID where orderUID = @p1 and " +
				"ItemTypeCode = 9",dInvoice["UID"]);

			if (dRecurHours != null) {
				foreach (DataRow orderRecur in dRecurHours.Rows) {
					dInv = DalsaTra.dbRoutines.NewRec("OrderServices", "RH");
					
					dMat = null;
					if (!DalsaTra.globals.IsEmpty(orderRecur["ServiceItemUID"].ToString()))
						dMat = DalsaTra.dbRoutines.getDataByUID("ServiceItem", orderRecur["ServiceItemUID"].ToString());

					DalsaTra.dbRoutines.CopyRec(dInvoice, dInv);

					dInv["OrderUID"] = dInvoice["UID"];
					dInv["OrderNumber"] = dInvoice["InvoiceNumber"];

					//11/8/12; this will be a read only field, so when creating an order as a Completed order, this is needed
					dInv["DateIn"] = dInvoice["InvoiceDate"];
					if (dMat != null) dInv["ServiceUID"] = dMat["UID"];

					dInv["Quantity"] = orderRecur["Quantity"];
					OrderService.InitRec(dInv);
					dInv["Retail"] = orderRecur["Rate"];

					DalsaTra.dbRoutines.InsertRecord(dInv, "Orderservices");
				}
			}
		} catch (Exception ex) {
			DalsaTra.dbglobals.writeELog(methodSQL, ex.Message, ex);
			throw ex;
		}
	}

	private static void CopyRecurringToInvoice(DataRow dRecurring, out DataRow dInvoice, out bool fError) {
		Int64 nextInvoice;
		DateTime invoiceTo;

		DataRow dCust = null;
		DataRow dDefaults = null;

		dDefaults = DalsaTra.dbRoutines.GetDataRow("Select dExportInvoice, dExportBill, dExportInvPO from Defaults");
		
		fError = false;
		String methodSQL;
		methodSQL = "Clones.CopyRecurringToInvoice " + DalsaTra.globals.QuotedStr(dRecurring["UID"].ToString());
		try {
			dInvoice = DalsaTra.dbRoutines.NewRec("Invoice", "IN");
			
			dCust = DalsaTra.dbRoutines.getDataByUID("Cust", DalsaTra.globals.GetString(dRecurring["CustUID"].ToString()));
			
			if (dCust != null) {
				DalsaTra.dbRoutines.CopyRec(dCust, dInvoice, false, true);
				dInvoice["ACCOUNTID"] = DalsaTra.globals.GetString(dCust["IACCOUNTID"].ToString());
				dInvoice["ACCOUNTNAME"] = DalsaTra.globals.GetString(dCust["IACCOUNTNAME"].ToString());
			}

			if (!DalsaTra.globals.IsEmpty(dRecurring["NextInvoiceDate"].ToString()))
				dInvoice["InvoiceDate"] = dRecurring["NextInvoiceDate"];
			else
				dInvoice["INVOICEDATE"] = DateTime.Now.Date;
			nextInvoice = DalsaTra.nextNum.getNextNum((int)DalsaTra.globals.NextType.tInvoice);

			DalsaTra.dbRoutines.CopyRec(dRecurring, dInvoice);
			dInvoice["INVOICENUMBER"] = nextInvoice;
			dInvoice["QBEXPORT"] = DalsaTra.globals.GetBoolean(dDefaults["DEXPORTINVOICE"].ToString());
			dInvoice["INVOICETYPECODE"] = (int)DalsaTra.globals.InvoiceTypes.tRecurringInv;
			dInvoice["REFNUM"] = DalsaTra.globals.GetString(dRecurring["CONTRACTNUMBER"].ToString());

			invoiceTo = DalsaTra.globals.RecurNextDate(DalsaTra.globals.GetDate(dRecurring["NEXTINVOICEDATE"].ToString()),
			                                              dRecurring["FREQUENCY"].ToString());
			dInvoice["INVOICELINE"] = DalsaTra.globals.GetString(dRecurring["FREQUENCY"].ToString())
				+ " services from "
				+ DalsaTra.globals.GetString(dRecurring["NEXTINVOICEDATE"].ToString())
				+ " through "
				+ invoiceTo.ToString();
			
			dInvoice["BALANCE"] = DalsaTra.globals.GetDecimal(dRecurring["TOTAL"].ToString());
			dInvoice["qbBillExport"] = DalsaTra.globals.GetBoolean(dDefaults["dExportBill"].ToString());
			dInvoice["QBPOEXPORT"] = DalsaTra.globals.GetBoolean(dDefaults["DEXPORTINVPO"].ToString());
			dInvoice["QBEXPORT"] = DalsaTra.globals.GetBoolean(dDefaults["DEXPORTINVOICE"].ToString());
			fError = false;
		} catch (Exception ex) {
			DalsaTra.dbglobals.writeELog(methodSQL, ex.Message, ex);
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

		String methodSQL = "Clones.CreateInvoiceFromOrder " + DalsaTra.globals.QuotedStr(aUID) + ", " +
			ipct.ToString() + ", " +
			DalsaTra.globals.QuotedStr(IsService.ToString()) + ", " +
			DalsaTra.globals.QuotedStr(tDetailName) + ", " +
			DalsaTra.globals.QuotedStr(tMatLink) + ", " +
			aNum.ToString();
		try {
			if (IsService) dOrder = DalsaTra.dbRoutines.getDataByUID("Service", aUID);
			else dOrder = DalsaTra.dbRoutines.getDataByUID("Install", aUID);

			if (dOrder != null) {
				try {
					CopyOrderToInvoice(dOrder ,out dInvoice, aNum, out fError);
					if (!fError) {
						CloneOrderDetailsToInvoice(tDetailName, dOrder, dInvoice, tMatLink, out iCount);

						dInvoice["INVOICETYPECODE"] = DalsaTra.globals.GetInt(dOrder["INVOICETYPECODE"].ToString());
						dInvoice["ISFROMORDER"] = true;

						if (DalsaTra.globals.GetInt(dInvoice["INVOICETYPECODE"].ToString()) == (int)DalsaTra.globals.InvoiceTypes.tFixedFeeInv)
							dInvoice["ISFIXED"] = true;

						if (!(DalsaTra.globals.GetInt(dInvoice["INVOICETYPECODE"].ToString())
						      == (int) DalsaTra.globals.InvoiceTypes.tFixedFeeInv))
							CalcOrderFields(dOrder, dInvoice, ipct / 100, true);

						result = dInvoice["UID"].ToString();

						tCust = dInvoice["CUSTUID"].ToString();

						Invoice.SetTotals(dInvoice, false);

						if (IsService) {
							DalsaTra.dbglobals.newCustom(DalsaTra.globals.tSubModule.tsInvoices, dInvoice);
							DalsaTra.dbglobals.CopyCustoms(DalsaTra.globals.tSubModule.tsService,
								DalsaTra.globals.tSubModule.tsInvoices, dOrder["UID"].ToString(), dInvoice["UID"].ToString());
						} else {
							DalsaTra.dbglobals.newCustom(DalsaTra.globals.tSubModule.tsInvoices, dInvoice);
							DalsaTra.dbglobals.CopyCustoms(DalsaTra.globals.tSubModule.tsInstall,
								DalsaTra.globals.tSubModule.tsInvoices, dOrder["UID"].ToString(), dInvoice["UID"].ToString());
						}	
						DalsaTra.dbRoutines.InsertRecord(dInvoice, "Invoice");
					
						ProcessOrderInvoiced(true, true, tDetailName, tMatLink, dInvoice["UID"].ToString(), dOrder["UID"].ToString(),
						                     IsService, DalsaTra.globals.GetLongInt(dInvoice["InvoiceNumber"].ToString()));
					}
				} catch (Exception ex) {
					DalsaTra.dbglobals.writeELog(methodSQL, ex.Message, ex);
					cleanFailed(aUID, result);
					throw ex;
				}
			}
		} catch (Exception ex) {
			DalsaTra.dbglobals.writeELog(methodSQL, ex.Message, ex);
			throw ex;
		}
	}

	private static void CopyOrderToInvoice(DataRow dOrder, out DataRow dInvoice, long aNum, out bool fError) {
		DataRow dDefaults = null;
		DataRow dSetup = null;
		DataRow dCustParent = null;
		
		fError = true;

		String methodSQL = "Clones.CopyOrderToInvoice " + DalsaTra.globals.QuotedStr(dOrder["UID"].ToString()) + ", " + aNum.ToString();
		try {
			dDefaults = DalsaTra.dbRoutines.GetDataRow("Select dExportInvPO, dExportInvoice, defPrint, defEmail, dExportBill from Defaults");
			dInvoice = DalsaTra.dbRoutines.NewRec("Invoice", "IN");

			if (aNum == 0) aNum = DalsaTra.nextNum.getNextNum((int)DalsaTra.globals.NextType.tInvoice);

			DalsaTra.dbRoutines.CopyRec(dOrder, dInvoice);

			if (!DalsaTra.globals.IsEmpty(dOrder["BillingUID"]))
				dCustParent = DalsaTra.dbRoutines.getDataRow("Select AccountNumber from cust where UID = @p1", dOrder["BillingUID"]);
			else if (!DalsaTra.globals.IsEmpty(dOrder["CustUID"]))
				dCustParent = DalsaTra.dbRoutines.getDataRow("Select AccountNumber from cust where UID = @p1", dOrder["CustUID"]);
			if (dCustParent != null)
				DalsaTra.dbRoutines.CopyRec(dCustParent, dInvoice);

			dInvoice["INVOICENUMBER"] = aNum;
			dInvoice["PROJECTUID"] = null;
			dInvoice["ISFIXED"] = false;
			dInvoice["INVOICETYPECODE"] = 0;
			dInvoice["INVOICEDATE"] = DateTime.Now.Date;
			dInvoice["QBPOEXPORT"] = DalsaTra.globals.GetBoolean(dDefaults["DEXPORTINVPO"].ToString());
			dInvoice["QBEXPORT"] = DalsaTra.globals.GetBoolean(dDefaults["DEXPORTINVOICE"].ToString());
			dInvoice["BILLINGSTATUSUID"] = dOrder["BILLINGSTATUID"].ToString();
			dInvoice["BILLINGSTATUS"] = dOrder["BILLINGSTAT"].ToString();
			if (dInvoice["BILLINGSTATUSUID"].ToString() == "NonBillable")
				dInvoice["INVOICETYPECODE"] = (int)DalsaTra.globals.InvoiceTypes.tNonBillableInv;
			dInvoice["ToBePrinted"] = dDefaults["DefPrint"];
			dInvoice["ToBeEmailed"] = dDefaults["DefEmail"];

			dSetup = DalsaTra.dbRoutines.GetDataRow("Select exportorderbills from smplinksetup");
			if (dSetup != null && !DalsaTra.globals.GetBoolean(dSetup["ExportOrderBills"].ToString()))
				dInvoice["qbBillExport"] = DalsaTra.globals.GetBoolean(dDefaults["dExportBill"].ToString());
			else
				dInvoice["qbBillExport"] = false;

			fError = false;
		} catch (Exception ex) {
			DalsaTra.dbglobals.writeELog(methodSQL, ex.Message, ex);
			throw ex;
		}
	}		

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

		String methodSQL = "Clones.CopyOrderDetailsToInvoice " + DalsaTra.globals.QuotedStr(tDetailSelect) +
			", " + DalsaTra.globals.QuotedStr(dOrder["UID"].ToString()) +
			", " + DalsaTra.globals.QuotedStr(dInvoice["UID"].ToString()) +
			", " + DalsaTra.globals.QuotedStr(tMatLink);
		try {
			orderUID = dOrder["UID"].ToString();

			if (dInvoice == null) {
				result = -100;
				return;
			}

			rDetailTable = DalsaTra.globals.GetUID("#td");
			tDetailTable = DalsaTra.globals.GetUID("#pt");
			sDetailTable = DalsaTra.globals.GetUID("#ps");
			iDetailTable = DalsaTra.globals.GetUID("#pi");
			tWhere = "Where Include = 'true'";
			CloneOrderDetails(tDetailSelect, rDetailTable, tWhere, dInvoice["UID"].ToString(), true, null);

			DalsaTra.dbRoutines.ExecQuery("update " + rDetailTable + " Set ItemQuantity = IncludeCount");
			CreateInvLink(iDetailTable,rDetailTable,"","where ItemTypeCode = 0", true, dOrder, dInvoice);

			CloneaDetail(tDetailTable, rDetailTable, "Ordertask", dInvoice["UID"].ToString(), dInvoice["INVOICENUMBER"].ToString(), dInvoice["CUSTUID"].ToString(), dInvoice["CUSTNAME"].ToString(), true, false, true, false, false);

			CreateInvLink(iDetailTable, rDetailTable, tDetailTable, "where a.UID = b.OrderDetailUID", false, dOrder, dInvoice);
			CloneaDetail(sDetailTable, rDetailTable, "OrderServices", dInvoice["UID"].ToString(), dInvoice["INVOICENUMBER"].ToString(), dInvoice["CUSTUID"].ToString(), dInvoice["CUSTNAME"].ToString(), false, false, true, false, false);

			CreateInvLink(iDetailTable, rDetailTable, sDetailTable, "where a.UID = b.OrderDetailUID", false, dOrder, dInvoice);
			DalsaTra.dbRoutines.BatchDump(iDetailTable,"OrderInvLink");
			dSet = DalsaTra.dbRoutines.GetDataSet("Select * from " + tDetailSelect + " where Include = 'true' order by sequence");

			idTable = DalsaTra.globals.GetUID("#ID");
			DalsaTra.dbRoutines.execQuery("Select RecUID as OldRecUID, UID as OldUID, ParentUID as OldParentUID, " +
				"UID as NewUID, parentUID as newParentUID, RecUID  as newRecUID into " + idTable +
				" from orderdetail where OrderUID = @p1 " +
				"union Select RecUID as OldRecUID, UID as OldUID, '' as OldParentUID, " +
				"UID as NewUID,  '' as newParentUID, RecUID  as newRecUID  from orderMat where OrderUID = @p1", orderUID);

			DalsaTra.dbRoutines.ExecQuery("Update " + idTable + " set NewUID = '', NewParentUID ='', newRecUID = 0");
			DalsaTra.dbRoutines.ExecQuery("Update a set a.NewUID = b.UID from " +
				idTable + " a, " + rDetailTable + " b where a.OldUID = b.OldUID");

			if (dSet != null) {
				foreach (DataRow iRow in dSet.Tables["Table"].Rows) {
					dDetail = DalsaTra.dbRoutines.getDataRow("Select * from " + rDetailTable + " where oldUID = @p1", iRow["UID"]);
					if (dDetail != null) {
						if (DalsaTra.globals.GetInt(iRow["itemTypeCode"].ToString()) != (Int16)DalsaTra.globals.DetailTypeCodes.tMaterialDetail &&
						    DalsaTra.globals.GetInt(iRow["itemTypeCode"].ToString()) != (Int16)DalsaTra.globals.DetailTypeCodes.tKitMat &&
						    DalsaTra.globals.GetInt(iRow["itemTypeCode"].ToString()) != (Int16)DalsaTra.globals.DetailTypeCodes.tMatPackage)
						{
							dInv = DalsaTra.dbRoutines.NewRec("OrderDetail", "CO");
							cloneRecord(dInvoice, dDetail, dInv, "", true);
							DalsaTra.dbRoutines.InsertRecord(dInv, "OrderDetail");
						}
						if (DalsaTra.globals.GetInt(iRow["itemTypeCode"].ToString()) == (Int16)DalsaTra.globals.DetailTypeCodes.tTaskDetail ||
						    DalsaTra.globals.GetInt(iRow["ItemTypeCode"].ToString()) == (Int16)DalsaTra.globals.DetailTypeCodes.tTaskAddOnDetail)
						{
							dDetail = DalsaTra.dbRoutines.getDataRow("select * from " + tDetailTable + " where oldUID = @p1", iRow["DetailUID"]);
							dInv = DalsaTra.dbRoutines.NewRec("OrderTask", "CO");
							cloneRecord(dInvoice, dDetail, dInv, "CustName", true);
							OrderTask.CalcLaborRecordTotals(dInv, false, "Ordermat");
							// look for prepaid hours before closing off the task
							CustHour.applyPrepaidHours(dInv, true, dInvoice["CustUID"].ToString(), dInvoice["BillingUID"].ToString());
							DalsaTra.dbRoutines.InsertRecord(dInv, "OrderTask");
						} else if (DalsaTra.globals.GetInt(iRow["itemTypeCode"].ToString()) == (Int16)DalsaTra.globals.DetailTypeCodes.tServiceDetail ||
						           DalsaTra.globals.GetInt(iRow["ItemTypeCode"].ToString()) == (Int16)DalsaTra.globals.DetailTypeCodes.tServiceAddOnDetail)
						{
							dDetail = DalsaTra.dbRoutines.getDataRow("select * from " + sDetailTable + " where oldUID = @p1", iRow["DetailUID"]);
							dInv = DalsaTra.dbRoutines.NewRec("OrderServices", "CO");
							cloneRecord(dInvoice, dDetail, dInv, "CustName", true);
							DalsaTra.dbRoutines.InsertRecord(dInv, "Orderservices");
						}	else if (DalsaTra.globals.GetInt(iRow["itemTypeCode"].ToString()) == (Int16)DalsaTra.globals.DetailTypeCodes.tMaterialDetail ||
						           DalsaTra.globals.GetInt(iRow["itemTypeCode"].ToString()) == (Int16)DalsaTra.globals.DetailTypeCodes.tKitMat ||
	                               DalsaTra.globals.GetInt(iRow["itemTypeCode"].ToString()) == (Int16)DalsaTra.globals.DetailTypeCodes.tMatPackage)
						{
							dMat = DalsaTra.dbRoutines.getDataByUID("OrderMat", iRow["DetailUID"].ToString());
							if (dMat != null) {
								dInv = DalsaTra.dbRoutines.NewRec("OrderMat", "PC");
								String ItemPack = dInv["UID"].ToString();
								AddMatItemToOrder(dInvoice, dMat, dInv, "OrderMat", tMatLink, DalsaTra.globals.tMatLinkStatus.tMatPInvoice, 
									DalsaTra.globals.GetDecimal(dDetail["IncludeCount"].ToString()), true, dInvoice["ZoneUID"].ToString());
								dInv = DalsaTra.dbRoutines.getDataByUID("orderMat", dInv["UID"].ToString());
                                ItemPack = dInv["OrderDetailUID"].ToString();
                                if (ItemPack != "")
                                {
                                    DataRow dLink = null;
                                    dLink = DalsaTra.dbRoutines.NewRec("OrderInvLink", "CL");
                                    dLink["INVOICEDDATE"] = DateTime.Now.Date;
                                    dLink["INVOICEUID"] = dInvoice["UID"].ToString();
                                    dLink["INVOICENUMBER"] = DalsaTra.globals.GetLongInt(dInvoice["INVOICENUMBER"].ToString());
                                    dLink["ORDERUID"] = dOrder["UID"].ToString();
                                    dLink["ORDERNUMBER"] = DalsaTra.globals.GetLongInt(dOrder["ORDERNUMBER"].ToString());
                                    dLink["INVOICEDQTY"] = DalsaTra.globals.GetDecimal(iRow["INCLUDECOUNT"].ToString());
                                    dLink["INVOICEDAMT"] = DalsaTra.globals.GetDecimal(iRow["IncludeCount"].ToString()) * DalsaTra.globals.GetDecimal(iRow["ItemPrice"].ToString());
                                    dLink["DETAILUID"] = iRow["UID"].ToString();
                                    dLink["dUID"] = ItemPack;
                                    DalsaTra.dbRoutines.InsertRecord(dLink, "OrderInvLink");
                                }
								if (DalsaTra.globals.GetBoolean(dInv["ISPACKAGE"].ToString()) &&
								    !DalsaTra.globals.GetBoolean(dInv["ISBREAKOUT"].ToString()))
								{
									Boolean mismatchedQuantity;
									Package.AddMatPackItems("OrderMat", "OrderPack",
									                        "OrderServices", "OrderTask", "OrderDetail",
									                        DalsaTra.globals.GetDecimal(dDetail["IncludeCount"].ToString()),
									                        true, false, false, ItemPack, out mismatchedQuantity,
									                        false, "", DalsaTra.globals.GetString(dOrder["ZoneUID"].ToString()), 0);
								}
								DalsaTra.dbRoutines.execQuery("Update " + idTable + "  set NewUID = " +
								                    DalsaTra.globals.QuotedStr(dInv["OrderDetailUID"].ToString()) +
								                    " where OldUID = @p1", iRow["UID"]);
								DalsaTra.dbRoutines.execQuery("Update " + idTable + "  set NewUID = " +
								                    DalsaTra.globals.QuotedStr(dInv["UID"].ToString()) +
								                    " where OldUID = @p1", dMat["UID"]);
							}
						}
					}
				}
			}
			DalsaTra.dbRoutines.ExecQuery("Update a set a.NewParentUID = b.NewUID from " +
				idTable + " a, " + idTable + " b where a.OldParentUID = b.OldUID");
			DalsaTra.dbRoutines.ExecQuery("Update a set a.ParentUID = b.UID, a.ParentRecUID = b.RecUID from orderDetail a, orderDetail b, " +
				idTable + " c where a.UID = c.NewUID and b.UID = c.NewParentUID and coalesce(len(c.NewParentUID), 0) > 0");
			DalsaTra.dbRoutines.execQuery("Update a set a.MatUID = b.NewUID from orderServices a, " +
				idTable + " b   Where a.matUID =  b.oldUID and a.OrderUID = @p1", dInvoice["UID"]);
			DalsaTra.dbRoutines.execQuery("Update a set a.MatUID = b.NewUID from orderTask  a, " +
				idTable + " b   Where a.matUID =  b.oldUID and a.OrderUID = @p1", dInvoice["UID"]);
			DalsaTra.dbRoutines.execQuery("Update a set a.PackDetail = b.NewUID from orderMat a, " +
				idTable + " b   Where a.PackDetail =  b.oldUID and a.OrderUID = @p1", dInvoice["UID"]);
			DalsaTra.dbRoutines.ExecQuery("Update a set a.PrintHide = b.PrintHide from orderdetail a, orderdetail b, " +
				idTable + " c where a.UID = c.NewUID and b.UID = c.OldUID and a.PrintHide <> b.PrintHide");
			DalsaTra.dbRoutines.ExecQuery("Update a set a.Description = b.Description from orderdetail a, orderdetail b, " +
				idTable + " c where a.UID = c.NewUID and b.UID = c.OldUID and a.Description <> b.Description");
			DalsaTra.dbRoutines.ExecQuery("Update a set a.LineNumber = b.LineNumber from orderdetail a, orderdetail b, " +
				idTable + " c where a.UID = c.NewUID and b.UID = c.OldUID and a.Description <> b.Description");
			DalsaTra.dbRoutines.execQuery("update orderdetail set UID = UID where orderUID = @p1  and " +
				"ItemTypeCode = 9",dOrder["UID"]);
		} catch (Exception ex) {
			DalsaTra.dbglobals.writeELog(methodSQL, ex.Message, ex);
			throw ex;
		}
	}

	[SqlProcedure]
	public static void CloneOrder(String mUID, out string rUID, String custUID, Boolean isService) {
		rUID = DalsaTra.globals.GetUID("CL");

		String methodSQL = "Clones.CloneOrder " + DalsaTra.globals.QuotedStr(mUID) + ", " +
			DalsaTra.globals.QuotedStr(custUID) + ", " +
			DalsaTra.globals.QuotedStr(isService.ToString());
		try {
			if (isService)
				CloneDataSets("Service", "OrderDetail", "OrderTask", "OrderServices", "OrderMat", "OrderPack", (int)DalsaTra.globals.OrderTypes.tOService, mUID, custUID, rUID);
			else
				CloneDataSets("Install", "OrderDetail", "OrderTask", "OrderServices", "OrderMat", "OrderPack", (int)DalsaTra.globals.OrderTypes.tOInstall, mUID, custUID, rUID);
		} catch (Exception ex) {
			DalsaTra.dbglobals.writeELog(methodSQL, ex.Message, ex);
			if (isService) {
				cleanClone(rUID, "OrderMat", "orderTask", "orderServices", "orderDetail", "OrderTax", "Service", (int)DalsaTra.globals.tSubModule.tsService);
			} else {
				cleanClone(rUID, "OrderMat", "orderTask", "orderServices", "orderDetail", "OrderTax", "Install", (int)DalsaTra.globals.tSubModule.tsInstall);
			}
			throw ex;
		}
	}

	[SqlProcedure]
	public static void CloneProposal(String mUID, out string rUID, String custUID) {
		rUID = DalsaTra.globals.GetUID("CL");

		String methodSQL = "Clones.CloneProposal " + DalsaTra.globals.QuotedStr(mUID) + ", " +
			DalsaTra.globals.QuotedStr(custUID);
		try {
			CloneDataSets("Proposal", "PropDetail", "PropTask", "PropServices", "PropMat", "PropPack", (int)DalsaTra.globals.OrderTypes.tOProposal,
				mUID, custUID, rUID);
		} catch (Exception ex) {
			DalsaTra.dbglobals.writeELog(methodSQL, ex.Message, ex);
			cleanClone(rUID, "PropMat", "PropTask", "PropServices", "PropDetail", "PropTax", "Proposal", (int)DalsaTra.globals.tSubModule.tsProposal);
			throw ex;
		}
	}

	[SqlProcedure]
	public static void CloneRO(String mUID, out string rUID, String custUID) {
		rUID = DalsaTra.globals.GetUID("CL");

		String methodSQL = "Clones.CloneRO " + DalsaTra.globals.QuotedStr(mUID) + ", " +
			DalsaTra.globals.QuotedStr(custUID);
		try {
			CloneDataSets("ROOrder", "RODetail", "ROTask", "ROServices", "ROMat", "ROPack", (int)DalsaTra.globals.OrderTypes.tORepair, mUID, custUID, rUID);
		} catch (Exception ex) {
			DalsaTra.dbglobals.writeELog(methodSQL, ex.Message, ex);
			cleanClone(rUID, "ROMat", "RoTask", "RoServices", "RODetail", "", "ROOrder", (int)DalsaTra.globals.tSubModule.tsRepairEstimate);
			throw ex;
		}
	}

	[SqlProcedure]
	public static void CloneRI(String mUID, out string rUID, String custUID) {
		rUID = DalsaTra.globals.GetUID("CL");

		String methodSQL = "Clones.CloneRI " + DalsaTra.globals.QuotedStr(mUID) + ", " +
			DalsaTra.globals.QuotedStr(custUID);
		try {
			CloneDataSets("Recurring", "RecurDetail", "RecurTask", "RecurServices", "RecurMat", "recurPack", (int)DalsaTra.globals.OrderTypes.tORecurring, mUID, custUID, rUID);
		} catch (Exception ex) {
			DalsaTra.dbglobals.writeELog(methodSQL, ex.Message, ex);
			cleanClone(rUID, "RecurMat", "RecurTask", "recurServices", "RecurDetail", "", "Recurring", (int)DalsaTra.globals.tSubModule.tsRecurring);
			throw ex;
		}
	}
}
