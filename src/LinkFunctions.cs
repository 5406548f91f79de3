/*
 * Keeps customer-equipment link rows (CustEquip) and the stock rows they draw on (MatDetail,
 * InvenDetail) in step when a link's status, quantity or location changes, and writes CustEQTrans
 * history rows for those changes. ReverseLink gives back stock the old status held. DoTheTransfer
 * moves a link's stock to a new location. DoLinkHold and DoAllocate try to reserve or allocate
 * stock and otherwise fall back to a just-in-time (JIT) state, and DoApplyStatus settles the final
 * status code and the link fields that go with it. DoApplyStatus takes DidReverse, DidHold,
 * DidTransfer and DidAllocate flags, matching the booleans the other four steps return, and the
 * link rows passed between them are edited in place. Each method builds a text trace of its
 * arguments, logs it with any exception and rethrows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

public class LinkFunctions
{
    #region Transactions
    /// <summary>
    /// Writes a CustEQTrans history row for a link. With no old row it logs the change passed in.
    /// With an old row it writes a row only when dbglobals.CompDif returns false, and logs the
    /// quantity difference.
    /// </summary>
    public static void AddTrans(DataRow dLink, DataRow dOldLink, decimal aChange, globals.tInvAction iAction) {
        // sProc is the trace text for the error log; each row that is present adds its quoted UID,
        // and a null row is simply left out of the text.
        string sProc = "LinkFunctions.AddTrans ";
        if (dLink != null) sProc = sProc + globals.QuotedStr(dLink["UID"].ToString()) + ", ";
        if (dOldLink != null) sProc = sProc + globals.QuotedStr(dOldLink["UID"].ToString()) + ", ";
        sProc = sProc + aChange.ToString() + ", " + ((int)iAction).ToString();
        DataRow dTrans = null;
        decimal aQty = aChange;

        try {
            // There are two modes. With an old row, the history row is derived from the difference
            // between the two rows. With no old row, the caller's aChange and iAction are logged
            // as given.
            if (dOldLink != null) {
                // check for changes between the old and the new links.
                // get the differences, and if there are differrences then create a record
                // set up the values.
                if (!dbglobals.CompDif(dLink, dOldLink)) {
                    dTrans = dbRoutines.NewRec("CustEQTrans", "IT");
                    dTrans["TRANSDATE"] = System.DateTime.Now;
                    dTrans["EDITCOUNT"] = 0;
                    // CopyRec runs before the specific fields are set, so the values assigned
                    // after it replace any same-named columns copied from the link.
                    dbRoutines.CopyRec(dLink, dTrans);
                    dTrans["CustEQUID"] = globals.GetString(dLink["UID"].ToString());
                    int iOld = globals.GetInt(dOldLink["LinkStatusCode"].ToString());
                    int iNew = globals.GetInt(dLink["LinkStatusCode"].ToString());
                    // An unchanged status code with a changed InvoicedQty counts as invoicing.
                    // Otherwise, leaving the invoiced status counts as a reversed invoice, and
                    // every other case keeps the action the caller passed.
                    if (iOld == iNew && globals.GetDecimal(dLink["InvoicedQty"].ToString()) != globals.GetDecimal(dOldLink["InvoicedQty"].ToString())) {
                        dTrans["TransString"] = "Invoiced";
                        iAction = globals.tInvAction.iCustEQInvoiced;
                    }
                    else {
                        if (iOld == (int)globals.tMatLinkStatus.tMatInvoiced) {
                            dTrans["TransString"] = "Invoiced";
                            iAction = globals.tInvAction.iReverseInvoice;
                        }
                        else {
                            if (iNew == (int)globals.tMatLinkStatus.tMatInvoiced) dTrans["TransString"] = "Invoiced";
                        }
                    }
                    dTrans["TransProc"] = "Update Link Status";
                    // TransQty is the new Quantity minus the old one, not aChange. For example,
                    // old 5 and new 7 log 2, while new 3 logs -2.
                    dTrans["TransQty"] = (globals.GetDecimal(dLink["Quantity"].ToString()) - globals.GetDecimal(dOldLink["Quantity"].ToString()));
                    dTrans["TransType"] = (int)iAction;
                    // TransString ends as the text for the final iAction, so the branches above
                    // take effect through the action they pick.
                    dTrans["TransString"] = globals.TransTypeToStr((int)iAction);

                    dTrans["TransStatus"] = dLink["LinkStatus"].ToString();
                    // When the isEquipment flag turns off or on, TransProc is replaced with a list
                    // removal or addition label. When the flag is unchanged, the status label
                    // stays.
                    if (!globals.GetBoolean(dLink["isEquipment"].ToString()) && globals.GetBoolean(dOldLink["IsEquipment"].ToString())) dTrans["TransProc"] = "Removed from EQ List";
                    if (globals.GetBoolean(dLink["isEquipment"].ToString()) && !globals.GetBoolean(dOldLink["IsEquipment"].ToString())) dTrans["TransProc"] = "Added to EQ List";
                    dbRoutines.InsertRecord(dTrans, "CustEQTrans");
                }
            }
            else {
                dTrans = dbRoutines.NewRec("CustEQTrans", "IT");
                dTrans["TRANSDATE"] = System.DateTime.Now;
                dTrans["EDITCOUNT"] = 0;
                dbRoutines.CopyRec(dLink, dTrans);
                dTrans["CustEQUID"] = globals.GetString(dLink["UID"].ToString());
                int iNew = globals.GetInt(dLink["LinkStatusCode"].ToString());
                dTrans["TransProc"] = "Update Link Status";
                // Without an old row the quantity is the caller's aChange, so ReverseLink's
                // negated quantity arrives here as a negative TransQty.
                dTrans["TransQty"] = aChange;
                dTrans["TransType"] = (int)iAction;
                dTrans["TransString"] = globals.TransTypeToStr((int)iAction);
                dTrans["TransStatus"] = dLink["LinkStatus"].ToString();
                dbRoutines.InsertRecord(dTrans, "CustEQTrans");
            }

        }
        catch (Exception ex) {
            // The trace is logged first and the exception is then rethrown, so the caller still
            // sees the failure.
            dbglobals.writeELog(sProc, ex.Message, ex);
            throw ex;
        }
    }
    #endregion

    #region Reverse Links
    /// <summary>
    /// Undoes the stock effect of a link's old status before a new one is applied, returning true
    /// only when a reversal was recorded. dNew supplies the new status and is changed in place in
    /// the ordered-JIT and on-RMA cases. dMatDetail and dODetail are the rows credited with the
    /// returned quantity; dInventory only appears in the trace.
    /// </summary>
    public static bool ReverseLink(DataRow dOld, DataRow dNew, DataRow dInventory, DataRow dMatDetail, DataRow dODetail) {
        string sProc = "LinkFunctions.ReverseLink ";
        if (dOld != null) sProc = sProc + globals.QuotedStr(dOld["UID"].ToString()) + ", ";
        if (dNew != null) sProc = sProc + globals.QuotedStr(dNew["UID"].ToString()) + ", ";
        if (dInventory != null) sProc = sProc + globals.QuotedStr(dInventory["UID"].ToString()) + ", ";
        if (dMatDetail != null) sProc = sProc + globals.QuotedStr(dMatDetail["UID"].ToString()) + ", ";
        if (dODetail != null) sProc = sProc + globals.QuotedStr(dODetail["UID"].ToString()) + ", ";
        try {
            globals.tInvAction eTransaction = globals.tInvAction.iModifySale;
            // sMatDUID starts as the old link's detail UID and changes only when the RMA block
            // below creates a fresh MatDetail. The Delivered case compares against it.
            string sMatDUID = dOld["MatDetailUID"].ToString();
            // dChange starts as the new quantity only to test the RMA condition; each case below
            // replaces it.
            decimal dChange = globals.GetDecimal(dNew["Quantity"].ToString());
            globals.tMatLinkStatus eOldStatus = globals.GetLinkStatus(dOld);
            globals.tMatLinkStatus eNewStatus = globals.GetLinkStatus(dNew);

            // bReversed decides both the return value and whether a history row is written at the
            // end.
            bool bReversed = false;

            // This applies when no MatDetail was passed, the new quantity is positive and the old
            // status was on-RMA or delivered. A stock row is then built with zero available from
            // the new link's item, location, vendor, serial, zone, cost and retail, and loaded so
            // the cases below can credit it.
            if (dMatDetail == null && dChange > 0 && (eOldStatus == globals.tMatLinkStatus.tMatOnRMA || eOldStatus == globals.tMatLinkStatus.tMatDelivered)) {
                // we just voided an outbound RMA, and we need to create a Mat Detail record from scratch
                Inventory.CreateMatDetail(dNew["ITEMUID"].ToString(), "", "", "", dNew["LOCATIONUID"].ToString(), dNew["VENDORUID"].ToString(), "", "", "", dNew["SERIALNUMBER"].ToString(), "", "", "", 0, globals.GetDecimal(dNew["ITEMCOST"].ToString()), globals.GetDecimal(dNew["ITEMRETAIL"].ToString()), "", false, "", out sMatDUID, dNew["ZoneUID"].ToString(), "", "");
                dMatDetail =  dbRoutines.getDataByUID("MatDetail", sMatDUID);
            }
            switch (eOldStatus) {
                case globals.tMatLinkStatus.tMatOnHold:
                    // Example: an old on-hold link with Quantity 3 and a MatDetail AVAILABLE of 10
                    // leaves the detail at 13. A passed InvenDetail's Available also rises by 3,
                    // and the history row is logged with -3 and iReverseHold.
                    if (doTheReverse(dOld, dNew)) {
                        dChange = globals.GetDecimal(dOld["QUANTITY"].ToString());
                        if (dChange > 0 && dMatDetail != null) {
                            dMatDetail["AVAILABLE"] = globals.GetDecimal(dMatDetail["AVAILABLE"].ToString()) + dChange;
                            dbRoutines.UpdateTable(dMatDetail, "MatDetail", "Available");
                            if (dODetail != null) {
                                dODetail["Available"] = globals.GetDecimal(dODetail["Available"].ToString()) + dChange;
                                dbRoutines.UpdateTable(dODetail, "InvenDetail", "Available");
                            }
                        }
                        eTransaction = globals.tInvAction.iReverseHold;
                        bReversed = true;
                    }
                    break;
                // An ordered-JIT link moves its PO count back into JitCount on dNew and clears
                // POCount. No stock moves and bReversed stays false, so no history row is written.
                case globals.tMatLinkStatus.tMatHasOrderedJit:
                    dChange = globals.GetDecimal(dNew["POCount"].ToString());
                    dNew["JitCount"] = dChange;
                    dNew["POCount"] = 0;
                    eTransaction = globals.tInvAction.iPOReceive;
                    break;
                case globals.tMatLinkStatus.tMatDelivered:
                    if (doTheReverse(dOld, dNew)) {
                        // reverse the removal of the item from the matdetail record
                        dChange = globals.GetDecimal(dOld["QUANTITY"].ToString());
                        // Unlike Invoiced and Sold, Delivered sets bReversed only when a quantity
                        // was actually credited to a detail row.
                        if (dChange > 0 && dMatDetail != null) {
                            // the link's matdetailUID can point to a different record,
                            // so restore the one used for the reverse
                            if (dOld["MatDetailUID"].ToString() != sMatDUID) {
                                dOld["MATDETAILUID"] = sMatDUID;
                            }
                            dMatDetail["AVAILABLE"] = globals.GetDecimal(dMatDetail["AVAILABLE"].ToString()) + dChange;
                            dbRoutines.UpdateTable(dMatDetail, "MatDetail", "Available");
                            if (dODetail != null) {
                                dODetail["Available"] = globals.GetDecimal(dODetail["Available"].ToString()) + dChange;
                                dbRoutines.UpdateTable(dODetail, "InvenDetail", "Available");
                            }
                            bReversed = true;
                        }
                    }
                    eTransaction = globals.tInvAction.iReverseDeliver;
                    break;
                case globals.tMatLinkStatus.tMatInvoiced:
                    // InvoicedQty is the change only when no reversal happens; a reversal swaps in
                    // the full Quantity.
                    dChange = globals.GetDecimal(dOld["InvoicedQty"].ToString());
                    if (doTheReverse(dOld, dNew)) {
                        // reverse the removal of the item from the matdetail record
                        dChange = globals.GetDecimal(dOld["QUANTITY"].ToString());
                        if (dChange > 0 && dMatDetail != null) {
                            dMatDetail["AVAILABLE"] = globals.GetDecimal(dMatDetail["AVAILABLE"].ToString()) + dChange;
                            dbRoutines.UpdateTable(dMatDetail, "MatDetail", "Available");
                            if (dODetail != null) {
                                dODetail["Available"] = globals.GetDecimal(dODetail["Available"].ToString()) + dChange;
                                dbRoutines.UpdateTable(dODetail, "InvenDetail", "Available");
                            }
                        }
                        // Here bReversed is set whenever doTheReverse agrees, even when nothing
                        // was credited because the quantity was not positive or no detail row
                        // exists. A history row is then still written with that negated quantity.
                        bReversed = true;
                    }
                    eTransaction = globals.tInvAction.iReverseSale;
                    break;
                case globals.tMatLinkStatus.tMatSold:
                    if (doTheReverse(dOld, dNew)) {
                        // reverse the removal of the item from the matdetail record
                        dChange = globals.GetDecimal(dOld["QUANTITY"].ToString());
                        if (dChange > 0 && dMatDetail != null) {
                            dMatDetail["AVAILABLE"] = globals.GetDecimal(dMatDetail["AVAILABLE"].ToString()) + dChange;
                            dbRoutines.UpdateTable(dMatDetail, "MatDetail", "Available");
                            if (dODetail != null) {
                                dODetail["Available"] = globals.GetDecimal(dODetail["Available"].ToString()) + dChange;
                                dbRoutines.UpdateTable(dODetail, "InvenDetail", "Available");
                            }
                        }
                        bReversed = true;
                    }
                    eTransaction = globals.tInvAction.iReverseSale;
                    break;
                // Undoing an outbound RMA detaches dNew from its RMA item, RMA invoice and stock
                // row when the old quantity was positive. This case never sets bReversed.
                case globals.tMatLinkStatus.tMatOnRMA:
                    dChange = globals.GetDecimal(dOld["QUANTITY"].ToString());
                    if (dChange > 0) {
                        dNew["OutForRMA"] = false;
                        dNew["MatDetailUID"] = "";
                        dNew["RMAItemUID"] = "";
                        dNew["RMAInvoiceUID"] = "";
                    }
                    eTransaction = globals.tInvAction.iReverseRMAOut;
                    break;
                // JIT and allocated links credit no MatDetail here; only the change and action are
                // chosen.
                case globals.tMatLinkStatus.tMatHasJit:
                    dChange = globals.GetDecimal(dOld["JitCount"].ToString());
                    eTransaction = globals.tInvAction.iCancelJit;
                    break;
                case globals.tMatLinkStatus.tMatAllocate:
                    dChange = globals.GetDecimal(dOld["Quantity"].ToString());
                    eTransaction = globals.tInvAction.iUnallocate;
                    break;
                // Any other old status maps through MatStatusToAction with the negated old
                // quantity.
                default:
                    dChange = globals.GetDecimal(dOld["QUANTITY"].ToString());
                    eTransaction = MatLink.MatStatusToAction(eOldStatus, dChange * -1);
                    break;
            }
            // Only a reversal writes history. It is logged against the old row alone with the
            // negated change, so AddTrans takes its no-old-row path.
            if (bReversed) AddTrans(dOld, null, dChange * -1, eTransaction);
            return bReversed;
        }
        catch (Exception ex) {
            dbglobals.writeELog(sProc, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Decides whether the stock the old status took must be given back. It looks at the pair of
    /// old and new statuses plus any quantity or MatDetailUID change; statuses not handled below
    /// never reverse.
    /// </summary>
    private static bool doTheReverse(DataRow dOld, DataRow dNew) {
        string sProc = "LinkFunctions.DoTheReverse ";
        if (dOld != null) sProc = sProc + globals.QuotedStr(dOld["UID"].ToString()) + ", ";
        if (dNew != null) sProc = sProc + globals.QuotedStr(dNew["UID"].ToString()) + ", ";
        try {
            globals.tMatLinkStatus eOld = globals.GetLinkStatus(dOld);
            globals.tMatLinkStatus eNew = globals.GetLinkStatus(dNew);

            bool bReverse = false;

            switch (eOld) {
                case globals.tMatLinkStatus.tMatOnHold:
                case globals.tMatLinkStatus.tMatSold:
                    // For on hold or sold, a reversal happens when the quantity changed under the
                    // same status or the link now points to a different MatDetail; otherwise only
                    // a move to allocate, JIT or returned reverses. Example: sold 5 to sold 3
                    // reverses, but sold to delivered on the same detail does not.
                    if ((eOld == eNew && globals.GetDecimal(dOld["Quantity"].ToString()) != globals.GetDecimal(dNew["Quantity"].ToString()))
                        || (dOld["MatDetailUID"].ToString() != dNew["MatDetailUID"].ToString()))
                        bReverse = true;
                    else {
                        switch (eNew) {
                            case globals.tMatLinkStatus.tMatAllocate:
                            case globals.tMatLinkStatus.tMatHasJit:
                            case globals.tMatLinkStatus.tMatReturned:
                                bReverse = true;
                                break;
                        }
                    }
                    break;
                // Delivered reverses on a move to allocate, JIT, returned, sold or on hold. For
                // any other new status, including staying delivered, it reverses only when the
                // quantity or the detail row changed.
                case globals.tMatLinkStatus.tMatDelivered:
                    switch (eNew) {
                        case globals.tMatLinkStatus.tMatAllocate:
                        case globals.tMatLinkStatus.tMatHasJit:
                        case globals.tMatLinkStatus.tMatReturned:
                        case globals.tMatLinkStatus.tMatSold:
                        case globals.tMatLinkStatus.tMatOnHold:
                            bReverse = true;
                            break;
                        default:
                            if (globals.GetDecimal(dOld["Quantity"].ToString()) != globals.GetDecimal(dNew["Quantity"].ToString())
                            || dOld["MatDetailUID"].ToString() != dNew["MatDetailUID"].ToString())
                                bReverse = true;
                            break;
                    }
                    break;
                // Invoiced reverses only on those same status moves; a quantity or detail change
                // alone does not reverse it.
                case globals.tMatLinkStatus.tMatInvoiced:
                    switch (eNew) {
                        case globals.tMatLinkStatus.tMatAllocate:
                        case globals.tMatLinkStatus.tMatHasJit:
                        case globals.tMatLinkStatus.tMatReturned:
                        case globals.tMatLinkStatus.tMatSold:
                        case globals.tMatLinkStatus.tMatOnHold:
                            bReverse = true;
                            break;
                    }
                    break;
            }
            // Whatever the switch decided, a new link with an empty MatDetailUID never reverses.
            if (globals.IsEmpty(dNew["MatDetailUID"].ToString())) bReverse = false;
            return bReverse;
        }
        catch (Exception ex) {
            dbglobals.writeELog(sProc, ex.Message, ex);
            throw ex;
        }
    }
    #endregion

    #region Transfer Links
    /// <summary>
    /// Only sold, on-hold and delivered statuses can transfer. Returns true when a location change
    /// moved the link's stock and the link's MatDetailUID and InvenDUID were saved.
    /// </summary>
    public static bool DoTheTransfer(DataRow dOld, DataRow dNew,
        bool wasReversed, globals.tMatLinkStatus xStatus, DataRow dMatDetail) {
        string sMatDUID = "";
        string sMatDUID2;
        string sInvenDUID2 = "";
        bool OnHold = true;

        string sProc = "LinkFunctions.DoTheTransfer ";
        if (dOld != null) sProc = sProc + globals.QuotedStr(dOld["UID"].ToString()) + ", ";
        if (dNew != null) sProc = sProc + globals.QuotedStr(dNew["UID"].ToString()) + ", ";
        sProc = sProc + globals.QuotedStr(wasReversed.ToString()) + ", " + ((int)xStatus).ToString();
        if (dMatDetail != null) sProc = sProc + ", " + globals.QuotedStr(dMatDetail["UID"].ToString());
        bool result;

        try {
            result = false;
            // Any other xStatus returns false before any row is read or written.
            if (xStatus != globals.tMatLinkStatus.tMatSold && xStatus != globals.tMatLinkStatus.tMatOnHold
                && xStatus != globals.tMatLinkStatus.tMatDelivered) return false;

            // get the new matDetail record
            sMatDUID2 = dNew["MatDetailUID"].ToString();

            // is this a transfer
            if (dMatDetail != null && dNew["LocationUID"].ToString() != dMatDetail["LocationUID"].ToString()
                && !globals.IsEmpty(dNew["LocationUID"].ToString())) {
                // A transfer needs a detail row, a non-empty new location and a mismatch between
                // that location and the detail row's. OnHold is set true above, so the reserved
                // path is taken; the last flag selects the delivery path in TransferReserved.
                if (OnHold) sInvenDUID2 = TransferReserved(dOld, dNew, true, xStatus == globals.tMatLinkStatus.tMatDelivered);
                else sInvenDUID2 = TransferReserved(dOld, dNew, false, xStatus == globals.tMatLinkStatus.tMatDelivered);
                // A result of "-1" or an empty UID from TransferReserved counts as no transfer,
                // and false is returned.
                if (sInvenDUID2 != "-1" && sInvenDUID2 != "" && sMatDUID != sMatDUID2) {
                    dbRoutines.UpdateTable(dNew, "CustEquip", "matDetailUID;InvenDUID");
                    result = true;
                }
            }
            return result;
        }
        catch (Exception ex) {
            dbglobals.writeELog(sProc, ex.Message, ex);
            throw ex;
        }
    }
    
    /// <summary>
    /// Moves the stock behind a link to dNew's location and returns the MatDetail UID the link now
    /// points to. It splits on the source row. A delivered link with a positive source quantity
    /// splits off an empty row at the new location. A source larger than the link splits off the
    /// link's quantity. Otherwise the whole source row moves.
    /// </summary>
    private static string TransferReserved(DataRow dOld, DataRow dNew, bool Reserved, bool Delivered) {
        string sResult = "-1";

        string sMatDUID, sInvenDUID;
        DataRow dTarget, dSource;
        List<Object> parms = new List<Object>();

        string sProc = "LinkFunctions.TransferReserved ";
        if (dOld != null) sProc = sProc + globals.QuotedStr(dOld["UID"].ToString()) + ", ";
        if (dNew != null) sProc = sProc + globals.QuotedStr(dNew["UID"].ToString()) + ", ";
        sProc = sProc + globals.QuotedStr(Reserved.ToString()) + ", " + globals.QuotedStr(Delivered.ToString());
        try {
            // get the source matdetail record, linked by by matdetailUID
            dSource = dbRoutines.getDataByUID("MatDetail", dNew["MatDetailUID"].ToString());
           
            // The source's InvenDUID and UID are kept before dSource is reloaded or replaced
            // below. sMatDUID is later compared with the result to tell whether a split happened.
            sInvenDUID = dSource["InvenDUID"].ToString();
            sMatDUID = dSource["UID"].ToString();

            // The split for a delivery carries zero available and zero reserved, so only the link
            // and the new row are repointed. A delivered source with no quantity falls through to
            // the checks below.
            if (Delivered && globals.GetDecimal(dSource["Quantity"].ToString()) > 0) {
                // just transfer the source to the new locaion, and retain delivery charges
                SplitMatDetail(dSource["UID"].ToString(), dNew["LocationUID"].ToString(), 0, 0, out sResult);
            }
            else if (globals.GetDecimal(dSource["Quantity"].ToString()) > globals.GetDecimal(dNew["Quantity"].ToString())) {
                // create a new source record from the old source record

                if (Reserved) {
                    // For a reserved link, the link is first detached from the source and saved,
                    // then the source is recalculated and reloaded. The split below therefore
                    // starts from the source's refreshed figures.
                    dNew["matDetailUID"] = "";
                    dbRoutines.UpdateTable(dNew, "CustEquip", "MatDetailUID");
                    Inventory.CalcMatDetail(dSource["UID"].ToString(), dNew["ItemUID"].ToString(), false);
                    dSource = dbRoutines.getDataByUID("MatDetail", sMatDUID);
                }
                // An outbound inventory transaction of minus the link quantity is logged against
                // the source before the split.
                Inventory.AddTrans(dNew["ItemUID"].ToString(), dNew["OrderUID"].ToString(), globals.GetLongInt(dNew["OrderNumber"].ToString()),
                    globals.GetDecimal(dNew["Quantity"].ToString()) * (decimal)-1,
                    (int)globals.tInvAction.iOrderXferRem, globals.LinkStatusToStr(globals.GetInt(dNew["LinkStatusCode"].ToString())), "Transfer Reserved Out", false, true, sInvenDUID, dSource["UID"].ToString());
                
                // Example: source Quantity 10 and link Quantity 4. If reserved, the new row at the
                // new location gains Reserved 4. If not, the source's Available drops by 4 and the
                // new row starts with Available 4.
                if (Reserved) SplitMatDetail(dSource["UID"].ToString(), dNew["LocationUID"].ToString(), 0, globals.GetDecimal(dNew["Quantity"].ToString()), out sResult);
                else {
                    dSource["Available"] = globals.GetDecimal(dSource["Available"].ToString()) - globals.GetDecimal(dNew["Quantity"].ToString());
                    dbRoutines.UpdateTable(dSource, "MatDetail", "Available");
                    SplitMatDetail(dSource["UID"].ToString(), dNew["LocationUID"].ToString(),
                        globals.GetDecimal(dNew["Quantity"].ToString()), 0, out sResult);
                }
            }
            else sResult = dSource["UID"].ToString();

            // create the new MatDetail target record or find it - TARGET RECORD IS CREATED
            parms.Add(dNew["ItemUID"]);
            // ItemUID and LocationUID fill @p1 and @p2 in list order.
            parms.Add(dNew["LocationUID"]);
            dTarget = dbRoutines.getDataRow("Select UID from InvenDetail where ItemUID = @p1 and LocationUID = @p2", parms);
            // If the item has no InvenDetail at the new location, one is created, so sInvenDUID
            // ends up naming the target row either way.
            if (dTarget == null) Inventory.CreateInvDetail(dNew["ItemUID"].ToString(), dNew["LocationUID"].ToString(), dNew["ZoneUID"].ToString(), out sInvenDUID);
            else sInvenDUID = dTarget["UID"].ToString();

            //double check that the source record is not the result
            if (sMatDUID != sResult) dSource = dbRoutines.getDataByUID("MatDetail", sResult);

            // dSource now means the resulting MatDetail: the split row, or the source itself when
            // it moved whole. Both it and the link are pointed at the target InvenDetail and
            // location, then saved.
            dSource["InvenDUID"] = sInvenDUID;
            dNew["MatDetailUID"] = sResult;
            dNew["InvenDUID"] = sInvenDUID;
            dSource["LocationUID"] = dNew["LocationUID"].ToString();
            dSource["Location"] = dNew["Location"].ToString();
            dbRoutines.UpdateTable(dNew, "CustEquip", "MatDetailUID;LinkStatusCode;InvenDUID;LocationUID;Location");
            dbRoutines.UpdateTable(dSource, "MatDetail", "InvenDUID;LocationUID;Location");
            // The resulting row is recalculated, and after a split the original source is
            // recalculated too, because both changed.
            Inventory.CalcMatDetail(dSource["UID"].ToString(), dNew["ItemUID"].ToString(), false);
            // After a split, except for deliveries, an inbound transaction is logged that matches
            // the earlier outbound one. The link history row that follows uses quantity zero for a
            // delivery and the link quantity otherwise.
            if (sMatDUID != sResult) {
                Inventory.CalcMatDetail(sMatDUID, dNew["ItemUID"].ToString(), false);

                // add a system trans - if this is  adelivery order xfer, then we will compare divided against the link trans
                if (!Delivered) Inventory.AddTrans(dNew["ItemUID"].ToString(), dNew["OrderUID"].ToString(), globals.GetLongInt(dNew["OrderNumber"].ToString()),
                    globals.GetDecimal(dNew["Quantity"].ToString()),
                        (int)globals.tInvAction.iOrderXferAdd, globals.LinkStatusToStr(globals.GetInt(dNew["LinkStatusCode"].ToString())), "Transfer Reserved In", false, true, sInvenDUID, dSource["UID"].ToString());
            }

            // we do not need to move the items to the target on a delivery, just fix the link
            if (Delivered) AddTrans(dNew, dOld, 0, globals.tInvAction.iOrderXfer);
            else AddTrans(dNew, dOld, globals.GetDecimal(dNew["Quantity"].ToString()), globals.tInvAction.iOrderXfer);
            return sResult;
        }
        catch (Exception ex) {
            dbglobals.writeELog(sProc, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Creates a MatDetail at NewLocation that copies the old row's item, vendor, condition,
    /// serial, cost, retail and status fields, with Available set to NewAvailable, and returns its
    /// UID through result. Option, heat, lot, expiration and comment are left empty.
    /// </summary>
    private static void SplitMatDetail(string MatDUID, string NewLocation, decimal NewAvailable, decimal NewReserved, out string result) {
        DataRow dOld, dNew;

        string sProc = "LinkFunctions.SplitMatDetail "
            + globals.QuotedStr(MatDUID) + ", "
            + globals.QuotedStr(NewLocation) + ", "
            + NewAvailable.ToString() + ", " + NewReserved.ToString();

        try {
            dOld = dbRoutines.getDataByUID("MatDetail", MatDUID);
            Inventory.CreateMatDetail(globals.GetString(dOld["ITEMUID"].ToString()),
                            dOld["ITEMNUM"].ToString(),
                            dOld["ItemName"].ToString(),
                            dOld["ITEMDESC"].ToString(),
                            NewLocation,
                            globals.GetString(dOld["VENDORUID"].ToString()),
                            globals.GetString(dOld["InvConditionUID"].ToString()),
                            "", // InvOption
                            "", // inventoryOptionsUID
                            globals.GetString(dOld["SERIALNUMBER"].ToString()),
                            "", // HeatLot
                            "", // Lotnumber
                            "", // Expiration Date
                            NewAvailable, // available
                            globals.GetDecimal(dOld["ITEMCOST"].ToString()), // cost
                            globals.GetDecimal(dOld["ITEMRETAIL"].ToString()), // price
                            "", // Comment
                            false, // vendorrmaitem
                            globals.GetString(dOld["InvStatusUID"].ToString()),
                            out result,
                            "",
                            "",
                            "");
            dNew = dbRoutines.getDataByUID("MatDetail", result);
            // NewReserved is added to whatever Reserved the new row already holds, then Quantity
            // is recomputed as Reserved plus Available. A fresh row with Reserved 0, NewAvailable
            // 0 and NewReserved 4 ends with Quantity 4.
            dNew["RESERVED"] = globals.GetDecimal(dNew["Reserved"]) + NewReserved;
            dNew["Quantity"] = globals.GetDecimal(dNew["Reserved"]) + globals.GetDecimal(dNew["Available"]);
            dbRoutines.UpdateTable(dNew, "MatDetail", "Reserved;Available;quantity");
        }
        catch (Exception ex) {
            dbglobals.writeELog(sProc, ex.Message, ex);
            throw ex;
        }
    }
    #endregion

    #region Link Holds
    /// <summary>
    /// Tries to reserve stock for dNew when DoTheHold says the status change needs it. Returns
    /// ReserveLink's result, or false when no hold was due.
    /// </summary>
    public static bool DoLinkHold(DataRow dOld, DataRow dNew, globals.tMatLinkStatus newStatus, bool Reversed) {
        bool result = false;
        string sProc = "LinkFunctions.DoLinkHold ";
        if (dOld != null) sProc = sProc + globals.QuotedStr(dOld["UID"].ToString()) + ", ";
        if (dNew != null) sProc = sProc + globals.QuotedStr(dNew["UID"].ToString()) + ", ";
        sProc = sProc + ((int)newStatus).ToString() + ", " + globals.QuotedStr(Reversed.ToString());
        try {
            // newStatus is taken from dNew, so the value passed in only appears in the trace.
            newStatus = globals.GetLinkStatus(dNew);

            // if this is a new link, it needs to be reserved, or left at requisition
            if (DoTheHold(dOld, dNew, Reversed)) {
                // find a qty to reserve
                if (!ReserveLink(dNew)) {
                    // if no matching qty is found, change the linkstatus to requisition state.
                    newStatus = globals.tMatLinkStatus.tMatAllocate;
                    result = false;
                }
                else result = true;
            }
            return result;
        }
        catch (Exception ex) {
            dbglobals.writeELog(sProc, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Decides whether dNew needs a fresh reservation, judged from the old and new statuses and
    /// whether a reversal just gave stock back. Only sold, on-hold and delivered targets can hold.
    /// </summary>
    private static bool DoTheHold(DataRow dOld, DataRow dNew, bool Reversed) {
        bool dothehold = false;
        globals.tMatLinkStatus eOldLink;
        globals.tMatLinkStatus eNewLink;
        string sProc = "LinkFunctions.DoTheHold ";
        if (dOld != null) sProc = sProc + globals.QuotedStr(dOld["UID"].ToString()) + ", ";
        if (dNew != null) sProc = sProc + globals.QuotedStr(dNew["UID"].ToString()) + ", ";
        sProc += globals.QuotedStr(Reversed.ToString());
        try {
            eNewLink = globals.GetLinkStatus(dNew);
            eOldLink = globals.GetLinkStatus(dOld);

            switch (eNewLink) {
                case globals.tMatLinkStatus.tMatSold:
                case globals.tMatLinkStatus.tMatOnHold:
                case globals.tMatLinkStatus.tMatDelivered:
                    // Staying in the same stock status needs a fresh hold only after a reversal.
                    if (eOldLink == eNewLink) {
                        if (!Reversed) dothehold = false;
                        if (Reversed) dothehold = true;
                    }
                    else {
                        // Moving to delivered holds after a reversal, or when coming from
                        // allocate, JIT or returned. Coming from any other status it does not
                        // hold, while moving to sold or on hold from a different status always
                        // holds.
                        if (eNewLink == globals.tMatLinkStatus.tMatDelivered) {
                            if (Reversed) dothehold = true;
                            else {
                                switch (eOldLink) {
                                    case globals.tMatLinkStatus.tMatAllocate:
                                    case globals.tMatLinkStatus.tMatHasJit:
                                    case globals.tMatLinkStatus.tMatReturned:
                                        dothehold = true;
                                        break;
                                    default:
                                        dothehold = false;
                                        break;
                                }
                            }
                        }
                        else dothehold = true;
                    }
                    break;
                // Any other new status never reserves.
                default:
                    dothehold = false;
                    break;
            }
            return dothehold;
        }
        catch (Exception ex) {
            dbglobals.writeELog(sProc, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Looks for one MatDetail row with stock for the link's item and ties the link to it, taking
    /// as much as that row allows. Returns true when any quantity was taken. A missing or
    /// non-inventory item returns false without touching the link.
    /// </summary>
    private static bool ReserveLink(DataRow dCustEQ) {
        decimal dRetail = 0, dReqQty = 0;
        string sQuery, sErrorMsg = "", sSerial = "";

        string sItemNum = "";
        globals.tMatLinkStatus eHoldStatus;
        DataRow dDetail = null;
        DataRow dMat = null;
        DataRow dRow = null;
        decimal OriginalQty;
        List<Object> parms = new List<Object>();

        string sProc = "LinkFunctions.ReserveLink " + globals.QuotedStr(dCustEQ["UID"].ToString()) + ", ";
        try {
            // dCost1 matters only when CostOverride is set, and that needs an order line; without
            // one, the detail row's cost is used.
            DataRow dOrderMat = dbRoutines.getDataRow("Select CostOverride, Cost from ordermat where UID = @p1", dCustEQ["MatUID"]);
            bool bCostOverride = false;
            decimal dCost1 = 0;
            if (dOrderMat != null) {
                bCostOverride = globals.GetBoolean(dOrderMat["CostOverride"].ToString());
                dCost1 = globals.GetDecimal(dOrderMat["Cost"].ToString());
            }
            else dCost1 = globals.GetDecimal(dCustEQ["ItemCost"].ToString());
            dRetail = globals.GetDecimal(dCustEQ["ItemRetail"].ToString());
            dReqQty = globals.GetDecimal(dCustEQ["Quantity"].ToString());

            OriginalQty = dReqQty;
            sItemNum = dCustEQ["ItemNum"].ToString();
            sSerial = dCustEQ["SerialNumber"].ToString();
            dMat = dbRoutines.getDataByUID("Inventory", dCustEQ["ItemUID"].ToString());
            eHoldStatus = globals.GetLinkStatus(dCustEQ);

            if (dMat != null && !globals.GetBoolean(dMat["NonInventory"].ToString())) {
                // get mat details records - make sure we get the record with the precise serialnumber, if any
                parms.Add(dMat["UID"]);
                sQuery = "Select UID, available from MatDetail where (available > 0 ) and ItemUID = @p1";
                // The search is narrowed by the most specific key present: an existing
                // MatDetailUID, then the serial number, then the InvenDUID. With none of these,
                // any row of the item with positive Available qualifies.
                if (!globals.IsEmpty(dCustEQ["MatDetailUID"].ToString())) {
                    parms.Add(dCustEQ["MatDetailUID"]);
                    sQuery += " and UID = @p2";
                }
                else if (sSerial != "") {
                    parms.Add(sSerial);
                    sQuery += " and SerialNumber = @p2";
                }
                else if (!globals.IsEmpty(dCustEQ["InvenDUID"].ToString())) {
                    parms.Add(dCustEQ["InvenDUID"]);
                    sQuery += " and InvenDUID = @p2";
                }
                // Candidates are ordered by ascending Available, and only the single row
                // getDataRow returns is used.
                sQuery += " order by Available";
                dRow = dbRoutines.getDataRow(sQuery, parms);
                if (dRow != null) {
                    dDetail = dbRoutines.getDataByUID("MatDetail", globals.GetString(dRow["UID"].ToString()));
                    // With enough stock the whole request is taken, and the link goes on hold with
                    // that row's serial, location, InvenDUID and cost.
                    if (globals.GetDecimal(dDetail["Available"].ToString()) >= dReqQty) {
                        dDetail["Available"] = (globals.GetDecimal(dDetail["Available"].ToString()) - dReqQty);
                        dCustEQ["SerialNumber"] = dDetail["SerialNumber"].ToString();
                        dCustEQ["locationUID"] = dDetail["locationUID"].ToString();
                        dCustEQ["MatDetailUID"] = dDetail["UID"].ToString();
                        dCustEQ["JitCount"] = 0;
                        dCustEQ["LinkStatusCode"] = (int)globals.tMatLinkStatus.tMatOnHold;
                        dCustEQ["LinkStatusDate"] = System.DateTime.Now;
                        if (!bCostOverride) dCustEQ["ItemCost"] = dDetail["ItemCost"];
                        else dCustEQ["ItemCost"] = dCost1;
                        dCustEQ["InvenDUID"] = dDetail["InvenDUID"].ToString();
                        dReqQty = 0;
                    }
                    else {
                        // With short stock, the link is cut to what the row has and the rest stays
                        // in dReqQty. Example: a request of 5 against Available 3 leaves dReqQty
                        // 2, link Quantity 3 and Available 0, and the method returns true.
                        dReqQty = dReqQty - globals.GetDecimal(dDetail["Available"].ToString());
                        dCustEQ["Quantity"] = globals.GetDecimal(dDetail["Available"].ToString());
                        dDetail["Available"] = 0;
                        dCustEQ["SerialNumber"] = dDetail["SerialNumber"].ToString();
                        dCustEQ["locationUID"] = dDetail["locationUID"].ToString();
                        dCustEQ["MatDetailUID"] = dDetail["UID"].ToString();
                        dCustEQ["LinkStatusCode"] = (int)globals.tMatLinkStatus.tMatOnHold;
                        dCustEQ["LinkStatusDate"] = System.DateTime.Now;
                        dCustEQ["InvenDUID"] = dDetail["InvenDUID"].ToString();
                        if (!bCostOverride) dCustEQ["ItemCost"] = dDetail["ItemCost"];
                        else dCustEQ["ItemCost"] = dCost1;
                        dCustEQ["JitCount"] = 0;
                    }
                }
                // If no row matched, the link becomes a JIT request for its full quantity with
                // detail and serial cleared. A partial take leaves it on hold.
                if (dReqQty > 0 && dReqQty == OriginalQty) {
                    dCustEQ["JitCount"] = dCustEQ["Quantity"];
                    dCustEQ["LinkStatusCode"] = (int)globals.tMatLinkStatus.tMatHasJit;
                    dCustEQ["MatDetailUID"] = "";
                    dCustEQ["SerialNumber"] = "";
                }
            }
            sSerial = sErrorMsg;
            // The result is true exactly when some quantity was reserved, so a link with zero or
            // negative quantity returns false.
            return (dReqQty < OriginalQty);
        }
        catch (Exception ex) {
            dbglobals.writeELog(sProc, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Allocates unallocated stock to dNew and returns true when some was allocated. hold starts
    /// true, so a status change always tries allocation. With the same status it tries after a
    /// reversal, or otherwise only when the location changed, never when there is no old row.
    /// </summary>
    public static bool DoAllocate(DataRow dOld, DataRow dNew, bool Reversed) {
        bool dothehold = false;
        bool hold = true;  // changed 04OCT2016
        globals.tMatLinkStatus eOldStatus, eNewStatus;
        
        string sProc = "LinkFunctions.DoAllocate ";
        if (dOld != null) sProc = sProc + globals.QuotedStr(dOld["UID"].ToString()) + ", ";
        if (dNew != null) sProc = sProc + globals.QuotedStr(dNew["UID"].ToString()) + ", ";
        sProc += globals.QuotedStr(Reversed.ToString());
        try {
            eNewStatus = globals.GetLinkStatus(dNew);
            eOldStatus = globals.GetLinkStatus(dOld);
            if (eOldStatus == eNewStatus) {
                if (!Reversed) {
                    if (dOld != null) hold = !(dOld["LocationUID"].Equals(dNew["LocationUID"]));
                    else hold = false;
                    dothehold = hold;
                }
                if (Reversed) hold = true;
            }
            if (hold) {
                // find a qty to reserve
                if (!AllocateLink(dNew)) {
                    // if no matching qty is found, change the linkstatus to requisition state.
                    eNewStatus = globals.tMatLinkStatus.tMatHasJit;
                    dothehold = false;
                }
                else dothehold = true;
            }
            return dothehold;
        }
        catch (Exception ex) {
            dbglobals.writeELog(sProc, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Allocates the link against the first InvenDetail that FindUnallocated returns for its item,
    /// location and zone. The break at the end of the loop means only that first row is examined.
    /// Returns true when any quantity was allocated.
    /// </summary>
    private static bool AllocateLink(System.Data.DataRow dLink) {
        decimal dReqQty = 0;
        DataRow dDetail = null;
        DataSet dsUnallocated = null;
        decimal OriginalQty;

        string sProc = "LinkFunctions.AllocateLink " + globals.QuotedStr(dLink["UID"].ToString());
        try {
            dReqQty = globals.GetDecimal(dLink["Quantity"].ToString());
            OriginalQty = dReqQty;

            dsUnallocated = MatLink.FindUnallocated(dLink["ItemUID"].ToString(), dLink["LocationUID"].ToString(), dLink["ZoneUID"].ToString());
            if (dsUnallocated != null) {
                foreach (DataRow dunalloc in dsUnallocated.Tables["Table"].Rows) {
                    dDetail = dbRoutines.getDataByUID("InvenDetail", globals.GetString(dunalloc["UID"].ToString()));
                    // A missing InvenDetail row ends the search with nothing allocated.
                    if (dDetail == null) {
                        break;
                    }
                    // Example: a request of 10 against Unallocated 12 allocates all 10. Against
                    // Unallocated 4, the link Quantity becomes 4, 6 stays unmet, and the link
                    // still counts as allocated.
                    if (globals.GetDecimal(dDetail["Unallocated"].ToString()) >= dReqQty) {
                        dLink["Quantity"] = dReqQty;
                        dLink["locationUID"] = dDetail["locationUID"].ToString();
                        dLink["MatDetailUID"] = "";
                        dLink["InvenDUID"] = dDetail["UID"].ToString();
                        dLink["JitCount"] = 0;
                        dLink["LinkStatusCode"] = (int)globals.tMatLinkStatus.tMatAllocate;
                        dLink["LinkStatusDate"] = System.DateTime.Now;
                        dReqQty = 0;
                    }
                    else {
                        dReqQty = dReqQty - globals.GetDecimal(dDetail["Unallocated"].ToString());
                        dLink["Quantity"] = dDetail["Unallocated"];
                        dLink["locationUID"] = dDetail["locationUID"].ToString();
                        dLink["InvenDUID"] = dDetail["UID"].ToString();
                        dLink["JitCount"] = 0;
                        dLink["LinkStatusCode"] = (int)globals.tMatLinkStatus.tMatAllocate;
                        dLink["LinkStatusDate"] = System.DateTime.Now;
                    }
                    break;
                }
            }
            // Only when nothing at all was allocated does the link become JIT for its whole
            // quantity, with detail and serial cleared.
            if (dReqQty > 0) {
                if (dReqQty == OriginalQty) {
                    dLink["JitCount"] = dLink["Quantity"];
                    dLink["LinkStatusCode"] = (int)globals.tMatLinkStatus.tMatHasJit;
                    dLink["MatDetailUID"] = "";
                    dLink["SerialNumber"] = "";
                }
            }
            return (dReqQty < OriginalQty);
        }
        catch (Exception ex) {
            dbglobals.writeELog(sProc, ex.Message, ex);
            throw ex;
        }
    }
    
    /// <summary>
    /// Settles dNew's final status code and adjusts the given MatDetail's available count in memory
    /// for the status reached; returns DoApply's verdict. eStatus is replaced by nStatus at once.
    /// dMatDetail must not be null when DidHold is true and the target is sold, delivered or on
    /// hold, or when the target is returned, because those branches read it without a check.
    /// </summary>
    public static bool DoApplyStatus(DataRow dOld, DataRow dNew, DataRow dInventory, 
        DataRow dMatDetail, globals.tMatLinkStatus oStatus, globals.tMatLinkStatus nStatus, bool DidReverse,
        bool DidHold, bool DidTransfer, bool DidAllocate, globals.tMatLinkStatus eStatus) {
        bool result = false;

        eStatus = nStatus;
        string sProc = "LinkFunctions.DoApplyStatus ";
        if (dOld != null) sProc = sProc + globals.QuotedStr(dOld["UID"].ToString()) + ", ";
        if (dNew != null) sProc = sProc + globals.QuotedStr(dNew["UID"].ToString()) + ", ";
        if (dInventory != null) sProc = sProc + globals.QuotedStr(dInventory["UID"].ToString()) + ", ";
        if (dMatDetail != null) sProc = sProc + globals.QuotedStr(dMatDetail["UID"].ToString()) + ", ";
        sProc = sProc + ((int)oStatus).ToString() + ", " + ((int)nStatus).ToString()
            + ", " + globals.QuotedStr(DidReverse.ToString())
            + ", " + globals.QuotedStr(DidHold.ToString())
            + ", " + globals.QuotedStr(DidTransfer.ToString())
            + ", " + globals.QuotedStr(DidAllocate.ToString())
            + ", " + ((int)eStatus).ToString();
        decimal dQty;
        DataRow dOrderMat;
        bool bCostOverride;
        decimal aCost;
        try {
            // dQty is the link quantity taken from or returned to the detail row below.
            dQty = globals.GetDecimal(dNew["Quantity"].ToString());
            dOrderMat = dbRoutines.getDataRow("Select CostOverride, Cost from ordermat where UID = @p1", dNew["MatUID"]);
            bCostOverride = false;
            aCost = 0;
            if (dOrderMat != null) {
                bCostOverride = globals.GetBoolean(dOrderMat["CostOverride"].ToString());
                aCost = globals.GetDecimal(dOrderMat["Cost"].ToString());
            }

            // When DoApply returns false, none of the stock adjustments below run, but the link
            // fields after this block are still set from eStatus.
            if (DoApply(dOld, dNew, oStatus, nStatus)) {
                if (nStatus == globals.tMatLinkStatus.tMatSold) {
                    // inventory transaction = remove the qty from stock
                    if (DidHold) dMatDetail["AVAILABLE"] = globals.GetDecimal(dMatDetail["AVAILABLE"].ToString()) - dQty;
                }
                else if (nStatus == globals.tMatLinkStatus.tMatDelivered) {
                    // Delivering held stock removes it from Available. A link whose invoiced
                    // quantity equals its quantity, with no JIT or PO count left, goes straight to
                    // invoiced: Quantity 5 with INVOICEDQTY 5, JITCOUNT 0 and POCOUNT 0 ends as
                    // invoiced. Without a hold, a link coming from JIT stays JIT.
                    if (DidHold) {
                        dMatDetail["AVAILABLE"] = globals.GetDecimal(dMatDetail["AVAILABLE"].ToString()) - dQty;
                        if (globals.GetDecimal(dNew["INVOICEDQTY"].ToString()) == globals.GetDecimal(dNew["Quantity"].ToString())
                            && globals.GetDecimal(dNew["JITCOUNT"].ToString()) == 0 && globals.GetDecimal(dNew["POCOUNT"].ToString()) == 0) {
                            dNew["LINKSTATUSCODE"] = (int)globals.tMatLinkStatus.tMatInvoiced;
                            eStatus = globals.tMatLinkStatus.tMatInvoiced;
                        }
                    }
                    else if (oStatus == globals.tMatLinkStatus.tMatHasJit) eStatus = globals.tMatLinkStatus.tMatHasJit;
                }
                else if (nStatus == globals.tMatLinkStatus.tMatInvoiced) {
                    // invoicing moves no material
                }
                else if (nStatus == globals.tMatLinkStatus.tMatOnHold) {
                    // Going on hold with stock takes the quantity off Available. Without a hold, a
                    // JIT or allocated link falls back to JIT.
                    if (DidHold) dMatDetail["Available"] = globals.GetDecimal(dMatDetail["Available"].ToString()) - dQty;
                    else if (oStatus == globals.tMatLinkStatus.tMatHasJit || oStatus == globals.tMatLinkStatus.tMatAllocate)
                        eStatus = globals.tMatLinkStatus.tMatHasJit;
                }
                else if (nStatus != globals.tMatLinkStatus.tMatAllocate) {
                    // A return puts the quantity back on Available and detaches the link from its
                    // detail row, serial and RMA flag.
                    if (nStatus == globals.tMatLinkStatus.tMatReturned) {
                        dMatDetail["Available"] = globals.GetDecimal(dMatDetail["Available"].ToString()) + dQty;
                        dNew["MatDetailUID"] = "";
                        dNew["SerialNumber"] = "";
                        dNew["OutForRMA"] = false;
                    }
                    else if (nStatus == globals.tMatLinkStatus.tMatRMACredit) {
                        //The credit qty is no longer received in, Flagging as billed does not move any material.
                        dNew["MatDetailUID"] = "";
                        dNew["SerialNumber"] = "";
                        dNew["OutForRMA"] = false;
                    }
                    else if (nStatus == globals.tMatLinkStatus.tMatOnRMA) {
                        dNew["OutForRMA"] = true;
                    }
                    else if (nStatus == globals.tMatLinkStatus.tMatReplacement) {
                        // A replacement takes stock only when a detail row was given.
                        if (dMatDetail != null) dMatDetail["Available"] = globals.GetDecimal(dMatDetail["Available"].ToString()) - dQty;
                    }
                }
                result = true;
            }

            // The status code is written whether or not DoApply allowed the move.
            dNew["LinkStatusCode"] = (int)eStatus;
            // we need a ref to the material detail on almost every link
            if (dMatDetail != null && eStatus != globals.tMatLinkStatus.tMatHasJit && eStatus != globals.tMatLinkStatus.tMatAllocate) {
                // Every final status other than JIT and allocate points at the given detail row
                // and takes its cost, unless the order line's CostOverride supplies aCost.
                dNew["MatDetailUID"] = dMatDetail["UID"].ToString();
                if (bCostOverride) dNew["ItemCost"] = aCost;
                else dNew["ItemCost"] = dMatDetail["ItemCost"];
            }
            // JIT links carry their whole quantity as JitCount and lose their detail row and
            // serial.
            if (eStatus == globals.tMatLinkStatus.tMatHasJit) {
                dNew["JitCount"] = dNew["Quantity"];
                dNew["LinkStatusCode"] = (int)globals.tMatLinkStatus.tMatHasJit;
                dNew["MatDetailUID"] = "";
                dNew["SerialNumber"] = "";
            }
            // An ordered-JIT link keeps the JIT count still waiting beside its PO count.
            else if (eStatus != globals.tMatLinkStatus.tMatHasOrderedJit) dNew["JitCount"] = 0;

            // Any link not in ordered-JIT drops a positive POCount and marks its PO status
            // cancelled.
            if (eStatus != globals.tMatLinkStatus.tMatHasOrderedJit) {
                if (globals.GetDecimal(dNew["POCount"].ToString()) > 0) {
               	    dNew["POCount"] = 0;
               	    dNew["POStatusCode"] = (int)globals.tPOStatus.tPOCancel;
                }
            }

            // For allocate this is the only step that clears the detail row and serial; JIT was
            // already cleared above.
            if (eStatus == globals.tMatLinkStatus.tMatHasJit || eStatus == globals.tMatLinkStatus.tMatAllocate) {
                dNew["MatDetailUID"] = "";
                dNew["SerialNumber"] = "";
            }
            return result;
        }
        catch (Exception ex) {
            dbglobals.writeELog(sProc, ex.Message, ex);
            throw ex;
        }
    }
    /// <summary>
    /// result starts true and becomes false only for delivered to invoiced and for any old
    /// unlinked-EQ or linked-EQ status, so every other status pair lets DoApplyStatus adjust stock.
    /// </summary>
    private static bool DoApply(DataRow dOld, DataRow dNew, 
        globals.tMatLinkStatus oStatus, globals.tMatLinkStatus nStatus) {
        
        bool result = true;

        string sProc = "LinkFunctions.DoApply ";
        if (dOld != null) sProc = sProc + globals.QuotedStr(dOld["UID"].ToString()) + ", ";
        if (dNew != null) sProc = sProc + globals.QuotedStr(dNew["UID"].ToString()) + ", ";
        sProc = sProc + ((int)oStatus).ToString() + ", " + ((int)nStatus).ToString();
        try {
            switch (oStatus) {
                case globals.tMatLinkStatus.tMatOnRMA:
                	case globals.tMatLinkStatus.tMatHasOrderedJit:
                    if (nStatus == globals.tMatLinkStatus.tMatOnHold
                        || nStatus == globals.tMatLinkStatus.tMatSold
                        || nStatus == globals.tMatLinkStatus.tMatInvoiced) result = true;
                    break;
                case globals.tMatLinkStatus.tMatDelivered:
                    if (nStatus == globals.tMatLinkStatus.tMatInvoiced) result = false;
                    break;
                case globals.tMatLinkStatus.tMatUnlinkedEQ:
                case globals.tMatLinkStatus.tMatLinkedEQ:
                    result = false;
                    break;
            }
            return result;
        }
        catch (Exception ex) {
            dbglobals.writeELog(sProc, ex.Message, ex);
            throw ex;
        }
    }
    #endregion

    /// <summary>
    /// Points a link at an InvenDetail for its item. It prefers the link's own location, then a
    /// default location, then the item's default location, and as a last resort sets only the
    /// location. If the item has no InvenDetail at all, InvenDUID is cleared and the location is
    /// left alone.
    /// </summary>
    public static void SetJITLocation(System.Data.DataRow dLink) {
        DataRow dDetail = null;
        List<string> parms = new List<string>();
        List<Object> parms2 = new List<Object>();

        string sProc = "LinkFunctions.SetJitLocationy " + globals.QuotedStr(dLink["UID"].ToString());
        try {
            DataRow dInven = null;
            parms2.Add(dLink["ItemUID"]);
            // The query is assembled from the strings in parms and joined by ListToString; parms2
            // holds the values for @p1 and @p2 in order.
            parms.Add("Select UID from InvenDetail where ItemUID = @p1");
            dDetail = dbRoutines.getDataRow(globals.ListToString(parms), parms2);
            if (dDetail == null)
                dLink["InvenDUID"] = "";
            else
                if (!globals.IsEmpty(dLink["LocationUID"].ToString())) {
                    parms2.Add(dLink["LocationUID"]);
                    parms.Add(" and LocationUID = @p2");
                    dDetail = dbRoutines.getDataRow(globals.ListToString(parms), parms2);
                    if (dDetail != null) dLink["InvenDUID"] = dDetail["UID"].ToString();
                }
                else {
                    // A non-empty UID from GetDefaultLocation becomes @p2 for an
                    // item-plus-location lookup. Otherwise the item's DefaultLocationUID from
                    // Inventory is joined in.
                    string s = dbglobals.GetDefaultLocation("", dLink["ItemUID"].ToString());
                    if (s != "") {
                        parms.Clear();
                        parms2.Add(s);
                        parms.Add("Select UID, LocationUID from InvenDetail where ItemUID = @p1");
                        parms.Add("and Locationuid = @p2");
                    }
                    else {
                        parms.Clear();
                        parms.Add("Select a.UID, LocationUID from InvenDetail a, Inventory b where a.ItemUID = @p1");
                        parms.Add("and a.ItemUID = b.UID and a.LocationUID = b.DefaultLocationUID");
                    }
                    dDetail = dbRoutines.getDataRow(globals.ListToString(parms), parms2);
                    if (dDetail != null) {
                        dLink["InvenDUID"] = dDetail["UID"].ToString();
                        dLink["LocationUID"] = dDetail["LocationUID"].ToString();
                    }
                    else {
                        // The fallback retries the Inventory default-location join with ItemUID as
                        // the only parameter.
                        parms.Clear();
                        parms.Add("Select a.UID, LocationUID from InvenDetail a, Inventory b where a.ItemUID = @p1");
                        parms.Add("and a.ItemUID = b.UID and a.LocationUID = b.DefaultLocationUID");
                        dDetail = dbRoutines.getDataRow(globals.ListToString(parms), dLink["ItemUID"]);
                        if (dDetail != null) {
                            dLink["InvenDUID"] = dDetail["UID"].ToString();
                            dLink["LocationUID"] = dDetail["LocationUID"].ToString();
                        }
                        else {
                            // As a last resort the location is set from the item's
                            // DefaultLocationUID, and InvenDUID is left unchanged.
                            dInven = dbRoutines.getDataByUID("Inventory", dLink["ItemUID"].ToString());
                            if (dInven != null) dLink["LocationUID"] = dInven["DefaultLocationUID"].ToString();
                        }
                    }
                }
        }
        catch (Exception ex) {
            dbglobals.writeELog(sProc, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Recalculates inventory totals once for each distinct item on the order that has a positive
    /// invoiced quantity; items with none are skipped.
    /// </summary>
    public static void CalcTotalByOrder(string aUID) {
        DataSet ds = null;
        string sProc = "LinkFunctions.CalcTotalByOrder " + globals.QuotedStr(aUID);
        try {
            ds = dbRoutines.getDataSet("Select distinct ItemUID from Custequip where orderuid = @p1 and InvoicedQty > 0", aUID);
            foreach (DataRow d in ds.Tables["Table"].Rows) {
                Inventory.ReCalcInventoryTotals(d["ItemUID"].ToString());
            }
        }
        catch (Exception ex) {
            dbglobals.writeELog(sProc, ex.Message, ex);
            throw ex;
        }
    }
}
