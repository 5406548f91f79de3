/*
 * Copies a master record (an order, proposal or similar) with its detail, labor, service and
 * material rows into a new record under a UID the caller chooses. CloneDataSets loads the source
 * master, refreshes its customer fields, and resets numbering, invoice and approval state by order
 * type. It then calls CloneDetails and inserts the master only after that. CloneDetails stages
 * child rows in SQL Server session temp tables through CloneOrderDetails and CloneaDetail and
 * adjusts them with bulk updates. It writes them back by batch copy when IsRO is set, otherwise
 * row by row through cloneRecord and cloneMat, with a UID map table used to repoint parent,
 * material and package links. CreateInvLink builds invoice link rows from a staged detail table.
 */
using System;
using System.Collections.Generic;
using System.Data;
	public partial class Clone
	{
		/// <summary>
		/// The caller supplies the master and child table names, the order type as an int, the
		/// source UID mUID, the customer UID and the new UID rUID. Child rows are written before
		/// the new master row is inserted.
		/// </summary>
		static public void CloneDataSets(string fMaster, string fDetail, string fTech, string fService, string fMat, string fPack, int aType, string mUID, string CustUID, string rUID)
		{
			long aNum = 0;
			int result = 0;
			globals.tNumTypes tNum;
			DataRow dMaster = null;
			DataRow dCust = null;
			DataRow dClient = null;
			DataRow dDefaults = null;
			// Records every argument so the error log identifies which call failed.
			string errLoc = "Clones.CloneDataSets " + globals.QuotedStr(fMaster) + ", " + globals.QuotedStr(fDetail) +
				", " + globals.QuotedStr(fTech) + ", " + globals.QuotedStr(fService) + ", " + globals.QuotedStr(fMat) + ", "
				+ globals.QuotedStr(fPack) + ", " + aType.ToString() + globals.QuotedStr(mUID) + ", " + globals.QuotedStr(CustUID) + ", " +
				globals.QuotedStr(rUID);
			try
			{
				dMaster = dbRoutines.getDataByUID(fMaster, mUID);
				// Defaults supplies the clearOnClone and dExportProposal settings used further
				// down.
				dDefaults = dbRoutines.GetDataRow("Select clearOnClone, dExportProposal from Defaults");
				result = 0;
				// tNum reinterprets the same integer as a globals.tNumTypes value; it only sets
				// the IsOrder and IsRO flags passed to CloneDetails, while every other branch
				// compares aType against globals.OrderTypes.
				tNum = (globals.tNumTypes)aType;
				// A missing source master ends the clone silently: nothing is inserted and no
				// error is raised.
				if (dMaster == null)
					return;

				// The row read from the source becomes the new record; giving it rUID here is what
				// makes the insert at the end write a separate row.
				dMaster["UID"] = rUID;
				dCust = dbRoutines.getDataByUID("Cust", CustUID);
				// The same CustUID is looked up in both Cust and Sales; a Cust match takes
				// priority, and the Sales row fills the master only when no Cust row exists.
				dClient = dbRoutines.getDataByUID("Sales", CustUID);
				if (dCust != null)
				{
					dbRoutines.CopyRec(dCust, dMaster, false, true);
					dMaster["TaxExempt"] = dCust["QBNonTaxed"];
					// The comparison is done in lower case, so "Proposal" or "PROPOSAL" also skips
					// the CustName copy.
					if (fMaster.ToLower() != "proposal")
						dMaster["CustName"] = dCust["Name"].ToString();
				}
				else if (dClient != null)
				{
					dbRoutines.CopyRec(dClient, dMaster, false, true);
					dMaster["TaxExempt"] = dClient["QBNonTaxed"];
					dMaster["NAME"] = dClient["COMPANY"].ToString();
					// When the Sales MAILADDPROPOSAL flag is true, its mailing address replaces
					// the address block that CopyRec brought in.
					if (globals.GetBoolean(dClient["MAILADDPROPOSAL"].ToString()))
					{
						dMaster["ADDRESS1"] = dClient["MAILADDRESS1"].ToString();
						dMaster["ADDRESS2"] = dClient["MAILADDRESS2"].ToString();
						dMaster["CITY"] = dClient["MAILCITY"].ToString();
						dMaster["ST"] = dClient["MAILST"].ToString();
						dMaster["ZIP"] = dClient["MAILZIP"].ToString();
						dMaster["PHONE"] = dClient["MAILPHONE"].ToString();

					}
				}
				// override the address block with the address block in the
				// cust record.
				if (dClient != null && dCust != null)
				{
					// Example: a Cust row and a Sales row both exist, Sales MAILADDPROPOSAL is
					// true and the Cust MAILADDRESSBLOCK is non-empty, so ADDRESS1 through PHONE
					// come from the Cust MAIL fields. If the block is empty, the address stays as
					// copied from Cust.
					if (globals.GetBoolean(dClient["MAILADDPROPOSAL"].ToString()) && !(globals.IsEmpty(dCust["MAILADDRESSBLOCK"].ToString())))
					{
						dMaster["ADDRESS1"] = dCust["MAILADDRESS1"].ToString();
						dMaster["ADDRESS2"] = dCust["MAILADDRESS2"].ToString();
						dMaster["CITY"] = dCust["MAILCITY"].ToString();
						dMaster["ST"] = dCust["MAILST"].ToString();
						dMaster["ZIP"] = dCust["MAILZIP"].ToString();
						dMaster["PHONE"] = dCust["MAILPHONE"].ToString();
					}
				}
				dMaster["CustUID"] = CustUID;
				// for return to inventory always use the same order number.
				if (aType != (int)globals.OrderTypes.tORepair)
				{
					// A tORepair clone skips this whole block and keeps the source OrderNumber and
					// DateTimeIn; tORecurring keeps the OrderNumber but still gets a new
					// DateTimeIn.
					if (aType != (int)globals.OrderTypes.tORecurring)
					{
						// Asks nextNum for the next number in this order type's own sequence.
						aNum = nextNum.getNextNum(aType);
						dMaster["OrderNumber"] = aNum;
					}
					dMaster["DateTimeIn"] = System.DateTime.Now;
					// Install and service clones start uninvoiced, open, and unlinked from any
					// proposal, PO or QuickBooks bill export.
					if (aType == (int)globals.OrderTypes.tOInstall || aType == (int)globals.OrderTypes.tOService)
					{
						dMaster["InvoiceUID"] = "";
						dMaster["InvoiceNumber"] = 0;
						dMaster["InvoicedDate"] = System.DBNull.Value;
						dMaster["Invoiced"] = false;
						dMaster["Closed"] = false;
						dMaster["ClosedBy"] = "";
						dMaster["ClosedByUID"] = "";
						dMaster["RefNum"] = "";
						dMaster["DateTimeClosed"] = System.DBNull.Value;
						dMaster["INVOICEDTOTAL"] = 0;
						dMaster["ProposalNumber"] = 0;
						dMaster["ProposalUID"] = "";
						dMaster["qbExportSubBills"] = false;
						dMaster["qbBillExported"] = false;
						dMaster["PONumber"] = "";
						// With clearOnClone set, the clone also loses who took it, its assignment,
						// service code, billing and order status, and its project link.
						if (globals.GetBoolean(dDefaults["ClearonClone"].ToString()))
						{
							dMaster["TakenBy"] = "";
							dMaster["TakenByUID"] = "";
							dMaster["ServiceCode"] = "";
							dMaster["ServiceCodeUID"] = "";
							dMaster["BillingStat"] = "";
							dMaster["BillingStatUID"] = "";
							dMaster["AssignedToUID"] = "";
							dMaster["AssignedTo"] = "";
							dMaster["OrderStatus"] = "";
							dMaster["OrderStatusUID"] = "";
							dMaster["ProjectUID"] = "";
						}

					}
					else if (aType == (int)globals.OrderTypes.tOProposal)
					{
						// Proposal clones start unconverted, unapproved and not exported, with
						// QBExport taken from the Defaults dExportProposal value when that row
						// exists.
						dMaster["Converted"] = false;
						dMaster["InvoicedTotal"] = 0;
						dMaster["InvoiceTotalRate"] = 0;
						dMaster["Approved"] = false;
						dMaster["ApprovedBy"] = "";
						dMaster["ApprovedByUID"] = "";
						dMaster["ProgressUID"] = "";
						dMaster["QBProposal"] = false;
						dMaster["ProposalID"] = "";
						dMaster["QBExported"] = false;
						if (dDefaults != null)
							dMaster["QBExport"] = dDefaults["dExportProposal"];
						dMaster["Closed"] = false;
						dMaster["ClosedBy"] = "";
						dMaster["ClosedByUID"] = "";
						dMaster["RefNum"] = "";
						dMaster["DateTimeClosed"] = System.DBNull.Value;
						dMaster["TakenBy"] = "";
						dMaster["TakenByUID"] = "";
					}
				}
				// Runs for every type, repair included: every clone leaves with an empty MaintUID
				// and ContractNumber 0.
				dMaster["MaintUID"] = "";
				dMaster["ContractNumber"] = 0;
				// IsOrder is false only for ntProposal, IsRO follows ntROOrders and IsRI follows
				// tORecurring. CloneDetails reads UID, CustUID, the name, OrderNumber and rate
				// flags from dMaster, so every change above must come before this call.
				CloneDetails(dMaster, fDetail, fTech, fService, fMat, fPack, mUID, !(tNum == globals.tNumTypes.ntProposal), tNum == globals.tNumTypes.ntROOrders, aType == (int)globals.OrderTypes.tORecurring, out result);
				if (aType == (int)globals.OrderTypes.tOProposal)
				{
					// Runs after CloneDetails has written the child rows under the new UID,
					// clearing the QuickBooks line IDs on the cloned proposal's service and
					// material lines.
					dbRoutines.execQuery("Update " + fService + " set QBLineID = '' where orderUID = @p1", dMaster["UID"]);
					dbRoutines.execQuery("Update " + fMat + " set QBLineID = '' where orderUID = @p1", dMaster["UID"]);
				}
				// Forced false for every type, including the repair and recurring clones that
				// skipped the reset block above.
				dMaster["Closed"] = false;
				dbRoutines.InsertRecord(dMaster, fMaster);
			}
			catch (Exception e)
			{
				// Logs the failure with the argument string, then passes the exception on to the
				// caller.
				dbglobals.writeELog(errLoc, e.Message, e);
				throw e;
			}
		}
		/// <summary>
		/// Fills tData, a new detail, labor or service row, from the new master aMaster and the
		/// staged source row fData, then strips equipment links. CopyRec from the master runs first
		/// and CopyRecFully from fData second, so where both set a column, the staged row's value
		/// is kept.
		/// </summary>
		static void cloneRecord(DataRow aMaster, DataRow fData, DataRow tData, string cName, bool isConversion)
		{
			string errLoc = "Clones.CloneRecord " + globals.QuotedStr(aMaster["UID"].ToString()) 
				+ ", " + globals.QuotedStr(fData["UID"].ToString()) + ", " + globals.QuotedStr(tData["UID"].ToString()) + ", " 
				+ globals.QuotedStr(cName) + ", " + globals.QuotedStr(isConversion.ToString()); 
			try
			{
				dbRoutines.CopyRec(aMaster, tData);
				dbRoutines.CopyRecFully(fData, tData);
				// don't clone SLA if doing conversion to a work order.
				if (!isConversion)
				{
					// Every call in this file passes isConversion false, so SLA values come from
					// the new master rather than from the source row.
					tData["SLACategory"] = aMaster["SLACATEGORY"];
					tData["SLACatUID"] = aMaster["SLACATUID"];
				}
				tData["CUSTEQUID"] = "";
				tData["CustEQItem"] = "";
				// cName is non-empty (nameCol) for labor and service rows and empty for detail
				// rows, so labor and service rows lose Serialnumber while detail rows lose
				// CustEQSerial.
				if (cName != "")
					tData["Serialnumber"] = "";
				else
					tData["CustEQSerial"] = "";
			}
			catch (Exception e)
			{
				dbglobals.writeELog(errLoc, e.Message, e);
				throw e;
			}
		}

		/// <summary>
		/// Builds and inserts a new material row for the new order, then may place an inventory
		/// hold on it. Unlike cloneRecord, the master is copied after the source row, so master
		/// values win where both set a column, and the insert happens here rather than in the
		/// caller.
		/// </summary>
		static void cloneMat(DataRow aMaster, DataRow fData, DataRow tData, globals.tMatLinkStatus nStatus, 
			string cName, string fMat, bool isConversion)
		{
			bool hasInventory;
			string invuid;
			string OldUID;
			string NewUID;
			string errLoc = "Clones.CloneMat " + globals.QuotedStr(aMaster["UID"].ToString())+ ", " + globals.QuotedStr(fData["UID"].ToString()) + ", " + globals.QuotedStr(tData["UID"].ToString()) + ", " + globals.QuotedStr(nStatus.ToString()) + ", " + globals.QuotedStr(cName) + ", " + globals.QuotedStr(fMat) + ", " + globals.QuotedStr(isConversion.ToString()); 
			try
			{
				dbRoutines.CopyRec(fData, tData);
				dbRoutines.CopyRec(aMaster, tData);
				if (!isConversion)
				{
					tData["SLACategory"] = aMaster["SLACATEGORY"];
					tData["SLACatUID"] = aMaster["SLACATUID"];
				}
				else
				{
					// For a conversion the source row's own SLA is kept; the only call in this
					// file passes false.
					tData["SLACategory"] = fData["SLACATEGORY"];
					tData["SLACatUID"] = fData["SLACATUID"];
				}
				OldUID = fData["UID"].ToString();
				NewUID = tData["UID"].ToString();
				// Set after both copies, so neither copy can overwrite the link to the new order.
				tData["ORDERUID"] = aMaster["UID"];
				// cName names the master column holding the billing name, CustName for orders and
				// Name for proposals, and that value goes into the row's CustName.
				if (cName != "")
					tData["CustName"] = aMaster[cName];
				tData["OrderDetailUID"] = "";
				tData["CUSTEQUID"] = "";
				tData["CustEQItem"] = "";
				tData["Serialnumber"] = "";
				// Takes only the date part, so the time is midnight.
				tData["DateIn"] = System.DateTime.Now.Date;
				dbRoutines.InsertRecord(tData, fMat);
				// CloneDetails passes tMatDummy for anything but orders, so only order clones
				// (tMatAllocate) reach ApplyHold, and packages and service items are skipped.
				// Example: a QUANTITY of "3" gives ApplyHold(3, (int)tMatAllocate, ...) for this
				// row's UID and the master's zone.
				if (nStatus != globals.tMatLinkStatus.tMatDummy)
				{
					if ((!globals.GetBoolean(tData["ISPACKAGE"].ToString()) &&
						!globals.GetBoolean(tData["SERVICEITEM"].ToString())))
						MatLink.ApplyHold(globals.GetDecimal(tData["QUANTITY"].ToString()), (int)nStatus, "", false,
							tData["UID"].ToString(), out hasInventory, out invuid, "", aMaster["ZoneUID"].ToString(), 0);
				}
			}
			catch (Exception e)
			{
				dbglobals.writeELog(errLoc, e.Message, e);
				throw e;
			}
		}
		/// <summary>
		/// fMaster is the new master, already carrying its new UID; fUID is the source order's UID.
		/// result is set to 0 once and never changed.
		/// </summary>
		static void CloneDetails(DataRow fMaster, string fDetail, string fTech, string fService, string fMat, string fPack,
			string fUID,  bool IsOrder, bool IsRO, bool IsRI, out int result)
		{
			string where;
			string CustUID;
			string BillName;
			string nameCol;
			string aNum;
			string IDName;
			bool researchAvail = false;
			bool isDone;
			globals.tMatLinkStatus nStatus;
			List<string> myList = new List<string>();
			DataSet dOrderDetail = null;
			DataRow dRec = null;
			DataRow dRecOT = null;
			DataRow dRecT = null;
			List<object> parms = new List<object>();
			string errLoc = "Clones.CloneDetails " + globals.QuotedStr(fMaster["UID"].ToString()) + ", " + globals.QuotedStr(fDetail) + ", " 
				+ globals.QuotedStr(fTech) +", " + globals.QuotedStr(fService) + ", " + globals.QuotedStr(fMat) + ", " + globals.QuotedStr(fPack) + ", " + globals.QuotedStr(fUID)
				+ ", " + globals.QuotedStr(IsOrder.ToString()) + ", " + globals.QuotedStr(IsRO.ToString()) +", " + globals.QuotedStr(IsRI.ToString()) ;
			result = 0;

			try
			{
				// Only a null result ends the clone here; the returned row itself is not read.
				dOrderDetail = dbRoutines.getDataSet("Select TOP 1 UID from " + fDetail 
					+ " where OrderUID = @p1 Order by Sequence",fUID);
				if (dOrderDetail == null)
					return;
				// more difficult, let's fill the "temp" tables and change the ids as we need to
				string oDetail = globals.GetUID("#od");
				string oTech = globals.GetUID("#ot");
				string oService = globals.GetUID("#os");
				string oMat = globals.GetUID("#om");



				// The source UID is @p1 for the WHERE clause; CloneOrderDetails adds its own
				// values after it as @p2 to @p4 and leaves them in this list, which is why it is
				// cleared right after.
				parms.Clear();
				parms.Add(fUID);
				where = "where OrderUID = @p1";

				// oDetail gets a copy of every source detail row with a fresh UID, OldUID holding
				// the original UID, and OrderUID set to the new master.
				CloneOrderDetails(fDetail, oDetail, where, fMaster["UID"].ToString(),false, parms);
				parms.Clear();

				myList.Add("Update " + oDetail);
				// Recurring clones keep the copied item dates and states. Other clones take
				// today's ItemDate: IsRO rows lose NextDate, orders restart at ready-to-invoice
				// with InvoicedCount 0, and proposals restart at ready-to-convert with
				// ConvertedCount 0.
				if (!IsRI)
				{
					parms.Add(System.DateTime.Now);
					if (IsRO)
						myList.Add("Set ItemDate = @p1 , NextDate =  null");
					else if (IsOrder)
						myList.Add("Set ItemDate = @p1, InvoicedCount = 0, InvoiceStateCode = " + ((int)globals.tInvoiceState.stReadyToInvoice).ToString() + ", InvoiceState = " + globals.QuotedStr(globals.InvoiceStateToStr((int)globals.tInvoiceState.stReadyToInvoice)));
					else
						myList.Add("Set ItemDate = @p1, ConvertedCount = 0, ConvertedStateCode = " + ((int)globals.tInvoiceState.stReadyToConvert).ToString() + ", ConvertedState = " + globals.QuotedStr(globals.InvoiceStateToStr((int)globals.tInvoiceState.stReadyToConvert)));
						dbRoutines.execQuery(globals.ListToString(myList),parms);
				}

				CustUID = fMaster["CustUID"].ToString();
				// Orders and IsRO or IsRI clones bill under the master CustName; with none of the
				// three flags set (a proposal), Name is used and researchAvail is turned on for
				// package expansion below.
				if (IsOrder || IsRO || IsRI)
				{
					BillName = fMaster["CustName"].ToString();
					nameCol = "CustName";
				}
				else
				{
					BillName = fMaster["Name"].ToString();
					nameCol = "Name";
					researchAvail = true;
				}
				// Only orders allocate inventory on material rows; every other clone passes
				// tMatDummy, which makes cloneMat skip ApplyHold.
				if (IsOrder)
					nStatus = globals.tMatLinkStatus.tMatAllocate;
				else
					nStatus = globals.tMatLinkStatus.tMatDummy;
				// IsRO and IsRI clones pass an empty order number to CloneaDetail; the others pass
				// the new OrderNumber.
				if (!IsRO && !IsRI)
					aNum = fMaster["OrderNumber"].ToString();
				else
					aNum = "";

				// Stages source labor rows in oTech; the same helper later stages service rows in
				// oService and, for IsRO, material rows in oMat.
				CloneaDetail(oTech, oDetail, fTech, fMaster["UID"].ToString(), aNum, CustUID, BillName, true, !IsOrder, false, IsRO, IsRI);
				myList.Clear();
				parms.Clear();
				// set the date in on the techs

				parms.Add(System.DateTime.Now);
				myList.Add("Update " + oTech);
				myList.Add("Set DateIn = @p1");
				// IsRI skips the whole update, so recurring labor rows keep their copied DateIn.
				// Orders other than IsRO also take IsFixed (@p2) and UseCustomRates (@p3) from the
				// master, orders and IsRO rows are unlocked, and proposals get only DateIn.
				if (!IsRI)
				{
					if (IsOrder || IsRO)
					{
						// if this is a research and data order, don't set the flags from the master
						if (!IsRO)
						{
							parms.Add(fMaster["IsFixed"]);
							myList.Add(", IsFixed = @p2");
							parms.Add(fMaster["UseCustRates"]);
							myList.Add(", UseCustomRates = @p3");
						}
						myList.Add(", IsLocked = 'false'");
					}
					dbRoutines.execQuery(globals.ListToString(myList),parms);
				}
				CloneaDetail(oService, oDetail, fService, fMaster["UID"].ToString(), aNum, CustUID, BillName, false, !IsOrder, false, IsRO,IsRI);
				myList.Clear();
				parms.Clear();
				// set the date in on the service rows.
				parms.Add(System.DateTime.Now);
				myList.Add("Update " + oService);
				myList.Add("Set DateIn = @p1");
				// Same pattern for service rows: skipped for IsRI, with IsFixed copied only for
				// orders that are not IsRO.
				if (!IsRI)
				{
					// if this is a research and data order, don't set the flags from the master
					if (IsOrder && !IsRO)
					{
						parms.Add(fMaster["IsFixed"]);
						myList.Add(", IsFixed = @p2");
					}
					dbRoutines.execQuery(globals.ListToString(myList),parms);
				}

				// IsRO clones end in this block. Material rows are staged too, their SLA values
				// follow the master, and all four temp tables are copied into the real tables. The
				// ID remapping, package expansion and holds below are skipped.
				if (IsRO)
				{
					CloneaDetail(oMat, oDetail, fMat, fMaster["UID"].ToString(), aNum, CustUID, BillName, false, false, false, true, false);
					myList.Clear();
					parms.Clear();

					// set the date in on the mat rows.
					parms.Add(System.DateTime.Now);
					myList.Add("Update " + oMat);
					myList.Add("Set DateIn = @p1");
					// An empty master SLACATUID sets both SLA columns to null rather than copying
					// empty values.
					if (!globals.IsEmpty(fMaster["SLACATUID"].ToString()))
					{
						parms.Add(fMaster["SLACATUID"]);
						parms.Add(fMaster["SLACATEGORY"]);
						myList.Add(", SLACATUID = @p2");
						myList.Add(", SLACATEGORY = @p3");
					}
					else
					{
						myList.Add(", SLACATUID = null");
						myList.Add(", SLACATEGORY = null");
					}
					dbRoutines.execQuery(globals.ListToString(myList),parms);
					// no other processing for a return order (at least no need as we are not dealing with
					// packages.
					dbRoutines.BatchDump(oDetail, fDetail);
					dbRoutines.BatchDump(oTech, fTech);
					dbRoutines.BatchDump(oService, fService);
					dbRoutines.BatchDump(oMat, fMat);
					// for the moment this is the end of the return order processing.
					return;
				}
				myList.Clear();

				// Reloads the source detail rows in sequence order with their item type and
				// DetailUID, the UID of the labor, service or material row each one points to.
				dOrderDetail = dbRoutines.getDataSet("Select UID, ItemTypeCode, DetailUID from " +
					 fDetail + " where OrderUID = @p1 Order by Sequence", fUID);


				IDName = globals.GetUID("#ID");

				// The map table holds source detail rows and source material rows, the latter with
				// empty old parent and rec values. The Old columns keep source keys; the New
				// columns are copies that the next statement blanks.
				dbRoutines.execQuery("Select RecUID as OldRecUID, UID as OldUID, ParentUID as OldParentUID, UID as NewUID, parentUID as newParentUID, RecUID  as newRecUID into " +  IDName + " from " + fDetail + "  where OrderUID = @p1 union Select '' as OldRecUID, UID as OldUID, '' as OldParentUID, UID as NewUID,  '' as newParentUID, RecUID  as newRecUID  from " + fMat + " where OrderUID = @p1", fUID);
				dbRoutines.ExecQuery("Update " + IDName + " set NewUID = '', NewParentUID ='', newRecUID = 0");
				// Detail rows get their new UID from the staging table by OldUID; material entries
				// stay blank until their clone is inserted in the loop.
				dbRoutines.ExecQuery("Update a set a.NewUID = b.UID from " + IDName + " a, " + oDetail +" b where a.OldUID = b.OldUID");
				if (dOrderDetail != null)
				{
					foreach (DataRow dOR in dOrderDetail.Tables["Table"].Rows)
					{
						// Source detail rows with no staged copy are skipped entirely.
						dRecOT = dbRoutines.getDataRow("Select * from " + oDetail + " where oldUID = @p1", dOR["UID"]);
						if (dRecOT != null)
						{
							// create the master detail record
							if (globals.GetInt(dOR["itemTypeCode"].ToString()) != (int)globals.tItemType.itMatItem && globals.GetInt(dOR["itemTypeCode"].ToString()) != (int)globals.tItemType.itCustEQItem && globals.GetInt(dOR["itemTypeCode"].ToString()) != (int)globals.tItemType.itSubEQItem)
							{
								// Every item type except material, customer equipment and
								// sub-equipment gets a new detail row from its staged copy; those
								// three get no detail row from this step.
								dRec = dbRoutines.NewRec(fDetail, "CO");
								cloneRecord(fMaster, dRecOT, dRec, "", false);
								dbRoutines.InsertRecord(dRec, fDetail);
							}

							// create specific items.
							if (globals.GetInt(dOR["itemTypeCode"].ToString()) == (int)globals.tItemType.itTaskItem ||
								globals.GetInt(dOR["ItemTypeCode"].ToString()) == (int)globals.tItemType.itMarkupLabor)
							{
								// Task and markup labor lines come from the staged oTech row
								// matched by DetailUID; totals are recalculated and prepaid hours
								// applied before the insert.
								dRecT = dbRoutines.getDataRow("select * from " + oTech + " where oldUID = @p1", dOR["DetailUID"]);
								dRec = dbRoutines.NewRec(fTech, "CO");
								cloneRecord(fMaster, dRecT, dRec, nameCol, false);
								OrderTask.CalcLaborRecordTotals(dRec, false, fMat);
								CustHour.applyPrepaidHours(dRec, true, fMaster["CustUID"].ToString(), fMaster["BillingUID"].ToString());
								dbRoutines.InsertRecord(dRec, fTech);
							}
							else
							if (globals.GetInt(dOR["itemTypeCode"].ToString()) == (int)globals.tItemType.itSvcItem ||
								globals.GetInt(dOR["ItemTypeCode"].ToString()) == (int)globals.tItemType.itMarkupSvcItem)
							{
								dRecOT = dbRoutines.getDataRow("select * from " + oService + " where oldUID = @p1", dOR["DetailUID"]);
								dRec = dbRoutines.NewRec(fService, "CO");
								cloneRecord(fMaster, dRecOT, dRec, nameCol, false);
								dbRoutines.InsertRecord(dRec, fService);
							}
							else
							if (globals.GetInt(dOR["itemTypeCode"].ToString()) == (int)globals.tItemType.itMatItem ||
								globals.GetInt(dOR["itemTypeCode"].ToString()) == (int)globals.tItemType.itCustEQItem ||
								globals.GetInt(dOR["itemTypeCode"].ToString()) == (int)globals.tItemType.itSubEQItem)
							{
								// Material lines are read from the real fMat table, since oMat is
								// filled only for IsRO clones.
								dRecOT = dbRoutines.getDataByUID(fMat, dOR["DetailUID"].ToString());
								dRec = dbRoutines.NewRec(fMat, "CO");
								cloneMat(fMaster, dRecOT, dRec, nStatus, nameCol, fMat, false);
								// now we want to get the ID as the order detail UID...
								// we need this for packages that are not broken out
								dRecT = dbRoutines.getDataByUID(fMat,  dRec["UID"].ToString());

								// if we have a package that isn't broken out
								// we need to clone each of the matpack records
								if (globals.GetBoolean(dRec["ISPACKAGE"].ToString()) &&
									!globals.GetBoolean(dRec["ISBREAKOUT"].ToString()))
								{
									// Packages that are not broken out get their component items
									// added for the new row's quantity; proposals pass
									// researchAvail true.
									Package.AddMatPackItems(fMat, fPack, fService, fTech, fDetail, globals.GetDecimal(dRec["Quantity"].ToString()), true, researchAvail, false, dRec["UID"].ToString(), out isDone,
										false, "", globals.GetString(fMaster["ZoneUID"].ToString()), 0);
								}
								// Fills two map entries: the source detail row maps to the
								// OrderDetailUID of the re-read new material row, and the source
								// material row maps to the new material UID. The updates after the
								// loop rely on both.
								dbRoutines.execQuery("Update " + IDName + "  set NewUID = @p2 where OldUID = @p1", new List<object> { dOR["UID"], dRecT["OrderDetailUID"].ToString() });
								dbRoutines.execQuery("Update " + IDName + "  set NewUID = @p2 where OldUID = @p1", new List<object> { dRecOT["UID"], dRecT["UID"].ToString() });
							}
						}
					}
				}

				// update the parent Sequences
				dbRoutines.ExecQuery("Update a set a.NewParentUID = b.NewUID from " + IDName + " a, " + IDName + " b where a.OldParentUID = b.OldUID");
				// The preceding statement finds each entry's NewParentUID by matching its
				// OldParentUID to an OldUID; this one sets ParentUID and ParentRecUID on new
				// detail rows that found a parent. Example: child C under P maps to C' and P', so
				// C' gets ParentUID P' and P''s RecUID.
				dbRoutines.ExecQuery("Update a set a.ParentUID = b.UID, a.ParentRecUID = b.RecUID from " + fDetail + " a, " + fDetail + " b, " + IDName + " c where a.UID = c.NewUID and b.UID = c.NewParentUID and coalesce(len(c.NewParentUID), 0) > 0");
				// Service and labor rows of the new order that still point at source material UIDs
				// are repointed to the clones; PackDetail on material rows is repointed the same
				// way.
				dbRoutines.execQuery("Update a set a.MatUID = b.NewUID from " + fService + " a, " + IDName + "  b   Where a.matUID =  b.oldUID and a.OrderUID = @p1", fMaster["UID"]);
				dbRoutines.execQuery("Update a set a.MatUID = b.NewUID from " + fTech + "  a, " + IDName + " b   Where a.matUID =  b.oldUID and a.OrderUID = @p1", fMaster["UID"]);
				dbRoutines.execQuery("Update a set a.PackDetail = b.NewUID from " + fMat + " a, " + IDName + " b   Where a.PackDetail =  b.oldUID and a.OrderUID = @p1", fMaster["UID"]);
				// PrintHide and Sequence are copied from each source detail row to its mapped new
				// row wherever they differ.
				dbRoutines.ExecQuery("Update a set a.PrintHide = b.PrintHide from " + fDetail + " a, " + fDetail + " b, " + IDName + " c where a.UID = c.NewUID and b.UID = c.OldUID and a.PrintHide <> b.PrintHide");
				dbRoutines.ExecQuery("Update a set a.Sequence = b.Sequence from " + fDetail + " a, " + fDetail + " b, " + IDName + " c where a.UID = c.NewUID and b.UID = c.OldUID and a.Sequence <> b.Sequence");
				// finally update all the order details. at the end of the stored procedures.
				dbRoutines.execQuery("update " + fDetail + " set UID = UID where orderUID = @p1 and ItemTypeCode = 9", fMaster["UID"]);
			}
			catch (Exception e)
			{
				dbglobals.writeELog(errLoc, e.Message, e);
				throw e;
			}
		}
		/// <summary>
		/// Creates tempName by SELECT INTO from fromName, filtered by where and ordered by
		/// Sequence, keeping each source UID in OldUID. It then gives every staged row a new UID
		/// from dbo.GetUID('CD'), the new OrderUID, edit stamps and the current ItemDate.
		/// </summary>
		static void CloneOrderDetails(string fromName, string tempName, string where, string OrderUID, bool doCalc, List<object> parms)
		{
			int parmsBase;

			List<string> myList = new List<string>();
			string errLoc;
			int i;

			errLoc = "Clones.CloneOrderDetails " + globals.QuotedStr(fromName) + ", " + globals.QuotedStr(tempName) + ", " 
				+globals.QuotedStr(where) + ", " + globals.QuotedStr(OrderUID) + ", " + globals.QuotedStr(doCalc.ToString());
			// Adds each caller parameter to the log string, with null shown explicitly.
			if (parms != null)
			{
				for (i = 0; i <= parms.Count - 1; i++)
				{
					if (parms[i] == null)
						errLoc += " @p" + (i + 1).ToString() + " = null";
					else
						errLoc += " @p" + (i + 1).ToString() + " = " + globals.QuotedStr(parms[i].ToString());
				}
			}
			try
			{
				// Caller parameters keep their positions and the method's three values follow
				// them. Example: one caller parameter gives parmsBase 1, so OrderUID = @p2,
				// EditDateTime and ItemDate = @p3, and EditModule = @p4; a null list starts at
				// @p1.
				if (parms == null)
				{
					parmsBase = 0;
					parms = new List<object>();
				}
				else
					parmsBase = parms.Count;
				parms.Add(OrderUID);
				parms.Add(System.DateTime.Now);
				parms.Add(globals.QuotedStr("Clone Detail : " + globals.GetLibVersion()));
				myList.Add("Select *, UID as OldUID");
				myList.Add("Into " + tempName);
				myList.Add("From " + fromName);
				// An empty where copies every row of fromName.
				if (where != "")
					myList.Add(where);
				myList.Add("Order by Sequence");
				myList.Add(";");
				myList.Add("Update " + tempName );
				myList.Add("Set UID = dbo.GetUID('CD')");
				myList.Add(", OrderUID = @p" + (parmsBase + 1).ToString());
				// doCalc, false in this file, would also set TotalPrice from IncTotal.
				if (doCalc)
					myList.Add(", TotalPrice = IncTotal");
				myList.Add(", EditDateTime = @p" + (parmsBase + 2).ToString());
				myList.Add(", EditCount = 0");
				myList.Add(", EditModule = @p" + (parmsBase + 3).ToString());

				myList.Add(", ItemDate = @p" + (parmsBase + 2).ToString());

				dbRoutines.execQuery(globals.ListToString(myList), parms);
			}
			catch (Exception e)
			{
				dbglobals.writeELog(errLoc, e.Message, e);
				throw e;
			}
		}


		/// <summary>
		/// Builds one link row per row of fromODetail, joined with fromDetail when given, recording
		/// invoice and order identity, the included quantity and total, and the staged row's OldUID
		/// as DetailUID. With first true, SELECT INTO creates iLinkName; otherwise the rows are
		/// appended with INSERT INTO ... SELECT to an iLinkName that must already exist.
		/// </summary>
		static void CreateInvLink(string iLinkName, string fromODetail, string fromDetail,
			string where, bool first, DataRow dOrder, DataRow dInvoice)
		{
			List<string> myList = new List<string>();
			List<object> objList = new List<object>();
			DataRow dRec = null;
		
			string errLoc = "Clones.CreateInvLink " + globals.QuotedStr(iLinkName) + ", " + globals.QuotedStr(fromODetail) + ", " + globals.QuotedStr(fromDetail) + ", " +
				globals.QuotedStr(where) + ", " + globals.QuotedStr(first.ToString()) + ", " + globals.QuotedStr(dOrder["UID"].ToString()) + ", " + globals.QuotedStr(dInvoice["UID"].ToString());
			try
			{
				dRec = dbRoutines.GetDataRow("Select LocationID from Defaults");

				// The position in objList sets the @p number: @p1 date (InvoicedDate and
				// EditDateTime), @p2 invoice UID, @p3 invoice number, @p4 order number, @p5 order
				// UID, @p6 Defaults LocationID, @p7 edit module.
				objList.Add(System.DateTime.Now);
				objList.Add(dInvoice["UID"]);
				objList.Add(dInvoice["InvoiceNumber"]);
				objList.Add(dOrder["OrderNumber"]);
				objList.Add(dOrder["UID"]);
				objList.Add(dRec["LocationID"]);
				objList.Add("Clone Detail: " + globals.GetLibVersion());

				if (!first)
					myList.Add("Insert into " + iLinkName);
				myList.Add("Select dbo.GetUID('CD') as UID,");
				myList.Add("@p1  as InvoicedDate, ");
				myList.Add("@p2 as InvoiceUID,");
				myList.Add("@p3 as InvoiceNumber,");
				myList.Add("@p4 as OrderNumber,");
				myList.Add("@p5 as OrderUID,");
				// Without fromDetail, dUID is the staged row's own UID. With it, dUID comes from
				// the joined table, and where must supply the join condition, since a comma join
				// without one pairs every row of a with every row of b.
				if (fromDetail == "")
					myList.Add("a.IncludeCount as InvoicedQty, a.IncTotal as InvoicedAmt, a.OldUID as DetailUID, a.UID as dUID,");
				else
					myList.Add("a.IncludeCount as InvoicedQty, a.IncTotal as InvoicedAmt, a.OldUID as DetailUID, b.UID as dUID,");
				myList.Add("@p1 as EditDateTime, ");
				myList.Add(" 0 as EditCount, ");
				myList.Add("@p6 as LocationID,");
				myList.Add("@p7 as EditModule");
				if (first)
					myList.Add("into " + iLinkName);
				myList.Add("from " + fromODetail + " a");
				if (fromDetail != "")
					myList.Add(", " + fromDetail + " b");
				if (where != "")
					myList.Add(where);
				dbRoutines.execQuery(globals.ListToString(myList), objList);
			}
			catch (Exception e)
			{
				dbglobals.writeELog(errLoc, e.Message, e);
				throw e;
			}
		}
	}
