/*
 * Repairs and reshapes data in a SQL Server database from CLR stored procedures, mostly by sending
 * set-based UPDATE, INSERT and DELETE statements through dbRoutines and in a few places by walking
 * rows in C#. DoAFix runs a numbered fix between calls that switch all triggers off and back on,
 * while the other public entry points are called directly with a step number or table name. The
 * contact fixes form a chain: Process504 creates contact rows from flat contact names,
 * UpdateContact writes the new contact UIDs back onto the owning rows, and Process505 and
 * Process217 copy e-mail and phone data between the two shapes. No state is kept in the class
 * between calls, and every method works only through database tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using System.Data;
using System.Security.Cryptography;
using Microsoft.SqlServer.Server;

/// <summary>
/// Holds only static methods. Each public method marked SqlProcedure is exposed to SQL Server as a
/// stored procedure once the assembly is registered, while the private Process methods are reached
/// only through DoAFix. Most methods follow one error pattern: log the failure through
/// dbglobals.writeELog under a name built from the method and its arguments, then rethrow.
/// </summary>
public class FixIt 
{
    /// <summary>
    /// Runs one fix chosen by number. The log name carries the number, so a logged failure shows
    /// which fix failed. A number matched by no case does no work, but triggers are still switched
    /// off and back on around the empty switch. An exception from the chosen fix is logged,
    /// triggers are switched back on, and the exception is rethrown to the SQL caller.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void DoAFix(int afunction) 
    {
        string sProcName = "FixIt.DoAFix " + afunction.ToString();

        try
        {
            // All triggers are off while the bulk fixes run, so per-row trigger logic does not
            // fire on every updated row. They are turned back on after the selected fix, whether
            // it completes or fails.
            dbRoutines.DisableAllTriggers();
            // Case 520 ends by calling DoAFix(366) itself, so that path enters this method a
            // second time and passes through its own disable and enable pair before Process520
            // returns here.
            switch (afunction)
               {
                    case 325:
                        Process325();
                        break;
                    case 520:
                        Process520();
                        break;
                    case 366:
                        Process366(); // Reconciles inventory.
                        break;
                    case 603:
                        Process603(); // sets the state of CustEquip for existing data.
                        break;
                    case 817:   // Convert Views to Tables
                        Conversions.ConvertViews();
                        break;
                    case 1208:
                        Process1208();
                        break;
                }
            // If this call itself throws, the catch block logs that exception and calls
            // EnableAllTriggers a second time before rethrowing.
            dbRoutines.EnableAllTriggers();
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(sProcName, ex.Message, ex);
            dbRoutines.EnableAllTriggers();
            // Rethrowing after logging lets the SQL caller see the failure as well as the error
            // log.
            throw ex;
        }
    } // doAFix


    /// <summary>
    /// Records a snapshot for one inventory item and then one for each of its location rows in
    /// InvenDetail, passing current quantities and sums to Inventory.AddSnapShot. An ItemUID that
    /// getDataByUID does not find records nothing and raises no error. The item call passes an
    /// empty string as the second argument, while each location call passes its InvenDetail UID, so
    /// the item row and the location rows differ in that argument.
    /// </summary>
    public static void CreateSnapShot(string ItemUID)
    {
        DataRow aItem = null;
        DataSet aDS = null;
        string sProcName = "FixIt.CreateSnapshot " + globals.QuotedStr(ItemUID);

        try
        {
            aItem = dbRoutines.getDataByUID("Inventory", ItemUID);
            if (aItem != null)
            {
                // Quantity, Available and Reserved go through globals.GetDecimal and Cost, SumCost
                // and SumRetail through globals.GetCurrency; the argument order is quantity,
                // available, reserved, cost, sum cost, sum retail.
                Inventory.AddSnapShot(aItem["UID"].ToString(), "", globals.GetDecimal(aItem["Quantity"].ToString()),
                    globals.GetDecimal(aItem["Available"].ToString()), globals.GetDecimal(aItem["Reserved"].ToString()), globals.GetCurrency(aItem["Cost"].ToString()),
                    globals.GetCurrency(aItem["SumCost"].ToString()), globals.GetCurrency(aItem["SumRetail"].ToString()));
                // The item UID is bound as parameter @p1 rather than joined into the SQL text.
                // "Table" is the default name a DataAdapter gives the first result set of a fill.
                aDS = dbRoutines.getDataSet("Select * from InvenDetail where ItemUID = @p1", aItem["UID"]);
                foreach (DataRow aLoc in aDS.Tables["Table"].Rows)
                {
                    // Quantities and sums come from the location row, but the cost argument is
                    // read from the item row, so every location of an item is recorded with the
                    // item's single Cost.
                    Inventory.AddSnapShot(aLoc["ItemUID"].ToString(), aLoc["UID"].ToString(), globals.GetDecimal(aLoc["Quantity"].ToString()),
                        globals.GetDecimal(aLoc["Available"].ToString()), globals.GetDecimal(aLoc["Reserved"].ToString()), globals.GetCurrency(aItem["Cost"].ToString()),
                        globals.GetCurrency(aLoc["SumCost"].ToString()), globals.GetCurrency(aLoc["SumRetail"].ToString()));
                }
            }
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(sProcName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Same two-level snapshot as CreateSnapShot, but through Inventory.AddRangedSnapShot, with
    /// sDate and eDate placed after the two UID arguments. The dates are also formatted into the
    /// log name; this method does not compare them, so their order is left to AddRangedSnapShot.
    /// </summary>
    public static void CreateRangedSnapShot(string ItemUID, DateTime sDate, DateTime eDate)
    {
        DataRow aItem = null;
        DataSet aDS = null;
        string sProcName = "FixIt.CreateRangedSnapshot " + globals.QuotedStr(ItemUID) + ", " + globals.QuotedStr(sDate.ToString()) + ", " + globals.QuotedStr(eDate.ToString());

        try
        {
            aItem = dbRoutines.getDataByUID("Inventory", ItemUID);
            if (aItem != null)
            {
                Inventory.AddRangedSnapShot(aItem["UID"].ToString(), "", sDate, eDate, globals.GetDecimal(aItem["Quantity"].ToString()),
                    globals.GetDecimal(aItem["Available"].ToString()), globals.GetDecimal(aItem["Reserved"].ToString()), globals.GetCurrency(aItem["Cost"].ToString()),
                    globals.GetCurrency(aItem["SumCost"].ToString()), globals.GetCurrency(aItem["SumRetail"].ToString()));
                aDS = dbRoutines.getDataSet("Select * from InvenDetail where ItemUID = @p1", aItem["UID"]);
                foreach (DataRow aLoc in aDS.Tables["Table"].Rows)
                {
                    // As in CreateSnapShot, each location is passed the item's Cost while its
                    // quantities and sums come from the InvenDetail row.
                    Inventory.AddRangedSnapShot(aLoc["ItemUID"].ToString(), aLoc["UID"].ToString(), sDate, eDate, globals.GetDecimal(aLoc["Quantity"].ToString()),
                        globals.GetDecimal(aLoc["Available"].ToString()), globals.GetDecimal(aLoc["Reserved"].ToString()), globals.GetCurrency(aItem["Cost"].ToString()),
                        globals.GetCurrency(aLoc["SumCost"].ToString()), globals.GetCurrency(aLoc["SumRetail"].ToString()));
                }
            }
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(sProcName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Adds one contact row to aTable unless a row with the same Name already exists for the same
    /// owner. LinkField names the owner column; an empty LinkField means Custuid, which every
    /// CustCont and SalesContacts call relies on, while the vContact call passes VendorUID. Email
    /// is written only when a new row is inserted, so an existing contact keeps its own e-mail.
    /// Example: two calls for owner C1 with name "Pat", first with e-mail x and then with y, leave
    /// one row with e-mail x.
    /// </summary>
    private static void AddAContact(string aTable, string aName, string aUID, string aEmail, string LinkField)
    {    
        string linkUID; 
        DataRow aRow = null;
        List<object> aList = new List<object>();
        string sProcName = "FixIt.AddAContact " + globals.QuotedStr(aTable) + ", " + globals.QuotedStr(aName) + ", " + globals.QuotedStr(aUID) + ", " +
                            globals.QuotedStr(aEmail) + ", " + globals.QuotedStr(LinkField);

        try
        {
            if (LinkField == "") linkUID = "Custuid"; else linkUID = LinkField;
            aList.Add(aName);
            aList.Add(aUID);
            // The table and column names are joined into the SQL text, while the name and owner
            // UID are bound as @p1 and @p2 in list order, so aName must be added before aUID. A
            // null row means no contact of that name exists for that owner.
            aRow = dbRoutines.getDataRow("Select UID from " + aTable + " where Name = @p1 and " + linkUID + " = @p2", aList);
            if (aRow == null)
            {
                // Only the owner column, Name and Email are set here; every other column keeps
                // whatever NewRec put into the new row before InsertRecord writes it.
                aRow = dbRoutines.NewRec(aTable, "CV");
                aRow[linkUID] = aUID;
                aRow["Name"] = aName;
                aRow["Email"] = aEmail;
                dbRoutines.InsertRecord(aRow, aTable);
            }
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(sProcName, ex.Message, ex);
            throw ex;
        }
    }

  


    /// <summary>
    /// Recalculates totals for every inventory item by calling Inventory.ReCalcInventoryTotals once
    /// per UID, in the order the query returns them. The work is row by row in C#, so its time
    /// grows with the number of items. A failure on one item stops the loop, is logged and
    /// rethrown, and the items after it are not recalculated. DoAFix reaches it both as fix 366 and
    /// at the end of Process520.
    /// </summary>
    private static void Process366()
    {
        DataSet aDS = null;
        int cnt;
        string sProcName = "FixIt.Process366";

        try
        {
            aDS = dbRoutines.GetDataSet("Select UID from inventory");
            cnt = 0;
            if (aDS != null)
            {
                foreach (DataRow aRow in aDS.Tables["Table"].Rows)
                {
                    cnt = cnt + 1;
                    Inventory.ReCalcInventoryTotals(aRow["UID"].ToString());
                }
            }
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(sProcName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Creates missing contact rows from the flat contact names kept on other tables, one source
    /// table per Step from 1 to 9; any other Step does nothing. Each query selects only names not
    /// already present for that owner in the target table, and AddAContact checks again before
    /// inserting, so running a step twice adds nothing the second time. UpdateContact with the same
    /// Step number then matches the source rows to these contacts by name and owner.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void Process504(int Step)
    {
        DataSet aDS = null;
        string sProcName = "FixIt.Process504 " + Step.ToString();

        try
        {
            if (Step == 1) // Add cust Contacts
            {
                // Step 1 reads three name columns of Cust in turn: Contact with Email, BillContact
                // with BillingEmail, and MailContact with MailingEmail, each aliased to Contact
                // and Email so one loop body serves all three. DISTINCT covers UID, name and
                // e-mail together, so one name with two different e-mails can come back twice;
                // AddAContact then inserts it once, with the first e-mail returned.
                aDS = dbRoutines.GetDataSet("Select distinct c.uid, c.contact, c.Email from cust c where coalesce(len(c.Contact), 0) > 0 and c.contact not in(select name from CustCont where custuid = c.UID)");
                if (aDS != null)
                {
                    foreach (DataRow aRow in aDS.Tables["Table"].Rows)
                    {
                        // The SQL length test already drops empty names; this check also skips any
                        // name that globals.IsEmpty rejects before AddAContact is called.
                        if (!globals.IsEmpty(aRow["Contact"].ToString()))
                            AddAContact("CustCont", aRow["Contact"].ToString(), aRow["UID"].ToString(), aRow["Email"].ToString(), "");
                    }
                }
                // The main-contact pass has already inserted its rows, so a billing contact with
                // the same name as the main contact is excluded by the NOT IN test here and shares
                // that one contact row.
                aDS = dbRoutines.GetDataSet("Select distinct c.uid, c.BillContact as Contact, C.BillingEmail as Email from cust c where "
                    + " coalesce(len(c.BillContact), 0) > 0 "
                    + " and c.BillContact not in (select Name from CustCont where custuid = c.UID)");
                if (aDS != null)
                {
                    foreach (DataRow aRow in aDS.Tables["Table"].Rows)
                    {
                        if (!globals.IsEmpty(aRow["Contact"].ToString()))
                            AddAContact("CustCont", aRow["Contact"].ToString(), aRow["UID"].ToString(), aRow["Email"].ToString(), "");
                    }
                }
                aDS = dbRoutines.GetDataSet("Select distinct c.uid, c.MailContact Contact, C.MailingEmail as Email from cust c where  "
                    + " coalesce(len(c.MailContact), 0) > 0 and "
                    + " c.MailContact not in (select Name from CustCont where custuid = c.UID)");
                if (aDS != null)
                {
                    foreach (DataRow aRow in aDS.Tables["Table"].Rows)
                    {
                        if (!globals.IsEmpty(aRow["Contact"].ToString()))
                            AddAContact("CustCont", aRow["Contact"].ToString(), aRow["UID"].ToString(), aRow["Email"].ToString(), "");
                    }
                }
            }
            else if (Step == 2) // Add Maint
            {
                // Step 2 reads Maint, whose owner column is CustUID rather than UID; aliasing
                // CustUID as UID lets the loop pass it to AddAContact as the owner of a CustCont
                // row. Maint gets a main and a billing pass but no mailing pass.
                aDS = dbRoutines.GetDataSet("Select distinct c.Custuid as UID, c.Contact, C.Email from Maint c where "
                    + " coalesce(len(c.Contact), 0) > 0 and "
                    + " c.Contact not in (select Name from CustCont where custuid = c.CustUID)");
                if (aDS != null)
                {
                    foreach (DataRow aRow in aDS.Tables["Table"].Rows)
                    {
                        if (!globals.IsEmpty(aRow["Contact"].ToString()))
                            AddAContact("CustCont", aRow["Contact"].ToString(), aRow["UID"].ToString(), aRow["Email"].ToString(), "");
                    }
                }
                aDS = dbRoutines.GetDataSet("Select distinct c.Custuid as UID, c.BillContact as Contact, C.BillingEmail as Email from Maint c where "
                    + " coalesce(len(c.BillContact), 0) > 0 and "
                    + " c.BillContact not in (select Name from CustCont where custuid = c.CustUID)");
                if (aDS != null)
                {
                    foreach (DataRow aRow in aDS.Tables["Table"].Rows)
                    {
                        if (!globals.IsEmpty(aRow["Contact"].ToString()))
                            AddAContact("CustCont", aRow["Contact"].ToString(), aRow["UID"].ToString(), aRow["Email"].ToString(), "");
                    }
                }
               
            } // advance sales
            else if (Step == 3)
            {
                // Step 3 first copies OppUID into CustUID on existing SalesContacts rows wherever
                // OppUID is set, so the NOT IN tests and AddAContact lookups below, which match on
                // CustUID, see those rows under the UID held in OppUID.
                dbRoutines.ExecQuery("Update SalesContacts set CustUID = OppUID where oppuid is not null");
                aDS = dbRoutines.GetDataSet("Select distinct c.uid, c.contact, c.Email from Sales  c where "
                + " coalesce(len(c.Contact), 0) > 0 "
                + " and c.Contact not in(select name from SalesContacts where custuid = C.UID)");
                if (aDS != null)
                {
                    foreach (DataRow aRow in aDS.Tables["Table"].Rows)
                    {
                        if (!globals.IsEmpty(aRow["Contact"].ToString()))
                            AddAContact("SalesContacts", aRow["Contact"].ToString(), aRow["UID"].ToString(), aRow["Email"].ToString(), "");
                    }
                }
                aDS = dbRoutines.GetDataSet("Select distinct c.uid, c.Billcontact as Contact, c.BillingEmail as email from Sales c where"
                + " coalesce(len(c.BillContact), 0) >  0  and c.BillContact not in(select name from SalesContacts where custuid = c.UID)");
                if (aDS != null)
                {
                    foreach (DataRow aRow in aDS.Tables["Table"].Rows)
                    {
                        if (!globals.IsEmpty(aRow["Contact"].ToString()))
                            AddAContact("SalesContacts", aRow["Contact"].ToString(), aRow["UID"].ToString(), aRow["Email"].ToString(), "");
                    }
                }
                aDS = dbRoutines.GetDataSet("Select distinct c.uid, c.MailContact as Contact, c.mailingemail as email from Sales C where "
                    + " coalesce(len(c.MailContact), 0) > 0 and "
                    + " c.MailContact not in(select name from SalesContacts where custuid = c.UID)");
                if (aDS != null)
                {
                    foreach (DataRow aRow in aDS.Tables["Table"].Rows)
                    {
                        if (!globals.IsEmpty(aRow["Contact"].ToString()))
                            AddAContact("SalesContacts", aRow["Contact"].ToString(), aRow["UID"].ToString(), aRow["Email"].ToString(), "");
                    }
                }
               
            }
            else if (Step == 4) // proposals
            {
                // Step 4 splits proposals by owner: a proposal with a CustUID gets its contact in
                // CustCont under that customer, and only a proposal with an empty CustUID and a
                // non-empty SalesUID reaches the second query, which files its contact in
                // SalesContacts under the SalesUID.
                aDS = dbRoutines.GetDataSet("Select distinct c.Custuid as UID, c.Contact as Contact, c.Email from Proposal C where "
                    + " coalesce(Len(C.CustUID), 0) > 0 and coalesce(Len(c.Contact), 0) > 0 and "
                    + " c.Contact not in(select name from CustCont where custuid = c.CustUID)");
                if (aDS != null)
                {
                    foreach (DataRow aRow in aDS.Tables["Table"].Rows)
                    {
                        if (!globals.IsEmpty(aRow["Contact"].ToString()))
                            AddAContact("CustCont", aRow["Contact"].ToString(), aRow["UID"].ToString(), aRow["Email"].ToString(), "");
                    }
                }
                aDS = dbRoutines.GetDataSet("Select distinct c.Salesuid as UID, c.Contact as Contact, c.Email from Proposal C where "
                    + " coalesce(Len(c.CustUID), 0) = 0 and coalesce(Len(C.SalesUID), 0) > 0 and coalesce(len(c.Contact), 0) > 0 and"
                    + " c.Contact not in(select name from SalesContacts where custuid = c.SalesUID)");
                if (aDS != null)
                {
                    foreach (DataRow aRow in aDS.Tables["Table"].Rows)
                    {
                        if (!globals.IsEmpty(aRow["Contact"].ToString()))
                            AddAContact("SalesContacts", aRow["Contact"].ToString(), aRow["UID"].ToString(), aRow["Email"].ToString(), "");
                    }
                }
                
            } //services
            else if (Step == 5) 
            {
                // Steps 5 and 6 treat Service and Install the same way: only the main Contact
                // column is read, and rows without a CustUID are excluded in SQL.
                aDS = dbRoutines.GetDataSet("Select distinct c.Custuid as UID, c.Contact as Contact, c.Email from Service C where "
                            + " coalesce(len(C.CustUID), 0) > 0 and coalesce(len(c.Contact), 0) > 0 and "
                            + " c.Contact not in(select name from CustCont where custuid = c.CustUID)");
                if (aDS != null)
                {
                    foreach (DataRow aRow in aDS.Tables["Table"].Rows)
                    {
                        if (!globals.IsEmpty(aRow["Contact"].ToString()))
                            AddAContact("CustCont", aRow["Contact"].ToString(), aRow["UID"].ToString(), aRow["Email"].ToString(), "");
                    }
                }
            } // installs
            else if (Step == 6) 
            {
                aDS = dbRoutines.GetDataSet("Select distinct c.Custuid as UID, c.Contact as Contact, c.Email from Install C where "
                            + " coalesce(len(C.CustUID), 0) > 0 and coalesce(len(c.Contact), 0) > 0 and "
                            + " c.Contact not in(select name from CustCont where custuid = c.CustUID)");
                if (aDS != null)
                {
                    foreach (DataRow aRow in aDS.Tables["Table"].Rows)
                    {
                        if (!globals.IsEmpty(aRow["Contact"].ToString()))
                            AddAContact("CustCont", aRow["Contact"].ToString(), aRow["UID"].ToString(), aRow["Email"].ToString(), "");
                    }
                }
            } // Invoices
            else if (Step == 7)
            {
                // Steps 7 and 8 file the billing contact under BillingUID rather than CustUID.
                // Example: an invoice with CustUID A, BillingUID B, Contact "Lee" and BillContact
                // "Kim" yields "Lee" as a CustCont row owned by A and "Kim" as one owned by B.
                aDS = dbRoutines.GetDataSet("Select distinct c.Custuid as UID, c.Contact as Contact, C.Email from Invoice C where "
                            + " coalesce(len(C.CustUID), 0) > 0 and coalesce(len(c.Contact), 0) > 0 and "
                            + " c.Contact not in(select name from CustCont where custuid = c.CustUID)");
                if (aDS != null)
                {
                    foreach (DataRow aRow in aDS.Tables["Table"].Rows)
                    {
                        if (!globals.IsEmpty(aRow["Contact"].ToString()))
                            AddAContact("CustCont", aRow["Contact"].ToString(), aRow["UID"].ToString(), aRow["Email"].ToString(), "");
                    }
                }
                aDS = dbRoutines.GetDataSet("Select distinct c.BillingUID as UID, c.BillContact as Contact, c.BillingEmail as Email from Invoice C where "
                            + " coalesce(len(C.BillingUID), 0) > 0 and coalesce(len(c.BillContact), 0) > 0 " 
                            + " and c.BillContact not in(select name from CustCont where custuid = c.BillingUID)");
                if (aDS != null)
                {
                    foreach (DataRow aRow in aDS.Tables["Table"].Rows)
                    {
                        if (!globals.IsEmpty(aRow["Contact"].ToString()))
                            AddAContact("CustCont", aRow["Contact"].ToString(), aRow["UID"].ToString(), aRow["Email"].ToString(), "");
                    }
                }
            } // recurreing
            else if (Step == 8) 
            {
                aDS = dbRoutines.GetDataSet("Select distinct c.Custuid as UID, c.Contact as Contact, c.Email from Recurring C where "
                            + " coalesce(len(C.CustUID), 0) > 0 and coalesce(len(c.Contact), 0) > 0 and "
                            + " c.Contact not in(select name from CustCont where custuid = c.CustUID)");
                if (aDS != null)
                {
                    foreach (DataRow aRow in aDS.Tables["Table"].Rows)
                    {
                        if (!globals.IsEmpty(aRow["Contact"].ToString()))
                            AddAContact("CustCont", aRow["Contact"].ToString(), aRow["UID"].ToString(), aRow["Email"].ToString(), "");
                    }
                }
                aDS = dbRoutines.GetDataSet("Select distinct c.BillingUID as UID, c.BillContact as Contact, c.BillingEmail as Email from recurring C where "
                            + " coalesce(len(C.BillingUID), 0) > 0 and coalesce(len(c.BillContact), 0) > 0 "
                            + " and c.BillContact not in(select name from CustCont where custuid = c.BillingUID)");
                if (aDS != null)
                {
                    foreach (DataRow aRow in aDS.Tables["Table"].Rows)
                    {
                        if (!globals.IsEmpty(aRow["Contact"].ToString()))
                            AddAContact("CustCont", aRow["Contact"].ToString(), aRow["UID"].ToString(), aRow["Email"].ToString(), "");
                    }
                }
            }// Vendor
            else if (Step == 9)
            {
                // Step 9 targets vContact, whose owner column is VendorUID, so it is the only call
                // that passes a LinkField to AddAContact.
                aDS = dbRoutines.GetDataSet("Select distinct c.UID, c.Contact, c.Email from vendor C where "
                            + " coalesce(len(c.Contact), 0) > 0 and "
                            + " c.Contact not in(select name from vContact where vendoruid = c.UID)");
                if (aDS != null)
                {
                    foreach (DataRow aRow in aDS.Tables["Table"].Rows)
                    {
                        if (!globals.IsEmpty(aRow["Contact"].ToString()))
                            AddAContact("vContact", aRow["Contact"].ToString(), aRow["UID"].ToString(), aRow["Email"].ToString(), "VendorUID");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(sProcName, ex.Message, ex);
            throw ex;
        }
    }


    /// <summary>
    /// Writes contact UIDs onto source rows for Steps 1 to 9 by joining each flat name column to
    /// the contact table on name and owner, covering the same tables and owner columns as the
    /// matching Process504 step; Step 10 runs Process505(false) instead. A source row whose name
    /// has no contact row for that owner keeps its current UID column, so the matching Process504
    /// step must have created the contacts for a match to be found.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void UpdateContact(int Step)
    {
        string sProcName = "FixIt.UodateContact " + Step.ToString();
        try
        {
            if (Step == 1)
            {
                // Each statement disables and re-enables the table's triggers inside one batch, so
                // the updated rows do not fire trigger logic even when UpdateContact is called
                // directly rather than through DoAFix.
                dbRoutines.ExecQuery("Disable Trigger all on Cust; Update a set a.ContactUID = b.UID  from Cust a, CustCont b where a.Contact = b.Name and a.UID = b.CustUID; Enable Trigger All on Cust;");
                dbRoutines.ExecQuery("Disable Trigger all on Cust; Update a set a.BillContactUID = b.UID  from Cust a, CustCont b where a.BillContact = b.Name and a.UID = b.CustUID; Enable Trigger All on Cust;");
                dbRoutines.ExecQuery("Disable Trigger all on Cust; Update a set a.MailContactUID = b.UID  from Cust a, CustCont b where a.MailContact = b.Name and a.UID = b.CustUID; Enable Trigger All on Cust;");
            }
            else if (Step == 2)
            {
                dbRoutines.ExecQuery("Disable Trigger All on Maint;Update a set a.ContactUID = b.UID  from Maint a, CustCont b where a.Contact = b.Name and a.CustUID = b.CustUID; Enable Trigger All on Maint;");
                dbRoutines.ExecQuery("Disable Trigger all on Maint; Update a set a.BillContactUID = b.UID  from Maint a, CustCont b where a.BillContact = b.Name and a.CustUID = b.CustUID; Enable Trigger All on Maint;");
            }
            else if (Step == 3)
            {
                dbRoutines.ExecQuery("Disable Trigger All on Sales;Update a set a.ContactUID = b.UID  from Sales a, SalesContacts b where a.Contact = b.Name and a.UID = b.CustUID; Enable Trigger All on Sales;");
                dbRoutines.ExecQuery("Disable Trigger All on Sales;Update a set a.BillContactUID = b.UID  from Sales a, SalesContacts b where a.BillContact = b.Name and a.UID = b.CustUID; Enable Trigger All on Sales;");
                dbRoutines.ExecQuery("Disable Trigger All on Sales;Update a set a.MailContactUID = b.UID  from Sales a, SalesContacts b where a.MailContact = b.Name and a.UID = b.CustUID; Enable Trigger All on Sales;");
            }
            else if (Step == 4)
            {
                dbRoutines.ExecQuery("Disable Trigger All on Proposal;Update a set a.ContactUID = b.UID  from Proposal a, CustCont b where a.Contact = b.Name and a.CustUID = b.CustUID; Enable Trigger All on Proposal;");
                // The second proposal update covers only proposals with an empty CustUID, matching
                // them to SalesContacts through SalesUID, the same split Process504 step 4 used
                // when it created those contacts.
                dbRoutines.ExecQuery("Disable Trigger All on Proposal; Update a set a.ContactUID = b.UID  from Proposal a, SalesContacts b where a.Contact = b.Name and a.SalesUID = b.CustUID and coalesce(len(a.CustUID), 0) = 0; Enable Trigger All on Proposal;");
            }
            else if (Step == 5)
                dbRoutines.ExecQuery("Disable Trigger All on Service; Update a set a.ContactUID = b.UID  from Service a, CustCont b where a.Contact = b.Name and a.CustUID = b.CustUID; Enable Trigger All on Service;");
            else if (Step == 6)
                dbRoutines.ExecQuery("Disable Trigger All on Install;Update a set a.ContactUID = b.UID  from Install a, CustCont b where a.Contact = b.Name and a.CustUID = b.CustUID; Enable Trigger all on Install;");
            else if (Step == 7)
            {
                // Steps 7 and 8 match the billing name against contacts owned by BillingUID, where
                // Process504 filed them.
                dbRoutines.ExecQuery("Disable Trigger all on Invoice; Update a set a.ContactUID = b.UID  from Invoice a, CustCont b where a.Contact = b.Name and a.CustUID = b.CustUID; Enable trigger all on Invoice");
                dbRoutines.ExecQuery("Disable Trigger All on Invoice; Update a set a.BillContactUID = b.UID  from Invoice a, CustCont b where a.BillContact = b.Name and a.BillingUID = b.CustUID; Enable Trigger all on Invoice;");
            }
            else if (Step == 8)
            {
                dbRoutines.ExecQuery("Disable trigger all on Recurring;Update a set a.ContactUID = b.UID  from Recurring a, CustCont b where a.Contact = b.Name and a.CustUID = b.CustUID; Enable Trigger All on Recurring;");
                dbRoutines.ExecQuery("Disable Trigger all on Recurring; Update a set a.BillContactUID = b.UID  from Recurring a, CustCont b where a.BillContact = b.Name and a.BillingUID = b.CustUID; Enable Trigger All on Recurring;");
            }
            else if (Step == 9)
                dbRoutines.ExecQuery("Disable Trigger all on Vendor;Update a set a.ContactUID = b.UID  from Vendor a, vContact b where a.Contact = b.Name and a.UID = b.VendorUID; Enable Trigger All on Vendor;");
            else if (Step == 10)
            {
                // Step 10 passes asSales false, so the contact fill works on CustCont joined to
                // Cust.
                Process505(false); // update cust and contact
            }
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(sProcName, ex.Message, ex);
            throw ex;
        }
    }

    

    /// <summary>
    /// Fills empty e-mail and phone fields on contact rows from the flat fields of their owner:
    /// CustCont joined to Cust when asSales is false, SalesContacts joined to Sales when true. Each
    /// join goes through the owner's ContactUID, BillContactUID or MailContactUID, so only contacts
    /// already linked, as UpdateContact does, are reached. A field is written only while the
    /// contact's copy is empty, so a rerun leaves filled fields as they are.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void Process505(bool asSales) 
    {
        List<string> aList = new List<string>();
        string sProcName = "FixIt.Process505 " + globals.QuotedStr(asSales.ToString());

        try
        {
            string aSource;
            if (!asSales) aSource = "CustCont a, Cust b"; else aSource = "SalesContacts a, Sales b";
            // asSales only chooses the table pair placed after FROM; every statement uses alias a
            // for the contact and b for the owner, so both pairs must offer the same column names.
            dbRoutines.ExecQuery("update a set a.Email = b.email from " + aSource + " where a.UID = b.ContactUID AND coalesce(len(A.Email), 0) = 0"); 
            // These two statements update Sales whatever asSales is. They run before the billing
            // e-mail pass, so a Sales row without a bill contact now points at its main contact,
            // and the next statement can give that contact the BillingEmail when its e-mail is
            // still empty after the first pass.
            dbRoutines.ExecQuery("Update sales set billingUID = UID where coalesce(Len(billingUID), 0) = 0");
            dbRoutines.ExecQuery("Update sales set billContactUID = ContactUID where coalesce(len(billContactUID), 0) = 0");
            dbRoutines.ExecQuery("update a set a.Email = b.billingemail from " + aSource + " where a.UID = b.BillContactUID AND coalesce(len(A.Email),  0) = 0"); 
            dbRoutines.ExecQuery("update a set a.Email = b.mailingemail from " + aSource + " where a.UID = b.MailContactUID AND coalesce(len(A.Email), 0) = 0");
            // The main contact's four phone slots take the owner's Phone, Fax, Cell and Pager with
            // the labels Business, Fax, Mobile and Other, each only when that slot is empty and
            // the owner value is present; each f-prefixed column is copied along with its matching
            // number.
            dbRoutines.ExecQuery("update a set a.Phone1 = b.Phone, a.FPhone1 = b.fPhone, a.Phonelbl1 = 'Business' from " + aSource + 
                " where a.UID = b.ContactUID and coalesce(Len(a.Phone1), 0) = 0 and coalesce(len(b.Phone), 0) > 0");
            dbRoutines.ExecQuery("update a set a.Phone2 = b.Fax, a.FPhone2 = b.fFax, a.Phonelbl2 = 'Fax' from " + aSource + 
                " where a.UID = b.ContactUID and coalesce(len(a.Phone2), 0) = 0 " 
                + " and coalesce(len(b.Fax), 0) > 0");
            dbRoutines.ExecQuery("update a set a.Phone3 = b.Cell, a.FPhone3 = b.fCell, a.Phonelbl3 = 'Mobile' from " + aSource + 
                " where a.UID = b.ContactUID and coalesce(len(a.Phone3), 0) = 0 " 
                + " and coalesce(len(b.Cell), 0) > 0");
            dbRoutines.ExecQuery("update a set a.Phone4 = b.Pager, a.FPhone4 = b.fPager, a.Phonelbl4 = 'Other' from " + aSource + 
                " where a.UID = b.ContactUID " 
                + " and coalesce(len(a.Phone4),0) = 0 and coalesce(len(b.Pager), 0) > 0");
            // more phones
            aList.Add("update a set a.Phone1 = b.BillPhone, a.FPhone1 = b.fBillPhone, ");
            aList.Add("a.Phonelbl1 = 'Billing' from "+ aSource + " where a.UID = b.BillContactUID ");
            aList.Add("and coalesce(len(a.Phone1), 0) = 0 and coalesce(len(b.BillPhone), 0) > 0");
            dbRoutines.ExecQuery(globals.ListToString(aList));
            aList.Clear();
            // The billing phone lands in the first empty slot whose earlier slots do not already
            // hold it: the query for slot k needs slot k empty and every earlier slot different
            // from BillPhone. Example: slots "A", empty, "B", empty with BillPhone "C": slot 1 is
            // full, slot 2 gets "C", slot 3 is full, and slot 4 fails because slot 2 now equals
            // "C", so "C" is stored once. With BillPhone "A" every query fails and nothing is
            // copied.
            aList.Add("update a set a.Phone2 = b.BillPhone, a.FPhone2 = b.fBillPhone, a.Phonelbl2 = 'Billing' from ");
            aList.Add(aSource + " where a.UID = b.BillContactUID and coalesce(len(a.Phone2), 0) = 0");
            aList.Add("and a.Phone1 <> b.BillPhone and coalesce(Len(b.BillPhone), 0) > 0");
            dbRoutines.ExecQuery(globals.ListToString(aList));
            aList.Clear();
            aList.Add("update a set a.Phone3 = b.BillPhone, a.FPhone3 = b.fBillPhone, a.Phonelbl3 = 'Billing' from ");
            aList.Add(aSource + " where a.UID = b.BillContactUID and coalesce(len(a.Phone3), 0) = 0 ");
            aList.Add("and a.Phone1 <> b.BillPhone and a.Phone2 <> b.BillPhone and coalesce(len(b.BillPhone), 0) > 0");
            dbRoutines.ExecQuery(globals.ListToString(aList));
            aList.Clear();
            aList.Add("update a set a.Phone4 = b.BillPhone, a.FPhone4 = b.fBillPhone, a.Phonelbl4 = 'Billing' from ");
            aList.Add(aSource + " where a.UID = b.BillContactUID and coalesce(len(a.Phone4), 0) = 0");
            aList.Add("and a.Phone1 <> b.BillPhone and a.Phone2 <> b.BillPhone and a.Phone3 <> b.BillPhone and coalesce(len(b.BillPhone), 0) > 0");
            dbRoutines.ExecQuery(globals.ListToString(aList));
            aList.Clear();
            // The billing fax follows the same slot rule with the label "Bill Fax" and runs after
            // the billing phone passes, so it only takes slots those passes left empty.
            aList.Add("update a set a.Phone1 = b.BillFax, a.FPhone1 = b.fBillFax, ");
            aList.Add("a.Phonelbl1 = 'Bill Fax' from " + aSource + " where a.UID = b.BillContactUID ");
            aList.Add("and coalesce(len(a.Phone1), 0) = 0 and coalesce(len(b.BillFax), 0) > 0");
            dbRoutines.ExecQuery(globals.ListToString(aList));
            aList.Clear();
            aList.Add("update a set a.Phone2 = b.BillFax, a.FPhone2 = b.fBillFax, ");
            aList.Add("a.Phonelbl2 = 'Bill Fax' from " + aSource + " where a.UID = b.BillContactUID ");
            aList.Add("and coalesce(Len(a.Phone2), 0) = 0 and a.Phone1 <> b.BillFax and coalesce(len(b.BillFax), 0) > 0");
            dbRoutines.ExecQuery(globals.ListToString(aList));
            aList.Clear();
            aList.Add("update a set a.Phone3 = b.BillFax, a.FPhone3 = b.fBillFax, ");
            aList.Add("a.Phonelbl3 = 'Bill Fax' from " + aSource + " where a.UID = b.BillContactUID ");
            aList.Add("and coalesce(len(a.Phone3), 0) = 0 and a.Phone1 <> b.BillFax and a.Phone2 <> b.BillFax and coalesce(len(b.BillFax), 0) > 0");
            dbRoutines.ExecQuery(globals.ListToString(aList));
            aList.Clear();
            aList.Add("update a set a.Phone4 = b.BillFax, a.FPhone4 = b.fBillFax, ");
            aList.Add("a.Phonelbl4 = 'Bill Fax' from " + aSource + " where a.UID = b.BillContactUID ");
            aList.Add("and coalesce(len(a.Phone4), 0) = 0 and a.Phone1 <> b.billFax and a.Phone2 <> b.BillFax and a.Phone3 <> b.BillFax ");
            dbRoutines.ExecQuery(globals.ListToString(aList));
            aList.Clear();
            // more phones
            aList.Add("update a set a.Phone1 = b.MailPhone, a.FPhone1 = b.fMailPhone, ");
            // The mailing phone passes run last with the label "Mail Phone", so they only fill
            // slots still empty after the main, billing phone and billing fax passes.
            aList.Add("a.Phonelbl1 = 'Mail Phone' from " + aSource + " where a.UID = b.MailContactUID ");
            aList.Add("and coalesce(len(a.Phone1), 0) = 0 and coalesce(len(b.MailPhone), 0) > 0");
            dbRoutines.ExecQuery(globals.ListToString(aList));
            aList.Clear();
            aList.Add("update a set a.Phone2 = b.MailPhone, a.FPhone2 = b.fMailPhone, ");
            aList.Add("a.Phonelbl2 = 'Mail Phone' from " + aSource + " where a.UID = b.MailContactUID ");
            aList.Add("and coalesce(len(a.Phone2), 0) = 0  and a.Phone1 <> b.MailPhone and coalesce(len(b.MailPhone), 0) > 0");
            dbRoutines.ExecQuery(globals.ListToString(aList));
            aList.Clear();
            aList.Add("update a set a.Phone3 = b.MailPhone, a.FPhone3 = b.fMailPhone, ");
            aList.Add("a.Phonelbl3 = 'Mail Phone' from " + aSource + " where a.UID = b.MailContactUID ");
            aList.Add("and coalesce(len(a.Phone3), 0) = 0  and a.Phone1 <> b.MailPhone and a.Phone2 <> b.MailPhone and coalesce(len(b.MailPhone), 0) > 0");
            dbRoutines.ExecQuery(globals.ListToString(aList));
            aList.Clear();
            aList.Add("update a set a.Phone4 = b.MailPhone, a.FPhone4 = b.fMailPhone, ");
            aList.Add("a.Phonelbl4 = 'Mail Phone' from " + aSource + " where a.UID = b.MailContactUID ");
            aList.Add("and coalesce(len(a.Phone4), 0) = 0  and a.Phone1 <> b.MailPhone and a.Phone2 <> b.MailPhone and a.Phone3 <> b.MailPhone and coalesce(len(b.MailPhone), 0) > 0");
            dbRoutines.ExecQuery(globals.ListToString(aList));
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(sProcName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Links vendors to zones by name and builds work groups from them. ZoneUID is first copied
    /// from the zones row whose Name equals the vendor's Zone, and a vendor whose Zone matches no
    /// zone keeps its old ZoneUID. Only vendors with both ZoneUID and Zone set then feed WorkGroup
    /// and WorkDetail, and the NOT IN tests make the inserts skip UIDs already present, so a rerun
    /// adds only new rows.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void Process1008()    
    {
        List<string> aList = new List<string>();
        string sProcName = "FixIt.Process1008 " ;

        try
        {
            dbRoutines.ExecQuery("Update a set a.zoneuid = b.UID from vendor a, zones b where a.Zone = b.Name");
            // The work group takes the zone's UID as its own UID, which lets each WorkDetail row
            // point at it through WorkGroupUID set to the same ZoneUID.
            aList.Add("Insert into WorkGroup(UID, Name) ");
            aList.Add("Select distinct ZoneUID, Zone from Vendor");
            aList.Add("where coalesce(len(zoneUID), 0) > 0 and coalesce(len(zone), 0) > 0 ");
            aList.Add("and ZoneUID not in (select UID from WorkGroup)");
            dbRoutines.ExecQuery(globals.ListToString(aList));
            aList.Clear();
            // Only vendors with IsSub set to 'true' become members, and the vendor's UID is used
            // both as the WorkDetail UID and as TechUID.
            aList.Add("Insert into WorkDetail(UID, WorkGroupUID, WorkGroup, TechUID, TechName)");
            aList.Add("Select UID, ZoneUID, Zone, UID, Name from Vendor");
            aList.Add("where IsSub = 'true' and coalesce(len(zone), 0) > 0");
            aList.Add("and coalesce(len(zoneUID), 0) > 0 and UID not in (Select UID from WorkDetail)");
            dbRoutines.ExecQuery(globals.ListToString(aList));
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(sProcName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Folds Sales records into Cust and SalesContacts into CustCont. In order: empty contact
    /// addresses are filled from their owners; proposals, callbacks, documents, actions and
    /// proposal lines are re-pointed from a sales UID to the customer whose SalesUID holds it; each
    /// linked Sales row takes its customer's UID; billing and mailing blocks are copied onto
    /// proposals and the other order tables; contacts are moved and the HasLead and hasCust flags
    /// set. Later phases join on values earlier phases write, so their order matters.
    /// </summary>
    private static void Process325()  // convert sales to cust and cust to sales.
    {
        List<string> aList = new List<string>();
        string sProcName = "FixIt.Process325 ";

        try
        {
            // Address passes fill only contacts whose Address1 is empty and country passes only
            // those whose Country is empty, so a contact reached through more than one link keeps
            // the first address written, in the order main, billing, mailing. Example: a contact
            // that is both ContactUID and BillContactUID of one customer gets the main address,
            // and the billing pass skips it.
            aList.Add("update a set a.Address1 = b.Address1, a.Address2 = b.Address2, a.City = b.City, a.St = b.St, a.Zip = b.Zip, ");
            aList.Add("a.AddressBlock = b.AddressBlock");
            aList.Add("from custCont a, cust b where a.UID = b.ContactUID and coalesce(len(a.Address1), 0) = 0;");
            dbRoutines.ExecQuery(globals.ListToString(aList));
            aList.Clear();
            aList.Add("update a set a.country = b.Country");
            aList.Add("from custCont a, cust b where a.UID = b.ContactUID and coalesce(len(a.Country), 0) = 0;");
            dbRoutines.ExecQuery(globals.ListToString(aList));
            aList.Clear();
            aList.Add("update a set a.Address1 = b.BillAddress1, a.Address2 = b.BillAddress2, a.City = b.BillCity, a.St = b.BillSt, a.Zip = b.BillZip, ");
            aList.Add("a.AddressBlock = b.BillAddressBlock");
            aList.Add("from custCont a, cust b where a.UID = b.BillContactUID and coalesce(len(a.Address1), 0) = 0;");
            dbRoutines.ExecQuery(globals.ListToString(aList));
            aList.Clear();
            aList.Add("update a set a.country = b.BillCountry");
            aList.Add("from custCont a, cust b where a.UID = b.BillContactUID and coalesce(len(a.Country), 0) = 0;");
            dbRoutines.ExecQuery(globals.ListToString(aList));
            aList.Clear();
            aList.Add("update a set a.Address1 = b.MailAddress1, a.Address2 = b.MailAddress2, a.City = b.MailCity, a.St = b.MailSt, a.Zip = b.MailZip,");
            aList.Add("a.AddressBlock = b.MailAddressBlock");
            aList.Add("from custCont a, cust b where a.UID = b.MailContactUID and coalesce(len(a.Address1), 0) = 0;");
            dbRoutines.ExecQuery(globals.ListToString(aList));
            aList.Clear();
            aList.Add("update a set a.country = b.MailCountry");
            aList.Add("from custCont a, cust b where a.UID = b.MailContactUID and coalesce(len(a.Country), 0) = 0;");
            dbRoutines.ExecQuery(globals.ListToString(aList));
            aList.Clear();
            aList.Add("update a set a.Address1 = b.Address1, a.Address2 = b.Address2, a.City = b.City, a.St = b.St, a.Zip = b.Zip, ");
            aList.Add("a.AddressBlock = b.AddressBlock");
            aList.Add("from SalesContacts a, sales b where a.UID = b.ContactUID and coalesce(len(a.Address1), 0) = 0;");
            dbRoutines.ExecQuery(globals.ListToString(aList));
            aList.Clear();
            aList.Add("update a set a.country = b.Country");
            aList.Add("from Salescontacts a, Sales b where a.UID = b.ContactUID and coalesce(len(a.Country), 0) = 0;");
            dbRoutines.ExecQuery(globals.ListToString(aList));
            aList.Clear();
            aList.Add("update a set a.Address1 = b.BillAddress1, a.Address2 = b.BillAddress2, a.City = b.BillCity, a.St = b.BillSt, a.Zip = b.BillZip, ");
            aList.Add("a.AddressBlock = b.BillAddressBlock");
            aList.Add("from SalesContacts a, sales b where a.UID = b.BillContactUID and coalesce(len(a.Address1), 0) = 0;");
            dbRoutines.ExecQuery(globals.ListToString(aList));
            aList.Clear();
            aList.Add("update a set a.country = b.BillCountry");
            aList.Add("from Salescontacts a, Sales b where a.UID = b.BillContactUID and coalesce(len(a.Country), 0) = 0;");
            dbRoutines.ExecQuery(globals.ListToString(aList));
            aList.Clear();
            aList.Add("update a set a.Address1 = b.MailAddress1, a.Address2 = b.MailAddress2, a.City = b.MailCity, a.St = b.MailSt, a.Zip = b.MailZip, ");
            aList.Add("a.AddressBlock = b.MailAddressBlock");
            aList.Add("from SalesContacts a, sales b where a.UID = b.MailContactUID and coalesce(len(a.Address1), 0) = 0;");
            dbRoutines.ExecQuery(globals.ListToString(aList));
            aList.Clear();
            aList.Add("update a set a.country = b.MailCountry");
            aList.Add("from Salescontacts a, Sales b where a.UID = b.MailContactUID and coalesce(len(a.Country), 0) = 0;");
            dbRoutines.ExecQuery(globals.ListToString(aList));
            // handle proposals
            aList.Clear();
            // Proposals first take the UID of the Cust row that shares their SalesUID; a proposal
            // still without a CustUID then takes its own SalesUID, so a proposal whose sale has no
            // customer is left pointing at its SalesUID.
            aList.Add("Disable Trigger All on Proposal;");
            aList.Add("update a set a.CustUID = b.UID from proposal a, Cust b where a.SalesUID = b.SalesUID");
            aList.Add("update Proposal set CustUID = SalesUID where coalesce(len(CustUID), 0) = 0;");
            aList.Add("Enable Trigger All on Proposal;");
            dbRoutines.ExecQuery(globals.ListToString(aList));
            aList.Clear();
            // These updates find the customer through Cust.SalesUID. CustDocs gets both CustUID
            // and RecordUID set to the customer, and SalesActions keeps its SalesUID column but
            // now holds a customer UID there.
            aList.Add("update a set a.SourceUID = b.UID from Callback a, cust b where a.CustUID = b.SalesUID;");
            dbRoutines.ExecQuery(globals.ListToString(aList));
            aList.Clear();
            aList.Add("update a set a.CustUID = b.UID, a.RecordUID = b.UID from CustDocs a, cust b where a.CustUID = b.SalesUID;");
            dbRoutines.ExecQuery(globals.ListToString(aList));
            aList.Clear();
            aList.Add("update a set a.SalesUID = b.UID from SalesActions a, cust b where a.SalesUID = b.SalesUID;");
            dbRoutines.ExecQuery(globals.ListToString(aList));
            aList.Clear();
            // PropTask, PropMat and PropServices have their triggers disabled and re-enabled
            // around their single update within one batch; Callback, CustDocs, SalesActions and
            // PropPack are updated without that wrapper.
            aList.Add("Disable Trigger All on PropTask;");
            aList.Add("update a set a.CustUID = b.UID from PropTask a, cust b where a.CustUID = b.SalesUID;");
            aList.Add("Enable Trigger All on PropTask;");
            dbRoutines.ExecQuery(globals.ListToString(aList));
            aList.Clear();
            aList.Add("Disable Trigger All on PropMat;");
            aList.Add("update a set a.CustUID = b.UID from PropMat a, cust b where a.CustUID = b.SalesUID;");
            aList.Add("Enable Trigger All on PropMat;");
            dbRoutines.ExecQuery(globals.ListToString(aList));
            aList.Clear();
            aList.Add("Disable Trigger All on PropServices;");
            aList.Add("update a set a.CustUID = b.UID from PropServices a, cust b where a.CustUID = b.SalesUID;");
            aList.Add("Enable Trigger All on PropServices;");
            dbRoutines.ExecQuery(globals.ListToString(aList));
            aList.Clear();
            aList.Add("update a set a.CustUID = b.UID from PropPack a, cust b where a.CustUID = b.SalesUID;");
            dbRoutines.ExecQuery(globals.ListToString(aList));
            aList.Clear();
            // Each Sales row linked to a customer through Cust.SalesUID takes that customer's UID
            // as its own, so afterwards the Sales row and its customer share one UID; Sales rows
            // with no linked customer keep theirs. The Sales fallback joins and the HasLead and
            // hasCust flags below rely on that shared value.
            aList.Add("update a set a.UID = b.UID from sales a, cust b where a.UID = b.SalesUID;");
            dbRoutines.ExecQuery(globals.ListToString(aList));
            aList.Clear();
            // Proposal triggers are disabled in this batch and re-enabled only in the batch that
            // ends the mailing pass, so they stay off for the statements in between, since a
            // disabled trigger stays off until ENABLE TRIGGER runs. Billing data comes from the
            // Cust row named by BillingUID; the Sales fallback then fills only proposals whose
            // BillAddress1 is still null, matched on CustUID, which for a proposal without a
            // customer now holds its SalesUID.
            aList.Add("Disable Trigger All on Proposal;");
            aList.Add("update a set a.BillName = b.billname, a.BillAddress1 = b.BillAddress1, a.BillAddress2 = b.BillAddress2, a.BillCity = b.BillCity, a.BillSt = b.BillSt, a.BillZip = b.BillZip, a.BillPhone = b.BillPhone, a.BillFax = b.BillFax, a.BillContactUID = b.BillContactUID, a.BillContact = b.BillContact, BillAddressBlock = b.BillAddressBlock from proposal a, cust b where a.BillingUID = b.UID;");
            dbRoutines.ExecQuery(globals.ListToString(aList));
            aList.Clear();
            aList.Add("update a set a.BillName = b.billname, a.BillAddress1 = b.BillAddress1, a.BillAddress2 = b.BillAddress2, a.BillCity = b.BillCity, a.BillSt = b.BillSt");
            aList.Add(", a.BillZip = b.BillZip, a.BillPhone = b.BillPhone, a.BillFax = b.BillFax, a.BillContactUID = b.BillContactUID, ");
            aList.Add("a.BillContact = b.BillContact, a.BillAddressBlock = b.BillAddressBlock from proposal a, Sales b where a.CustUID = b.UID and (a.BillAddress1 is null)");
            dbRoutines.ExecQuery(globals.ListToString(aList));
            aList.Clear();
            // The mailing block is keyed on CustUID for both Cust and the Sales fallback, and the
            // fallback fills proposals whose MailAddress1 is empty or null, a wider test than the
            // null-only billing fallback.
            aList.Add("update a set a.MailName = b.mailname, a.mailAddress1 = b.MailAddress1, a.MailAddress2 = b.MailAddress2, a.MailCity = b.MailCity, a.MailSt = b.MailSt, a.MailZip = b.MailZip, a.MailPhone = b.MailPhone, a.MailContactUID = b.MailContactUID, a.MailContact = b.MailContact, a.MailAddressBlock = b.MailAddressBlock from proposal a, cust b where a.CustUID = b.UID;");
            dbRoutines.ExecQuery(globals.ListToString(aList));
            aList.Clear();
            aList.Add("update a set a.MailName = b.mailname, a.mailAddress1 = b.MailAddress1, a.MailAddress2 = b.MailAddress2, a.MailCity = b.MailCity, a.MailSt = b.MailSt, a.MailZip = b.MailZip, a.MailPhone = b.MailPhone, a.MailContactUID = b.MailContactUID, a.MailContact = b.MailContact, a.MailAddressBlock = b.MailAddressBlock from proposal a, sales b where a.CustUID = b.UID and (coalesce(len(a.MailAddress1), 0) = 0);");
            aList.Add("Enable Trigger All on Proposal;");
            dbRoutines.ExecQuery(globals.ListToString(aList));
            // handle service 
            aList.Clear();
            // Service and Install get the same billing and mailing copies from Cust, with billing
            // keyed on BillingUID and mailing on CustUID, each inside its own trigger-off window
            // across two batches.
            aList.Add("Disable Trigger All on Service;");
            aList.Add("update a set a.BillName = b.billname, a.BillAddress1 = b.BillAddress1, a.BillAddress2 = b.BillAddress2, a.BillCity = b.BillCity, a.BillSt = b.BillSt, a.BillZip = b.BillZip, a.BillPhone = b.BillPhone, a.BillFax = b.BillFax, a.BillContactUID = b.BillContactUID, a.BillContact = b.BillContact, a.BillAddressBlock = b.BillAddressBlock from Service a, Cust b where a.BillingUID = b.UID;");
            dbRoutines.ExecQuery(globals.ListToString(aList));
            aList.Clear();
            aList.Add("update a set a.MailName = b.mailname, a.mailAddress1 = b.MailAddress1, a.MailAddress2 = b.MailAddress2, a.MailCity = b.MailCity, a.MailSt = b.MailSt, a.MailZip = b.MailZip, a.MailPhone = b.MailPhone, a.MailContactUID = b.MailContactUID, a.MailContact = b.MailContact, a.MailAddressBlock = b.MailAddressBlock from Service a, cust b where a.CustUID = b.UID;");
            aList.Add("Enable Trigger All on Service;");
            dbRoutines.ExecQuery(globals.ListToString(aList));
            // handle install
            aList.Clear();
            aList.Add("Disable Trigger All on Install;");
            aList.Add("update a set a.BillName = b.billname, a.BillAddress1 = b.BillAddress1, a.BillAddress2 = b.BillAddress2, a.BillCity = b.BillCity, a.BillSt = b.BillSt, a.BillZip = b.BillZip, a.BillPhone = b.BillPhone, a.BillFax = b.BillFax, a.BillContactUID = b.BillContactUID, a.BillContact = b.BillContact, a.BillAddressBlock = b.BillAddressBlock from Install a, Cust b where a.BillingUID = b.UID;");
            dbRoutines.ExecQuery(globals.ListToString(aList));
            aList.Clear();
            aList.Add("update a set a.MailName = b.mailname, a.mailAddress1 = b.MailAddress1, a.MailAddress2 = b.MailAddress2, a.MailCity = b.MailCity, a.MailSt = b.MailSt, a.MailZip = b.MailZip, a.MailPhone = b.MailPhone, a.MailContactUID = b.MailContactUID, a.MailContact = b.MailContact, a.MailAddressBlock = b.MailAddressBlock from Install a, cust b where a.CustUID = b.UID;");
            aList.Add("Enable Trigger All on Install;");
            dbRoutines.ExecQuery(globals.ListToString(aList));
			// handle service orderes
            aList.Clear();
            // roOrder keys both blocks on CustUID, and its billing pass also copies BillingUID
            // from the customer, so each row takes on its customer's billing owner. PM, Invoice,
            // Recurring and Maint below get only the mailing block, keyed on CustUID, and only
            // Invoice has its triggers switched off for it.
            aList.Add("Disable Trigger All on roOrder;");
            aList.Add("update a set a.BillName = b.billname, a.BillAddress1 = b.BillAddress1, a.BillAddress2 = b.BillAddress2, a.BillCity = b.BillCity, a.BillSt = b.BillSt");
            aList.Add(", a.BillZip = b.BillZip, a.BillPhone = b.BillPhone, a.BillFax = b.BillFax, a.BillingUID = b.BillingUID, a.BillContactUID = b.BillContactUID, ");
            aList.Add("a.BillContact = b.BillContact, a.BillAddressBlock = b.BillAddressBlock from roOrder a, Cust b where a.CustUID = b.UID;");
            dbRoutines.ExecQuery(globals.ListToString(aList));
            aList.Clear();
            aList.Add("update a set a.MailName = b.mailname, a.mailAddress1 = b.MailAddress1, a.MailAddress2 = b.MailAddress2, a.MailCity = b.MailCity, a.MailSt = b.MailSt, a.MailZip = b.MailZip, a.MailPhone = b.MailPhone, a.MailContactUID = b.MailContactUID, a.MailContact = b.MailContact, a.MailAddressBlock = b.MailAddressBlock from roOrder a, cust b where a.CustUID = b.UID;");
            aList.Add("Enable Trigger All on roOrder;");
            dbRoutines.ExecQuery(globals.ListToString(aList));
            aList.Clear();
            aList.Add("update a set a.MailName = b.mailname, a.mailAddress1 = b.MailAddress1, a.MailAddress2 = b.MailAddress2, a.MailCity = b.MailCity, a.MailSt = b.MailSt, a.MailZip = b.MailZip, a.MailPhone = b.MailPhone, a.MailContactUID = b.MailContactUID, a.MailContact = b.MailContact, a.MailAddressBlock = b.MailAddressBlock from PM a, cust b where a.CustUID = b.UID;");
            dbRoutines.ExecQuery(globals.ListToString(aList));
            // Update Invoice
            aList.Clear();
            aList.Add("Disable Trigger All on Invoice;");
            aList.Add("update a set a.MailName = b.mailname, a.mailAddress1 = b.MailAddress1, a.MailAddress2 = b.MailAddress2, a.MailCity = b.MailCity, a.MailSt = b.MailSt, a.MailZip = b.MailZip, a.MailPhone = b.MailPhone, a.MailContactUID = b.MailContactUID, a.MailContact = b.MailContact, a.MailAddressBlock = b.MailAddressBlock from Invoice a, cust b where a.CustUID = b.UID;");
            aList.Add("Enable Trigger All on Invoice;");

            dbRoutines.ExecQuery(globals.ListToString(aList));
            // Update Recurring
            aList.Clear();
            aList.Add("update a set a.MailName = b.mailname, a.mailAddress1 = b.MailAddress1, a.MailAddress2 = b.MailAddress2, a.MailCity = b.MailCity, a.MailSt = b.MailSt, a.MailZip = b.MailZip, a.MailPhone = b.MailPhone, a.MailContactUID = b.MailContactUID, a.MailContact = b.MailContact, a.MailAddressBlock = b.MailAddressBlock from Recurring a, cust b where a.CustUID = b.UID;");
            dbRoutines.ExecQuery(globals.ListToString(aList));
            // Update Maint
            aList.Clear();
            aList.Add("update a set a.MailName = b.mailname, a.mailAddress1 = b.MailAddress1, a.MailAddress2 = b.MailAddress2, a.MailCity = b.MailCity, a.MailSt = b.MailSt, a.MailZip = b.MailZip, a.MailPhone = b.MailPhone, a.MailContactUID = b.MailContactUID, a.MailContact = b.MailContact, a.MailAddressBlock = b.MailAddressBlock from Maint a, cust b where a.CustUID = b.UID;");
            dbRoutines.ExecQuery(globals.ListToString(aList));

            // Finally clean up sales
            aList.Clear();
            // Contacts are moved after every statement that reads SalesContacts. CustCont rows
            // sharing a UID with a SalesContacts row are deleted before BatchDump is handed
            // SalesContacts and CustCont, and SalesContacts is emptied afterwards.
            aList.Add("Delete from Custcont where UID in (select uid from salescontacts)");
            dbRoutines.ExecQuery(globals.ListToString(aList));
            dbRoutines.BatchDump("SalesContacts", "CustCont");
            dbRoutines.ExecQuery("Delete from SalesContacts");
            // With linked Sales rows now sharing their customer's UID, a customer is flagged
            // HasLead when some Sales row has its UID, and a Sales row is flagged hasCust when
            // some customer has its UID.
            dbRoutines.ExecQuery("Disable Trigger All on Cust;Update cust set HasLead = 'true' where UID in (Select UID from Sales);Enable Trigger All on Cust;");
            dbRoutines.ExecQuery("update sales set hasCust = 'true' where uid in (select UID from cust)");
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(sProcName, ex.Message, ex);
            throw ex;
        }
    }

    private static void Process520()  // Look for items marked reserved that should not be reserved and items assigned to orders that don't show reserverd.
    {
        // globals.GetUID with a "#t" prefix supplies the table name; a leading # makes SQL Server
        // create a local temporary table visible only to the session that made it, so the
        // statements that read it depend on running in that same session.
        string aTempTable = globals.GetUID("#t");
        List<string> aList = new List<string>();
        string sProcName = "FixIt.Process520 ";   

        try
        {
            // Reset all items marked extra or sub to not linked.
            aList.Clear();
            // A CustEquip row without an order and missing either its item or its MatDetail link
            // is set to code 7 with an unlinked label.
            aList.Add("Update Custequip set linkstatuscode = 7, linkStatus = 'Unlinked EQ' where coalesce(len(orderuid), 0) = 0 and coalesce(len(itemuid), 0) = 0");
            dbRoutines.ExecQuery(globals.ListToString(aList));
            aList.Clear();
            aList.Add("Update Custequip set linkstatuscode = 7, linkStatus = 'UnLinked EQ' where coalesce(len(orderuid), 0) = 0 and coalesce(len(MatDetailuid), 0) = 0");
            dbRoutines.ExecQuery(globals.ListToString(aList));
            aList.Clear();
            // Code 8 rows without an order but with a MatDetail link keep their code and only get
            // the 'Linked EQ' label; after that every code 7 or 8 row has jitcount and invoicedqty
            // set to zero.
            aList.Add("Update Custequip set linkStatus = 'Linked EQ' where linkStatuscode = 8 and coalesce(len(orderuid), 0) = 0 and coalesce(len(matdetailuid), 0) > 0");
            dbRoutines.ExecQuery(globals.ListToString(aList));
            aList.Clear();
            aList.Add("Update Custequip set jitcount = 0, invoicedqty = 0 where linkstatuscode = 7 or linkstatuscode = 8");
            dbRoutines.ExecQuery(globals.ListToString(aList));
            // update quantities that are marked as reserved for an order but should be reserved.
            aList.Clear();
            // Sums Quantity of the code 1 CustEquip rows per MatDetail into the temporary table.
            // Example: two code 1 rows for MatDetail M with quantities 2 and 3 give M a reserved
            // of 5, and a MatDetail with no code 1 rows is set to 0 by the NOT IN statement that
            // follows.
            aList.Add("select matdetailuid, sum(quantity) as reserved");
            aList.Add("into " + aTempTable);
            aList.Add("from custequip");
            aList.Add("where linkstatuscode = 1");
            aList.Add("group by matdetailuid;");
            dbRoutines.ExecQuery(globals.ListToString(aList));
            aList.Clear();
            aList.Add("update a");
            aList.Add("set a.reserved = b.reserved");
            aList.Add("from matdetail a, " + aTempTable + " b");
            aList.Add("where a.uid = b.matdetailuid;");
            dbRoutines.ExecQuery(globals.ListToString(aList));
            aList.Clear();
            aList.Add("update matDetail set reserved = 0 where uid not in (select matdetailuid from " + aTempTable + ");");
            dbRoutines.ExecQuery(globals.ListToString(aList));
            // Check for items where the stock was available before the reserved went over quantity.
            aList.Clear();
            // Only rows left with reserved 0 and a positive quantity get Available = Quantity;
            // negative Available is then clamped to 0, and finally Quantity is rebuilt as Reserved
            // + Available on every row. Example: Reserved 5 and Available 4 end with Quantity 9;
            // Reserved 0 and Quantity 6 end with Available 6 and Quantity 6; Available -2 and
            // Reserved 1 end with Available 0 and Quantity 1.
            aList.Add("update matDetail set Available = quantity - reserved where reserved = 0 and quantity > 0");
            dbRoutines.ExecQuery(globals.ListToString(aList));
            // havent see this case so far. Check for items where available is negative.
            aList.Clear();
            aList.Add("Update matdetail set Available = 0 where available < 0");
            dbRoutines.ExecQuery(globals.ListToString(aList));
            aList.Clear();
            aList.Add("update matdetail set quantity = reserved + available"); // there are negative quantity values in mat detail. GRR!
            dbRoutines.ExecQuery(globals.ListToString(aList));
            // Going through DoAFix runs Process366 inside its own DisableAllTriggers and
            // EnableAllTriggers pair, after every MatDetail update above has been sent.
            DoAFix(366);    // reconcile inventory quantities.            
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(sProcName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Sets CustEquip link fields from invoice and inventory data, with CustEquip triggers disabled
    /// and re-enabled by separate statements around the updates. In order: fully invoiced code 2
    /// rows, where InvoicedQty equals Quantity, become code 5 'Invoiced'; InvenDUID is set; code 13
    /// and 9 rows lose MatDetailUID; rows whose order is an invoice flagged IsFromOrder become code
    /// 14 'Part. Inv.' with IsEquipment false. That last statement ignores the current code, so it
    /// also overrides a code 5 set by the first.
    /// </summary>
    private static void Process603()
    {
        List<string> aList = new List<string>();
        string sProcName = "FixIt.Process608 ";

        try
        {
            dbRoutines.ExecQuery("Disable Trigger All on CustEquip");
            dbRoutines.ExecQuery("Update CustEquip set LinkStatusCode = 5, LinkStatus = 'Invoiced' where LinkStatusCode = 2 and InvoicedQty = Quantity");
            // InvenDUID is matched on both item and location; a CustEquip row with no InvenDetail
            // row at that pair keeps its existing InvenDUID.
            dbRoutines.ExecQuery("Update a set a.InvenDUID = b.UID from CustEquip a, invenDetail b where a.ItemUID = b.Itemuid and a.LocationUID = b.LocationUID");
            dbRoutines.ExecQuery("Update CustEquip set MatDetailUID = '' where (LinkStatusCode = 13 or LinkStatusCode = 9)");
            dbRoutines.ExecQuery("Update CustEquip set MatDetailUID = '', LinkStatusCode = 14, LinkStatus = 'Part. Inv.', IsEquipment = 'false' where OrderUID in (Select UID from invoice where IsFromOrder = 'true')");
            dbRoutines.ExecQuery("Enable Trigger All on CustEquip");
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(sProcName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Derives vendor flags. QBVEndor is 'true' exactly when VendorID is non-empty, and FullName is
    /// reset to Name on every row either way. ShowDispatch becomes 'true' only when both IsSub and
    /// UseAsTech are 'true' and 'false' when either is 'false'; a row where one flag is null and
    /// the other is not 'false' matches neither statement and is left unchanged.
    /// </summary>
    private static void Process1208()
    {
        string sProcName = "FixIt.Process1208 ";

        try
        {
            dbRoutines.ExecQuery("Update Vendor set QBVEndor = 'true', FullName = Name where coalesce(len(VendorID), 0) > 0");
            dbRoutines.ExecQuery("Update Vendor set QBVEndor = 'false', FullName = Name where coalesce(len(VendorID), 0) = 0");
            dbRoutines.ExecQuery("Update vendor set showdispatch = 'true' where isSub = 'true' and useastech = 'true'");
            dbRoutines.ExecQuery("Update vendor set showdispatch = 'false' where isSub = 'false' or useastech = 'false'");
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(sProcName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Copies CustCont's numbered phone slots back into named phone columns of table tName: slots 1
    /// to 4 of the main contact go to Phone, Fax, Cell and Pager, slots 1 and 2 of the billing
    /// contact to BillPhone and BillFax, and slot 1 of the mailing contact to MailPhone. Unlike
    /// Process505 these updates have no emptiness test, so they overwrite whatever the table holds,
    /// empty values included. The last batch then clears each label whose number is empty.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void Process217(string tName)
    {
        List<string> aList = new List<string>();
        string sProcName = "FixIt.Process217 " + globals.QuotedStr(tName);

        try
        {
            // The name is bracketed once and that text is used in every statement below. Triggers
            // on the table are disabled in the first batch and re-enabled only in the last, so the
            // updates in between also run with them off.
            tName = QuoteTableName(tName);
            aList.Add("Disable trigger all on " + tName + ";");
            aList.Add("Update a");
            aList.Add("Set ");
            aList.Add("a.Phonelbl = b.Phonelbl1, a.Phone = b.Phone1, a.fPhone = b.fPhone1");
            aList.Add(", a.Faxlbl = b.phoneLbl2, a.Fax = b.Phone2, a.fFax = b.fPhone2");
            aList.Add(", a.Celllbl = b.phoneLbl3, a.Cell = b.Phone3, a.fCell = b.fPhone3");
            aList.Add(", a.Pagerlbl = b.phoneLbl4, a.Pager = b.Phone4, a.fPager = b.fPhone4");
            aList.Add("from " + tName + " a, custCont b");
            aList.Add("where a.ContactUID = b.UID;");
            dbRoutines.ExecQuery(globals.ListToString(aList));
            aList.Clear();
            aList.Add("Update a");
            aList.Add("Set ");
            aList.Add("a.BillPhonelbl = b.Phonelbl1, a.BillPhone = b.Phone1, a.fBillPhone = b.fPhone1");
            aList.Add(", a.BillFaxlbl = b.phoneLbl2, a.BillFax = b.Phone2, a.fBillFax = b.fPhone2");
            aList.Add("from " + tName + " a, custCont b");
            aList.Add("where a.BillContactUID = b.UID;");
            dbRoutines.ExecQuery(globals.ListToString(aList));
            aList.Clear();
            aList.Add("Update a");
            aList.Add("Set ");
            aList.Add("a.MailPhonelbl = b.Phonelbl1, a.MailPhone = b.Phone1, a.fMailPhone = b.fPhone1");
            aList.Add("from " + tName + " a, custCont b");
            aList.Add("where a.MailContactUID = b.UID;");
            dbRoutines.ExecQuery(globals.ListToString(aList));
            aList.Clear();
            aList.Add("Update " + tName + " set phonelbl = '' where coalesce(len(phone), 0) = 0;");
            aList.Add("Update " + tName + " set faxlbl = '' where coalesce(len(fax), 0) = 0;");
            aList.Add("Update " + tName + " set celllbl = '' where coalesce(len(cell), 0) = 0;");
            aList.Add("Update " + tName + " set pagerlbl = '' where coalesce(len(pager), 0) = 0;");
            aList.Add("Update " + tName + " set billphonelbl = '' where coalesce(len(billphone), 0) = 0;");
            aList.Add("Update " + tName + " set billfaxlbl = '' where coalesce(len(billfax), 0) = 0;");
            aList.Add("Update " + tName + " set mailphonelbl = '' where coalesce(len(mailphone), 0) = 0;");
            aList.Add("Enable trigger all on " + tName + ";");
            dbRoutines.ExecQuery(globals.ListToString(aList));
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(sProcName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Decodes the Base64 text in Signature into bytes and stores them in pngSignature, for every
    /// row of tName with a non-empty Signature, including rows already converted. Each row is
    /// written by its own parameterised UPDATE keyed on UID. A row whose text is not valid Base64,
    /// or whose update throws, is passed over by the empty catch without logging and the loop goes
    /// on; a failure in the first read is not caught here and reaches the caller.
    /// </summary>
    [SqlProcedure]
    public static void process80132(string tName)
    {
        DataTable workTable = null;
        // The list is reused for every row and cleared first, so @p1 is always the decoded bytes
        // and @p2 the row's UID.
        List<object> p = new List<object>();
        
        workTable = dbRoutines.GetDataTable("Select UID, Signature, pngSignature from " + QuoteTableName(tName) + " where coalesce(len(Signature), 0) > 0");
        if (workTable != null)
        {
            foreach (DataRow aRow in workTable.Rows)
            {
                try
                {
                    aRow["pngSignature"] = Convert.FromBase64String(aRow["Signature"].ToString());                    
                    // UpdateTable skips pngSignature, so the column is written here.
                    p.Clear();
                    p.Add(aRow["pngSignature"]);
                    p.Add(aRow["UID"]);
                    dbRoutines.execQuery("Update " + QuoteTableName(tName) + " set pngSignature = @p1 where UID = @p2", p);
                }
                catch 
                { 
                }
            }
        }
    }

    // Brackets each part of a table name so it cannot carry extra SQL.
    private static string QuoteTableName(string tName)
    {
        if (string.IsNullOrEmpty(tName)) return tName;
        // Null or empty names come back unchanged. Each dot-separated part is trimmed, stripped of
        // leading [ and trailing ] characters, has any inner ] doubled, and is wrapped in
        // brackets. Example: " dbo . [Cust] " gives "[dbo].[Cust]", and "a]b" gives "[a]]b]",
        // doubling being how SQL Server escapes ] inside a bracketed name. A dot inside a
        // bracketed part is still treated as a separator.
        return string.Join(".", tName.Split('.').Select(p => "[" + p.Trim().TrimStart('[').TrimEnd(']').Replace("]", "]]") + "]"));
    }

    /// <summary>
    /// Drops and recreates a fixed set of helper stored procedures: each is dropped with
    /// DropProcedure, then created from text built up in aList and sent with ExecCreateQuery, so a
    /// rerun replaces every procedure with these definitions. aList must be cleared after each
    /// create so the next procedure's text starts empty. There is no try/catch here, so a failure
    /// stops at that procedure and reaches the caller without a writeELog entry.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void buildProcs()
    {
        List<string> aList = new List<string>();
        dbRoutines.DropProcedure("GetCustomRowCountI");      
        // GetCustomRowCountI returns the number of cInstall rows whose MasterUID is the given
        // order, or 0 when cInstall does not exist; OBJECT_ID with type 'U' tests for a user
        // table. GetCustomRowCountS below does the same with cService.
        aList.Add("create procedure [dbo].[GetCustomRowCountI] (@orderUID varchar(20))  ");
        aList.Add("AS ");
        aList.Add("BEGIN  ");
        aList.Add("DECLARE @returnMess AS varchar(max);  ");
        aList.Add("IF OBJECT_ID('cInstall', 'U') IS NOT NULL   ");
        aList.Add("begin  ");
        aList.Add("select count(*) from cInstall where masteruid = @orderUID  ");
        aList.Add("end  ");
        aList.Add("else  ");
        aList.Add("select 0  ");
        aList.Add("end; ");
        dbRoutines.ExecCreateQuery(globals.ListToString(aList));
        aList.Clear();
       
        dbRoutines.DropProcedure("GetCustomRowCountS");    
        aList.Add("create procedure [dbo].[GetCustomRowCountS] (@orderUID varchar(20))  ");
        aList.Add("AS ");
        aList.Add("BEGIN  ");
        aList.Add("DECLARE @returnMess AS varchar(max);  ");
        aList.Add("IF OBJECT_ID('cService', 'U') IS NOT NULL   ");
        aList.Add("begin  ");
        aList.Add("select count(*) from cService where masteruid = @orderUID  ");
        aList.Add("end  ");
        aList.Add("else  ");
        aList.Add("select 0  ");
        aList.Add("end; ");
        dbRoutines.ExecCreateQuery(globals.ListToString(aList));
        aList.Clear();
        
        dbRoutines.DropProcedure("GetOrderType");
        // GetOrderType returns one row of four counts showing which of Service, Install, Invoice
        // and Proposal holds the given UID; a UID found nowhere gives four zeros.
        aList.Add("create procedure GetOrderType (@orderUID varchar(20))  ");
        aList.Add("AS ");
        aList.Add("BEGIN  ");        
        aList.Add("select   ");
        aList.Add("(select count(*) from Service where uid = @orderUID) as Service,   ");
        aList.Add("(select count(*) from Install where uid = @orderUID) as Install,  ");
        aList.Add("(select count(*) from Invoice where uid = @orderUID) as Invoice,  ");
        aList.Add("(select count(*) from Proposal where uid = @orderUID) as Proposal  ");
        aList.Add("end; ");
        dbRoutines.ExecCreateQuery(globals.ListToString(aList));
        aList.Clear();

        dbRoutines.DropProcedure("colUIDSearch"); 
        /*
         * Purpose: Search for the value in another table by column name.
         * 
         * Uses:  CYVOVAN Mobile quote app to retrieve the Proposal UID from the HubData UID.
         * 
         */
        aList.Add("CREATE procedure [dbo].[colUIDSearch]  ");
        aList.Add("( @Table \u00A0\u00A0\u00A0\u00A0\u00A0varchar(max), ");
        aList.Add("@Column varchar(max), ");
        aList.Add("@UID varchar(max), ");
        aList.Add("@UIDType varchar(max) ");
        aList.Add(")");
        aList.Add("AS \u00A0 ");
        aList.Add("BEGIN   ");    
        aList.Add("declare @SQL nvarchar(4000) ");
        aList.Add("DECLARE @ColVal varchar(max)  ");
        aList.Add("DECLARE @Result varchar(max) ");
        // The dynamic SQL reads one value of column @Column from table @Table where column
        // @UIDType equals @UID; QUOTENAME brackets the three names and @UID is passed to
        // sp_executesql as a parameter. The value is cast to varchar and a null becomes an empty
        // string; with no match @Result stays null, and TOP 1 without ORDER BY takes whichever
        // matching row the server returns first.
        aList.Add("\u00A0set @SQL = 'select top 1 @Result =isnull(cast('+ QUOTENAME(@Column) \u00A0+N' as varchar(max)), '''') from '+ QUOTENAME(@Table) \u00A0+N' where '+QUOTENAME(@UIDType)+N' = @UID' ");
        aList.Add("exec sp_executesql @SQL, N'@Result nvarchar(1000) output, @UID varchar(max)', @Result output, @UID  ");
        aList.Add("select @Result  ");
        aList.Add("end; ");
        dbRoutines.ExecCreateQuery(globals.ListToString(aList));
        aList.Clear();

        dbRoutines.DropProcedure("TPClock");
        // TPClock adds one userlog row for the user @TechUID with @ClockType as its Action, stamps
        // both date columns with a single GETDATE() value and returns that same value. The user
        // name comes from smpuser, and an unknown UID stores null there because the scalar
        // subquery finds no row. The row UID comes from the database function dbo.GetUID with
        // prefix 'UL'.
        aList.Add("CREATE procedure [dbo].[TPClock]   ");
        aList.Add("@TechUID nvarchar(50),   "); 
        aList.Add("@ClockType nvarchar(50)  "); 
        aList.Add("AS  ");
        aList.Add("declare @Today DateTime ");
        aList.Add("set @Today = GETDATE() ");
        aList.Add("insert into userlog (UID, UserUID, UserName, Action, ActionDateTime, EditDateTime, EditModule) values (dbo.GetUID('UL'), @TechUID, (select UserName from smpuser where uid = @TechUID), @ClockType, @Today,@Today, 'CYVOVAN Mobile') ");
        aList.Add("select @Today ");
        dbRoutines.ExecCreateQuery(globals.ListToString(aList));
        aList.Clear();

        dbRoutines.DropProcedure("CreateCustomSRow");        
        // CreateCustomSRow inserts a cService row for the order with a new UID from
        // dbo.GetUID('CF'); when cService does not exist it inserts nothing and returns no result.
        // CreateCustomIRow is the cInstall counterpart. Neither looks for an existing row for the
        // order, so each call adds one.
        aList.Add("create procedure [dbo].[CreateCustomSRow] (@orderUID varchar(20))  ");
        aList.Add("AS ");
        aList.Add("BEGIN  ");
        aList.Add("DECLARE @returnMess AS varchar(max);  ");
        aList.Add("DECLARE @OUID as varchar(20);  ");
        aList.Add("set @OUID = dbo.GetUID('CF');  ");            
        aList.Add("IF OBJECT_ID('cService', 'U') IS NOT NULL   ");
        aList.Add("begin  ");
        aList.Add("insert into cService (UID, MasterUID) values (@OUID, @orderUID);  ");
        aList.Add("end  ");
        aList.Add("end; ");
        dbRoutines.ExecCreateQuery(globals.ListToString(aList));
        aList.Clear();

        dbRoutines.DropProcedure("CreateCustomIRow");        
        aList.Add("create procedure [dbo].[CreateCustomIRow] (@orderUID varchar(20))  ");
        aList.Add("AS ");
        aList.Add("BEGIN  ");
        aList.Add("DECLARE @returnMess AS varchar(max);  ");
        aList.Add("DECLARE @OUID as varchar(20);  ");
        aList.Add("set @OUID = dbo.GetUID('CF');  ");
        aList.Add("IF OBJECT_ID('cInstall', 'U') IS NOT NULL   ");
        aList.Add("begin  ");
        aList.Add("insert into cInstall (UID, MasterUID) values (@OUID, @orderUID);  ");
        aList.Add("end  ");
        aList.Add("end; ");
        dbRoutines.ExecCreateQuery(globals.ListToString(aList));
        aList.Clear();
       
        dbRoutines.DropProcedure("CheckForCustRows");
        // CheckForCustRows returns 0 when the table tied to @ModuleID exists and 1 when it does
        // not: 9 is tied to cInstall, 8 to cService, 5 to cCust and 13 to BreakMe. Each IF tests a
        // different value, so at most one result set comes back, and any other ModuleID returns
        // none.
        aList.Add("create procedure [dbo].[CheckForCustRows] (@ModuleID int)  ");
        aList.Add("AS ");
        aList.Add("BEGIN  ");
        aList.Add("DECLARE @returnMess AS varchar(max);  ");
        aList.Add("DECLARE @OUID as varchar(20);  ");
        aList.Add("set @OUID = dbo.GetUID('CF');  ");
        aList.Add("IF(@ModuleID = 9)  ");
        aList.Add("begin  ");
        aList.Add("IF OBJECT_ID('cInstall', 'U') IS NOT NULL   ");
        aList.Add("begin  ");
        aList.Add("select 0  ");
        aList.Add("end  ");
        aList.Add("else  ");
        aList.Add("select 1  ");
        aList.Add("end ");
        aList.Add("IF(@ModuleID = 8)  ");
        aList.Add("begin  ");
        aList.Add("IF OBJECT_ID('cService', 'U') IS NOT NULL   ");
        aList.Add("begin  ");
        aList.Add("select 0  ");
        aList.Add("end  ");
        aList.Add("else  ");
        aList.Add("select 1  ");
        aList.Add("end ");
        aList.Add("IF(@ModuleID = 5)  ");
        aList.Add("begin  ");
        aList.Add("IF OBJECT_ID('cCust', 'U') IS NOT NULL   ");
        aList.Add("begin  ");
        aList.Add("select 0  ");
        aList.Add("end  ");
        aList.Add("else  ");
        aList.Add("select 1  ");
        aList.Add("end ");
        aList.Add("IF(@ModuleID = 13)  ");
        aList.Add("begin  ");
        aList.Add("IF OBJECT_ID('BreakMe', 'U') IS NOT NULL   ");
        aList.Add("begin  ");
        aList.Add("select 0  ");
        aList.Add("end  ");
        aList.Add("else  ");
        aList.Add("select 1  ");
        aList.Add("end ");
        aList.Add("end; ");
        dbRoutines.ExecCreateQuery(globals.ListToString(aList));
        aList.Clear();

        dbRoutines.DropProcedure("getLogOutUID");
        // getLogOutUID finds, for the userlog record @recUID, the first 'Log Out' entry by the
        // same user with a higher RecUID, taking the lowest such RecUID. The candidate goes into a
        // temporary table so the empty case can be tested; when nothing is found one row with the
        // current time, action 'None' and RecUID 0 is returned instead, so a call always yields
        // one row.
        aList.Add("create \u00A0procedure [dbo].getLogOutUID (@recUID int)  ");
        aList.Add("AS ");
        aList.Add("BEGIN ");
        aList.Add("with ttab as (select uid, actiondatetime, action, recuid, useruid from userlog where recuid = @recUID) ");
        aList.Add("select top 1 u.actiondatetime, u.action, u.recuid  ");
        aList.Add("into #TableKiller ");
        aList.Add("from userlog u ");
        aList.Add("join ttab t on t.useruid = u.useruid ");
        aList.Add("where u.RecUID > t.recuid and u.action = 'Log Out' ");
        aList.Add("order by u.recuid ");
        aList.Add("if((select count(*) from #TableKiller) = 0) ");
        aList.Add("begin  ");
        aList.Add("select Getdate() as ActionDateTime, 'None' as action, 0 as RecUID ");
        aList.Add("end ");
        aList.Add("else ");
        aList.Add("begin ");
        aList.Add("select * from #TableKiller ");
        aList.Add("end  ");
        aList.Add("end; ");
        dbRoutines.ExecCreateQuery(globals.ListToString(aList));
        aList.Clear();
        
        dbRoutines.DropProcedure("sp_inventorysnapshot");
        // sp_inventorysnapshot lists, for each item and InvenDetail pair, the invenSnap row with
        // the highest RecUID among those dated on or before @EndDate; a null @EndDate means now.
        // SnapShotDate is cast to date before the comparison, so a snapshot taken at any time on
        // the end day counts. Example: rows with RecUID 10 and 12 for one pair, both in range,
        // report the row with RecUID 12.
        aList.Add("Create Procedure sp_inventorysnapshot (@EndDate DateTime)");
        aList.Add("AS");
        aList.Add("Set NoCount On");
        aList.Add("Declare @mID table (ItemUID varchar(20), InvenDetailUID varchar(20), MaxID varchar(20));");
        aList.Add("delete from @mID;");
        aList.Add("if @EndDate is null");
        aList.Add("  set @EndDate = GETDATE();");
        aList.Add("INSERT INTO @mID(ItemUID, InvenDetailUID,MaxID)");
        aList.Add("select ItemUID, InvenDetailUID, Max(RecUID)");
        aList.Add("from invenSnap");
        aList.Add("where ");
        aList.Add("cast(SnapShotDate as Date) <= @EndDate");
        aList.Add("group by itemUID, invenDetailUID;");
        aList.Add("select b.Name as [Item Name], coalesce(b.Number, '') as [Item Number],b.MPartNum as [Manufacturer's Part Number], coalesce(c.location, '') as Location, a.SnapshotDate, a.quantity, a.available, a.reserved, a.cost as CurrentCost, a.SumRetail, a.SumCost, ");
        aList.Add("a.OnRMA, a.RMACost, a.delivered, a.DeliveredCost, a.jitCount, a.InvoicedJit, a.SoldYTD, a.Cogs as COGSYTD, a.POCount, a.POCost, a.Allocated, a.InvoicedAllocated");
        // A snapshot whose InvenDetailUID matches no InvenDetail row is kept by the left outer
        // join and shown with an empty Location through coalesce, while the inner joins to
        // inventory and the max table drop any snapshot whose item no longer exists.
        aList.Add("from invensnap a left outer join invendetail c on a.Invendetailuid = c.UID,");
        aList.Add("inventory b,");
        aList.Add("@mID m");
        aList.Add("where a.RecUID = m.MaxID ");
        aList.Add("and a.itemuid = b.UID");
        aList.Add("order by b.Name,b.Number, c.Location");
        dbRoutines.ExecCreateQuery(globals.ListToString(aList));
    }
}
