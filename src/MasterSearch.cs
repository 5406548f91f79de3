/*
 * Runs a search across many tables inside SQL Server and stores the hits in two tables whose names
 * derive from tName. BuildMSearchQuery reads the mSearch rows that match the requested search
 * type, and each row names a table, a column and a search type. For each row it builds one SELECT:
 * BuildFieldList supplies the columns from the Get*Field lookups, BuildFromClause and
 * BuildWhereClause add an optional Cust join, and the search terms are matched against the row's
 * column. The SELECTs are joined with UNION and stored in the first table; a second UNION query
 * joins those hits to eight record tables and stores labelled results in the second table.
 * CreateAnswerTable separately creates an empty table with the same nine column names.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.Server;

public class MasterSearch
{

    /// <summary>
    /// A SQL CLR stored procedure. It returns the number of mSearch rows it read, not the number of
    /// hits. sValue holds one or more terms separated by '|', and Exact makes every term required
    /// and matched whole. The do* flags only matter when aSearchType is tSearchAll. Both output
    /// tables are dropped and rebuilt on each call.
    /// </summary>
    [SqlProcedure]
    public static int BuildMSearchQuery(string tName, int nLimit, string sValue, bool Exact, int aSearchType, bool doName, bool doItems, bool doPhone, bool doSerial, bool doNumber, bool doNotes, string SortOrder)
    {
        // orgWhere and field1 are reused. They first build the mSearch filter, and later hold each
        // per-table SELECT head and the joining " or " or " and " text.
        string WhereClause, orgWhere, wildChar, field1, field2, field3;
        bool FirstLoop;
        string sQuery;
        DataSet ds;
        DataTable dt;
        List<string> LQuery = new List<string>();
        // Holds aSearchType cast to the enum. No range check is made, so an unknown number simply
        // matches no special case.
        globals.tSearchType sType;
        List<string> sCheckStrings = new List<string>();
        int RowCount;
        // ttName receives the raw hits from the first query, and ttDisplay, built from the same
        // name with "2" appended, receives the labelled rows from the second.
        string ttName = MatLink.QuoteTableName(tName);
        string ttDisplay = MatLink.QuoteTableName(tName + "2");

        // Text describing this call, used only by the error log in the catch block.
        string funcString = "MasterSearchRoutines.BuildSearchQuery " + globals.QuotedStr(tName) + ", " + nLimit.ToString() + ", " + globals.QuotedStr(sValue) + ", " + globals.QuotedStr(Exact.ToString()) + ", " + aSearchType.ToString() + ", " + globals.QuotedStr(doName.ToString()) + ", " + globals.QuotedStr(doItems.ToString()) + ", " + globals.QuotedStr(doSerial.ToString()) + ", " + globals.QuotedStr(doNumber.ToString()) + ", " + globals.QuotedStr(doNotes.ToString()) + ", " + globals.QuotedStr(SortOrder);
        try
        {
            // The sort order is a whole ORDER BY clause: only the result's own columns may stand in it.
            string sortColumn = @"(UID|JumpMod|MasterUID|Name|Phone|Contact|CustName|MMod|iDesc|\d+)(\s+(asc|desc))?";
            if (!Regex.IsMatch(SortOrder, @"^\s*(order\s+by\s+" + sortColumn + @"(\s*,\s*" + sortColumn + @")*)?\s*$", RegexOptions.IgnoreCase))
                throw new ArgumentException("Invalid sort order: " + SortOrder);
            sType = (globals.tSearchType)aSearchType;
            // Splits the terms on '|'. For example, "smith|jones" gives two terms, and an empty
            // sValue gives one empty term.
            foreach (string checkString in sValue.Split('|'))
            {
                sCheckStrings.Add(checkString);
            }
            // Without Exact every term is wrapped in % so LIKE matches it anywhere in the column:
            // "smith" becomes '%smith%'.
            if (Exact)
                wildChar = "";
            else
                wildChar = "%";


            // if asking for general type, put into "Where" clause
            if (sType == globals.tSearchType.tSearchAll)
            {
                // field1 is empty before the first chosen flag and " or " afterwards, so the
                // filter has no leading "or". For example, with doName and doPhone set it becomes
                // "sType = <name value> or sType = <phone value>". If no flag is set, orgWhere
                // stays empty.
                field1 = "";
                orgWhere = "";
                if (doName)
                {
                    orgWhere = "sType = " + System.Convert.ToInt32(globals.tSearchType.tSearchName);
                    field1 = " or ";
                }
                if (doItems)
                {
                    orgWhere = orgWhere + field1 + "sType = " + System.Convert.ToInt32(globals.tSearchType.tSearchItem);
                    field1 = " or ";
                }
                if (doPhone)
                {
                    orgWhere = orgWhere + field1 + "sType = " + System.Convert.ToInt32(globals.tSearchType.tSearchPhone);
                    field1 = " or ";
                }
                if (doSerial)
                {
                    orgWhere = orgWhere + field1 + "sType = " + System.Convert.ToInt32(globals.tSearchType.tSearchSerial);
                    field1 = " or ";
                }
                if (doNumber)
                {
                    orgWhere = orgWhere + field1 + "sType = " + System.Convert.ToInt32(globals.tSearchType.tSearchNumber);
                    field1 = " or ";
                }
                if (doNotes)
                {
                    orgWhere = orgWhere + field1 + "sType = " + System.Convert.ToInt32(globals.tSearchType.tSearchNotes);
                    field1 = " or ";
                }
            }
            else
                orgWhere = "SType = " + System.Convert.ToInt32(sType);

            // When orgWhere is empty, for example tSearchAll with no flags set, the WHERE is left
            // off and every mSearch row is read.
            sQuery = "Select * from mSearch";
            if (orgWhere != "")
                sQuery = sQuery + " where "+orgWhere;
            // SELECT INTO fails in SQL Server if its target table already exists, so both output
            // tables are dropped before they are rebuilt.
            dbRoutines.DropTable(ttName);
            dbRoutines.DropTable(ttDisplay);

            // FirstLoop ensures that only the first mSearch row's SELECT gets the INTO clause. In
            // a UNION, SQL Server accepts INTO only on the first SELECT.
            FirstLoop = true;
            ds = dbRoutines.GetDataSet(sQuery);
            orgWhere = "";
            field1 = "";
            field2 = "";
            if (ds == null)
            {
                RowCount = 0;
                SqlContext.Pipe.Send("Null Dataset");
            }
            dt = ds.Tables["TABLE"];
            if (dt == null)
            {
                RowCount = 0;
                SqlContext.Pipe.Send("Null table");
            }
            else
            {
                // This count of mSearch rows becomes the procedure's return value.
                RowCount = dt.Rows.Count;
            }
            // Each mSearch row gives the table (TABLENAME), the column to search (FIELDNAME), the
            // kind of search (STYPE) and a module value (mMod), which is copied into the MMod
            // column.
            foreach (DataRow dRow in dt.Rows)
            {
                field2 = " ";
                WhereClause = "";
                // Starts the SELECT text for this table. The column list always has the same nine
                // columns in the same order, so every member of the UNION lines up.
                orgWhere = BuildFieldList(nLimit, dRow["TABLENAME"].ToString(), (globals.tSearchType)globals.GetInt(dRow["STYPE"].ToString()), dRow["mMod"].ToString());
                if (FirstLoop)
                {
                    orgWhere = orgWhere + " into " + ttName + " from " + dRow["TABLENAME"].ToString() + " M" + BuildFromClause(dRow["TABLENAME"].ToString());
                }
                else
                {
                    orgWhere = orgWhere + " from " + dRow["TABLENAME"].ToString() + " M" + BuildFromClause(dRow["TABLENAME"].ToString());
                }
                FirstLoop = false;

                field3 = BuildWhereClause(dRow["TABLENAME"].ToString());
                if (field3.ToUpper() == "OOPS")
                    orgWhere = orgWhere + " where "; // if no where clause, supply one
                else
                    orgWhere = orgWhere + " where (" + field3 + ") and (";


                // Notes columns use full-text CONTAINS. Spaces in a term become " near ", so "john
                // smith" searches for '%john near smith%' when Exact is off.
                if (globals.GetInt(dRow["STYPE"].ToString()) == (int)globals.tSearchType.tSearchNotes)
                {
                    foreach (string checkString in sCheckStrings)
                    {
                        // field2 begins as a space, so the first condition has no connector. After
                        // that, " and " under Exact or " or " otherwise joins each further term.
                        WhereClause = WhereClause + field2 + "(CONTAINS (M." + dRow["FIELDNAME"].ToString() + ", " + globals.QuotedStr(wildChar + checkString.Replace(" ", " near ") + wildChar) + "))";
                        if (Exact)
                            field2 = " and ";
                        else
                            field2 = " or ";
                    }
                }
                else if (globals.GetInt(dRow["STYPE"].ToString()) == (int)globals.tSearchType.tSearchLong)
                {
                    // Numeric columns are cast to varchar and compared as text. Terms that are not
                    // all digits are skipped, so "12|ab" tests only "12".
                    foreach (string checkString in sCheckStrings)
                    {
                        // If no term passes this test, WhereClause stays empty, and the later
                        // check drops this table from the UNION altogether.
                        if (globals.IsDigitString(checkString))
                        {
                            if (Exact)
                            {
                                WhereClause = WhereClause + field2 + " (cast(m." + dRow["FIELDNAME"].ToString() + " as varchar) = " + globals.QuotedStr(checkString) + ")";
                            }
                            else
                            {
                                WhereClause = WhereClause + field2 + " (cast(m." + dRow["FIELDNAME"].ToString() + " as varchar) like " + globals.QuotedStr(wildChar + checkString + wildChar) + ")";
                            }
                            if (Exact)
                                field2 = " and ";
                            else
                                field2 = " or ";
                        }
                    }
                }
                else
                {

                    // Other text columns use = for exact terms and LIKE with % wrappers otherwise.
                    // For example, with Exact and "a|b", the condition is (m.F = 'a') and (m.F =
                    // 'b').
                    foreach (string checkString in sCheckStrings)
                    {
                        if (Exact)
                        {
                            WhereClause = WhereClause + field2 + " (m." + dRow["FIELDNAME"].ToString() + " = " + globals.QuotedStr(checkString) + ")";
                        }
                        else
                        {
                            WhereClause = WhereClause + field2 + " (m." + dRow["FIELDNAME"].ToString() + " like " + globals.QuotedStr(wildChar + checkString + wildChar) + ")";
                        }
                        if (Exact)
                            field2 = " and ";
                        else
                            field2 = " or ";
                    }
                }
                // A table only joins the UNION when at least one term produced a condition.
                // "Union" goes between members, never before the first one.
                if (WhereClause != "")
                {
                    // Closes the bracket opened after the join condition. For custcont the result
                    // reads: where (C.UID = M.CUSTUID) and ( (m.X like '%a%')).
                    if (field3.ToUpper() != "OOPS")
                        WhereClause += ")";

                    if (LQuery.Count > 0)
                        LQuery.Add("Union");
                    LQuery.Add(orgWhere);
                    LQuery.Add(WhereClause);
                }
            }

            // Runs the unioned SELECT INTO, which creates ttName holding every hit. LQuery is then
            // cleared so it can hold the second query.
            dbRoutines.ExecQuery(globals.ListToString(LQuery));
            LQuery.Clear();

            // Each of the eight SELECTs joins the hits to one record table by MasterUID = UID and
            // replaces MMod with that table's tSubModule value. A hit only appears where its
            // MasterUID matches a UID in that table. UNION also removes rows that come out
            // identical.
            LQuery.Add("Select m.UID, m.JumpMod, m.MasterUID, m.Name, m.Phone, m.Contact, m.CustName, '" + System.Convert.ToInt32(globals.tSubModule.tsService) + "' as MMod, S.CustName + ', Service #' + cast(S.OrderNumber as varchar) + ',' +  cast(S.DateTimeIn as varchar) as iDesc");
            LQuery.Add("into " + ttDisplay);
            LQuery.Add("from " + ttName + " m, service s");
            LQuery.Add("where m.MasterUID = s.UID");
            LQuery.Add("union");
            LQuery.Add("Select m.UID, m.JumpMod, m.MasterUID, m.Name, m.Phone, m.Contact, m.CustName, '" + System.Convert.ToInt32(globals.tSubModule.tsInstall) + "' as MMod,  S.CustName + ', Install #' +  cast(S.OrderNumber as varchar) + ',' + cast(S.DateTimeIn as varchar) as iDesc");
            LQuery.Add("from " + ttName + " m, install s");
            LQuery.Add("where m.MasterUID = s.UID");
            LQuery.Add("union");
            LQuery.Add("Select m.UID, m.JumpMod, m.MasterUID, m.Name, m.Phone, m.Contact, m.CustName, '" + System.Convert.ToInt32(globals.tSubModule.tsInvoices) + "' as MMod, S.CustName + ', Invoice #' + cast(S.InvoiceNumber as varchar) + ',' + cast(S.InvoiceDate as varchar) as iDesc");
            LQuery.Add("from " + ttName + " m, Invoice s");
            LQuery.Add("where m.MasterUID = s.UID");
            LQuery.Add("union");
            LQuery.Add("Select m.UID, m.JumpMod, m.MasterUID, m.Name, m.Phone, m.Contact, m.CustName, '" + System.Convert.ToInt32(globals.tSubModule.tsProposals) + "' as MMod,  S.Name + ', Proposal # ' +  cast(S.OrderNumber as varchar) + ',' + cast(S.DateTimeIn as varchar) as iDesc");
            LQuery.Add("from " + ttName + " m, Proposal s");
            LQuery.Add("where m.MasterUID = s.UID");
            LQuery.Add("union");
            LQuery.Add("Select m.UID, m.JumpMod, m.MasterUID, m.Name, m.Phone, m.Contact, m.CustName, '" + System.Convert.ToInt32(globals.tSubModule.tsPurchaseOrders) + "' as MMod,  S.OrderName + ', Purchase Order # ' +  cast(S.PONumber as varchar) + ', ' + cast(S.DateIn as varchar) as iDesc");
            LQuery.Add("from " + ttName + " m, PO s");
            LQuery.Add("where m.MasterUID = s.UID");
            LQuery.Add("union");
            LQuery.Add("Select m.UID, m.JumpMod, m.MasterUID, m.Name, m.Phone, m.Contact, m.CustName, '" + System.Convert.ToInt32(globals.tSubModule.tsInventory) + "' as MMod, ' Inventory Item'  as iDesc");
            LQuery.Add("from " + ttName + " m, Inventory s");
            LQuery.Add("where m.MasterUID = s.UID");
            LQuery.Add("union");
            LQuery.Add("Select m.UID, m.JumpMod, m.MasterUID, m.Name, m.Phone, m.Contact, m.CustName, '" + System.Convert.ToInt32(globals.tSubModule.tsInvServices) + "' as MMod, 'Service Item '  as iDesc");
            LQuery.Add("from " + ttName + " m, ServiceItem s");
            LQuery.Add("where m.MasterUID = s.UID");
            LQuery.Add("union");
            LQuery.Add("Select m.UID, m.JumpMod, m.MasterUID, m.Name, m.Phone, m.Contact, m.CustName, '" + System.Convert.ToInt32(globals.tSubModule.tsCustomer) + "' as MMod, 'Customer' as iDesc");
            LQuery.Add("from " + ttName + " m, Cust s");
            LQuery.Add("where m.MasterUID = s.UID");
            LQuery.Add("union");
            LQuery.Add("Select m.UID, m.JumpMod, m.MasterUID, m.Name, m.Phone, m.Contact, m.CustName, '" + System.Convert.ToInt32(globals.tSubModule.tsVendors) + "' as MMod, 'Vendor' as iDesc");
            LQuery.Add("from " + ttName + " m, Vendor s");
            LQuery.Add("where m.MasterUID = s.UID");
            // The validated sort order goes last, so it orders the whole union. It may be empty,
            // and then no ORDER BY is added.
            LQuery.Add(SortOrder);

            dbRoutines.ExecQuery(globals.ListToString(LQuery));
        }
        catch (Exception ex)
        {
            // Logs the call text and the error message, then rethrows so the caller still gets the
            // failure.
            dbglobals.writeELog(funcString, ex.Message, ex);
            throw ex;
        }
        // Gives back the number of mSearch rows read.
        return RowCount;
    }

    /// <summary>
    /// Returns ", Cust C" only when GetCustNameField gives CustUID, which happens only for
    /// custcont; otherwise it returns an empty string. This join must match BuildWhereClause and
    /// the C.Name column in BuildFieldList.
    /// </summary>
    static string BuildFromClause(string aTableName)
    {
        string iField, tadd;
        string funcString = "MasterSearchRoutines.BuildFromClause " + globals.QuotedStr(aTableName);
        try
        {
            iField = GetCustNameField(aTableName.ToLower());
            if (iField.ToUpper() == "CUSTUID")
                tadd = ", Cust C";
            else
                tadd = "";
            return tadd;
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(funcString, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Returns the join condition to Cust for tables whose customer field is CustUID, and "OOPS"
    /// otherwise. The caller treats "OOPS" as meaning no join condition.
    /// </summary>
    static string BuildWhereClause(string aTableName)
    {
        string iField;
        string funcString = "MasterSearchRoutines.BuildWhereClause " + globals.QuotedStr(aTableName);
        try
        {
            iField = GetCustNameField(aTableName.ToLower());
            if (iField.ToUpper() == "CUSTUID")
                return "C.UID = M.CUSTUID";
            else
                return "OOPS";
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(funcString, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Builds "Select [top n] m.UID, ..." with the columns JumpMod, MasterUID, Name, Phone,
    /// Contact, CustName, MMod and iDesc. A lookup that finds no column for the table gives an
    /// empty-string literal, so the column count never changes.
    /// </summary>
    static string BuildFieldList(int nLimit, string aTableName, globals.tSearchType sType, string Mod)
    {
        string OrigS, separator, modName, masterField, nameField, custNameField, phoneField, contactField;
        string funcString = "MasterSearchRoutines.BuildFieldList " + nLimit.ToString() + ", " + globals.QuotedStr(aTableName) + ", " + ((int)sType).ToString() + ", " + globals.QuotedStr(Mod);
        try
        {
            // TOP limits each table's SELECT separately, not the whole union. For example, nLimit
            // 50 gives "Select top 50 m.UID", and zero or a negative value adds no limit.
            if (nLimit > 0)
                OrigS = "Select top " + nLimit.ToString() + " m.UID";
            else
                OrigS = "Select m.UID";
            separator = ", ";
            modName = GetModuleName(aTableName.ToLower());
            masterField = GetMasterField(aTableName.ToLower(), sType);
            nameField = GetNameField(aTableName.ToLower());
            custNameField = GetCustNameField(aTableName.ToLower());
            phoneField = GetPhoneField(aTableName.ToLower());
            contactField = GetContactField(aTableName.ToLower());

            // The lookups return an "oops" sentinel in mixed case, so every check compares the
            // upper-cased value with "OOPS".
            if (modName.ToUpper() != "OOPS")
            {
                OrigS = OrigS + separator + globals.QuotedStr(modName) + " as JumpMod";
                separator = ", ";
            }
            else
            {
                OrigS = OrigS + separator + "'' as JumpMod";
                separator = ", ";
            }

            if (masterField.ToUpper() != "OOPS")
            {
                OrigS = OrigS + separator + "M." + masterField + " as MasterUID";
                separator = ", ";
            }
            else
            {
                OrigS = OrigS + separator + "'' as MasterUID";
                separator = ", ";
            }

            if (nameField.ToUpper() != "OOPS")
            {
                OrigS = OrigS + separator + "M." + nameField + " as Name";
                separator = ", ";
            }
            else
            {
                OrigS = OrigS + separator + "'' as Name";
                separator = ", ";
            }

            if (phoneField.ToUpper() != "OOPS")
            {
                OrigS = OrigS + separator + "M." + phoneField + " as Phone";
                separator = ", ";
            }
            else
            {
                OrigS = OrigS + separator + "'' as Phone";
                separator = ", ";
            }
            if (contactField.ToUpper() != "OOPS")
            {
                OrigS = OrigS + separator + "M." + contactField + " as Contact";
                separator = ", ";
            }
            else
            {
                OrigS = OrigS + separator + "'' as Contact";
                separator = ", ";
            }

            // A CustName column is shown as "(Customer: <name>)". For custcont the name comes from
            // the joined Cust row C instead, which relies on the join added by BuildFromClause.
            if (custNameField.ToUpper() == "CUSTNAME")
            {
                OrigS = OrigS + separator + "' (Customer: ' + M." + custNameField + "+ ')' as CustName";
                separator = ", ";
            }
            else if (custNameField.ToUpper() == "CUSTUID")
            {
                OrigS = OrigS + separator + "'(Customer: ' + C.Name + ')' as CustName";
                separator = ", ";
            }
            else
            {
                OrigS = OrigS + separator + "'' as CustName";
                separator = ", ";
            }

            // MMod takes the mMod text from the mSearch row, quoted as a literal.
            OrigS = OrigS + separator + globals.QuotedStr(Mod) + " as MMod";

            // iDesc is the ninth and last column.
            OrigS = OrigS + separator + BuildIDesc(nameField, contactField, phoneField);

            return OrigS;
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(funcString, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Concatenates labelled parts for the columns that exist. For example, with name and phone
    /// only it gives 'Name : ' + M.Name + ' Phone: ' + M.Phone as iDesc.
    /// </summary>
    static string BuildIDesc(string nField, string cField, string pField)
    {
        string OrigS;
        string separator = "";
        OrigS = "";
        string funcString = "MasterSearchRoutines.BuildDesc " + globals.QuotedStr(nField) + ", " + globals.QuotedStr(cField) + ", " + globals.QuotedStr(pField);
        try
        {
            // separator stays empty until a part is added, so the first part present never starts
            // with " + ".
            if (nField.ToUpper() != "OOPS")
            {
                OrigS = "'Name : ' + M." + nField;
                separator = " + ";
            }
            if (cField.ToUpper() != "OOPS")
            {
                OrigS = OrigS + separator + "' Contact: '+ M." + cField;
                separator = " + ";
            }
            if (pField.ToUpper() != "OOPS")
                OrigS = OrigS + separator + "' Phone: ' + M." + pField;
            // When none of the three columns exist, a quoted single space is used, so the column
            // is never left without a value.
            if (OrigS == "")
                OrigS = globals.QuotedStr(" ");
            OrigS = OrigS + " as iDesc";
            return OrigS;
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(funcString, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Maps a lower-case table name to its contact column, or returns "oops" if the table has none.
    /// </summary>
    static string GetContactField(string tblName)
    {
        string tName = "oops";

        if ((tblName == "cust") || (tblName == "vendor") || (tblName == "proposal") || (tblName == "service") || (tblName == "install") || (tblName == "invoice") || (tblName == "directsales") || (tblName == "sales") || (tblName == "issue"))
            tName = "Contact";
        return tName;
    }

    /// <summary>
    /// Phone columns differ by table: Phone, Phone1 for the contact tables, or Local for vendor.
    /// Any other table gives "oops".
    /// </summary>
    static string GetPhoneField(string tblName)
    {
        string tName = "oops";

        if ((tblName == "cust") || (tblName == "proposal") || (tblName == "service") || (tblName == "install") || (tblName == "invoice") || (tblName == "directsales") || (tblName == "sales"))
            tName = "Phone";
        else if ((tblName == "custcontact") || (tblName == "vcontact") || (tblName == "salescontact"))
            tName = "Phone1";
        else if (tblName == "vendor")
            tName = "Local";
        return tName;
    }

    /// <summary>
    /// Returns CustName for tables that store the customer name directly and CustUID for custcont,
    /// which BuildFromClause resolves through a join. Other tables give "oops".
    /// </summary>
    static string GetCustNameField(string tblName)
    {
        string tName = "oops";

        if ((tblName == "service") || (tblName == "install") || (tblName == "invoice") || (tblName == "custequip") || (tblName == "repair") ||
          (tblName == "ordermat") || (tblName == "propmat") || (tblName == "issue") || (tblName == "custcustomtable"))
            tName = "CustName";
        else if (tblName == "custcont")
            tName = "CustUID";
        return tName;
    }

    /// <summary>
    /// Maps a table to the column shown as Name, such as Name, CustName, Company, Title, OrderName,
    /// vName or ItemName. Repair matches the CustName branch before the ItemName branch, so it gets
    /// CustName.
    /// </summary>
    static string GetNameField(string tblName)
    {
        string tName = "oops";

        if ((tblName == "cust") || (tblName == "vendor") || (tblName == "inventory") || (tblName == "custcont") || (tblName == "package") || (tblName == "proposal") || (tblName == "vcontact") || (tblName == "serviceitem"))
            tName = "Name";
        else if ((tblName == "service") || (tblName == "install") || (tblName == "invoice") || (tblName == "custequip") || (tblName == "repair") || (tblName == "custcustomtable"))
            tName = "CustName";
        else if ((tblName == "directsales") || (tblName == "sales"))
            tName = "Company";
        else if (tblName == "issue")
            tName = "Title";
        else if (tblName == "po")
            tName = "OrderName";
        else if (tblName == "rma")
            tName = "vName";
        else if ((tblName == "invendetail") || (tblName == "matdetail") || (tblName == "ordermat") || (tblName == "poitem") || (tblName == "propmat") || (tblName == "venditem") || (tblName == "repair") || (tblName == "rmaitem"))
            tName = "ItemName";
        return tName;
    }

    /// <summary>
    /// Maps a table to the display label stored in JumpMod. Several tables share a label, for
    /// example po, poitem and polink, and unknown tables give "Oops".
    /// </summary>
    static string GetModuleName(string tblName)
    {
        string tName = "Oops";

        if (tblName == "cust")
            tName = "Customers";
        else if (tblName == "custcont")
            tName = "Cust.Contacts";
        else if (tblName == "custcustomtable")
            tName = "Cust.Custom Table";
        else if (tblName == "sales")
            tName = "Sales";
        else if (tblName == "directsales")
            tName = "Direct Marketing";
        else if (tblName == "custequip")
            tName = "Customer Equipment";
        else if (tblName == "ordermat")
            tName = "Order Materials";
        else if (tblName == "service")
            tName = "Service";
        else if (tblName == "install")
            tName = "Install";
        else if (tblName == "invoice")
            tName = "Invoice";
        else if ((tblName == "poitem") || (tblName == "po") || (tblName == "polink"))
            tName = "Purchase Orders";
        else if ((tblName == "inventory") || (tblName == "matdetail") || (tblName == "invendetail"))
            tName = "Inventory";
        else if ((tblName == "package") || (tblName == "packitem"))
            tName = "Package";
        else if ((tblName == "rma") || (tblName == "rmaitem") || (tblName == "rmalink"))
            tName = "RMA";
        else if (tblName == "propmat")
            tName = "Proposal Materials";
        else if (tblName == "proposal")
            tName = "Proposals";
        else if (tblName == "repair")
            tName = "Repair";
        else if (tblName == "vcontact")
            tName = "Vendor Contact";
        else if (tblName == "salescontact")
            tName = "Sales Contact";
        else if (tblName == "issue")
            tName = "Issue";
        else if (tblName == "salescontacts")
            tName = "Sales Contact";
        else if ((tblName == "vendor") || (tblName == "venditem"))
            tName = "Vendor";
        else if (tblName == "serviceitem")
            tName = "Service Items";
        else if (tblName == "servicesub")
            tName = "Subcontractor Service";

        return tName;
    }


    /// <summary>
    /// Picks the column whose value becomes MasterUID, which the display query later matches
    /// against record UIDs. For some tables the choice depends on the search type.
    /// </summary>
    static string GetMasterField(string tblName, globals.tSearchType sType)
    {
        string tName = "oops";

        if ((tblName == "cust") || (tblName == "service") || (tblName == "install") || (tblName == "invoice") || (tblName == "vendor") || (tblName == "directsales") ||
           (tblName == "inventory") || (tblName == "issue") || (tblName == "package") || (tblName == "po") || (tblName == "proposal") || (tblName == "rma") || (tblName == "sales") ||
           (tblName == "vendor") || (tblName == "serviceitem"))
            tName = "UID";
        else if ((tblName == "custcont") || (tblName == "custcustomtable"))
            tName = "CustUID";
        else if (tblName == "custequip")
        {
            // For custequip, search types other than number, item or serial leave the result at
            // "oops", so MasterUID becomes an empty literal.
            if (sType == globals.tSearchType.tSearchNumber)
                tName = "OrderUID";
            else if (sType == globals.tSearchType.tSearchItem)
                tName = "ItemUID";
            else if (sType == globals.tSearchType.tSearchSerial)
                tName = "CustUID";
        }
        else if ((tblName == "invendetail") || (tblName == "matdetail"))
            tName = "ItemUID";
        else if ((tblName == "ordermat") || (tblName == "propmat"))
        {
            // For ordermat and propmat, item searches point at the item and every other search
            // type points at the order.
            if (sType == globals.tSearchType.tSearchItem)
                tName = "ItemUID";
            else
                tName = "OrderUID";
        }
        else if ((tblName == "poitem") || (tblName == "polink"))
            tName = "POUID";
        else if (tblName == "repair")
            tName = "OrderUID";
        else if (tblName == "rmaitem")
            tName = "RMAUID";
        else if ((tblName == "vcontact") || (tblName == "venditem"))
            tName = "vendoruid";
        else if (tblName == "packitem")
            tName = "PackUID";
        else if (tblName == "servicesub")
            tName = "SubUID";

        return tName;
    }

    /// <summary>
    /// A SQL CLR stored procedure that drops and recreates the named table with nine varchar
    /// columns named the same as the search result columns.
    /// </summary>
    [SqlProcedure]
    public static void CreateAnswerTable(string tTemp)
    {
        List<string> LQuery;
        LQuery = new List<string>();
        // The table name passes through the same quoting helper used for the search tables, both
        // for the drop and for the CREATE.
        dbRoutines.DropTable(MatLink.QuoteTableName(tTemp));
        LQuery.Add("Create Table " + MatLink.QuoteTableName(tTemp));
        LQuery.Add("(");
        LQuery.Add("UID varchar(20),");
        LQuery.Add("JumpMod varchar(20),");
        LQuery.Add("MasterUID varchar(20),");
        LQuery.Add("Name varchar(80),");
        LQuery.Add("Phone varchar(30),");
        LQuery.Add("Contact varchar(80),");
        LQuery.Add("CustName varchar(80),");
        LQuery.Add("mMod varchar(3),");
        LQuery.Add("iDesc varchar(220)");
        LQuery.Add(")");
        dbRoutines.ExecQuery(globals.ListToString(LQuery));
    }
};
