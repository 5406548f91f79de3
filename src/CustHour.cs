/*
 * Keeps prepaid hour blocks in CustHours and their ledger in CustHourTrans in step. A SQL CLR
 * trigger on CustHours records deletions and quantity edits as ledger rows, flags blocks past
 * their expiry date and resets each block's Remaining. The static methods draw a labor row's
 * billed hours from the customer's open blocks, oldest DateIn first, then from the billing
 * company's blocks, and post reversing rows when billed hours drop or an order's parties change.
 * Every ledger row comes from addCHTrans or addLaborTrans, which carry a block's Remaining forward
 * so that StartAmount plus TransAmount equals EndAmount. Each method logs a failure with a
 * description of the call and rethrows it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SqlServer.Server;
using System.Data;
using System.Data.SqlClient;

public class CustHour
{
    /// <summary>
    /// SQL Server fires this once per statement on CustHours, so each branch loops over every
    /// affected row and fetches the inserted or deleted copy by UID through dbRoutines.
    /// </summary>
    [SqlTrigger(Name = "CustHourUpdate", Target = "CustHours", Event = "FOR INSERT, UPDATE, DELETE")]
    public static void CustHourUpdate()
    {
       
        DataSet dTriggerDataI = null;
        DataSet dTriggerDataD = null;
        DataRow dInserted = null;
        DataRow dDeleted = null;
        DataRow dUser = null;
        DataRow dResult = null;

        String sTable = "CustHours";
        SqlTriggerContext triggerContext = SqlContext.TriggerContext;
        // Only prefixes the error log entry, since the trigger has no arguments to describe.
        String sLastCommand = "CustHour.CustHourUpdate ";
        try
        {
            switch (triggerContext.TriggerAction)
            {
                // A deleted block gets a row that removes its whole Remaining, e.g. Remaining 4
                // posts TransAmount -4 with EndAmount 0, so the block's ledger nets to zero;
                // nothing is written back to the deleted row.
                case TriggerAction.Delete:
                    //See if the deleted row has been recalulated yet and if not we need to recalulate the balance
                    dTriggerDataD = dbRoutines.GetDeletedDataSet(sTable);
                    if (dTriggerDataD != null)
                    {
                        foreach (DataRow dR in dTriggerDataD.Tables["Table"].Rows)
                        {
                            dDeleted = dbRoutines.GetDeletedRow(dR["UID"].ToString(), sTable);
                            addCHTrans(dDeleted, (globals.GetDecimal(dDeleted["remaining"].ToString()) * -1), "Record Deleted");
                        }
                    }

                    break;
                // Insert and update share one path and are told apart by whether a deleted copy
                // exists for the same UID.
                case TriggerAction.Update:
                case TriggerAction.Insert:
                    //get the data from the dataset
                    dTriggerDataI = dbRoutines.GetInsertedDataSet(sTable);
                    foreach (DataRow dI in dTriggerDataI.Tables["Table"].Rows)
                    {
                        dInserted = dbRoutines.GetInsertedRow(dI["UID"].ToString(), sTable);
                        //See if it is not marked expired and the Expired Date date is < today. 
                        //Update the table so the system knows we are expired
                        if (!globals.GetBoolean(dInserted["isExpired"].ToString()))
                        {
                            // A null ExpireDate means the block never expires, so only dated
                            // blocks can be flagged.
                            if (!globals.isNullDate(dInserted["ExpireDate"].ToString()))
                            {
                                // Compares against today's date part, so a block whose ExpireDate
                                // is today stays active until tomorrow.
                                if (globals.GetDate(dInserted["ExpireDate"].ToString()) < DateTime.Now.Date)
                                {
                                    dInserted["isExpired"] = true;
                                    // Writes only the isExpired column; Remaining is written
                                    // separately at the end of the loop.
                                    dbRoutines.UpdateTable(dInserted, sTable, "isExpired");
                                }
                            }
                        }
                        
                        //get deleted data
                        dDeleted = dbRoutines.GetDeletedRow(dInserted["UID"].ToString(), sTable);

                        //In the case where this is an update and the quantity field was changed
                        //we need to create a clHourTrans record with the amount of the difference.
                        //since the remaining will roll through the calling routine we just need to add
                        //the transaction record.
                        if (dDeleted != null)
                        {
                            // Compares the boxed column values, so any change, up or down, posts
                            // the difference, e.g. 10 to 15 posts +5 starting from the block's
                            // current Remaining.
                            if (!dDeleted["Quantity"].Equals(dInserted["Quantity"]))
                            {
                                //Need to get editor's name
                                dUser = dbRoutines.getDataByUID("smpUser", dInserted["EditUID"].ToString());
                                // The editor's name is put on the inserted row so addCHTrans
                                // copies it into the ledger row and it also goes into the
                                // transaction label.
                                dInserted["whoEdit"] = dUser["Name"];
                                addCHTrans(dInserted, globals.GetDecimal(dInserted["Quantity"].ToString()) - globals.GetDecimal(dDeleted["Quantity"].ToString()), "Quantity Modified - " + dInserted["whoEdit"].ToString());
                            }
                        }

                        //If this is an insert we need to know set the remaining amount to the total hours/quantity
                        if (dDeleted == null)
                        {
                            // A new block starts with Remaining equal to its quantity and gets no
                            // ledger row here.
                            dInserted["remaining"] = dInserted["quantity"];
                        }
                        else
                        {
                            //If it was expired there is no need to recalculate.
                            if (!globals.GetBoolean(dInserted["isExpired"].ToString()))
                            {
                                //Clear the remaining and recalcuate it const
                                dResult = dbRoutines.getDataRow("Select sum(transAmount) as total from custHourTrans where prepaiduid = @p1", dInserted["UID"].ToString());

                                // The opening transaction that the block's creator writes and every
                                // later movement are in the sum, so it is the balance.
                                dInserted["Remaining"] = globals.GetDecimal(dResult["Total"].ToString()); 
                            }
                        }



                                // Runs for both insert and update, so on an expired update
                                // Remaining keeps whatever the inserted row or addCHTrans left in
                                // it.
                                dbRoutines.UpdateTable(dInserted, sTable, "Remaining");
                    } //next trigger data



                    break;


            }
        }
        catch (Exception exc)
        {
            // The exception is rethrown after logging so the statement that fired the trigger
            // fails.
            dbglobals.writeELog(sLastCommand, exc.Message, exc);
            throw exc;
        }

       

 
    }

    /// <summary>
    /// Appends one ledger row for a block: StartAmount is the block's current Remaining and
    /// EndAmount adds change, e.g. Remaining 6 and change -2 give 6, -2 and 4. Only the in-memory
    /// Remaining of dCustHours is updated; CustHourUpdate writes it on insert and update. No
    /// OrderUID or DetailUID is set, so these rows never enter the per-labor sums in
    /// applyPrepaidHours or clearPrepaidHours.
    /// </summary>
    private static void addCHTrans(DataRow dCustHours, Decimal change, String ttype)
    {
        DataRow dCT = dbRoutines.NewRec("CustHourTrans", "CT");
        // Describes the call and its arguments for the error log only.
        String sLastCommand = "CustHour.AddCHTranx " + globals.QuotedStr(dCustHours["UID"].ToString()) + ", " + change.ToString() + ", " + ttype;

        try
        {
            dCT["EditDateTime"] = DateTime.Now;
            dCT["EditUID"] = dCustHours["EditUID"];
            dCT["whoEdit"] = dCustHours["whoEdit"];
            dCT["CustUID"] = dCustHours["CustUID"];
            dCT["PrepaidUID"] = dCustHours["UID"];
            dCT["transDate"] = DateTime.Now;
            dCT["StartAmount"] = dCustHours["Remaining"];
            dCT["TransAmount"] = change;
            dCT["EndAmount"] = globals.GetDecimal(dCustHours["Remaining"].ToString()) + change;
            dCT["TransType"] = ttype;
            //We are probably within a trigger so can not use the players passed
            //to use a sql command.
            dbRoutines.InsertRecord(dCT, "CustHourTrans");

            //update the parent to reflect the change.
            dCustHours["Remaining"] = dCT["EndAmount"];
        }
        catch (Exception exc)
        {
            dbglobals.writeELog(sLastCommand, exc.Message, exc);
            throw exc;
        }

    }

    /// <summary>
    /// Sets result to the sum of Remaining over non-expired blocks with a positive Remaining owned
    /// by either given UID; both UIDs are matched against the CustUID column.
    /// </summary>
    public static void getPrepaidHours(string CustUID, string BillUID, out decimal result)
    {
        List<object> lParam = new List<object>();
        List<String> Command_Text = new List<String>();
        DataRow dR = null;
        string sR = "";
        String sBill = "";
        
        result = 0;

        String sLastCommand = "CustHour.getPrepaidHours " + globals.QuotedStr(CustUID) + ", " + globals.QuotedStr(BillUID);
        try
        {



            Command_Text.Add("Select sum(remaining) as available");
            Command_Text.Add("from custhours");
            Command_Text.Add("Where isExpired = 'false' and remaining > 0");
            // With neither UID given it returns before querying, leaving result at 0.
            if ((globals.IsEmpty(CustUID)) && (globals.IsEmpty(BillUID))) return;
            if (!globals.IsEmpty(CustUID))
            {
                // With both UIDs the filter becomes " and (CustUID = @p1 or CustUID = @p2)"; with
                // only one it is " and (CustUID = @p1)".
                sBill = " and (CustUID = @p1";
                lParam.Add(CustUID);
                sR = " or ";
            }
            else
                sR = " and (";

            if (!globals.IsEmpty(BillUID))
            {
                // The parameter number follows the list count, so BillUID is @p2 after a CustUID
                // and @p1 when it is alone.
                sBill = sBill + sR + "CustUID = @p" + (lParam.Count + 1).ToString();
                lParam.Add(BillUID);
            }

            sBill = sBill + ")";

            Command_Text.Add(sBill);

            dR = dbRoutines.getDataRow(globals.ListToString(Command_Text), lParam);
            result = globals.GetDecimal(dR["available"].ToString());
        }
        catch (Exception exc)
        {
            dbglobals.writeELog(sLastCommand, exc.Message, exc);
            throw exc;
        }

    }

    /// <summary>
    /// Brings the hours a labor row has drawn from prepaid blocks in line with its BillHours. It
    /// nets what is already drawn against BillHours, posts reversals on a surplus and draws from
    /// open blocks on a shortfall, then stores the total drawn in the row's PrepaidHours. The labor
    /// row is changed only in memory, so the caller must persist it, as applyOrderPrepaids does.
    /// </summary>
    public static void applyPrepaidHours(DataRow dLabor, bool forceIt, String CustUID, String BillUID)
    {
        DataRow dData = null;
        DataTable dCustTable = null;
        Decimal mRemaining = 0;
        Decimal tPrepaid = 0;
        DataTable dTrans = null;
        DataRow dTrans2 = null;
        List<String> Command_Text = new List<String>();
        List<object> lParam = new List<System.Object>();

        String sLastCommand = "CustHour.applyPrepaidHours " + globals.QuotedStr(dLabor["UID"].ToString())  + ", " + globals.QuotedStr(forceIt.ToString()) + ", " + globals.QuotedStr(CustUID)  + ", " + globals.QuotedStr(BillUID);

        try
        {

            long orderNum = globals.GetLongInt(dLabor["OrderNumber"].ToString());
            String dCustUID = "";
            String BillingUID = "";

            //Get Prepaid Transactions that have not already been applied.
            dTrans2 = dbRoutines.getDataRow("Select sum(transAmount * -1) as TransQty from CustHourTrans where detailuid = @p1", dLabor["UID"].ToString());

            // A normal call takes the customer and billing company from the order; a forced call
            // uses the ones passed in.
            if (!forceIt)//normal call
            {
                Command_Text.Add("Select UID, CustUID, BillingUID from service where invoicetypecode = 7 and uid = @p1");
                Command_Text.Add("union select uid, CustUID, billingUID from install where invoicetypeCode = 7 and uid = @p1");
                Command_Text.Add("union select UID, custUID, BillingUID from invoice where invoicetypecode <> 7 and invoicetypecode <> 8 and UID = @p1");
                // One OrderUID is tried against service, install and invoice; if none matches,
                // both UIDs stay empty.
                dData = dbRoutines.getDataRow(globals.ListToString(Command_Text), dLabor["OrderUID"].ToString());
                if (dData != null)
                {
                    if (!globals.IsEmpty(dData["UID"].ToString()))
                    {
                        dCustUID = dData["CustUID"].ToString();
                        BillingUID = dData["BillingUID"].ToString();
                    }
                }
            }
            else
            {
                //It was called from the order screen. 
                dCustUID = CustUID;
                BillingUID = BillUID;
            }


            // Zero or negative BillHours count as 0, so a labor row cut to no hours gives back
            // everything it drew.
            if (globals.GetDecimal(dLabor["BillHours"].ToString()) > 0)
                mRemaining = globals.GetDecimal(dLabor["billHours"].ToString());

            // E.g. BillHours 8 with 5 drawn leaves 3 to draw; BillHours 4 with 6 drawn gives -2,
            // meaning 2 hours go back.
            mRemaining = mRemaining - globals.GetDecimal(dTrans2["TransQty"].ToString());

            // Walks this labor's ledger rows newest first and posts the amounts back to each row's
            // block until mRemaining reaches 0.
            if (mRemaining < 0)
            {
                lParam.Clear();
                lParam.Add(dLabor["UID"]);
                dTrans = dbRoutines.getDataTable("Select * from CustHourTrans where DetailUID = @p1 order by transdate desc", dLabor["UID"]);

                foreach (DataRow dT in dTrans.Rows)
                {
                    // The block is fetched for each row so addLaborTrans starts from its current
                    // Remaining.
                    dData = dbRoutines.getDataByUID("CustHours", dT["PrepaidUID"].ToString());

                    // Compares magnitudes: with mRemaining -2 and a row of -3, 2 is less than 3,
                    // so only +2 is posted and the loop stops; a row of -1 returns all 1 and
                    // leaves -1.
                    if ((mRemaining * -1) >= (globals.GetDecimal(dT["TransAmount"].ToString()) * -1))
                    {
                        //we can use the entire remaining amount and use it all 
                        addLaborTrans(dLabor, (globals.GetDecimal(dT["TransAmount"].ToString()) * -1), "Labor reversal", dData);
                        mRemaining = mRemaining + (globals.GetDecimal(dT["TransAmount"].ToString()) * -1);

                    }
                    else
                    {
                        addLaborTrans(dLabor, (mRemaining * -1), "Labor reversal", dData);
                        mRemaining = 0;
                    }

                    if (mRemaining == 0) break;
                }
            }
            else if (mRemaining > 0)
            {
                //we still need to get prepaid hours for this labor.
                //Get the Billing and the BillTo for this order
                lParam.Clear();
                lParam.Add(dCustUID);
                // @p2 is added only when the labor has a service item, matching the query text
                // chosen below.
                if (!globals.IsEmpty(dLabor["ServiceItemUID"].ToString())) lParam.Add(dLabor["ServiceItemUID"]);

                Command_Text.Clear();
                Command_Text.Add("Select * from custHours where isExpired = 'false' and Remaining > 0 and ");
                // Blocks with no service item serve any labor; a block tied to a service item
                // serves only labor on that same item.
                if (!globals.IsEmpty(dLabor["ServiceItemUID"].ToString())) Command_Text.Add("(coalesce(len(serviceitemuid), 0) = 0 or ServiceItemUID = @p2)");
                else Command_Text.Add("(coalesce(len(serviceitemuid), 0) = 0)");
                Command_Text.Add("and custuid = @p1 order by DateIn");
                dCustTable = dbRoutines.getDataTable(globals.ListToString(Command_Text), lParam);
                if (dCustTable != null)
                {
                    foreach (DataRow dR in dCustTable.Rows)
                    {

                        // E.g. 5 hours needed and blocks with 3 and 4 remaining: the first is
                        // emptied with -3, the second gives -2, and the loop stops.
                        if (mRemaining >= globals.GetDecimal(dR["Remaining"].ToString()))
                        {
                            //we can use the entire remaining amount and use it all 
                            mRemaining = mRemaining - globals.GetDecimal(dR["Remaining"].ToString());
                            addLaborTrans(dLabor, (globals.GetDecimal(dR["Remaining"].ToString()) * -1), "Used on " + orderNum.ToString(), dR);

                        }
                        else
                        {
                            addLaborTrans(dLabor, (mRemaining * -1), "Used on " + orderNum.ToString(), dR);
                            mRemaining = 0;
                        }

                        if (mRemaining == 0) break;
                    }
                }

                // The billing company's blocks are used only for what the customer's blocks could
                // not cover and only when it differs from the customer.
                if (mRemaining > 0 && BillingUID != dCustUID)
                {
                    //need to get rest of hours from Billing
                    lParam.Clear();
                    lParam.Add(BillingUID);
                    if (!globals.IsEmpty(dLabor["ServiceItemUID"].ToString())) lParam.Add(dLabor["ServiceItemUID"]);

                    Command_Text.Clear();
                    Command_Text.Add("Select * from custHours where isExpired = 'false' and Remaining > 0 and ");
                    if (!globals.IsEmpty(dLabor["ServiceItemUID"].ToString())) Command_Text.Add("(coalesce(len(serviceitemuid), 0) = 0 or ServiceItemUID = @p2)");
                    else Command_Text.Add("(coalesce(len(serviceitemuid), 0) = 0)");
                    Command_Text.Add("and custuid = @p1 order by DateIn");



                    dCustTable = dbRoutines.getDataTable(globals.ListToString(Command_Text), lParam);
                    if (dCustTable != null)
                    {
                        foreach (DataRow dR in dCustTable.Rows)
                        {

                            if (mRemaining >= globals.GetDecimal(dR["Remaining"].ToString()))
                            {
                                //we can use the entire remaining amount and use it all 
                                mRemaining = mRemaining - globals.GetDecimal(dR["Remaining"].ToString());
                                addLaborTrans(dLabor, (globals.GetDecimal(dR["Remaining"].ToString()) * -1), "Used on " + orderNum.ToString(), dR);

                            }
                            else
                            {
                                addLaborTrans(dLabor, (mRemaining * -1), "Used on order #" + orderNum.ToString(), dR);
                                mRemaining = 0;
                            }

                            if (mRemaining == 0) break;
                        }
                    }
                }
            }



            //Get total Prepaid Used and store it in the Labor Prepaid hours
            dTrans2 = dbRoutines.getDataRow("Select sum(transAmount * -1) as TransQty from CustHourTrans where detailuid = @p1", dLabor["UID"].ToString());

            // Re-summed after the new rows, so PrepaidHours reflects every draw and reversal for
            // this labor.
            if (dTrans2 != null)
            {
                tPrepaid = globals.GetDecimal(dTrans2["TransQty"].ToString());

                // A net of zero or less is stored as 0.
                if (tPrepaid > 0)
                    dLabor["PREPAIDHOURS"] = tPrepaid;
                else
                    dLabor["PrepaidHours"] = 0;
            }
            else
                dLabor["PrepaidHours"] = 0;
       
        }
        catch (Exception exc)
        {
            dbglobals.writeELog(sLastCommand, exc.Message, exc);
            throw exc;
        }
    }

    /// <summary>
    /// Undoes all prepaid usage for a labor row by posting, for each block it drew from, the
    /// negation of that block's net amount. An empty lbl is replaced by a label with the order
    /// number. PrepaidHours is zeroed in memory only, and the caller persists it.
    /// </summary>
    public static void clearPrepaidHours(DataRow dLabor, String lbl)
    {
            DataRow dCustHours = null;
            DataTable dThours = null;
            List<String> Command_Text = new List<String>();
            List<object> lParam = new List<System.Object>();
            String lb1 = lbl;

            String sLastCommand = "CustHour.clearPrepaidHours " + globals.QuotedStr(dLabor["UID"].ToString()) + ", " + globals.QuotedStr(lbl);
            try
            {
                if (lb1 == "") lb1 = "Clear prepaid Hours for " + dLabor["OrderNumber"].ToString();

                //See if it has been applied to the labor if so reverse the transactions
                if (globals.GetDecimal(dLabor["PrepaidHours"].ToString()) > 0)
                {
                    //If the logic sdead correctly then there should be rows with the clHourUID
                    dThours = dbRoutines.getDataTable("Select prepaidUID, sum(transAmount) as tAmount from CustHourTrans where DetailUID = @p1 group by prepaidUID", dLabor["UID"]);

                    // Each group's tAmount is the block's net for this labor, e.g. -3 and +1 give
                    // -2, so +2 is posted and that block nets to zero.
                    if (dThours != null)
                    {
                        foreach (DataRow dR in dThours.Rows)
                        {

                            dCustHours = dbRoutines.getDataByUID("CustHours", dR["PrepaidUID"].ToString());
                            addLaborTrans(dLabor, (globals.GetDecimal(dR["tAmount"].ToString()) * -1), lb1, dCustHours);
                        }
                    }
                }

                // Zeroed even when nothing was posted, so the labor row never claims hours without
                // ledger rows behind them.
                dLabor["PrepaidHours"] = 0;
            }
            catch (Exception exc)
            {
                dbglobals.writeELog(sLastCommand, exc.Message, exc);
                throw exc;
            }
    }

    /// <summary>
    /// Like addCHTrans, but it ties the row to the order and labor through OrderUID and DetailUID,
    /// which the per-labor sums select on, and it writes the block's remaining column itself. E.g.
    /// Remaining 4 and tAmount -3 record 4, -3 and 1.
    /// </summary>
    private static void addLaborTrans(DataRow dLabor, decimal tAmount, String transType, DataRow dCustHours )
    {
    
            DataRow dCT = dbRoutines.NewRec("CustHourTrans", "CT");

            String sLastCommand = "CustHour.addLaborTrans " + globals.QuotedStr(dLabor["UID"].ToString()) + ", " + tAmount.ToString() + ", " + globals.QuotedStr(transType) + ", " + globals.QuotedStr(dCustHours["UID"].ToString());
            

            try
            {
                dCT["CustUID"] = dCustHours["CustUID"];
                dCT["PrepaidUID"] = dCustHours["UID"];
                dCT["transDate"] = DateTime.Now;
                dCT["StartAmount"] = dCustHours["Remaining"];
                dCT["TransAmount"] = tAmount;
                dCT["EndAmount"] = globals.GetDecimal(dCustHours["Remaining"].ToString()) + tAmount;
                dCT["TransType"] = transType;
                dCT["OrderUID"] = dLabor["OrderUID"];
                dCT["DetailUID"] = dLabor["UID"];
                dCT["EditDateTime"] = DateTime.Now;
                dCT["EditUID"] = dLabor["EditUID"];
                dCT["whoEdit"] = dLabor["whoEdit"];
                //We are probably within a trigger so can not use the players passed
                //to use a sql command.
                dbRoutines.InsertRecord(dCT, "CustHourTrans");

                //update the parent to reflect the change.
                dCustHours["Remaining"] = dCT["EndAmount"];

                // This is an update on CustHours, the table CustHourUpdate is declared on.
                dbRoutines.UpdateTable(dCustHours, "custHours", "remaining");
            }
        catch (Exception exc)
        {
            dbglobals.writeELog(sLastCommand, exc.Message, exc);
            throw exc;
        }
    }

    /// <summary>
    /// Releases the prepaid hours of every task on an order that currently holds some, writing the
    /// new PrepaidHours back to each row.
    /// </summary>
    public static void clearOrderPrepaids(String orderuid)
    {
        DataTable dTable = null;
        String sLastCommand = "CustHour.clearOrderPrepaid " + globals.QuotedStr(orderuid);
        
        
        try
        {


            
            //Any Prepaidhours would have been adjusted in code. There may be some left over Labor records that were not 
            //used so we should have cleared them. No harm in doubling up so just check for PrepaidHours in the Labor.

            dTable = dbRoutines.getDataTable("Select * from ordertask where orderuid = @p1 and prepaidHours > 0", orderuid);
            if (dTable != null)
            {
                foreach (DataRow dT in dTable.Rows)
                {
                    clearPrepaidHours(dT, "Customer or Billing Company changed on order # " + dT["OrderNumber"].ToString());
                    // Only the prepaidHours column is written, since clearPrepaidHours changes
                    // nothing else on the task row.
                    dbRoutines.UpdateTable(dT, "orderTask", "prepaidHours");
                }
            }
        }
        catch (Exception exc)
        {
            dbglobals.writeELog(sLastCommand, exc.Message, exc);
            throw exc;
        }
    }

    /// <summary>
    /// Redraws prepaid hours for every task on an order with billed hours, using the given customer
    /// and billing company instead of the order's stored ones.
    /// </summary>
    public static void applyOrderPrepaids(String CustUID, String BillUID, String orderuid)
    {
        DataTable dTable = null;
        String sLastCommand = "CustHour.appOrderPrepaid " + globals.QuotedStr(CustUID) + ", " + globals.QuotedStr(BillUID) + ", " + globals.QuotedStr(orderuid);
       

        try
        {

            // Tasks with BillHours of zero or less are skipped here, so any hours they still hold
            // are not given back by this call.
            dTable = dbRoutines.getDataTable("Select * from ordertask where orderuid = @p1 and BillHours > 0", orderuid);
            if (dTable != null)
            {
                foreach (DataRow dT in dTable.Rows)
                {
                    // forceIt is true, so applyPrepaidHours skips the order lookup and uses
                    // CustUID and BillUID as passed.
                    applyPrepaidHours(dT, true, CustUID, BillUID);
                    dbRoutines.UpdateTable(dT, "orderTask", "prepaidHours");
                }
            }
        }
        catch (Exception exc)
        {
            dbglobals.writeELog(sLastCommand, exc.Message, exc);
            throw exc;
        }
    }
}
