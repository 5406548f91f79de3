/*
 * Runs in SQL Server as CLR triggers and stored procedures that keep customer data, which is
 * copied across many tables, consistent. Triggers on Cust, CustCont and Maint handle deletes by
 * removing or unlinking dependent rows. They handle inserts and updates by recomputing derived
 * names, addresses, phones and totals and writing them back to the same row. The procedures push
 * addresses and contact details into open documents, recompute aging balances and merge one
 * customer into another. Several steps issue an update that changes nothing, such as setting UID
 * to UID, which makes a trigger here rerun its recalculation.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Microsoft.SqlServer.Server;
using System.Collections.Generic;


/// <summary>
/// Has no fields and only static members. Values pass between methods as DataRow arguments or
/// through database rows, so a method's result depends on what earlier statements have written.
/// </summary>
public class Customer
{
    /// <summary>
    /// Returns the semicolon-separated column list that SetTotals and CalcCustBalance pass to
    /// UpdateTable when writing a Cust row back. All six results of RecalcCustomer (YTD, Balance
    /// and the four aging buckets) appear here, along with the address, phone and BillingUID
    /// columns. The string has no leading or trailing semicolon, and SetTotals relies on that when
    /// appending it to the output of UpdateCodes.
    /// </summary>
    public static string GetFList()
    {
        return
            "Current30;Net30;net60;net90;YTD;Balance;AddressBlock;phone;fPhone;fFax;Fax;FCell;Cell;FPager;Pager;BillAddressBlock;fBillphone;billPhone;FBillFax;BillFax;Name;Address1;Address2;City;St;Zip;BillName;BillAddress1;BillAddress2;BillCity;BillSt;BillZip;MailName;MailAddress1;MailAddress2;MailCity;MailSt;MailZip;MailAddressBlock;FMailPhone;MailPhone;BillingUID";
    }
   
    /// <summary>
    /// One trigger body serves all three events on Cust. The action reported by
    /// SqlContext.TriggerContext selects the branch, and a multi-row statement is handled row by
    /// row inside each branch.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlTrigger(Name = "CustUpdate", Target = "Cust", Event = "FOR INSERT, UPDATE, DELETE")]
    public static void CustUpdate()
    {
        DataSet dKeys;
        DataSet dTabs;
        DataRow dRec;
        string aTableName = "Cust";


        SqlTriggerContext triggCntxt = SqlContext.TriggerContext;
        string errLoc = "Customer.CustUpdate ";
        try
        {
            if (triggCntxt.TriggerAction == TriggerAction.Delete)
            {
                // The deleted set supplies only keys. Each full before-image is then fetched by
                // UID, so columns such as CUSTID and ISBILLABLE are read from the row
                // GetDeletedRow returns rather than from dr.
                dTabs = dbRoutines.GetDeletedDataSet(aTableName);
                foreach (DataRow dr in dTabs.Tables["Table"].Rows)
                {
                    dRec = dbRoutines.GetDeletedRow(dr["UID"].ToString(), aTableName);
                    // Dependent rows are removed table by table, one statement per table, with the
                    // deleted customer's UID bound to @p1.
                    dbRoutines.execQuery("Delete from CustCont where CustUID = @p1", dRec["UID"]);
                    dbRoutines.execQuery("Delete from CustEQ where CustUID = @p1", dRec["UID"]);
                    dbRoutines.execQuery("Delete from CustTrunk where CustUID = @p1", dRec["UID"]);
                    dbRoutines.execQuery("Delete from CustSystem where CustUID = @p1", dRec["UID"]);
                    dbRoutines.execQuery("Delete from CustSub where CustUID = @p1", dRec["UID"]);
                    dbRoutines.execQuery("Delete from PM where CustUID = @p1", dRec["UID"]);
                    // PMEQ has no customer key, so its rows are removed as orphans of PM. This
                    // must run after the PM delete above; otherwise the customer's PM rows still
                    // exist and their PMEQ rows survive.
                    dbRoutines.ExecQuery("Delete from PMEQ where PMUID not in (Select UID from PM)");
                    dbRoutines.execQuery("Delete from Payment where CustUID = @p1", dRec["UID"]);
                    dbRoutines.execQuery("Delete from PayDetail where CustUID = @p1", dRec["UID"]);
                    dbRoutines.execQuery("Delete from Deposit where CustUID = @p1", dRec["UID"]);
                    dbRoutines.execQuery("Delete from CustHours where CustUID = @p1", dRec["UID"]);
                    dbRoutines.execQuery("Delete from Maint where CustUID = @p1", dRec["UID"]);
                    // Same orphan cleanup for MaintEQ, which depends on the Maint delete just
                    // before it.
                    dbRoutines.ExecQuery("Delete from MaintEQ where MaintUID not in (Select UID from Maint)");
                    dbRoutines.execQuery("Delete from CustItems where CustUID = @p1", dRec["UID"]);
                    dbRoutines.execQuery("Delete from Repair where CustUID = @p1", dRec["UID"]);
                    dbRoutines.execQuery("Delete from CustDocs where CustUID = @p1", dRec["UID"]);
                    // CallBack refers to the customer through SourceUID rather than CustUID.
                    dbRoutines.execQuery("Delete from CallBack where SourceUID = @p1", dRec["UID"]);
                    dbRoutines.execQuery("Delete from CustCont where CustUID = @p1", dRec["UID"]);
                    dbRoutines.execQuery("Delete from CustServices where CustUID = @p1", dRec["UID"]);
                    dbRoutines.execQuery("Delete from Invoice where CustUID = @p1", dRec["UID"]);
                    dbRoutines.execQuery("Delete from Service where CustUID = @p1", dRec["UID"]);
                    dbRoutines.execQuery("Delete from Install where CustUID = @p1", dRec["UID"]);
                    dbRoutines.execQuery("Delete from Proposal where CustUID = @p1", dRec["UID"]);
                    // Customers whose ParentID holds this customer's CUSTID are detached. The
                    // guard skips the update when CUSTID is empty, so rows with a blank ParentID
                    // are not matched by an empty @p1.
                    if (!globals.IsEmpty(dRec["CUSTID"].ToString()))
                        dbRoutines.execQuery("Update Cust set ParentID = null where ParentID = @p1", dRec["CUSTID"]);
                    // The Sales row that shares the deleted customer's UID is reopened by setting
                    // hasCust and closed to false.
                    dbRoutines.execQuery("Update Sales set hasCust = 'false', closed = 'false' where UID =@p1", dRec["UID"]);
                    // Only a billable customer is handled here. Each customer billed through it
                    // becomes its own billing parent and billable. Service, Install, Invoice and
                    // Payment rows billed to the deleted customer fall back to billing their own
                    // CustUID.
                    if (globals.GetBoolean(dRec["ISBILLABLE"].ToString()))
                    {
                        dbRoutines.execQuery("Update Cust set BillingUID = UID, isBillable = 'true' where BillingUID = @p1", dRec["UID"]);
                        dbRoutines.execQuery("Update Service set BillingUID = CustUID where BillingUID = @p1", dRec["UID"]);
                        dbRoutines.execQuery("Update Install set BillingUID = CustUID where BillingUID = @p1", dRec["UID"]);
                        dbRoutines.execQuery("Update Invoice set BillingUID = CustUID where BillingUID = @p1", dRec["UID"]);
                        dbRoutines.execQuery("Update Payment set BillingUID = CustUID where BillingUID = @p1", dRec["UID"]);
                    }
                    // As the last step for each deleted row, the UID is passed to
                    // dbglobals.DeleteCustoms together with the customer selector of
                    // globals.tSubModule.
                    dbglobals.DeleteCustoms(globals.tSubModule.tsCustomer, dRec["UID"].ToString());
                }
            }
            // Insert and update take the same path. For an update, the inserted set holds the
            // after-image, and SetTotals both recomputes the derived columns and writes them to
            // the same row.
            if ((triggCntxt.TriggerAction == TriggerAction.Update) || (triggCntxt.TriggerAction == TriggerAction.Insert))
            {
                dKeys = dbRoutines.GetInsertedDataSet(aTableName);
                foreach (DataRow dr in dKeys.Tables["Table"].Rows)
                {
                    // The row is reloaded by UID so that SetTotals works on the complete
                    // after-image rather than on the key-only row in dKeys.
                    dRec = dbRoutines.GetInsertedRow(dr["UID"].ToString(), aTableName);
                    SetTotals(dRec);
                }
            }
        }
        catch (Exception e)
        {
            // The failure is logged under errLoc and then rethrown, so the error reaches the
            // statement that fired the trigger instead of being swallowed.
            dbglobals.writeELog(errLoc, e.Message, e);
            throw e;
        }
    }

    /// <summary>
    /// Keeps a contact's own formatted columns in shape. When a contact is edited or deleted, it
    /// also updates or clears the copies held in the contact slots of customers and open documents.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlTrigger(Name = "ContactUpdate", Target = "CustCont", Event = "FOR INSERT, UPDATE, DELETE")]
    public static void ContactUpdate()
    {
        DataSet dKeys;
        DataRow dRec;
        DataRow dOrig;
        string aTableName = "CustCont";

        SqlTriggerContext triggCntxt = SqlContext.TriggerContext;
        string errLoc = "Customer.ContactUpdate ";

        try
        {
            if (triggCntxt.TriggerAction == TriggerAction.Delete)
            {
                dKeys = dbRoutines.GetDeletedDataSet(aTableName);
                if (dKeys != null)
                {
                    foreach (DataRow dr in dKeys.Tables["Table"].Rows)
                    {
                        // Each deleted contact's UID is cleared, through deleteContact, from every
                        // site, billing and mailing slot that still refers to it in nine tables.
                        dOrig = dbRoutines.GetDeletedRow(dr["UID"].ToString(), aTableName);
                        deleteContact(dOrig["UID"].ToString());
                    }
                }
            }
            if ((triggCntxt.TriggerAction == TriggerAction.Update) || (triggCntxt.TriggerAction == TriggerAction.Insert))
            {
                dKeys = dbRoutines.GetInsertedDataSet(aTableName);
                foreach (DataRow dr in dKeys.Tables["Table"].Rows)
                {
                    dRec = dbRoutines.GetInsertedRow(dr["UID"].ToString(), aTableName);
                    // This is the before-image of the same contact. Only the Update branch below
                    // reads it, to compare old and new values.
                    dOrig = dbRoutines.GetDeletedRow(dRec["UID"].ToString(), aTableName);

                    // AddressBlock is rebuilt from the name and address parts on every insert and
                    // update, so edits to those parts always reach the block. The final argument
                    // is passed as an empty string.
                    dRec["ADDRESSBLOCK"] = globals.FormatAddressBlock(globals.GetString(dRec["Name"].ToString()),
                        globals.GetString(dRec["ADDRESS1"].ToString()), globals.GetString(dRec["ADDRESS2"].ToString()), globals.GetString(dRec["CITY"].ToString()),
                        globals.GetString(dRec["ST"].ToString()), globals.GetString(dRec["ZIP"].ToString()), "");
                    // Each of the four formatted phones is normalised first. The plain PHONE
                    // column is then derived from the normalised value, so anything typed only
                    // into PHONEn is overwritten by a value taken from FPHONEn.
                    dRec["FPHONE1"] = globals.FormatPhone(globals.GetString(dRec["FPHONE1"].ToString()));
                    dRec["FPHONE2"] = globals.FormatPhone(globals.GetString(dRec["FPHONE2"].ToString()));
                    dRec["FPHONE3"] = globals.FormatPhone(globals.GetString(dRec["FPHONE3"].ToString()));
                    dRec["FPHONE4"] = globals.FormatPhone(globals.GetString(dRec["FPHONE4"].ToString()));
                    dRec["PHONE1"] = globals.UnformatPhone(globals.GetString(dRec["FPHONE1"].ToString()));
                    dRec["PHONE2"] = globals.UnformatPhone(globals.GetString(dRec["FPHONE2"].ToString()));
                    dRec["PHONE3"] = globals.UnformatPhone(globals.GetString(dRec["FPHONE3"].ToString()));
                    dRec["PHONE4"] = globals.UnformatPhone(globals.GetString(dRec["FPHONE4"].ToString()));
                    // Only these nine recomputed columns are named in the write back to CustCont.
                    dbRoutines.UpdateTable(dRec, aTableName, "addressblock;fPhone1;fPhone2;fPhone3;fPhone4;phone1;phone2;phone3;phone4");

                    // Inserts stop here. Only an update pushes the contact's new details into the
                    // rows that reference it, and updateContact returns early when none of its
                    // compared fields changed.
                    if (triggCntxt.TriggerAction == TriggerAction.Update)
                        updateContact(dRec, dOrig);
                }
            }
        }
        catch (Exception e)
        {
            dbglobals.writeELog(errLoc, e.Message, e);
            throw e;
        }
    }

    /// <summary>
    /// Keeps a maintenance agreement's summary totals in step with the documents linked to it, and
    /// unlinks those documents when the agreement is deleted. RecalcMaint triggers the update
    /// branch on demand.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlTrigger(Name = "MaintUpdate", Target = "Maint", Event = "FOR INSERT, UPDATE, DELETE")]
    public static void MaintUpdate()
    {
        // Reused as a buffer of SQL lines that globals.ListToString joins. It is cleared before
        // each new statement so that text from the previous one does not carry over.
        List<string> tSl1 = new List<string>();
        DataSet dKeys;
        DataRow dRec;
        DataRow dSum = null;
        string aTableName = "Maint";


        SqlTriggerContext triggCntxt = SqlContext.TriggerContext;
        string errLoc = "Customer.MaintUpdate ";
        try
        {
            if (triggCntxt.TriggerAction == TriggerAction.Delete)
            {
                dKeys = dbRoutines.GetDeletedDataSet(aTableName);
                if (dKeys != null)
                {
                    foreach (DataRow dr in dKeys.Tables["Table"].Rows)
                    {
                        // The four updates go out as one batch per deleted agreement, with its UID
                        // as @p1. Each linked Service, Install, Proposal and Invoice row is left
                        // with an empty MaintUID and a ContractNumber of 0.
                        tSl1.Add("Update service set MaintUID = '', ContractNumber = 0 where MaintUID = @p1;");
                        tSl1.Add("Update Install set MaintUID = '', ContractNumber = 0 where MaintUID = @p1;");
                        tSl1.Add("Update Proposal set MaintUID = '', ContractNumber = 0 where MaintUID = @p1;");
                        tSl1.Add("Update Invoice set MaintUID = '', ContractNumber = 0 where MaintUID = @p1;");
                        dbRoutines.execQuery(globals.ListToString(tSl1), dr["UID"]);
                        tSl1.Clear();
                    }
                }
            }
            if ((triggCntxt.TriggerAction == TriggerAction.Update) || (triggCntxt.TriggerAction == TriggerAction.Insert))
            {
                dKeys = dbRoutines.GetInsertedDataSet(aTableName);
                foreach (DataRow dr in dKeys.Tables["Table"].Rows)
                {
                    // Reloaded so that dRec has every column of the after-image, including the
                    // three total columns written below.
                    dRec = dbRoutines.GetInsertedRow(dr["UID"].ToString(), aTableName);
                    tSl1.Clear();
                    // Each total is a SUM over documents linked by MaintUID. The result column is
                    // always aliased PropTotal and read from the single returned row.
                    tSl1.Add("Select sum(Total) as PropTotal");
                    tSl1.Add("From Proposal");
                    tSl1.Add("Where MaintUID = @p1");
                    dSum = dbRoutines.getDataRow(globals.ListToString(tSl1), dRec["UID"]);
                    dRec["PropTotal"] = dSum["PropTotal"];
                    tSl1.Clear();
                    tSl1.Add("Select sum(Total) as PropTotal");
                    tSl1.Add("From Service");
                    tSl1.Add("Where MaintUID = @p1");
                    dSum = dbRoutines.getDataRow(globals.ListToString(tSl1), dRec["UID"]);
                    // OrderTotal starts as the Service sum, and the Install sum is added to it
                    // next.
                    dRec["OrderTotal"] = dSum["PropTotal"];
                    tSl1.Clear();
                    tSl1.Add("Select sum(Total) as PropTotal");
                    tSl1.Add("From Install");
                    tSl1.Add("Where MaintUID = @p1");
                    dSum = dbRoutines.getDataRow(globals.ListToString(tSl1), dRec["UID"]);
                    // Both values go through GetDecimal before they are added, whereas PropTotal
                    // and InvoiceTotal receive the raw SUM, which SQL returns as NULL when no
                    // document matches. For example, a Service sum of 150.00 and an Install sum of
                    // 75.50 give an OrderTotal of 225.50.
                    dRec["OrderTotal"] = globals.GetDecimal(dRec["OrderTotal"].ToString()) + globals.GetDecimal(dSum["PropTotal"].ToString());
                    tSl1.Clear();
                    tSl1.Add("Select sum(Total) as PropTotal");
                    tSl1.Add("From Invoice");
                    tSl1.Add("Where MaintUID = @p1");
                    dSum = dbRoutines.getDataRow(globals.ListToString(tSl1), dRec["UID"]);
                    dRec["InvoiceTotal"] = dSum["PropTotal"];        
                    // Only the three totals are named for the write back to Maint.
                    dbRoutines.UpdateTable(dRec, aTableName, "PropTotal;OrderTotal;InvoiceTotal");
                }
            }
        }
        catch (Exception e)
        {
            dbglobals.writeELog(errLoc, e.Message, e);
            throw e;
        }
    }

    /// <summary>
    /// Recalculates one agreement's totals by issuing an update that changes nothing, which fires
    /// MaintUpdate for that row. An empty UID issues no statement.
    /// </summary>
    public static void RecalcMaint(string aUID)
    {
        string errLoc = "Customer.RecalcMaint " + globals.QuotedStr(aUID);
        try
        {
            if (aUID != "")
            {
                dbRoutines.execQuery("Update Maint set UID = UID where UID = @p1", aUID);
            }
        }
        catch (Exception e)
        {
            dbglobals.writeELog(errLoc, e.Message, e);
            throw e;
        }
    }

    /// <summary>
    /// Recomputes the derived columns of one Cust row and writes them back, and the order matters.
    /// UpdateCodes fills the lookup names and returns their column list, FormatAddresses formats
    /// the addresses, BillingUID is defaulted, and only then is the row written. The aging columns
    /// named by GetFList are written with whatever values the row already holds; only
    /// RecalcCustomer recomputes them.
    /// </summary>
    static void SetTotals(DataRow dRow)
    {
        string fill;
        string errLoc = "Customer.SetTotals " + globals.QuotedStr(dRow["UID"].ToString());
        try
        {
            fill = UpdateCodes(dRow);
            dbglobals.FormatAddresses(dRow, true);
            // A customer with no billing parent bills itself. GetTopBillingUID and BuildFullName
            // treat that state as the top of a billing chain.
            if (globals.IsEmpty(dRow["BillingUID"].ToString()))
                dRow["BillingUID"] = dRow["UID"].ToString();
            // fill ends in a semicolon, so appending GetFList yields one list:
            // "...;FullName;FullClassName;" followed by "Current30;Net30;...;BillingUID".
            dbRoutines.UpdateTable(dRow, "Cust", fill+GetFList());
        }
        catch (Exception e)
        {
            dbglobals.writeELog(errLoc, e.Message, e);
            throw e;
        }
    }

    /// <summary>
    /// Fills the display-name columns of a Cust row from their UID columns. It returns the
    /// semicolon-terminated list of the columns it set, which SetTotals prepends to GetFList.
    /// </summary>
    private static string UpdateCodes(DataRow dRow)
    {
        string fill;
        string sep = "";
        // These are three parallel lists. At each index, UIDList holds the name column to fill,
        // CUIDList the UID column to read and CodeList the lookup table. Index 2, for example,
        // fills Installer from InstallerUID through SMPUser.
        List<string> UIDList = new List<string>();
        List<string> CUIDList = new List<string>();
        List<string> CodeList = new List<string>();
        string errLoc = "Customer.updateCodes " + globals.QuotedStr(dRow["UID"].ToString());

        try
        {
        
            UIDList.Add("Division");
            CUIDList.Add("DivisionUID");
            CodeList.Add("Division");

            UIDList.Add("SMPSystem");
            CUIDList.Add("SMPSystemUID");
            CodeList.Add("SMPSystem");

            UIDList.Add("Installer");
            CUIDList.Add("InstallerUID");
            CodeList.Add("SMPUser");

            UIDList.Add("SalesPerson");
            CUIDList.Add("SalesPersonUID");
            CodeList.Add("SMPUser");

            UIDList.Add("BusinessType");
            CUIDList.Add("BusinessTypeUID");
            CodeList.Add("BusType");

            UIDList.Add("Zone");
            CUIDList.Add("ZoneUID");
            CodeList.Add("Zones");

            UIDList.Add("Terms");
            CUIDList.Add("TermUID");
            CodeList.Add("Terms");

            UIDList.Add("LDCarrier");
            CUIDList.Add("LDCarrierUID");
            CodeList.Add("LDCarriers");

            UIDList.Add("Class");
            CUIDList.Add("ClassUID");
            CodeList.Add("Classes");

            UIDList.Add("PriceBook");
            CUIDList.Add("PriceBookUID");
            CodeList.Add("PriceBook");

            UIDList.Add("Location");
            CUIDList.Add("LocationUID");
            CodeList.Add("Location");

            // Handles the first 11 entries, which are all the lists hold at this point. The names
            // added after this loop have no CUIDList or CodeList entry, so moving any of them
            // above the loop would make CUIDList[i] go out of range.
            for (int i = 0; i < UIDList.Count; i++)
                dbglobals.UpdateCodeValues(dRow, UIDList[i], CUIDList[i], CodeList[i]);

      
            // From here on, UIDList only collects the columns set directly below, so that they
            // join the returned list.
            UIDList.Add("TaxGroup");
            // TaxGroupUID may name a row in TaxGroup or in TaxCodes. TaxCodes is tried only when
            // the TaxGroup lookup gives an empty string, and an empty string is stored when
            // neither table matches.
            fill = dbglobals.GetNameByUID("TaxGroup", globals.GetString(dRow["TaxGroupUID"].ToString()));
            if (fill == "") fill = dbglobals.GetNameByUID("TaxCodes", globals.GetString(dRow["TaxGroupUID"].ToString()));
            dRow["TaxGroup"] = fill;

            UIDList.Add("Tech1");
            // A technician may be a user or a vendor, so Vendor is consulted only when SMPUSER
            // yields an empty name. Tech2 below follows the same rule.
            fill = dbglobals.GetNameByUID("SMPUSER", globals.GetString(dRow["Tech1UID"].ToString()));
            if (fill == "") fill = dbglobals.GetNameByUID("Vendor", globals.GetString(dRow["Tech1UID"].ToString()));
            dRow["Tech1"] = fill;

            UIDList.Add("Tech2");
            fill = dbglobals.GetNameByUID("SMPUSER", globals.GetString(dRow["Tech2UID"].ToString()));
            if (fill == "") fill = dbglobals.GetNameByUID("Vendor", globals.GetString(dRow["Tech2UID"].ToString()));
            dRow["Tech2"] = fill;
                
            // FullName is rebuilt from the billing chain only for a customer without a CustID;
            // otherwise the stored value stays. Either way, FullName is still listed for the
            // write.
            if (globals.IsEmpty(dRow["CustID"].ToString()))
                dRow["FullName"] = BuildFullName(dRow);
            UIDList.Add("FullName");

            // FullClassName comes from GetFullNameByUID on Classes, while the plain Class column
            // is filled in the loop above.
            dRow["FullClassName"] = dbglobals.GetFullNameByUID("Classes", globals.GetString(dRow["ClassUID"]));
            UIDList.Add("FullClassName");

  
            // Joins the 16 collected names with semicolons and adds a trailing one, giving
            // "Division;SMPSystem;...;FullName;FullClassName;".
            fill = "";
            for (int i = 0; i < UIDList.Count; i++)
            {
                fill = fill + sep + UIDList[i];
                sep = ";";
            }
            
            return fill + ";";
        }
        catch (Exception e)
        {
            dbglobals.writeELog(errLoc, e.Message, e);
            throw e;
        }

    }

    /// <summary>
    /// Stored procedure that recomputes one customer's aging and balance from its invoices and
    /// writes the GetFList columns back. result is true only when the Cust row was found and
    /// written; an unknown UID sets it to false without an error.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void CalcCustBalance(string UID, out bool result)
    {
        DataRow dRow = null;
        result = false;
        string errLoc = "Customer.calcCustBalance " + globals.QuotedStr(UID);

        try
        {
            dRow = dbRoutines.getDataByUID("Cust", UID);
            if (dRow != null)
            {
                RecalcCustomer(dRow);
                dbRoutines.UpdateTable(dRow, "Cust", GetFList());
                result = true;
            }
            else
                result = false;
        }
        catch (Exception e)
        {
            dbglobals.writeELog(errLoc, e.Message, e);
            throw e;
        }
    }

    /// <summary>
    /// Computes YTD, BALANCE and the four aging buckets for a Cust row from the invoices billed to
    /// it, and sets them on dRow without saving; the caller writes the row. Three settings come
    /// from defaults: FiscalYear gives the start of the year, UseInvoiceDate the date to age by,
    /// and RollYTD whether YTD is limited to the current fiscal year.
    /// </summary>
    public static void RecalcCustomer(DataRow dRow)
    {
        decimal ytd = new decimal();
        decimal Current30 = new decimal();
        decimal net30 = new decimal();
        decimal net60 = new decimal();
        decimal net90 = new decimal();
        decimal bal = new decimal();
        decimal BalRem = new decimal();
        DateTime dstDate;
        DateTime FYDate;
        List<object> tAL1 = new List<object>();

        int invYear;
        int sysYear;
        int invMonth;
        int invDay;
        int invDays;
        int sysMonth;
        int sysDay;
        int fyMonth;
        int fyDay;

        DataRow dDefault;
        DataSet dInv;
        DateTime invDate;
        TimeSpan daysDiff;

        string errLoc = "Customer.recalcCustomer " + globals.QuotedStr(dRow["UID"].ToString());

        try
        {
            
            dDefault = dbRoutines.GetDataRow("Select FiscalYear, UseInvoiceDate, RollYTD from defaults");
            sysYear = DateTime.Now.Year;
            sysMonth = DateTime.Now.Month;
            sysDay = DateTime.Now.Day;

            // Only the month and day of FiscalYear are used; its year part is replaced below.
            FYDate = globals.GetDate(dDefault["FiscalYear"].ToString());
            fyMonth = FYDate.Month;
            fyDay = FYDate.Day;
            // Finds the start of the current fiscal year: the fiscal month and day in this
            // calendar year, moved back a year if that date is still ahead. With a fiscal start of
            // month 7, day 1 and today in month 3, the start falls in the previous calendar year;
            // with today in month 9, it falls in this one.
            dstDate = new DateTime(sysYear, fyMonth, fyDay);

            if (dstDate > DateTime.Now.Date)
                dstDate = new DateTime(sysYear - 1, fyMonth, fyDay);
            tAL1.Add(dRow["UID"]);
            tAL1.Add(dstDate);
            // Loads invoices through BillingUID, not CustUID, so a billing parent collects the
            // invoices of the customers billed through it. Open invoices are included at any age;
            // closed ones only when their InvoiceDate is on or after the fiscal start.
            dInv = dbRoutines.getDataSet("Select * from Invoice where BillingUID = @p1 and ((Closed = 'false') or (InvoiceDate >= @p2))", tAL1);
            if (dInv != null)
            {
                foreach (DataRow dr in dInv.Tables["Table"].Rows)
                {
                    // Only an open invoice carries a remaining balance. A closed one adds 0 to
                    // BALANCE and to every aging bucket, but it can still count toward YTD.
                    if (!globals.GetBoolean(dr["CLOSED"].ToString()))
                        BalRem = globals.GetDecimal(dr["BALANCE"].ToString());
                    else
                        BalRem = 0;
                    bal = bal + BalRem;
                    // UseInvoiceDate picks the date that both the YTD test and the aging use: the
                    // invoice date when it is set, otherwise the due date.
                    if (globals.GetBoolean(dDefault["UseInvoiceDate"].ToString()))
                        invDate = globals.GetDate(dr["INVOICEDATE"].ToString()); 
                    else
                        invDate = globals.GetDate(dr["DUEDATE"].ToString());
                    invYear = invDate.Year;
                    invMonth = invDate.Month;
                    invDay = invDate.Day;
                    // With RollYTD off, the TOTAL of every loaded invoice counts, including open
                    // invoices from earlier fiscal years. With RollYTD on, only invoices whose
                    // chosen date is on or after the fiscal start count.
                    if ((invDate >= dstDate) || (!globals.GetBoolean(dDefault["ROLLYTD"].ToString())))
                        ytd = ytd + globals.GetDecimal(dr["TOTAL"].ToString());

                    // Age in whole days from the chosen date to today. A date in the future gives
                    // a negative count.
                    daysDiff = DateTime.Today - invDate;
                    invDays = daysDiff.Days;

                    // The four tests split the age into disjoint ranges. Under 30 days, including
                    // negative ages, goes to Current30; 30 to 59 goes to NET30; 60 to 89 goes to
                    // NET60; 90 or more goes to NET90. An open invoice 45 days old with a balance
                    // of 200 adds 200 to NET30 and to BALANCE.
                    if (invDays < 30)
                        Current30 = Current30 + BalRem;
                    if ((invDays >= 30) && (invDays < 60))
                        net30 = net30 + BalRem;
                    if ((invDays >= 60) && (invDays < 90))
                        net60 = net60 + BalRem;
                    if (invDays >=90)
                        net90 = net90 + BalRem;
                }
            }
            // These values are set on dRow only. CalcCustBalance saves them through UpdateTable
            // with GetFList, which names these columns.
            dRow["YTD"] = ytd;
            dRow["CURRENT30"] = Current30;
            dRow["NET30"] = net30;
            dRow["NET60"] = net60;
            dRow["NET90"] = net90;
            dRow["BALANCE"] = bal;
        }
        catch (Exception e)
        {
            dbglobals.writeELog(errLoc, e.Message, e);
            throw e;
        }
    }

    /// <summary>
    /// Returns the TaxGroupUID stored on the Cust row for aUID, or an empty string when no such row
    /// exists.
    /// </summary>
    public static string GetBillableTaxGroup(string aUID)
    {
        string topUID;
        DataRow dRec;
        string errLoc = "Customer.getBillableTaxGroup " + globals.QuotedStr(aUID);

        try
        {
            // Walks the billing chain to its top first. The tax group below is read from the row
            // of aUID itself.
            topUID = GetTopBillingUID(aUID);
            dRec = dbRoutines.getDataRow("Select TaxGroupUID from Cust where UID = @p1", aUID);
            if (dRec != null)
                return dRec["TAXGROUPUID"].ToString();
            else
                return "";
        }
        catch (Exception e)
        {
            dbglobals.writeELog(errLoc, e.Message, e);
            throw e;
        }
    }

    /// <summary>
    /// Follows BillingUID links from aUID until it reaches a customer whose BillingUID equals its
    /// own UID, and returns that customer's UID. For example, A billed to B, B billed to C and C
    /// billed to itself returns C. When aUID has no Cust row, aUID is returned unchanged.
    /// </summary>
    private static string GetTopBillingUID(string aUID)
    {
        bool CustTop;
        string BillUID;
        DataRow dRec;
        string UID = aUID;
        string errLoc = "Customer.getTopBillingUID " + globals.QuotedStr(aUID);

        try
        {
            dRec = dbRoutines.getDataRow("Select UID, BillingUID from cust where UID = @p1", aUID);
            if (dRec != null)
            {
                CustTop = globals.GetString(dRec["UID"].ToString()) == globals.GetString(dRec["BILLINGUID"].ToString());
                BillUID = globals.GetString(dRec["BILLINGUID"].ToString());
                // Each pass fetches the current billing parent and tests whether it bills itself.
                while (!CustTop)
                {

                    dRec = dbRoutines.getDataRow("Select UID, BillingUID from cust where UID = @p1", BillUID);
                    CustTop = globals.GetString(dRec["UID"].ToString()) == globals.GetString(dRec["BILLINGUID"].ToString());
                    BillUID = globals.GetString(dRec["BILLINGUID"].ToString());
                }
                UID = globals.GetString(dRec["UID"].ToString());
            }
            return UID;
        }
        catch (Exception e)
        {
            dbglobals.writeELog(errLoc, e.Message, e);
            throw e;
        }
    }

    /// <summary>
    /// Stored procedure that copies the customer's site name, address, contact, phones and zone
    /// into the rows of aTableName linked to it. Only rows that are still open or active, and whose
    /// address block differs, are updated.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void UpdateCustSite(string CustUID, string aTableName)
    {
        List<string> tSL1 = new List<string>();
        string cName = "CustName";
        string fName = "CustUID";
        string errLoc = "Customer.UpdateCustSite " + globals.QuotedStr(CustUID) + ", " + globals.QuotedStr(aTableName);

        try
        {
            // Column names vary by table. Sales keeps the name in Company and links to the
            // customer through its own UID, Proposal keeps it in Name, and every other table uses
            // CustName and CustUID. For "Sales", the statement becomes "Update a set a.Company =
            // b.Name, ... where a.UID = b.UID".
            if (aTableName.ToLower() == "sales")
            {
                cName = "Company";
                fName = "UID";
            }
            if (aTableName.ToLower() == "proposal")
            {
                cName = "Name";
            }
            tSL1.Add("Update a set a." + cName + " = b.Name, a.address1 = b.Address1, a.Address2 = b.Address2, a.City = b.City, ");
            tSL1.Add("a.st = b.st, a.Zip = b.Zip, a.Country = b.Country, a.ContactUID = b.ContactUID, a.Contact = b.Contact, a.AddressBlock = b.AddressBlock ");
            tSL1.Add(", a.Phone = b.Phone, a.fPhone = b.fPhone, a.PhoneLbl = b.PhoneLbl, a.Fax = b.Fax, a.fFax = b.fFax, a.Faxlbl= b.FaxLbl, a.Cell = b.Cell, a.fCell = b.fCell, a.CellLbl = b.CellLbl, a.Pager = b.Pager, a.fPager=b.fPager, a.PagerLbl = b.PagerLbl");
            tSL1.Add(", a.zoneuid = b.zoneuid, a.zone = b.zone");
            // The table name is put in brackets with any closing bracket doubled, so it is read as
            // one quoted identifier.
            tSL1.Add("from [" + aTableName.Replace("]", "]]") + "] a, Cust b where a." + fName + " = b.UID");

            // This is the status filter: Maint rows must be active, PM rows must not be ended, and
            // rows of every other table must not be closed.
            if (aTableName.ToLower() == "maint")
                tSL1.Add(" and a.isActive = 'true'");
            else if (aTableName.ToLower() == "pm")
                tSL1.Add(" and a.ended = 'false'");
            else
                tSL1.Add(" and a.closed = 'false'");

            // Rows are touched only when the address blocks differ. Both sides are cast to
            // varchar(255), so only the first 255 characters are compared and a difference after
            // them is not seen.
            tSL1.Add("and cast(b.addressblock as varchar(255))<> cast(a.Addressblock as varchar(255))");
            tSL1.Add("and b.UID = @p1;");
            dbRoutines.execQuery(globals.ListToString(tSL1), CustUID);
        }
        catch (Exception e)
        {
            dbglobals.writeELog(errLoc, e.Message, e);
            throw e;
        }
    }

    /// <summary>
    /// Stored procedure that copies the customer's billing name, address, contact and phones into
    /// the rows of aTableName whose BillingUID names it. It uses the same status filter and
    /// address-block test as UpdateCustSite, but has no per-table column names.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void UpdateCustBilling(string CustUID, string aTableName)
    {
        List<string> tSL1 = new List<string>();
        string errLoc = "Customer.UpdateCustBilling " + globals.QuotedStr(CustUID) + ", " + globals.QuotedStr(aTableName);
        try
        {
            tSL1.Add("Update a set a.BillName = b.BillName, a.Billaddress1 = b.BillAddress1, a.billAddress2 = b.BillAddress2, a.BillCity = b.BillCity, ");
            tSL1.Add("a.Billst = b.billst, a.BillZip = b.BillZip, a.BillCountry = b.BillCountry, a.BillContactUID = b.BillContactUID, a.BillContact = b.BillContact, ");
            tSL1.Add("a.BillAddressBlock = b.BillAddressBlock");
            tSL1.Add(", a.BillPhone = b.BillPhone, a.fBillPhone = b.fBillPhone, a.BillPhoneLbl = b.BillPhoneLbl, a.BillFax = b.BillFax, a.fBillFax = b.fBillFax, a.BillFaxlbl= b.BillFaxLbl");
            // Rows are matched on BillingUID, so documents billed to this customer are updated
            // even when their CustUID belongs to another customer.
            tSL1.Add("from [" + aTableName.Replace("]", "]]") + "] a, Cust b where a.BillingUID = b.UID");
            if (aTableName.ToLower() == "maint")
                tSL1.Add(" and a.isActive = 'true'");
            else if (aTableName.ToLower() == "pm")
                tSL1.Add(" and a.ended = 'false'");
            else
                tSL1.Add(" and a.closed = 'false'");
            tSL1.Add("and cast(b.Billaddressblock as varchar(255))<> cast(a.BillAddressblock as varchar(255))");
            tSL1.Add("and b.UID = @p1;");
            dbRoutines.execQuery(globals.ListToString(tSL1), CustUID);
        }
        catch (Exception e)
        {
            dbglobals.writeELog(errLoc, e.Message, e);
            throw e;
        }
    }

    /// <summary>
    /// Stored procedure that copies the mailing name, address, contact and phone into the rows of
    /// aTableName linked by CustUID. It uses the same status filter and 255-character address-block
    /// test as UpdateCustSite.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void UpdateCustMailing(string CustUID, string aTableName)
    {
        List<string> tSL1 = new List<string>();
        string fName = "CustUID";
        string errLoc = "Customer.UpdateCustMailing " + globals.QuotedStr(CustUID) + ", " + globals.QuotedStr(aTableName);
        try
        {
            tSL1.Add("Update a set a.mailName = b.Mailname, a.Mailaddress1 = b.MailAddress1, a.MailAddress2 = b.mailAddress2, a.MailCity = b.MailCity, ");
            tSL1.Add("a.Mailst = b.Mailst, a.MailZip = b.MailZip, a.MailCountry = b.MailCountry, a.MailContactUID = b.MailContactUID, a.MailContact = b.MailContact,");
            tSL1.Add("a.MailAddressBlock = b.mailAddressBlock");
            tSL1.Add(", a.MailPhone = b.MailPhone, a.fMailPhone = b.fMailPhone, a.MailPhoneLbl = b.MailPhoneLbl");
            tSL1.Add("from [" + aTableName.Replace("]", "]]") + "]  a, Cust b where a." + fName + " = b.UID");
            if (aTableName.ToLower() == "maint")
                tSL1.Add(" and a.isActive = 'true'");
            else if (aTableName.ToLower() == "pm")
                tSL1.Add(" and a.ended = 'false'");
            else
                tSL1.Add(" and a.closed = 'false'");
            tSL1.Add("and cast(b.mailaddressblock as varchar(255))<> cast(a.mailAddressblock as varchar(255))");
            tSL1.Add("and b.UID = @p1;");
            dbRoutines.execQuery(globals.ListToString(tSL1), CustUID);
        }
        catch (Exception e)
        {
            dbglobals.writeELog(errLoc, e.Message, e);
            throw e;
        }
    }

    /// <summary>
    /// Stored procedure that copies a billing parent's billing address and contact into every other
    /// customer billed through it, then rebuilds those customers' FullName.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void UpdateRelatedCustBilling(string CustUID)
    {
        List<string> tSL1 = new List<string>();
        string errLoc = "Customer.UpdateRelatedCustBilling " + globals.QuotedStr(CustUID);

        try
        {
            tSL1.Add("Update a set a.BillName = b.BillName, a.Billaddress1 = b.BillAddress1, a.billAddress2 = b.BillAddress2, a.BillCity = b.BillCity, ");
            tSL1.Add("a.Billst = b.billst, a.BillZip = b.BillZip, a.BillCountry = b.BillCountry, a.BillContactUID = b.BillContactUID, a.BillContact = b.BillContact,a.BillAddressBlock = b.BillAddressBlock");
            // a.UID <> a.BillingUID leaves out the parent's own row, which would otherwise match
            // a.BillingUID = b.UID when the parent bills itself.
            tSL1.Add("from Cust a, Cust b where a.BillingUID = b.UID and a.UID <> a.BillingUID and b.UID = @p1");
            tSL1.Add("and cast(b.Billaddressblock as varchar(255))<> cast(a.BillAddressblock as varchar(255))");
            dbRoutines.execQuery(globals.ListToString(tSL1), CustUID);
            UpdateFullName(CustUID);
        }
        catch (Exception e)
        {
            dbglobals.writeELog(errLoc, e.Message, e);
            throw e;
        }
    }

    /// <summary>
    /// Stored procedure that pushes all of a customer's addresses outward: first to the customers
    /// billed through it, then the site, billing and mailing details to nine document tables. It
    /// has no error handler of its own. Each call logs its own failure and rethrows, which stops
    /// the remaining calls.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void UpdateAllCustAddresses(string CustUID)
    {
        UpdateRelatedCustBilling(CustUID);
        UpdateRelatedCustMailing(CustUID);
        UpdateCustSite(CustUID, "Service");
        UpdateCustSite(CustUID, "Install");
        UpdateCustSite(CustUID, "Invoice");
        UpdateCustSite(CustUID, "Recurring");
        UpdateCustSite(CustUID, "ROOrder");
        UpdateCustSite(CustUID, "Proposal");
        UpdateCustSite(CustUID, "Sales");
        UpdateCustSite(CustUID, "Maint");
        UpdateCustSite(CustUID, "PM");
        UpdateCustBilling(CustUID, "Service");
        UpdateCustBilling(CustUID, "Install");
        UpdateCustBilling(CustUID, "Invoice");
        UpdateCustBilling(CustUID, "Recurring");
        UpdateCustBilling(CustUID, "ROOrder");
        UpdateCustBilling(CustUID, "Proposal");
        UpdateCustBilling(CustUID, "Sales");
        UpdateCustBilling(CustUID, "Maint");
        UpdateCustBilling(CustUID, "PM");
        UpdateCustMailing(CustUID, "Service");
        UpdateCustMailing(CustUID, "Install");
        UpdateCustMailing(CustUID, "Invoice");
        UpdateCustMailing(CustUID, "Recurring");
        UpdateCustMailing(CustUID, "ROOrder");
        UpdateCustMailing(CustUID, "Proposal");
        UpdateCustMailing(CustUID, "Sales");
        UpdateCustMailing(CustUID, "Maint");
        UpdateCustMailing(CustUID, "PM");

    }

    /// <summary>
    /// Stored procedure that is the mailing counterpart of UpdateRelatedCustBilling. It copies the
    /// parent's mailing columns into the customers billed through it, then rebuilds their FullName.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void UpdateRelatedCustMailing(string CustUID)
    {
        List<string> tSL1 = new List<string>();
        string errLoc = "Customer.UpdateRelatedCustMailing " + globals.QuotedStr(CustUID);

        try
        {
            tSL1.Add("Update a set a.MailName = b.MailName, a.Mailaddress1 = b.MailAddress1, a.MailAddress2 = b.mailAddress2, a.MailCity = b.MailCity, ");
            tSL1.Add("a.Mailst = b.Mailst, a.MailZip = b.MailZip, a.MailCountry = b.MailCountry, a.MailContactUID = b.MailContactUID, a.MailContact = b.MailContact,");
            tSL1.Add("a.MailAddressBlock = b.mailAddressBlock");
            tSL1.Add("from Cust a, Cust b where a.BillingUID = b.UID and a.UID <> a.BillingUID and b.UID = @p1");
            tSL1.Add("and cast(b.mailaddressblock as varchar(255))<> cast(a.mailAddressblock as varchar(255))");
            dbRoutines.execQuery(globals.ListToString(tSL1), CustUID);
            UpdateFullName(CustUID);
        }
        catch (Exception e)
        {
            dbglobals.writeELog(errLoc, e.Message, e);
            throw e;
        }
    
    }

    /// <summary>
    /// Recomputes FullName for non-billable customers whose BillingUID is CustUID, and writes only
    /// that column. The parent itself is also selected when it bills itself and is not billable.
    /// </summary>
    private static void UpdateFullName(string CustUID)
    {
        DataSet dCust = null;
        string errLoc = "Customer.UpdateFullName " + globals.QuotedStr(CustUID);

        try
        {
            // Loads only the columns BuildFullName reads, plus FullName to receive the result.
            dCust = dbRoutines.getDataSet("Select UID, Name, FullName, BillingUID from cust where IsBillable = 'false' and BillingUID = @p1", CustUID);
            if (dCust != null)
            {
                foreach (DataRow dr in dCust.Tables["Table"].Rows)
                {
                    dr["FullName"] = BuildFullName(dr);
                    dbRoutines.UpdateTable(dr, "Cust", "FullName");
                }
            }
        }
        catch (Exception e)
        {
            dbglobals.writeELog(errLoc, e.Message, e);
            throw e;
        }
    }

    /// <summary>
    /// Builds a colon-separated name that runs from the top of the billing chain down to this
    /// customer. For example, Store 5 billed to Region, Region billed to Corp and Corp billed to
    /// itself gives "Corp:Region:Store 5".
    /// </summary>
    static string BuildFullName(DataRow dCust)
    {
        string UID;
        List<string> BillingUIDList = new List<string>();
        string fName;
        DataRow dCust1 = null;
        string errLoc = "Customer.BuildFullName " + globals.QuotedStr(dCust["UID"].ToString());

        try
        {
            fName = dCust["NAME"].ToString();
            UID = dCust["BILLINGUID"].ToString();
            // A customer that bills itself has no parent, so the walk does not start.
            if (UID == dCust["UID"].ToString())
                UID = "";
            // BillingUIDList records each UID visited, so a chain that loops back to an earlier
            // customer stops instead of repeating. A missing Cust row also ends the walk.
            while ((UID != "") && (BillingUIDList.IndexOf(UID) == -1))
            {
                BillingUIDList.Add(UID);
                dCust1 = dbRoutines.getDataByUID("Cust", UID);
                if (dCust1 != null)
                {
                    // A parent with an empty name adds nothing, so no empty segment or doubled
                    // colon appears.
                    if (!globals.IsEmpty(dCust1["NAME"].ToString()))
                        fName = dCust1["NAME"].ToString() + ":" + fName;
                    UID = dCust1["BILLINGUID"].ToString();
                    if (UID == dCust1["UID"].ToString())
                        UID = "";
                }
                else
                    UID = "";
            }
            return fName;
        }
        catch (Exception e)
        {
            dbglobals.writeELog(errLoc, e.Message, e);
            throw e;
        }
    }

    /// <summary>
    /// Stored procedure that merges customer fUID into tUID. It moves every dependent row,
    /// re-points billing links, deactivates the old customer, recalculates both balances and adds a
    /// note to each customer. Nothing happens when either customer is missing.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void MergeCustomers(string fUID, string tUID, string EditUID)
    {
        DataRow dFrom = null;
        DataRow dTo = null;
        DataRow dRec = null;
        DataRow dDefaults = null;
        List<object> tAL = new List<object>();
        string tName;
        string status;
        bool result;
        string errLoc = "Customer.MergeCustoomer " + globals.QuotedStr(fUID) + ", " + globals.QuotedStr(tUID) + ", " + globals.QuotedStr(EditUID);

        try
        {
            status = "Get Data";
            dFrom = dbRoutines.getDataByUID("Cust", fUID);
            dTo = dbRoutines.getDataByUID("Cust", tUID);
            // LinkActive decides, further down, how the old customer is deactivated.
            dDefaults = dbRoutines.GetDataRow("Select LinkActive from defaults");

            if ((dFrom != null) && (dTo != null))
            {


                // This sets the parameter order for every move: @p1 is the target tUID and @p2 is
                // the source fUID.
                tAL.Add(tUID);
                tAL.Add(fUID);

                tName = "CustEquip";

                status = status + ";" + tName;
                // Each move disables all triggers on the table, updates it and enables them again
                // in one batch, so trigger logic such as ContactUpdate on CustCont or MaintUpdate
                // on Maint does not run for the moved rows. The Cust update further down is not
                // wrapped, so CustUpdate does run there.
                dbRoutines.execQuery("Disable Trigger All on " + tName + "; update " + tName + " set custuid = @p1 where CustUID = @p2;Enable Trigger All on " + tName + " ;", tAL);

                tName = "CustCont";
                status = status + ";" + tName;
                dbRoutines.execQuery("Disable Trigger All on " + tName + "; update " + tName + " set custuid = @p1 where CustUID = @p2;Enable Trigger All on " + tName + " ;", tAL);

                tName = "Service";
                status = status + ";" + tName;
                dbRoutines.execQuery("Disable Trigger All on " + tName + "; update " + tName + " set custuid = @p1 where CustUID = @p2;Enable Trigger All on " + tName + " ;", tAL);
                // Service, Install, Payment and Invoice also carry a BillingUID, which gets a
                // second move of its own.
                dbRoutines.execQuery("Disable Trigger All on " + tName + "; update " + tName + " set Billinguid = @p1 where BillingUID = @p2;Enable Trigger All on " + tName + " ;", tAL);

                tName = "Install";
                status = status + ";" + tName;
                dbRoutines.execQuery("Disable Trigger All on " + tName + "; update " + tName + " set custuid = @p1 where CustUID = @p2;Enable Trigger All on " + tName + " ;", tAL);
                dbRoutines.execQuery("Disable Trigger All on " + tName + "; update " + tName + " set Billinguid = @p1 where BillingUID = @p2;Enable Trigger All on " + tName + " ;", tAL);

                tName = "OrderMat";
                status = status + ";" + tName;
                dbRoutines.execQuery("Disable Trigger All on " + tName + "; update " + tName + " set custuid = @p1 where CustUID = @p2;Enable Trigger All on " + tName + " ;", tAL);

                tName = "OrderTech";
                status = status + ";" + tName;
                dbRoutines.execQuery("Disable Trigger All on " + tName + "; update " + tName + " set custuid = @p1 where CustUID = @p2;Enable Trigger All on " + tName + " ;", tAL);

                tName = "OrderServices";
                status = status + ";" + tName;
                dbRoutines.execQuery("Disable Trigger All on " + tName + "; update " + tName + " set custuid = @p1 where CustUID = @p2;Enable Trigger All on " + tName + " ;", tAL);

                tName = "CustDocs";
                status = status + ";" + tName;
                dbRoutines.execQuery("Disable Trigger All on " + tName + "; update " + tName + " set custuid = @p1 where CustUID = @p2;Enable Trigger All on " + tName + " ;", tAL);

                tName = "CustEQTrans";
                status = status + ";" + tName;
                dbRoutines.execQuery("Disable Trigger All on " + tName + "; update " + tName + " set custuid = @p1 where CustUID = @p2;Enable Trigger All on " + tName + " ;", tAL);

                tName = "CustHours";
                status = status + ";" + tName;
                dbRoutines.execQuery("Disable Trigger All on " + tName + "; update " + tName + " set custuid = @p1 where CustUID = @p2;Enable Trigger All on " + tName + " ;", tAL);

                tName = "CustIP";
                status = status + ";" + tName;
                dbRoutines.execQuery("Disable Trigger All on " + tName + "; update " + tName + " set custuid = @p1 where CustUID = @p2;Enable Trigger All on " + tName + " ;", tAL);

                tName = "CustItems";
                status = status + ";" + tName;
                dbRoutines.execQuery("Disable Trigger All on " + tName + "; update " + tName + " set custuid = @p1 where CustUID = @p2;Enable Trigger All on " + tName + " ;", tAL);

                tName = "CustServices";
                status = status + ";" + tName;
                dbRoutines.execQuery("Disable Trigger All on " + tName + "; update " + tName + " set custuid = @p1 where CustUID = @p2;Enable Trigger All on " + tName + " ;", tAL);

                tName = "CustSub";
                status = status + ";" + tName;
                dbRoutines.execQuery("Disable Trigger All on " + tName + "; update " + tName + " set custuid = @p1 where CustUID = @p2;Enable Trigger All on " + tName + " ;", tAL);

                tName = "CustSystem";
                status = status + ";" + tName;
                dbRoutines.execQuery("Disable Trigger All on " + tName + "; update " + tName + " set custuid = @p1 where CustUID = @p2;Enable Trigger All on " + tName + " ;", tAL);

                tName = "CustTrunk";
                status = status + ";" + tName;
                dbRoutines.execQuery("Disable Trigger All on " + tName + "; update " + tName + " set custuid = @p1 where CustUID = @p2;Enable Trigger All on " + tName + " ;", tAL);

                tName = "Deposit";
                status = status + ";" + tName;
                dbRoutines.execQuery("Disable Trigger All on " + tName + "; update " + tName + " set custuid = @p1 where CustUID = @p2;Enable Trigger All on " + tName + " ;", tAL);

                tName = "Maint";
                status = status + ";" + tName;
                dbRoutines.execQuery("Disable Trigger All on " + tName + "; update " + tName + " set custuid = @p1 where CustUID = @p2;Enable Trigger All on " + tName + " ;", tAL);

                tName = "MaintEQ";
                status = status + ";" + tName;
                dbRoutines.execQuery("Disable Trigger All on " + tName + "; update " + tName + " set custuid = @p1 where CustUID = @p2;Enable Trigger All on " + tName + " ;", tAL);

                tName = "OrderAssets";
                status = status + ";" + tName;
                dbRoutines.execQuery("Disable Trigger All on " + tName + "; update " + tName + " set custuid = @p1 where CustUID = @p2;Enable Trigger All on " + tName + " ;", tAL);

                tName = "OrderPack";
                status = status + ";" + tName;
                dbRoutines.execQuery("Disable Trigger All on " + tName + "; update " + tName + " set custuid = @p1 where CustUID = @p2;Enable Trigger All on " + tName + " ;", tAL);

                tName = "Repair";
                status = status + ";" + tName;
                dbRoutines.execQuery("Disable Trigger All on " + tName + "; update " + tName + " set custuid = @p1 where CustUID = @p2;Enable Trigger All on " + tName + " ;", tAL);

                tName = "RMA";
                status = status + ";" + tName;
                dbRoutines.execQuery("Disable Trigger All on " + tName + "; update " + tName + " set custuid = @p1 where CustUID = @p2;Enable Trigger All on " + tName + " ;", tAL);

                tName = "ROCustEQ";
                status = status + ";" + tName;
                dbRoutines.execQuery("Disable Trigger All on " + tName + "; update " + tName + " set custuid = @p1 where CustUID = @p2;Enable Trigger All on " + tName + " ;", tAL);

                tName = "ROMat";
                status = status + ";" + tName;
                dbRoutines.execQuery("Disable Trigger All on " + tName + "; update " + tName + " set custuid = @p1 where CustUID = @p2;Enable Trigger All on " + tName + " ;", tAL);

                tName = "ROOrder";
                status = status + ";" + tName;
                dbRoutines.execQuery("Disable Trigger All on " + tName + "; update " + tName + " set custuid = @p1 where CustUID = @p2;Enable Trigger All on " + tName + " ;", tAL);

                tName = "ROServices";
                status = status + ";" + tName;
                dbRoutines.execQuery("Disable Trigger All on " + tName + "; update " + tName + " set custuid = @p1 where CustUID = @p2;Enable Trigger All on " + tName + " ;", tAL);

                tName = "ROTask";
                status = status + ";" + tName;
                dbRoutines.execQuery("Disable Trigger All on " + tName + "; update " + tName + " set custuid = @p1 where CustUID = @p2;Enable Trigger All on " + tName + " ;", tAL);

                tName = "PO";
                status = status + ";" + tName;
                dbRoutines.execQuery("Disable Trigger All on " + tName + "; update " + tName + " set custuid = @p1 where CustUID = @p2;Enable Trigger All on " + tName + " ;", tAL);

                tName = "POItem";
                status = status + ";" + tName;
                dbRoutines.execQuery("Disable Trigger All on " + tName + "; update " + tName + " set custuid = @p1 where CustUID = @p2;Enable Trigger All on " + tName + " ;", tAL);

                tName = "Payment";
                status = status + ";" + tName;
                dbRoutines.execQuery("Disable Trigger All on " + tName + "; update " + tName + " set custuid = @p1 where CustUID = @p2;Enable Trigger All on " + tName + " ;", tAL);
                dbRoutines.execQuery("Disable Trigger All on " + tName + "; update " + tName + " set Billinguid = @p1 where BillingUID = @p2;Enable Trigger All on " + tName + " ;", tAL);

                tName = "Proposal";
                status = status + ";" + tName;
                dbRoutines.execQuery("Disable Trigger All on " + tName + "; update " + tName + " set custuid = @p1 where CustUID = @p2;Enable Trigger All on " + tName + " ;", tAL);

                tName = "PropMat";
                status = status + ";" + tName;
                dbRoutines.execQuery("Disable Trigger All on " + tName + "; update " + tName + " set custuid = @p1 where CustUID = @p2;Enable Trigger All on " + tName + " ;", tAL);

                tName = "PropServices";
                status = status + ";" + tName;
                dbRoutines.execQuery("Disable Trigger All on " + tName + "; update " + tName + " set custuid = @p1 where CustUID = @p2;Enable Trigger All on " + tName + " ;", tAL);

                tName = "PropTask";
                status = status + ";" + tName;
                dbRoutines.execQuery("Disable Trigger All on " + tName + "; update " + tName + " set custuid = @p1 where CustUID = @p2;Enable Trigger All on " + tName + " ;", tAL);

                tName = "PropPack";
                status = status + ";" + tName;
                dbRoutines.execQuery("Disable Trigger All on " + tName + "; update " + tName + " set custuid = @p1 where CustUID = @p2;Enable Trigger All on " + tName + " ;", tAL);

                tName = "Recurring";
                status = status + ";" + tName;
                dbRoutines.execQuery("Disable Trigger All on " + tName + "; update " + tName + " set custuid = @p1 where CustUID = @p2;Enable Trigger All on " + tName + " ;", tAL);

                tName = "RecurMat";
                status = status + ";" + tName;
                dbRoutines.execQuery("Disable Trigger All on " + tName + "; update " + tName + " set custuid = @p1 where CustUID = @p2;Enable Trigger All on " + tName + " ;", tAL);

                tName = "RecurServices";
                status = status + ";" + tName;
                dbRoutines.execQuery("Disable Trigger All on " + tName + "; update " + tName + " set custuid = @p1 where CustUID = @p2;Enable Trigger All on " + tName + " ;", tAL);

                tName = "RecurTask";
                status = status + ";" + tName;
                dbRoutines.execQuery("Disable Trigger All on " + tName + "; update " + tName + " set custuid = @p1 where CustUID = @p2;Enable Trigger All on " + tName + " ;", tAL);

                tName = "RecurPack";
                status = status + ";" + tName;
                dbRoutines.execQuery("Disable Trigger All on " + tName + "; update " + tName + " set custuid = @p1 where CustUID = @p2;Enable Trigger All on " + tName + " ;", tAL);

                tName = "PM";
                status = status + ";" + tName;
                dbRoutines.execQuery("Disable Trigger All on " + tName + "; update " + tName + " set custuid = @p1 where CustUID = @p2;Enable Trigger All on " + tName + " ;", tAL);

                tName = "Invoice";
                status = status + ";" + tName;
                dbRoutines.execQuery("Disable Trigger All on " + tName + "; update " + tName + " set custuid = @p1 where CustUID = @p2;Enable Trigger All on " + tName + " ;", tAL);
                dbRoutines.execQuery("Disable Trigger All on " + tName + "; update " + tName + " set Billinguid = @p1 where BillingUID = @p2;Enable Trigger All on " + tName + " ;", tAL);

                tName = "CallBack";
                status = status + ";" + tName;
                dbRoutines.execQuery("Disable Trigger All on " + tName + "; update " + tName + " set custuid = @p1 where CustUID = @p2;Enable Trigger All on " + tName + " ;", tAL);

                tName = "Cust";
                status = status + ";" + tName;
                // Customers billed through the old customer are re-pointed to the target. The old
                // customer's own row is excluded by UID <> @p2, so its own BillingUID stays
                // unchanged.
                dbRoutines.execQuery("update " + tName + " set Billinguid = @p1  where UID <> @p2 and BillingUID = @p2", tAL);

                // With LinkActive on, the old customer is deactivated and flagged with qbExport
                // only when it has a non-empty CustID; with LinkActive off, it is always
                // deactivated. Either update fires CustUpdate on any row it changes.
                if (globals.GetBoolean(dDefaults["LinkActive"].ToString()))
                {
                    status = status + ";Inactivate 'from' cust";
                    dbRoutines.execQuery("update cust set isActive = 'false', qbExport = 'true' where coalesce(len(CustID), 0) > 0 and UID = @p1", fUID);
                }
                else
                {
                    status = status + ";Inactivate 'from' cust";
                    // Setting uid to its own value changes nothing, but the statement still counts
                    // as an update of the row.
                    dbRoutines.execQuery("update cust set isActive = 'false', uid = @p1 where UID = @p1", fUID);
                }

                status = status + ";Recalc 'to' cust'";
                // No-op update so CustUpdate rebuilds the target's names; both balances are then
                // recalculated from the invoices moved above with their triggers off.
                dbRoutines.execQuery("update cust set uid = uid where UID = @p1", tUID);
                // Both rows exist at this point, so each call recalculates and saves. The result
                // flag is not checked.
                CalcCustBalance(tUID, out result);
                CalcCustBalance(fUID, out result);

                status = status + ";Add recnotes";
                // One RecNotes row is built and inserted twice: first against the old customer,
                // then with a fresh UID against the target, so each customer keeps a record of the
                // merge.
                dRec = dbRoutines.NewRec("RecNotes", "CM");
                dRec["CustUID"] = fUID;
                dRec["RecordUID"] = fUID;
                dRec["NoteDateTime"] = DateTime.Now;
                dRec["NoteTypeUID"] = "";
                dRec["NoteType"] = "";
                // The editor's display name is looked up in SMPUser by EditUID.
                dRec["WhoEdit"] = dbglobals.GetNameByUID("SMPUser", EditUID);
                dRec["EditUID"] = EditUID;
                dRec["Source"] = "Customer Merge";
                dRec["Subject"] = "Customer Merged";
                // Both notes carry the same text, built from the FullName values read before any
                // row was moved.
                dRec["Note"] = "Customer " + dFrom["FullName"].ToString() + " merged into " + dTo["FullName"].ToString();
                dbRoutines.InsertRecord(dRec, "RecNotes");
                // A new UID is taken before the second insert so that the two notes do not share a
                // key.
                dRec["UID"] = globals.GetUID("CM");
                dRec["CustUID"] = tUID;
                dRec["RecordUID"] = tUID;
                dbRoutines.InsertRecord(dRec, "RecNotes");
            }
        }
        catch (Exception e)
        {
            dbglobals.writeELog(errLoc, e.Message, e);
            throw e;
        }
    }

    /// <summary>
    /// Clears a deleted contact from the site, billing and mailing slots of nine tables. Each
    /// filter limits the change to active customers and agreements, or to open documents that, for
    /// Service and Install, are also not invoiced. Sales rows are cleared regardless of status.
    /// </summary>
    private static void deleteContact(string UID)
    {
        string errLoc = "Customer.deleteContact " + globals.QuotedStr(UID);
        try
        {
            clearContact("cust", UID, "IsActive = 'true'");
            clearContact("service", UID, "Closed = 'false' and invoiced = 'false'");
            clearContact("install", UID, "Closed = 'false' and invoiced = 'false'");
            clearContact("sales", UID, "");
            clearContact("Invoice", UID, "Closed = 'false'");
            clearContact("Recurring", UID, "Closed = 'false'");
            clearContact("roOrder", UID, "Closed = 'false'");
            clearContact("Proposal", UID, "Closed = 'false'");
            clearContact("Maint", UID, "IsActive = 'true'");
        }
        catch (Exception e)
        {
            dbglobals.writeELog(errLoc, e.Message, e);
            throw e;
        }
    }
    /// <summary>
    /// Pushes an edited contact's details into the rows that reference it, but only when Name, one
    /// of the four plain phones or email changed. An edit that touches only labels or the address
    /// returns early without touching other tables.
    /// </summary>
    private static void updateContact(DataRow dNew, DataRow dOld)
    {
        List<string> tSL = new List<string>();

        bool allEqual = true;
        string errLoc = "Customer.updateContact " +globals.QuotedStr(dNew["UID"].ToString());
        
        try
        {
            tSL.Add("Name");
            tSL.Add("Phone1");
            tSL.Add("Phone2");
            tSL.Add("Phone3");
            tSL.Add("Phone4");
            tSL.Add("email");

            for (int i = 0; i <= tSL.Count - 1; i++)
            {
                // The loop stops at the first field CompFields reports as different, because one
                // difference is enough to propagate.
                if (!globals.CompFields(dNew, dOld, tSL[i]))
                {
                    allEqual = false;
                    break;
                }
            }
            if (allEqual) return;

            // Uses the same nine tables and status filters as deleteContact, so clearing and
            // updating reach the same rows.
            updateContacts("cust", dNew, "IsActive = 'true'");
            updateContacts("service", dNew, "Closed = 'false' and invoiced = 'false'");
            updateContacts("install", dNew, "Closed = 'false' and invoiced = 'false'");
            updateContacts("sales", dNew, "");
            updateContacts("Invoice", dNew, "Closed = 'false'");
            updateContacts("Recurring", dNew, "Closed = 'false'");
            updateContacts("roOrder", dNew, "Closed = 'false'");
            updateContacts("Proposal", dNew, "Closed = 'false'");
            updateContacts("Maint", dNew, "IsActive = 'true'");
        }
        catch (Exception e)
        {
            dbglobals.writeELog(errLoc, e.Message, e);
            throw e;
        }
    }
    /// <summary>
    /// Blanks the contact columns of every slot in tName that points at UID, with one update each
    /// for the site, billing and mailing slots, each matched on its own contact UID column.
    /// coalesce turns a NULL contact UID into an empty string, so an empty UID would match every
    /// row that has no contact in that slot. When wString is not empty, it is appended with "and"
    /// to narrow the rows.
    /// </summary>
    private static void clearContact(string tName, string UID, string wString)
    {
        List<string> tSL = new List<string>();
        string errLoc = "Customer.clearContact " + globals.QuotedStr(tName) + ", " + globals.QuotedStr(UID) + globals.QuotedStr(wString);

        try
        {

            // The site slot has the most columns: contact, email, and label, plain and formatted
            // values for phone, fax, cell and pager.
            tSL.Add("update " + tName);
            tSL.Add("set ContactUID =''");
            tSL.Add(", Contact = ''");
            tSL.Add(", Email = ''");
            tSL.Add(", Phonelbl = ''");
            tSL.Add(", Phone = ''");
            tSL.Add(", fPhone = ''");
            tSL.Add(", Faxlbl = ''");
            tSL.Add(", Fax = ''");
            tSL.Add(", FFax = ''");
            tSL.Add(", CellLbl = ''");
            tSL.Add(", Cell = ''");
            tSL.Add(", FCell = ''");
            tSL.Add(", PagerLbl = ''");
            tSL.Add(", Pager = ''");
            tSL.Add(", fPager = ''");
            tSL.Add("where coalesce(contactUID, '') = @p1");
            if (wString.Length > 0)
                tSL.Add(" and " + wString);
            dbRoutines.execQuery(globals.ListToString(tSL), UID);

            // The billing slot has no cell or pager, and its email column is BillingEmail.
            tSL.Clear();
            tSL.Add("update " + tName);
            tSL.Add("set BillContactUID =''");
            tSL.Add(", BillContact = ''");
            tSL.Add(", BillingEmail = ''");
            tSL.Add(", BillPhonelbl = ''");
            tSL.Add(", BillPhone = ''");
            tSL.Add(", fBillPhone = ''");
            tSL.Add(", BillFaxlbl = ''");
            tSL.Add(", BillFax = ''");
            tSL.Add(", fBillFax = ''");
            tSL.Add("where coalesce(BillcontactUID, '') = @p1");
            if (wString.Length > 0)
                tSL.Add(" and " + wString);
            dbRoutines.execQuery(globals.ListToString(tSL), UID);

            tSL.Clear();
            tSL.Clear();
            // The mailing slot keeps only a phone, with MailingEmail for email.
            tSL.Add("update " + tName);
            tSL.Add("set MailContactUID =''");
            tSL.Add(", MailContact = ''");
            tSL.Add(", MailingEmail = ''");
            tSL.Add(", MailPhonelbl = ''");
            tSL.Add(", MailPhone = ''");
            tSL.Add(", fMailPhone = ''");
            tSL.Add("where coalesce(MailcontactUID, '') = @p1");
            if (wString.Length > 0)
                tSL.Add(" and " + wString);
            dbRoutines.execQuery(globals.ListToString(tSL), UID);
        }
        catch (Exception e)
        {
            dbglobals.writeELog(errLoc, e.Message, e);
            throw e;
        }
    }


    /// <summary>
    /// Copies a contact's name, email and phones into one slot of dTo. Each string names a target
    /// column stem, and an empty stem skips that group. For a stem s, the label, plain and
    /// formatted columns are s + "lbl", s and "F" + s, filled from the contact's Phonelbl, PHONE
    /// and FPHONE columns: 1 for phone, 2 for cell, 3 for fax and 4 for other. For example,
    /// "BillPhone" fills BillPhonelbl, BillPhone and FBillPhone from Phonelbl1, PHONE1 and FPHONE1.
    /// </summary>
    private static void MapPhoneFields(string phone, string cell, string fax, string other, string email, string name, DataRow dTo, DataRow dFrom)
    {
        string errLoc = "Customer.mapPhoneFelds " + globals.QuotedStr(phone) + ", " + globals.QuotedStr(cell) + ", " + globals.QuotedStr(fax) + ", " + globals.QuotedStr(other) +
        ", " + globals.QuotedStr(email) + ", " +globals.QuotedStr(name) + ", " + globals.QuotedStr(dTo["UID"].ToString()) + ", " + globals.QuotedStr(dFrom["UID"].ToString());
        try
        {
            // Email is copied only when the contact has one, so a blank contact email leaves the
            // slot's existing email in place.
            if ((email != "") && (globals.GetString(dFrom["Email"].ToString()) != ""))
                dTo[email] = dFrom["Email"];
            // The name is copied whenever a name column is given, even when the contact's name is
            // empty.
            if (name != "")
                dTo[name] = dFrom["Name"];

            if (phone != "")
            {
                dTo[phone + "lbl"] = dFrom["Phonelbl1"];
                dTo[phone] = dFrom["PHONE1"];
                // DataRow column lookup falls back to a case-insensitive match when no exact match
                // exists, so "F" + "phone" resolves to a column such as fPhone.
                dTo["F" + phone] = dFrom["FPHONE1"];
            }
            if (cell != "")
            {
                dTo[cell + "lbl"] = dFrom["Phonelbl2"];
                dTo[cell] = dFrom["PHONE2"];
                dTo["F" + cell] = dFrom["FPHONE2"];
            }
            if (fax != "")
            {
                dTo[fax + "lbl"] = dFrom["Phonelbl3"];
                dTo[fax] = dFrom["PHONE3"];
                dTo["F" + fax] = dFrom["FPHONE3"];
            }
            if (other != "")
            {
                dTo[other + "lbl"] = dFrom["Phonelbl4"];
                dTo[other] = dFrom["PHONE4"];
                dTo["F" + other] = dFrom["FPHONE4"];
            }
        }
        catch (Exception e)
        {
            dbglobals.writeELog(errLoc, e.Message, e);
            throw e;
        }
    }

    /// <summary>
    /// Refreshes every row of tName that references the contact in any slot and matches wString.
    /// The contact is copied into each matching slot, and the whole row is written back with
    /// UpdateFullRec.
    /// </summary>
    private static void updateContacts(string tName, DataRow dContact, string wString)
    {
        DataSet dRec = null;
        List<string> tSL = new List<string>();
        string errLoc = "Customer.updateContacts " + globals.QuotedStr(tName) + ", " + globals.QuotedStr(dContact["UID"].ToString()) + ", " + globals.QuotedStr(wString);
        try
        {
          
            // The three slot tests are grouped in parentheses so that wString, appended with
            // "and", applies to all of them.
            tSL.Add("Select * from " + tName);
            tSL.Add("Where (coalesce(contactUID, '') = @p1");
            tSL.Add(" or coalesce(BillContactUID, '') = @p1");
            tSL.Add(" or coalesce(MailContactUID, '') =@p1)");

            if (wString.Length > 0)
                tSL.Add(" and " + wString);
            dRec = dbRoutines.getDataSet(globals.ListToString(tSL), dContact["UID"]);
            if (dRec != null)
            {
                foreach (DataRow dr in dRec.Tables["Table"].Rows)
                {
                    // A row can name the same contact in several slots. Each match is mapped
                    // separately, and the row is written once afterward.
                    if (dr["ContactUID"].Equals(dContact["UID"]))
                        MapPhoneFields("phone", "cell", "fax", "pager", "email", "contact", dr, dContact);
                    if (dr["BillContactUID"].Equals(dContact["UID"]))
                        MapPhoneFields("BillPhone", "", "BillFax", "", "BillingEmail", "BillContact", dr, dContact);
                    if (dr["MailContactUID"].Equals(dContact["UID"]))
                        MapPhoneFields("MailPhone", "", "", "", "MailingEmail", "MailContact", dr, dContact);
                    dbRoutines.UpdateFullRec(dr, tName);
                }
            } 
        }
        catch (Exception e)
        {
            dbglobals.writeELog(errLoc, e.Message, e);
            throw e;
        }
    }

    /// <summary>
    /// Stored procedure that resynchronises every contact slot in one table from CustCont. rType
    /// picks the table and status filter: 1 cust, 2 Service, 3 Install, 4 Invoice, 5 Recurring, 6
    /// ROOrder, 7 Proposal, 8 Sales and 9 Maint. Any other value returns without doing any work.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void updateRecContacts(int rType)
    {
        DataSet dRec = null;
        DataRow dCont = null;
        List<string> tSL = new List<string>();
        string tName = "";
        string wString = "";
        List<object> tAL = new List<object>();
        List<string> goneList = new List<string>();

        string errLoc = "Customer.updateRecContacts " + rType.ToString();
        try
        {
            if (rType == 1)
            {
                tName = "cust";
                wString = "isActive = 'true'";
            }
            else if (rType == 2)
            {
                tName = "Service";
                wString = "closed = 'false' and invoiced = 'false'";
            }
            else if (rType == 3)
            {
                tName = "Install";
                wString = "closed = 'false' and invoiced = 'false'";
            }
            else if (rType == 4)
            {
                tName = "Invoice";
                wString = "closed = 'false'";
            }
            else if (rType == 5)
            {
                tName = "Recurring";
                wString = "closed = 'false'";
            }
            else if (rType == 6)
            {
                tName = "ROOrder";
                wString = "closed = 'false'";
            }
            else if (rType == 7)
            {
                tName = "Proposal";
                wString = "closed = 'false'";
            }
            else if (rType == 8)
            {
                tName = "Sales";
                wString = "";
            }
            else if (rType == 9)
            {
                tName = "Maint";
                wString = "isactive = 'true'";
            }
            else
                return;

            // The statement has no parameters, so tAL is passed empty.
            tSL.Add("Select * from " + tName);
            if (wString.Length > 0)
                tSL.Add(" where " + wString);
            dRec = dbRoutines.getDataSet(globals.ListToString(tSL), tAL);

            if (dRec != null)
            {
                foreach (DataRow dr in dRec.Tables["Table"].Rows)
                {
                    // goneList collects, for each row, the contact UIDs that no longer exist in
                    // CustCont, and it is emptied before each row.
                    goneList.Clear();
                    // Each slot is checked on its own, and a blank contact UID skips the lookup.
                    if (!globals.IsEmpty(dr["ContactUID"].ToString()))
                    {
                        dCont = dbRoutines.getDataByUID("CustCont", globals.GetString(dr["ContactUID"].ToString()));
                        // A reference to a contact that no longer exists is cleared, after the row
                        // is written back so the write does not restore it. An existing one is
                        // copied in again.
                        if (dCont == null)
                            goneList.Add(dr["ContactUID"].ToString());
                        else if (dr["ContactUID"].Equals(dCont["UID"]))
                            MapPhoneFields("phone", "cell", "fax", "pager", "email", "contact", dr, dCont);
                    }
                    if (!globals.IsEmpty(dr["BillContactUID"].ToString()))
                    {
                        dCont = dbRoutines.getDataByUID("CustCont", globals.GetString(dr["BillContactUID"].ToString()));
                        if (dCont == null)
                            goneList.Add(dr["BillContactUID"].ToString());
                        else if (dr["BillContactUID"].Equals(dCont["UID"]))
                            MapPhoneFields("BillPhone", "", "BillFax", "", "BillingEmail", "BillContact", dr, dCont);
                    }
                    if (!globals.IsEmpty(dr["MailContactUID"].ToString()))
                    {
                        dCont = dbRoutines.getDataByUID("CustCont", globals.GetString(dr["MailContactUID"].ToString()));
                        if (dCont == null)
                            goneList.Add(dr["MailContactUID"].ToString());
                        else if (dr["MailContactUID"].Equals(dCont["UID"]))
                            MapPhoneFields("MailPhone", "", "", "", "MailingEmail", "MailContact", dr, dCont);
                    }
                    // Every loaded row is written back, even when no slot changed.
                    dbRoutines.UpdateFullRec(dr, tName);
                    // clearContact clears the missing UID in every matching row of tName, not only
                    // in the current one.
                    foreach (string goneUID in goneList)
                        clearContact(tName, goneUID, wString);
                }
           }
        }
        catch (Exception e)
        {
            dbglobals.writeELog(errLoc, e.Message, e);
            throw e;
        }
    }

}
