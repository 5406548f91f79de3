using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.Diagnostics;
using Microsoft.SqlServer.Server;

/// <summary>
/// The class has no fields, so nothing is kept between calls; every method works only from its
/// arguments, the database and the DataRows it is handed, and the order rows passed from one
/// calculation to the next carry all the intermediate figures.
/// </summary>
public class dbglobals
{
    /// <summary>
    /// Procedure form of SLAChargeIt. The answer comes back through the output parameter result,
    /// which a SQL caller reads as an OUTPUT argument.
    /// </summary>
    [SqlProcedure]
    public static void SLACharge(string SLAUID, int ChargeType, out bool result)
    {
        // SLAChargeIt does all the work, including its default of true when nothing can be looked
        // up.
        result = SLAChargeIt(SLAUID, ChargeType);
    }

    /// <summary>
    /// Reads one SLACategory row and returns its Labor, Materials or Services flag according to
    /// ChargeType. Any type other than labor and material falls through to the Services flag. The
    /// answer is true, without consulting any flag, when the type is tCTNone, the UID is empty or
    /// null, or no category row has that UID.
    /// </summary>
    [SqlFunction]
    public static bool SLAChargeIt(string SLAUID, int ChargeType)
    {
        DataRow dRow = null;
        // The cast does not check the integer; a value with no matching enum member is not
        // tCTNone, labor or material, so it reaches the last branch and reads the Services flag.
        globals.tChargeType aType = (globals.tChargeType)ChargeType;
        // The empty test comes before the null test, which is harmless because comparing a null
        // string to "" with == is simply false, so a null UID still reaches the second test.
        if (((aType == globals.tChargeType.tCTNone) || (SLAUID == "")) || (SLAUID == null))
            return true;

        dRow = dbRoutines.getDataByUID("SLACategory", SLAUID);
        if (dRow == null)
            return true;

        // Example: for a category whose Labor is true and Materials false, a labor charge returns
        // true and a material charge returns false; GetBoolean turns the column text into the
        // flag.
        if (aType == globals.tChargeType.tCTLabor)
            return globals.GetBoolean(dRow["Labor"].ToString());
        if (aType == globals.tChargeType.tCTMaterial)
            return globals.GetBoolean(dRow["Materials"].ToString());
        else
            return globals.GetBoolean(dRow["Services"].ToString());
    }

    /// <summary>
    /// Fills a display-name column from its UID column: reads dRow[CodeUID], looks up that row's
    /// Name in CodeTable through GetNameByUID, and writes the name to dRow[CodeField]. An empty
    /// UID, a missing row or a blank Name all write "" into the name column.
    /// </summary>
    public static void UpdateCodeValues(DataRow dRow, string CodeField, string CodeUID, string CodeTable)
    {
        dRow[CodeField] = GetNameByUID(CodeTable, dRow[CodeUID].ToString());
    }

    /// <summary>
    /// Reverse of UpdateCodeValues: the name in dRow[CodeField] is looked up in CodeTable and its
    /// UID is written to dRow[CodeUID], or "" when no row has that Name.
    /// </summary>
    public static void UpdateUIDValues(DataRow dRow, string CodeField, string CodeUID, string CodeTable)
    {
        dRow[CodeUID] = GetUIDByName(CodeTable, dRow[CodeField].ToString());
    }

    /// <summary>
    /// Brackets a table or column name so it can be spliced into SQL text as one identifier, part
    /// by part for dotted names.
    /// </summary>
    private static string QuoteIdentifier(string name)
    {
        // Splitting on '.' keeps a schema-qualified name in its parts: "dbo.Orders" becomes
        // "[dbo].[Orders]", and each part is trimmed of spaces before it is wrapped.
        string[] parts = name.Split('.');
        for (int i = 0; i < parts.Length; i++)
        {
            string part = parts[i].Trim();
            // A part that is already bracketed is unwrapped and its doubled ']]' turned back into
            // ']' first, so quoting a name twice gives the same text: "[a]]b]" becomes "a]b" and
            // then "[a]]b]" again.
            if ((part.Length > 1) && part.StartsWith("[") && part.EndsWith("]"))
                part = part.Substring(1, part.Length - 2).Replace("]]", "]");
            // Every ']' left in the part is doubled before wrapping, which is how SQL Server
            // escapes it inside brackets: "x]y" becomes "[x]]y]".
            parts[i] = "[" + part.Replace("]", "]]") + "]";
        }
        // The quoted parts are joined back with dots in their original order.
        return string.Join(".", parts);
    }

    /// <summary>
    /// Returns false at the first compared column where globals.CompFields reports that the two
    /// rows differ, and true when none does. Only columns of d1 that also exist in d2 are compared,
    /// and the audit columns (recuid, edit timestamp and date, whoedit, editcount, editmodule) are
    /// skipped, so two rows that differ only in their edit stamps compare as equal.
    /// </summary>
    public static bool CompDif(DataRow d1, DataRow d2)
    {
        string aName;
        int i;

        for (i = 0; i <= d1.Table.Columns.Count - 1; i++)
        {
            aName = d1.Table.Columns[i].ColumnName;
            // Names are lowered before the test, so the skip list matches those audit columns in
            // any casing.
            if (((((((aName.ToLower() != "recuid") &&
                (aName.ToLower() != "edittimestamp")) &&
                (aName.ToLower() != "editDateTime")) &&
                (aName.ToLower() != "whoedit")) &&
                (aName.ToLower() != "editdatetime")) &&
                (aName.ToLower() != "editcount")) &&
                (aName.ToLower() != "editmodule") &&
                (d2.Table.Columns.IndexOf(aName) != -1))
            {
                // The loop stops at the first mismatch; later columns are not compared.
                if (globals.CompFields(d1, d2, aName) == false)
                    return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Procedure form of GetUIDByFieldName: returns the UID of the row in TableName whose column
    /// fName equals Name, or "" when no row matches or the UID is blank.
    /// </summary>
    [SqlProcedure]
    public static void FindUIDByFieldName(string TableName,
        string Name, string fName, out string result)
    {
        result = GetUIDByFieldName(TableName, Name, fName);
    }

    /// <summary>
    /// Procedure form of GetNameByUID; result is "" for an empty UID, an unmatched UID or a row
    /// whose Name is blank.
    /// </summary>
    [SqlProcedure]
    public static void FindNameByUID(string TableName,
      string UID, out string result)
    {
        result = GetNameByUID(TableName, UID);
    }

    /// <summary>
    /// Procedure form of GetUIDByName; result is "" when no row has that Name.
    /// </summary>
    [SqlProcedure]
    public static void FindUIDByName(string TableName,
       string Name, out string result)
    {
        result = GetUIDByName(TableName, Name);
    }

    public static string GetNameByUID(string TableName, string UID)
    {
        string result;
        DataRow dRow;

        // An empty UID returns "" without querying at all.
        if (UID == "")
            return "";

        // If no row matches, getDataRow gives null and the else branch returns "".
        dRow = dbRoutines.getDataRow("Select Name from " + QuoteIdentifier(TableName) + "  where UID = @p1", UID);
        // A blank Name is treated like a missing row. Reading "NAME" after selecting Name works
        // because DataRow column lookup falls back to a case-insensitive match when the exact
        // casing is not found.
        if ((dRow != null) && (globals.IsEmpty(dRow["Name"].ToString()) == false))
            result = globals.GetString(dRow["NAME"].ToString());
        else
            result = "";
        return result;
    }

    /// <summary>
    /// Same lookup as GetNameByUID but on the FullName column; "FullNAME" in the read resolves to
    /// the selected FullName through the same case-insensitive column lookup.
    /// </summary>
    public static string GetFullNameByUID(string TableName, string UID)
    {
        string result;
        DataRow dRow;

        if (UID == "")
            return "";

        dRow = dbRoutines.getDataRow("Select FullName from " + QuoteIdentifier(TableName) + "  where UID = @p1", UID);
        if ((dRow != null) && (globals.IsEmpty(dRow["FullName"].ToString()) == false))
            result = globals.GetString(dRow["FullNAME"].ToString());
        else
            result = "";
        return result;
    }

    /// <summary>
    /// Unlike GetNameByUID there is no early exit for an empty argument: an empty Name is queried
    /// like any other value and matches rows whose Name is empty.
    /// </summary>
    public static string GetUIDByName(string TableName, string Name)
    {
        string result;
        DataRow dRow;

        // The Name is bound as @p1, so any characters in it are compared literally.
        dRow = dbRoutines.getDataRow("Select UID from " + QuoteIdentifier(TableName) + "  where Name = @p1", Name);
        if ((dRow != null) && (globals.IsEmpty(dRow["UID"].ToString()) == false))
            result = globals.GetString(dRow["UID"].ToString());
        else
            result = "";
        return result;
    }

    /// <summary>
    /// Both the table and the searched column are bracketed, so fName must be a plain or bracketed
    /// column name, not an expression.
    /// </summary>
    public static string GetUIDByFieldName(string TableName, string Name, string fName)
    {
        string result;
        DataRow dRow;

        // Example: fName "Code" and Name "A1" run "Select UID from [Table] where [Code] = @p1"
        // with @p1 = "A1" and return the UID of that row, or "" if none matches.
        dRow = dbRoutines.getDataRow("Select UID from " + QuoteIdentifier(TableName) + "  where " + QuoteIdentifier(fName) + " = @p1", Name);
        if ((dRow != null) && (globals.IsEmpty(dRow["UID"].ToString()) == false))
            result = globals.GetString(dRow["UID"].ToString());
        else
            result = "";
        return result;
    }

    /// <summary>
    /// Fills five rate totals for a tax UID that may name either a tax group or a single tax code.
    /// A group is tried first; when no group has that UID the single-code table is tried, and when
    /// neither matches all five remain 0. An empty tGroup also leaves them at 0.
    /// </summary>
    public static void GetTotalTaxRates(string tGroup, out decimal LaborTax, out decimal MatTax,
        out decimal OtherTax, out decimal OrderTax,
       out decimal ServiceTax)
    {
        DataRow dTaxGroup = null;
        DataRow dTax = null;
        // C# needs every out parameter set before any return; zeroing them here also makes 0 the
        // answer for every category that no code flags.
        LaborTax = 0;
        MatTax = 0;
        OtherTax = 0;
        ServiceTax = 0;
        OrderTax = 0;
        // procName is the call text that writeELog stores if anything below throws; the same
        // pattern of building it before the try recurs in most methods of the class.
        string procName = "dbglobals.GetTotalTaxRates " + globals.QuotedStr(tGroup);
        try
        {
            if (tGroup != "")
            {
                // A UID found in TaxGroup is handled by the summing queries further down; only a
                // UID not found there is treated as a single code.
                dTaxGroup = dbRoutines.getDataByUID("TaxGroup", tGroup);
                if (dTaxGroup == null)
                {
                    dTax = dbRoutines.getDataByUID("TaxCodes", tGroup);
                    if (dTax != null)
                    {
                        // A single code marked TAXORDER applies to the whole order, so its rate
                        // goes to OrderTax alone and the category flags are not read. Otherwise
                        // its rate is copied into each category it flags: a 6 percent code flagged
                        // for materials and labor gives MatTax 6 and LaborTax 6.
                        if (globals.GetBoolean(dTax["TAXORDER"].ToString()))
                            OrderTax = globals.GetDecimal(dTax["TAXRATE"].ToString());
                        else
                        {
                            if (globals.GetBoolean(dTax["TAXMATERIALS"].ToString()))
                                MatTax = globals.GetDecimal(dTax["TAXRATE"].ToString());
                            if (globals.GetBoolean(dTax["TAXLABOR"].ToString()))
                                LaborTax = globals.GetDecimal(dTax["TAXRATE"].ToString());
                            if (globals.GetBoolean(dTax["TAXOTHER"].ToString()))
                                OtherTax = globals.GetDecimal(dTax["TAXRATE"].ToString());
                            if (globals.GetBoolean(dTax["TAXSERVICE"].ToString()))
                                ServiceTax = globals.GetDecimal(dTax["TAXRATE"].ToString());
                        }
                    }
                    // The single-code branch returns here, so the group queries below never run
                    // for it.
                    return;
                }
                // For a group, each category gets the sum of the rates of its member codes
                // (TaxGroupL rows with gLink = the group and clink = the code) that flag that
                // category; coalesce turns an empty sum into 0. Example: member codes of 5
                // (materials and labor) and 2 (materials) give MatTax 7, LaborTax 5 and the other
                // three 0. A code flagged for several categories counts in each of them.
                dTax = dbRoutines.getDataRow("Select coalesce(Sum(TaxRate), 0) as TaxTotal from TaxCodes where TaxOrder = 'true' and UID in (select clink from TaxGroupL where gLink =  @p1)", tGroup);
                if (dTax != null)
                    OrderTax = globals.GetDecimal(dTax["TAXTOTAL"].ToString());
                dTax = dbRoutines.getDataRow("Select coalesce(Sum(TaxRate), 0) as TaxTotal from TaxCodes where TaxMaterials = 'true' and UID in (select clink from TaxGroupL where gLink =  @p1)", tGroup);
                if (dTax != null)
                    MatTax = globals.GetDecimal(dTax["TAXTOTAL"].ToString());
                dTax = dbRoutines.getDataRow("Select coalesce(Sum(TaxRate), 0) as TaxTotal from TaxCodes where TaxLabor = 'true' and UID in (select clink from TaxGroupL where gLink =  @p1)", tGroup);
                if (dTax != null)
                    LaborTax = globals.GetDecimal(dTax["TAXTOTAL"].ToString());
                dTax = dbRoutines.getDataRow("Select coalesce(Sum(TaxRate), 0) as TaxTotal from TaxCodes where TaxOther = 'true' and UID in (select clink from TaxGroupL where gLink =  @p1)", tGroup);
                if (dTax != null)
                    OtherTax = globals.GetDecimal(dTax["TAXTOTAL"].ToString());
                dTax = dbRoutines.getDataRow("Select coalesce(Sum(TaxRate), 0) as TaxTotal from TaxCodes where TaxService = 'true' and UID in (select clink from TaxGroupL where gLink =  @p1)", tGroup);
                if (dTax != null)
                    ServiceTax = globals.GetDecimal(dTax["TAXTOTAL"].ToString());
            }
        }
        catch (Exception ex)
        {
            // The exception is stored with procName and then thrown again, so the caller still
            // sees the failure.
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    ///Calculates the total for an item
    /// </summary>
    public static void CalcItemTotals(DataRow dRow, string mName)
    {
        // dValue holds a part's share of the total while the markup is split; dMultiplier holds
        // the material markup amount.
        decimal dValue, dMultiplier;
        DataRow dTotals;

        string procName = "dbglogals.CalcItemTotals " + globals.QuotedStr(dRow["UID"].ToString()) + ", " + globals.QuotedStr(mName);
        try
        {
            // Only DiscountbeforeTax is read from this Defaults row; it decides whether taxable
            // discounts come off the taxable amount.
            DataRow dDefs = dbRoutines.GetDataRow("Select DiscountbeforeTax, taxMaterial from defaults");
            // The five material columns are reset to 0 first, so an order with no material lines
            // ends with zeros rather than figures left by an earlier run.
            dRow["Materials"] = 0;
            dRow["CostMaterials"] = 0;
            dRow["MatNoTax"] = 0;
            dRow["MatTaxable"] = 0;
            dRow["MaterialDiscount"] = 0;
            // BuildOrderMatQuery sums the lines of table mName for this order into one row:
            // taxable and non-taxable retail with their discounts, and the total charge, cost and
            // discount of all lines.
            dTotals = BuildOrderMatQuery(mName, globals.GetString(dRow["UID"].ToString()));
            if (dTotals != null)
            {
                dRow["MATERIALS"] = globals.GetDecimal(dTotals["TOTALCHARGES"].ToString());
                dRow["COSTMATERIALS"] = globals.GetDecimal(dTotals["TOTALCOST"].ToString());
                // Non-taxable materials are net of their own discounts from the start; taxable
                // materials keep their gross retail unless DiscountBeforeTax is set.
                dRow["MATNOTAX"] = globals.GetDecimal(dTotals["MATNONTAXABLE"].ToString()) - globals.GetDecimal(dTotals["ntDiscount"].ToString());
                dRow["MATTAXABLE"] = globals.GetDecimal(dTotals["MATTAXABLE"].ToString());
                // With DiscountBeforeTax the taxable discount is taken off the taxable amount and
                // added to the non-tax amount, and taxable is floored at 0. Example: taxable 500,
                // non-taxable 100 with ntDiscount 10 and tDiscount 50 gives MatTaxable 450 and
                // MatNoTax 90 + 50 = 140.
                if (globals.GetBoolean(dDefs["DiscountBeforeTax"].ToString()))
                {
                    dRow["MATTAXABLE"] = globals.GetDecimal(dTotals["MATTAXABLE"].ToString()) - globals.GetDecimal(dTotals["tDiscount"].ToString());
                    dRow["MATNOTAX"] = globals.GetDecimal(dRow["MATNOTAX"].ToString()) + globals.GetDecimal(dTotals["tDiscount"].ToString());
                    if (globals.GetDecimal(dRow["MatTaxable"].ToString()) < 0)
                        dRow["MatTaxable"] = 0;
                }
                // MaterialDiscount keeps the discount over all lines; CalcDiscount later adds it
                // into TotalItemDiscount.
                dRow["MaterialDiscount"] = globals.GetDecimal(dTotals["TotalDiscount"].ToString());
            }
            // A fixed-fee invoice replaces the summed materials with a fixed price. When
            // FixedMatMarkup is non-zero the price is rebuilt from cost: cost 200 with markup 25
            // gives 200 × 1.25 = 250; with markup 0 the FixedMatPrice already in the row is kept
            // as entered.
            if (globals.GetInt(dRow["InvoiceTypeCode"].ToString()) == (int)globals.InvoiceTypes.tFixedFeeInv)
            {
                if (globals.GetDecimal(dRow["FixedMatMarkup"].ToString()) != 0)
                    dRow["FixedMatPrice"] = globals.GetDecimal(dRow["CostMaterials"].ToString()) * (globals.GetDecimal(dRow["FixedMatMarkup"].ToString()) / 100 + 1);
                dRow["Materials"] = globals.GetDecimal(dRow["FixedMatPrice"].ToString());
                // The whole fixed amount goes to one side, taxable or non-taxable, according to
                // the taxability of the item in FixedMatItemUID; see ItemTaxable for its fallbacks
                // when that item is empty or unknown.
                if (!(ItemTaxable(globals.GetString(dRow["FixedMatItemUID"].ToString()))))
                {
                    dRow["MatNoTax"] = globals.GetDecimal(dRow["FixedMatPrice"].ToString());
                    dRow["MatTaxable"] = 0;
                }
                else
                {
                    dRow["MatTaxable"] = globals.GetDecimal(dRow["FixedMatPrice"].ToString());
                    dRow["MatNoTax"] = 0;
                }
            }
            else
            {
                // Otherwise MATERIALMARKUP is an amount, not a percentage; it is added to the
                // materials total and split between the taxable and non-tax parts.
                dMultiplier = globals.GetDecimal(dRow["MATERIALMARKUP"].ToString());
                // When both parts are positive the markup is shared by each part's share of
                // Materials: taxable 60, non-tax 40, Materials 100 and markup 10 give 66 and 44.
                // When only one part is non-zero it takes the whole markup, and taxable takes it
                // when both are zero.
                if ((globals.GetDecimal(dRow["MatTaxable"].ToString()) > 0) && (globals.GetDecimal(dRow["MatNoTax"].ToString()) > 0))
                {
                    dValue = globals.GetDecimal(dRow["MatTaxable"].ToString()) / globals.GetDecimal(dRow["Materials"].ToString());
                    dRow["MatTaxable"] = globals.GetDecimal(dRow["MatTaxable"].ToString()) + (dMultiplier * dValue);
                    dValue = globals.GetDecimal(dRow["MatNoTax"].ToString()) / globals.GetDecimal(dRow["Materials"].ToString());
                    dRow["MatNoTax"] = globals.GetDecimal(dRow["MatNoTax"].ToString()) + (dMultiplier * dValue);
                }
                else if (globals.GetDecimal(dRow["MATNOTAX"].ToString()) == 0)
                    dRow["MatTaxable"] = globals.GetDecimal(dRow["MatTaxable"].ToString()) + dMultiplier;
                else
                    dRow["MatNoTax"] = globals.GetDecimal(dRow["MatNoTax"].ToString()) + dMultiplier;
                // Materials rises by the full markup whichever way it was split: 100 with markup
                // 10 becomes 110.
                dRow["MATERIALS"] = globals.GetDecimal(dRow["MATERIALS"].ToString()) + dMultiplier;
            }
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Rebuilds the labor and service amounts of an order row from two line tables, lName for labor
    /// and sName for service, in the same way CalcItemTotals handles materials. The prepaid columns
    /// are touched only when IsOrder is set. MatFound, together with the DTLOnly default and a zero
    /// FixedMatPrice, moves all labor to the non-taxable side.
    /// </summary>
    public static void CalcLaborTotals(DataRow dRow, string lName, string sName, bool IsOrder, bool MatFound)
    {
        decimal dValue, dLabor, dService, dMultiplier;
        DataRow dTotals, dDefs, mTotals;

        string procName = "dbglobals.CalcLaborTotals " + globals.QuotedStr(dRow["UID"].ToString()) + ", " + globals.QuotedStr(lName) + ", " + globals.QuotedStr(sName) + ", " + globals.QuotedStr(IsOrder.ToString()) + ", " + globals.QuotedStr(MatFound.ToString());

        try
        {
            // DiscountBeforeTax and DTLOnly from Defaults steer the taxable and non-taxable split
            // below.
            dDefs = dbRoutines.GetDataRow("Select DiscountBeforeTax, DTLOnly from Defaults");

            // All labor, service and discount columns are reset first so that missing lines leave
            // zeros; the prepaid ones are reset only on orders.
            dRow["Labor"] = 0;
            dRow["CostLabor"] = 0;
            if (IsOrder)
                dRow["PrepaidUsed"] = 0;
            dRow["LaborNoTax"] = 0;
            dRow["LaborTaxable"] = 0;
            dRow["Service"] = 0;
            dRow["CostService"] = 0;
            dRow["ServiceNoTax"] = 0;
            dRow["ServiceTaxable"] = 0;
            dRow["LaborDiscount"] = 0;
            dRow["ServiceDiscount"] = 0;
            if (IsOrder)
            {
                dRow["PrepaidHours"] = 0;
                dRow["PrepaidItems"] = 0;
                dRow["PrepaidTaxable"] = 0;
                dRow["PrepaidNoTax"] = 0;
            }
            // BuildOrderTechQuery returns the labor sums for this order, including prepaid hours
            // and their value at LaborRate.
            dTotals = BuildOrderTechQuery(lName, globals.GetString(dRow["UID"].ToString()));
            if (dTotals != null)
            {
                dRow["Labor"] = globals.GetDecimal(dTotals["TOTALCharge"].ToString());
                dRow["CostLabor"] = globals.GetDecimal(dTotals["TOTALCOST"].ToString());
                dRow["LaborDiscount"] = globals.GetDecimal(dTotals["TotalDiscount"].ToString());
                // PrepaidUsed starts as the labor prepaid value here; the service part is added
                // further down.
                if (IsOrder)
                {
                    dRow["prepaidhours"] = globals.GetDecimal(dTotals["PREPAIDHOURS"].ToString());
                    dRow["PrepaidNoTax"] = globals.GetDecimal(dTotals["PREPAIDNONTAXABLE"].ToString());
                    dRow["PrepaidUsed"] = globals.GetDecimal(dTotals["PrepaidUsed"].ToString());
                }
                // Non-taxable labor is net of its own discount; taxable labor loses its discount
                // only under DiscountBeforeTax, which also moves that discount into LaborNoTax and
                // floors LaborTaxable at 0.
                dRow["LaborNoTax"] = globals.GetDecimal(dTotals["LABORNONTAXABLE"].ToString()) - globals.GetDecimal(dTotals["ntDiscount"].ToString());
                dRow["LaborTaxable"] = globals.GetDecimal(dTotals["LABORTAXABLE"].ToString());
                if (globals.GetBoolean(dDefs["DiscountBeforeTax"].ToString()))
                {
                    dRow["LaborTaxable"] = globals.GetDecimal(dTotals["LABORTAXABLE"].ToString()) - globals.GetDecimal(dTotals["tDiscount"].ToString());
                    dRow["LaborNoTax"] = globals.GetDecimal(dRow["LABORNOTAX"].ToString()) + globals.GetDecimal(dTotals["tDiscount"].ToString());
                    if (globals.GetDecimal(dRow["LaborTaxable"].ToString()) < 0)
                        dRow["LaborTaxable"] = 0;
                }
                // DTLOnly with no materials found and no fixed material price makes all labor
                // non-taxable: the gross taxable labor is added to LaborNoTax and LaborTaxable is
                // set to 0, and on orders the taxable prepaid value is moved too. Example:
                // LaborNoTax 100, LABORTAXABLE 300 and PREPAIDTAXABLE 50 end with LaborNoTax 450
                // and PrepaidNoTax raised by 50.
                if ((globals.GetBoolean(dDefs["DTLOnly"].ToString())) && (MatFound == false) && (globals.GetDecimal(dRow["FIXEDMATPRICE"].ToString()) == 0))
                {
                    dRow["LaborNoTax"] = globals.GetDecimal(dRow["LaborNoTax"].ToString()) + globals.GetDecimal(dTotals["LABORTAXABLE"].ToString());
                    dRow["LaborTaxable"] = 0;
                    if (IsOrder)
                    {
                        dRow["PrepaidNoTax"] = globals.GetDecimal(dRow["PrepaidNoTax"].ToString()) + globals.GetDecimal(dTotals["PREPAIDTAXABLE"].ToString());
                        dRow["LaborNoTax"] = globals.GetDecimal(dRow["LaborNoTax"].ToString()) + globals.GetDecimal(dTotals["PREPAIDTAXABLE"].ToString());
                    }
                }
                else
                {
                    // Otherwise the taxable prepaid value is recorded as summed; under DTLOnly it
                    // stays at the 0 set above because it went to the non-tax side.
                    if (IsOrder)
                        dRow["PREPAIDTAXABLE"] = globals.GetDecimal(dTotals["PREPAIDTAXABLE"].ToString());
                }
            }
            // Fixed-fee labor follows the material rule: CostLabor 400 with FixedLaborMarkup 50
            // gives a price of 600, and the whole price is taxable or not according to
            // LaborTaxable for FixedLaborItemUID.
            if (globals.GetInt(dRow["InvoiceTypeCode"].ToString()) == (int)globals.InvoiceTypes.tFixedFeeInv)
            {
                if (globals.GetDecimal(dRow["FixedLaborMarkup"].ToString()) != 0)
                    dRow["FixedLaborPrice"] = globals.GetDecimal(dRow["CostLabor"].ToString()) * (globals.GetDecimal(dRow["FixedLaborMarkup"].ToString()) / 100 + 1);
                dRow["Labor"] = globals.GetDecimal(dRow["FixedLaborPrice"].ToString());
                // The item UID is passed as read, without GetString; LaborTaxable falls back to
                // the default labor item and then the taxLabor default when it is empty.
                if (!(LaborTaxable(dRow["FixedLaborItemUID"].ToString())))
                {
                    dRow["LaborNoTax"] = globals.GetDecimal(dRow["FixedLaborPrice"].ToString());
                    dRow["LaborTaxable"] = 0;
                }
                else
                {
                    dRow["LaborTaxable"] = globals.GetDecimal(dRow["FixedLaborPrice"].ToString());
                    dRow["LaborNoTax"] = 0;
                }
            }
            // Both markups are amounts, not percentages, like MATERIALMARKUP; they are read here
            // and applied after the service sums.
            dLabor = globals.GetDecimal(dRow["LABORMARKUP"].ToString());
            dService = globals.GetDecimal(dRow["SERVICEMARKUP"].ToString());

            // Service sums come from sName; PrepaidItems counts prepaid units and PrepaidUsed gets
            // their value at Retail added to the labor prepaid value.
            mTotals = BuildOrderServiceQuery(sName, dRow["UID"].ToString());
            if (mTotals != null)
            {
                // Non-taxable service is net of its discount, and DiscountBeforeTax moves the
                // taxable discount across exactly as for labor and materials.
                dRow["servicenotax"] = globals.GetDecimal(mTotals["SERVICENONTAXABLE"].ToString()) - globals.GetDecimal(mTotals["ntDiscount"].ToString());
                dRow["ServiceDiscount"] = globals.GetDecimal(mTotals["TotalDiscount"].ToString());
                dRow["Service"] = globals.GetDecimal(mTotals["TOTALCHARGES"].ToString());
                dRow["SERVICETAXABLE"] = globals.GetDecimal(mTotals["SERVICETAXABLE"].ToString());
                if (globals.GetBoolean(dDefs["DiscountBeforeTax"].ToString()))
                {
                    dRow["ServiceTaxable"] = globals.GetDecimal(mTotals["SERVICETAXABLE"].ToString()) - globals.GetDecimal(mTotals["tDiscount"].ToString());
                    dRow["servicenotax"] = globals.GetDecimal(dRow["SERVICENOTAX"].ToString()) + globals.GetDecimal(mTotals["tDiscount"].ToString());
                    if (globals.GetDecimal(dRow["ServiceTaxable"].ToString()) < 0)
                        dRow["serviceTaxable"] = 0;
                }
                // Service prepaid amounts are added to the labor ones already in the row, so both
                // line tables share the prepaid totals; PREPAIDITEMS is taken from the service
                // lines alone.
                if (IsOrder)
                {
                    dRow["PREPAIDNOTAX"] = globals.GetDecimal(dRow["PREPAIDNOTAX"].ToString()) + globals.GetDecimal(mTotals["PREPAIDNONTAXABLE"].ToString());
                    dRow["PREPAIDTAXABLE"] = globals.GetDecimal(dRow["PREPAIDTAXABLE"].ToString()) + globals.GetDecimal(mTotals["PREPAIDTAXABLE"].ToString());
                    dRow["PREPAIDITEMS"] = globals.GetDecimal(mTotals["PREPAIDITEMS"].ToString());
                    dRow["PrepaidUsed"] = globals.GetDecimal(dRow["PrepaidUsed"].ToString()) + globals.GetDecimal(mTotals["PrepaidUsed"].ToString());
                }
                dRow["COSTSERVICE"] = globals.GetDecimal(mTotals["TOTALCOST"].ToString());
            }
            // Fixed-fee service follows the same rule as fixed labor and materials, with
            // FixedServiceMarkup and ServiceTaxable.
            if (globals.GetInt(dRow["InvoiceTypeCode"].ToString()) == (int)globals.InvoiceTypes.tFixedFeeInv)
            {
                if (globals.GetDecimal(dRow["FixedServiceMarkup"].ToString()) != 0)
                    dRow["FixedServicePrice"] = globals.GetDecimal(dRow["CostService"].ToString()) * (globals.GetDecimal(dRow["FixedServiceMarkup"].ToString()) / 100 + 1);
                dRow["Service"] = globals.GetDecimal(dRow["FixedServicePrice"].ToString());
                if (!(ServiceTaxable(globals.GetString(dRow["FixedServiceItemUID"].ToString()))))
                {
                    dRow["ServiceNoTax"] = globals.GetDecimal(dRow["FixedServicePrice"].ToString());
                    dRow["ServiceTaxable"] = 0;
                }
                else
                {
                    dRow["ServiceTaxable"] = globals.GetDecimal(dRow["FixedServicePrice"].ToString());
                    dRow["ServiceNoTax"] = 0;
                }
            }
            else
            {
                // Labor markup is added only on non-fixed-fee rows and split the same way as the
                // material markup: taxable 300, non-tax 100, Labor 400 and markup 40 give 330, 110
                // and Labor 440.
                if (dLabor != 0)
                {
                    if ((globals.GetDecimal(dRow["LaborTaxable"].ToString()) > 0) && (globals.GetDecimal(dRow["LaborNoTax"].ToString()) > 0))
                    {
                        dValue = globals.GetDecimal(dRow["LaborTaxable"].ToString()) / globals.GetDecimal(dRow["Labor"].ToString());
                        dRow["LaborTaxable"] = globals.GetDecimal(dRow["LaborTaxable"].ToString()) + (dLabor * dValue);
                        dValue = globals.GetDecimal(dRow["LaborNoTax"].ToString()) / globals.GetDecimal(dRow["Labor"].ToString());
                        dRow["LaborNoTax"] = globals.GetDecimal(dRow["LaborNoTax"].ToString()) + (dLabor * dValue);
                    }
                    else if (globals.GetDecimal(dRow["LaborNoTax"].ToString()) == 0)
                        dRow["LaborTaxable"] = globals.GetDecimal(dRow["LaborTaxable"].ToString()) + dLabor;
                    else
                        dRow["LaborNoTax"] = globals.GetDecimal(dRow["LaborNoTax"].ToString()) + dLabor;
                    dRow["Labor"] = globals.GetDecimal(dRow["Labor"].ToString()) + dLabor;
                }
                // Service markup follows the same split and then raises Service by the full markup
                // amount.
                if (dService != 0)
                {
                    if ((globals.GetDecimal(dRow["ServiceTaxable"].ToString()) > 0) && (globals.GetDecimal(dRow["ServiceNoTax"].ToString()) > 0))
                    {
                        dValue = globals.GetDecimal(dRow["ServiceTaxable"].ToString()) / globals.GetDecimal(dRow["Service"].ToString());
                        dRow["ServiceTaxable"] = globals.GetDecimal(dRow["ServiceTaxable"].ToString()) + (dService * dValue);
                        dValue = globals.GetDecimal(dRow["ServiceNoTax"].ToString()) / globals.GetDecimal(dRow["Service"].ToString());
                        dRow["ServiceNoTax"] = globals.GetDecimal(dRow["ServiceNoTax"].ToString()) + (dService * dValue);
                    }
                    else if (globals.GetDecimal(dRow["ServiceNoTax"].ToString()) == 0)
                        dRow["ServiceTaxable"] = globals.GetDecimal(dRow["ServiceTaxable"].ToString()) + dService;
                    else
                        dRow["ServiceNoTax"] = globals.GetDecimal(dRow["ServiceNoTax"].ToString()) + dService;
                    dRow["Service"] = globals.GetDecimal(dRow["Service"].ToString()) + dService;
                }
            }
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Builds one batch of four statements: three SELECT INTO statements each summing the order's
    /// lines in TableName into a table of its own (taxable lines, non-taxable lines, all lines),
    /// and a final select joining them back to the order's lines. distinct collapses the many
    /// detail rows into one row per order, so the caller gets a single row of sums; with no lines
    /// for the order the final select returns no row.
    /// </summary>
    private static DataRow BuildOrderMatQuery(string TableName, string OrderUID)
    {
        DataRow result = null;
        List<string> mSQL = new List<string>();
        // The three work-table names come from globals.GetUID seeded with '#tax', '#no' and '#ch';
        // the same variable is used in each INTO and in the matching join, so the statements stay
        // in step.
        string tax = globals.GetUID("#tax");
        string no = globals.GetUID("#no");
        string ch = globals.GetUID("#ch");
        string procName = "dbglobals.BuildOrderMatQuery " + globals.QuotedStr(TableName) + ", " + globals.QuotedStr(OrderUID);
        try
        {
            // The taxable sums take lines whose NonTaxable is 'false' and the non-taxable sums
            // lines whose NonTaxable is 'true'; a line whose NonTaxable is null falls in neither
            // split but still counts in the all-lines totals.
            mSQL.Add("Select o.OrderUID, Coalesce(sum(o.TotalRetail), 0) as MatTaxable, coalesce(sum(o.totaldiscount), 0) as tDiscount");
            mSQL.Add("into " + tax);
            mSQL.Add("from " + TableName + " o");
            mSQL.Add("where o.NonTaxable = 'false'");
            mSQL.Add(" and o.OrderUID = @p1");
            mSQL.Add("group by o.orderuid;");
            mSQL.Add("Select o.OrderUID, Coalesce(sum(o.TotalRetail), 0) as MatNonTaxable, coalesce(sum(o.totalDiscount), 0) as ntDiscount");
            mSQL.Add("into " + no);
            mSQL.Add("from " + TableName + " o ");
            mSQL.Add("where o.NonTaxable = 'true'");
            mSQL.Add(" and o.OrderUID = @p1");
            mSQL.Add(" group by o.orderuid;");
            mSQL.Add("Select o.OrderUID, Coalesce(sum(o.TotalRetail), 0) as TotalCharges, Coalesce(sum(O.TotalCost), 0) as TotalCost, Coalesce(sum(O.TotalDiscount), 0) as TotalDiscount");
            mSQL.Add("into " + ch);
            mSQL.Add("from " + TableName + " o ");
            mSQL.Add(" where o.OrderUID = @p1");
            mSQL.Add("group by o.orderuid;");
            mSQL.Add("Select distinct o.OrderUID, a.MatTaxable, a.tDiscount,");
            mSQL.Add("b.MatNonTaxable,b.ntDiscount,");
            mSQL.Add("c.TotalCharges, c.TotalCost, c.TotalDiscount");
            mSQL.Add("from " + TableName + " o");
            // Left joins keep the order's row when one group has no lines; that group's columns
            // then come back null, so MatNonTaxable is null for an order with only taxable
            // materials.
            mSQL.Add("left outer join " + tax + " a on a.OrderUID = o.Orderuid");
            mSQL.Add("left outer join " + no + " b on b.OrderUID = o.orderuid");
            mSQL.Add("left outer join " + ch + " c on c.Orderuid = o.orderuid");
            mSQL.Add(" where o.OrderUID = @p1");
            // TableName is spliced in unbracketed, so it must be a plain table name; OrderUID is
            // bound once as @p1 and used by all four statements.
            result = dbRoutines.getDataRow(globals.ListToString(mSQL), OrderUID);
            return result;
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Same four-statement shape as BuildOrderMatQuery for labor lines, summing TotalCharge instead
    /// of TotalRetail and adding prepaid figures: PrepaidHours are summed, and PrepaidHours ×
    /// LaborRate is summed as the prepaid value, split into taxable and non-taxable and in total as
    /// PrepaidUsed. Example: 2 prepaid hours at a rate of 75 add 150 to PrepaidUsed.
    /// </summary>
    private static DataRow BuildOrderTechQuery(string TableName, string OrderUID)
    {
        DataRow result = null;
        List<string> mSQL = new List<string>();
        string tax = globals.GetUID("#tax");
        string no = globals.GetUID("#no");
        string ch = globals.GetUID("#ch");
        string procName = "dbglobals.BuildOrderTechQuery " + globals.QuotedStr(TableName) + ", " + globals.QuotedStr(OrderUID);
        try
        {
            // The taxable table also carries the taxable prepaid value, which CalcLaborTotals
            // either records or moves to the non-tax side under DTLOnly.
            mSQL.Add("Select o.OrderUID, Coalesce(sum(o.TotalCharge), 0) as LaborTaxable, Coalesce(sum(o.PrepaidHours * o.LaborRate), 0) as PrepaidTaxable, coalesce(sum(o.totaldiscount), 0) as tDiscount");
            mSQL.Add("into " + tax);
            mSQL.Add("from " + TableName + " o ");
            mSQL.Add("where o.NonTaxable = 'false'");
            mSQL.Add(" and o.OrderUID = @p1");
            mSQL.Add("group by o.orderuid;");
            mSQL.Add("Select o.OrderUID, Coalesce(sum(o.TotalCharge), 0) as LaborNonTaxable, Coalesce(sum(o.PrepaidHours * o.LaborRate), 0) as PrepaidNonTaxable, coalesce(sum(o.totalDiscount), 0) as ntDiscount");
            mSQL.Add("into " + no);
            mSQL.Add("from " + TableName + " o ");
            mSQL.Add("where o.NonTaxable = 'true'");
            mSQL.Add(" and o.OrderUID = @p1");
            mSQL.Add("group by o.orderuid;");
            mSQL.Add("Select o.OrderUID, Coalesce(sum(o.TotalCharge), 0) as TotalCharge, Coalesce(sum(o.TotalCost), 0) as TotalCost, Coalesce(sum(o.TotalDiscount), 0) as TotalDiscount,");
            mSQL.Add("Coalesce(sum(o.PrepaidHours), 0) as PrepaidHours, coalesce(sum(o.PrepaidHours * o.LaborRate), 0) as prepaidUsed");
            mSQL.Add("into " + ch);
            mSQL.Add("from " + TableName + " o ");
            mSQL.Add(" where o.OrderUID = @p1");
            mSQL.Add("group by o.orderuid;");
            // The non-taxable table is aliased e here; CalcLaborTotals reads the result by column
            // name, so the alias letters do not matter to it.
            mSQL.Add("Select distinct o.OrderUID, a.LaborTaxable, a.PrepaidTaxable, a.tDiscount,");
            mSQL.Add("c.TotalCharge, c.TotalCost, c.TotalDiscount, c.PrepaidHours, c.PrepaidUsed,");
            mSQL.Add("e.LaborNonTaxable, e.PrepaidNonTaxable, e.ntDiscount");
            mSQL.Add("from " + TableName + " o");
            mSQL.Add("left outer join " + tax + " a on a.OrderUID = o.Orderuid");
            mSQL.Add("left outer join " + ch + " c on c.Orderuid = o.orderuid");
            mSQL.Add("left outer join " + no + " e on e.OrderUID = o.orderuid");
            mSQL.Add(" where o.OrderUID = @p1");
            result = dbRoutines.getDataRow(globals.ListToString(mSQL), OrderUID);
            return result;
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Service version of the same batch: TotalRetail is summed, and the prepaid figures are
    /// PrepaidCount and PrepaidCount × Retail. Example: 3 prepaid units at retail 20 give
    /// PrepaidItems 3 and PrepaidUsed 60.
    /// </summary>
    private static DataRow BuildOrderServiceQuery(string TableName, string OrderUID)
    {
        DataRow result = null;
        List<string> mSQL = new List<string>();
        string tax = globals.GetUID("#tax");
        string no = globals.GetUID("#no");
        string ch = globals.GetUID("#ch");
        string procName = "dbglobals.BuildOrderServicesQuery " + globals.QuotedStr(TableName) + ", " + globals.QuotedStr(OrderUID);
        try
        {
            // sum(totaldiscount) has no alias prefix here; it resolves to o, the only table in
            // this FROM.
            mSQL.Add("Select o.OrderUID, Coalesce(sum(o.TotalRetail), 0) as ServiceTaxable, Coalesce(sum(o.PrepaidCount * o.Retail), 0) as PrepaidTaxable, coalesce(sum(totaldiscount), 0) as tDiscount");
            mSQL.Add("into " + tax);
            mSQL.Add("from " + TableName + " o ");
            mSQL.Add("where o.NonTaxable = 'false'");
            mSQL.Add(" and o.OrderUID = @p1");
            mSQL.Add("group by o.orderuid;");
            mSQL.Add("Select o.OrderUID, Coalesce(sum(o.TotalRetail), 0) as ServiceNonTaxable,");
            mSQL.Add("Coalesce(sum(o.PrepaidCount * o.Retail), 0) as PrepaidNonTaxable, coalesce(sum(o.totaldiscount), 0) as ntDiscount");
            mSQL.Add("into " + no);
            mSQL.Add("from " + TableName + " o ");
            mSQL.Add("where o.NonTaxable = 'true'");
            mSQL.Add(" and o.OrderUID = @p1");
            mSQL.Add("group by o.orderuid;");
            mSQL.Add("Select o.OrderUID, Coalesce(sum(o.TotalRetail), 0) as TotalCharges, Coalesce(sum(o.TotalDiscount), 0) as TotalDiscount");
            mSQL.Add(", Coalesce(sum(o.TotalCost), 0) as TotalCost, Coalesce(sum(o.PrepaidCount), 0) as PrepaidItems, coalesce(sum(o.PrepaidCount*o.retail), 0) as PrepaidUsed");
            mSQL.Add("into " + ch);
            mSQL.Add("from " + TableName + " o ");
            mSQL.Add(" where o.OrderUID = @p1");
            mSQL.Add("group by o.orderuid;");
            mSQL.Add("Select distinct o.OrderUID, a.ServiceTaxable, a.PrepaidTaxable, a.tDiscount,");
            mSQL.Add("b.ServiceNonTaxable, b.PrepaidNonTaxable, b.ntDiscount,");
            mSQL.Add("c.TotalCharges, c.TotalDiscount,  c.TotalCost, c.PrepaidItems, c.PrepaidUsed");
            mSQL.Add("from " + TableName + " o");
            mSQL.Add("left outer join " + tax + " a on a.OrderUID = o.Orderuid");
            mSQL.Add("left outer join " + no + " b on b.OrderUID = o.orderuid");
            mSQL.Add("left outer join " + ch + " c on c.Orderuid = o.orderuid");
            mSQL.Add("where o.OrderUID = @p1");
            result = dbRoutines.getDataRow(globals.ListToString(mSQL), OrderUID);
            return result;
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Calculates the Non-tax ans tax Subtotals, fixed item subtotals and the total subtotal
    /// </summary>
    public static void CalcSubTotal(DataRow dRow, bool IsOrder, bool MatFound)
    {
        // dSub collects the non-taxable subtotal and dTax the taxable one, starting from the
        // labor, material and service splits that CalcLaborTotals and CalcItemTotals left in the
        // row; dValue holds each extra charge in turn.
        decimal dSub, dTax, dValue;
        DataRow defs;
        bool bLink;

        string procName = "dbglobals.CalcSubTotal " + globals.QuotedStr(dRow["UID"].ToString()) + ", " + globals.QuotedStr(IsOrder.ToString()) + ", " + globals.QuotedStr(MatFound.ToString());
        try
        {
            // Of this Defaults row, LinkActive is loaded into bLink, while DTLOnly, the four tax
            // switches and prepaidAsPayment decide where each charge goes.
            defs = dbRoutines.GetDataRow("Select LinkActive, DTLOnly, taxPremium, taxTripCharge, taxFreightCharge, taxOtherCharges, prepaidAsPayment from Defaults");
            bLink = globals.GetBoolean(defs["LinkActive"].ToString());
            dSub = globals.GetDecimal(dRow["LABORNOTAX"].ToString()) +
                globals.GetDecimal(dRow["MATNOTAX"].ToString()) +
                globals.GetDecimal(dRow["SERVICENOTAX"].ToString());
            dTax = globals.GetDecimal(dRow["LABORTAXABLE"].ToString()) +
                globals.GetDecimal(dRow["MATTAXABLE"].ToString()) +
                globals.GetDecimal(dRow["SERVICETAXABLE"].ToString());
            // Premium is clamped at 0 and goes to the non-tax side under DTLOnly with no materials
            // and no fixed material price; otherwise taxPremium picks the side. Example: Premium
            // 50 with taxPremium set and DTLOnly off adds 50 to dTax.
            dValue = globals.GetDecimal(dRow["Premium"].ToString());
            if (dValue < 0)
                dValue = 0;
            if ((globals.GetBoolean(defs["DTLOnly"].ToString())) && (MatFound == false) && (globals.GetDecimal(dRow["FIXEDMATPRICE"].ToString()) == 0))
                dSub = dSub + dValue;
            else if (globals.GetBoolean(defs["TAXPREMIUM"].ToString()))
                dTax = dTax + dValue;
            else
                dSub = dSub + dValue;

            // Trip charge follows exactly the same rule as premium, with taxTripCharge as its
            // switch.
            dValue = globals.GetDecimal(dRow["TripCharge"].ToString());
            if (dValue < 0)
                dValue = 0;
            if ((globals.GetBoolean(defs["DTLOnly"].ToString())) && (MatFound == false) && (globals.GetDecimal(dRow["FIXEDMATPRICE"].ToString()) == 0))
                dSub = dSub + dValue;
            else if (globals.GetBoolean(defs["TAXTRIPCHARGE"].ToString()))
                dTax = dTax + dValue;
            else
                dSub = dSub + dValue;

            // Freight and other charges ignore DTLOnly; only their own tax default decides. A
            // negative value counts as 0 in these two subtotals, while SUBTOTAL below adds the
            // stored value as it is.
            dValue = globals.GetDecimal(dRow["Freight"].ToString());
            if (dValue < 0)
                dValue = 0;
            if (globals.GetBoolean(defs["TAXFREIGHTCHARGE"].ToString()))
                dTax = dTax + dValue;
            else
                dSub = dSub + dValue;

            dValue = globals.GetDecimal(dRow["OtherCharges"].ToString());
            if (dValue < 0)
                dValue = 0;
            if (globals.GetBoolean(defs["TAXOTHERCHARGES"].ToString()))
                dTax = dTax + dValue;
            else
                dSub = dSub + dValue;

            // On orders, unless prepaid counts as a payment, the taxable prepaid value is taken
            // off the taxable subtotal: dTax 1000 with PREPAIDTAXABLE 200 gives TAXSUBTOTAL 800.
            // The result may fall below 0; CalcDiscount later floors it.
            if ((IsOrder) && (!(globals.GetBoolean(defs["PREPAIDASPAYMENT"].ToString()))))
                dTax = dTax - globals.GetDecimal(dRow["PREPAIDTAXABLE"].ToString());
            // Premium is folded into LABOR here, on top of the Labor that CalcLaborTotals rebuilt;
            // running this again without that rebuild adds the premium a second time. SUBTOTAL
            // below therefore counts premium through LABOR and has no separate premium term.
            dRow["LABOR"] = globals.GetDecimal(dRow["LABOR"].ToString()) + globals.GetDecimal(dRow["PREMIUM"].ToString());
            dRow["TAXSUBTOTAL"] = dTax;
            dRow["NONTAXSUBTOTAL"] = dSub;
            // FIXEDSUBTOTAL sums the three fixed prices; FIXEDTOTAL adds the FixedTaxTotal already
            // in the row, which a tax breakout routine set on an earlier pass.
            dRow["FIXEDSUBTOTAL"] = globals.FormatCurrency(globals.GetDecimal(dRow["FixedMatPrice"]) + globals.GetDecimal(dRow["FixedLaborPrice"])
                + globals.GetDecimal(dRow["FixedServicePrice"]));
            dRow["FIXEDTOTAL"] = globals.GetCurrency(globals.GetDecimal(dRow["Fixedsubtotal"]) + globals.GetDecimal(dRow["FixedTaxTotal"]));

            // SUBTOTAL is the gross of the six charge columns regardless of the taxable split:
            // labor 440 with premium included, materials 110, service 0, trip 25, other 0 and
            // freight 15 give 590.
            dRow["SUBTOTAL"] = globals.GetCurrency((globals.GetDecimal(dRow["LABOR"].ToString()) +
                globals.GetDecimal(dRow["MATERIALS"].ToString()) + globals.GetDecimal(dRow["SERVICE"].ToString())
                + globals.GetDecimal(dRow["TRIPCHARGE"].ToString()) + globals.GetDecimal(dRow["OTHERCHARGES"].ToString())
                + globals.GetDecimal(dRow["FREIGHT"].ToString())));
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// calculates the value for the Discount amount
    /// </summary>
    /// <param name="dRow"></param>
    public static void CalcDiscount(DataRow dRow)
    {
        string procName = "dbglobals.CalcDiscount " + globals.QuotedStr(dRow["UID"].ToString());
        try
        {
            // With USEDISCOUNTRATE set, DISCOUNTAMT is recomputed as a percentage of SUBTOTAL, so
            // 1000 at rate 5 gives 50; otherwise the amount already in the row is kept.
            if (globals.GetBoolean(dRow["USEDISCOUNTRATE"].ToString()))
                dRow["DISCOUNTAMT"] = globals.FormatCurrency((globals.GetDecimal(dRow["SUBTOTAL"].ToString())) * (globals.GetDecimal(dRow["DISCOUNTRATE"].ToString()) / 100));
            // TotalItemDiscount sums the line-level discounts collected by the total routines, and
            // TotalOrderDiscount adds the order-level DiscountAmt to it: item discounts 30 and
            // DiscountAmt 50 give 80.
            dRow["TotalItemDiscount"] = globals.FormatCurrency(globals.GetDecimal(dRow["MaterialDiscount"].ToString()) +
               globals.GetDecimal(dRow["LaborDiscount"].ToString()) + globals.GetDecimal(dRow["ServiceDiscount"].ToString()));
            dRow["TotalOrderDiscount"] = globals.FormatCurrency(globals.GetDecimal(dRow["DiscountAmt"].ToString()) + globals.GetDecimal(dRow["TotalItemDiscount"].ToString()));
            // Floors the taxable subtotal, which CalcSubTotal may have pushed below 0 by
            // subtracting the prepaid value.
            if (globals.GetDecimal(dRow["TAXSUBTOTAL"].ToString()) < 0)
                dRow["TAXSUBTOTAL"] = 0;
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Sums TotalPartnerDiscount over the order's lines in three tables, each named as given in the
    /// SQL text, and stores the total on the row. A table with no lines for the order adds 0
    /// through coalesce.
    /// </summary>
    public static void GetPartnerDiscount(DataRow dRow, string tMat, string tService, string tLabor)
    {
        string procName = "dbglobals.GetPartnerDiscount " + globals.QuotedStr(dRow["UID"].ToString()) + ", " + globals.QuotedStr(tMat) + ", "
            + globals.QuotedStr(tService) + ", " + globals.QuotedStr(tLabor);
        try
        {
            DataRow dRow1 = null;
            decimal TotalDiscount = 0;
            // The order UID is bound as @p1 from the row's UID column in each of the three
            // queries.
            dRow1 = dbRoutines.getDataRow("Select coalesce(sum(TotalPartnerDiscount), 0) as  totalPDiscount " +
                "from " + tMat + "  where orderUID = @p1", dRow["UID"]);
            if (dRow1 != null)
                TotalDiscount = TotalDiscount + globals.GetDecimal(dRow1["TotalPDiscount"].ToString());
            dRow1 = dbRoutines.getDataRow("Select coalesce(sum(TotalPartnerDiscount), 0) as  totalPDiscount " +
               "from " + tService + "  where orderUID = @p1", dRow["UID"]);
            if (dRow1 != null)
                TotalDiscount = TotalDiscount + globals.GetDecimal(dRow1["TotalPDiscount"].ToString());
            dRow1 = dbRoutines.getDataRow("Select coalesce(sum(TotalPartnerDiscount), 0) as  totalPDiscount " +
               "from " + tLabor + "  where orderUID = @p1", dRow["UID"]);
            if (dRow1 != null)
                TotalDiscount = TotalDiscount + globals.GetDecimal(dRow1["TotalPDiscount"].ToString());
            // The running total of the three sums is passed through globals.FormatCurrency before
            // it is stored.
            dRow["TotalPartnerDiscount"] = globals.FormatCurrency(TotalDiscount);
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Dispatches a tax lookup by item kind: IsInventory goes to the inventory item, byID to a
    /// service item found by its ServiceID, and anything else to a service item found by its UID.
    /// The result is a tax group or code UID, or "" when nothing is found. fName names the
    /// SMPLinkSetup column holding the fallback item and is not used for inventory.
    /// </summary>
    private static string GetItemTaxRate(bool IsInventory, bool byID, string ItemID, string fName)
    {
        string procName = "dbglobals.GetItemTaxRate " + globals.QuotedStr(IsInventory.ToString()) + ", " + globals.QuotedStr(byID.ToString()) + ", "
            + globals.QuotedStr(ItemID) + ", " + globals.QuotedStr(fName);
        try
        {
            string result = "";
            if (IsInventory)
                result = GetInventoryItemTax(ItemID);
            else if (byID)
                result = GetLaborItemTax(ItemID, fName);
            else
                result = GetServiceItemTax(ItemID, fName);
            return result;
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Finds the ServiceItem whose ServiceID equals UID and returns its TAXGROUPUID. That value is
    /// taken when it is non-empty, or even when it is empty if the item's QBITEM flag is set;
    /// otherwise the default service item named by the SMPLinkSetup column fName is used instead.
    /// </summary>
    private static string GetLaborItemTax(string UID, string fName)
    {
        string result;
        DataRow dRow = null;
        result = "";
        string procName = "dbglobals.GetLaborItemTax " + globals.QuotedStr(UID) + ", " + globals.QuotedStr(fName);
        try
        {
            if (UID != "")
                dRow = dbRoutines.getDataRow("Select * from ServiceItem where ServiceID = @p1", UID);
            // The fallback below also runs when UID is empty, since no first lookup was made then.
            if ((UID != "") && (dRow != null) && ((globals.IsEmpty(dRow["TAXGROUPUID"].ToString()) == false) || (globals.GetBoolean(dRow["QBITEM"].ToString()))))
                result = globals.GetString(dRow["TAXGROUPUID"].ToString());
            else
            {
                // fName is spliced in as a column of SMPLinkSetup b, so callers pass a fixed
                // column name such as DefaultLabor, DefaultService or one of the Bucket columns;
                // the join finds the ServiceItem whose ServiceID that column holds.
                dRow = dbRoutines.GetDataRow("Select * from ServiceItem a, SMPLinkSetup b where a.ServiceID = b." + fName);
                if (dRow != null)
                    result = globals.GetString(dRow["TAXGROUPUID"].ToString());
            }
            return result;
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Inventory counterpart: looks up the item by UID in Inventory and falls back to the item
    /// whose InventoryID is SMPLinkSetup.DefaultMaterial. The QBITEM rule is the same: a flagged
    /// item returns its TAXGROUPUID even when that is empty.
    /// </summary>
    private static string GetInventoryItemTax(string UID)
    {
        string result = "";
        DataRow dRow;
        string procName = "dbglobals.GetInventoryItemTax " + globals.QuotedStr(UID);
        try
        {
            // The row is fetched before UID is checked; an empty UID still queries, but the
            // condition below then sends it to the fallback.
            dRow = dbRoutines.getDataByUID("Inventory", UID);
            if ((UID != "") && (dRow != null) && ((globals.IsEmpty(dRow["TAXGROUPUID"].ToString()) == false) || (globals.GetBoolean(dRow["QBITEM"].ToString()))))
                result = globals.GetString(dRow["TAXGROUPUID"].ToString());
            else
            {
                dRow = dbRoutines.GetDataRow("Select * from Inventory a, SMPLinkSetup b where a.InventoryID = b.DefaultMaterial");
                if (dRow != null)
                    result = globals.GetString(dRow["TAXGROUPUID"].ToString());
            }
            return result;
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Service counterpart keyed by ServiceItem.UID; an empty UID skips the first lookup and goes
    /// straight to the default item named by fName.
    /// </summary>
    private static string GetServiceItemTax(string UID, string fName)
    {
        string fieldName, result;
        DataRow dRow = null;
        string procName = "dbglobals.GetServiceItemTax " + globals.QuotedStr(UID) + ", " + globals.QuotedStr(fName);
        try
        {
            // fieldName is UID whenever the lookup below runs, because the query is only made for
            // a non-empty UID.
            if (UID != "")
                fieldName = "UID";
            else
                fieldName = "ServiceID";
            result = "";
            if (UID != "")
                dRow = dbRoutines.getDataRow("Select * from ServiceItem where " + fieldName + " = @p1", UID);
            if ((UID != "") && (dRow != null) && ((globals.IsEmpty(dRow["TAXGROUPUID"].ToString()) == false) || (globals.GetBoolean(dRow["QBITEM"].ToString()))))
                result = globals.GetString(dRow["TAXGROUPUID"].ToString());
            else
            {
                dRow = dbRoutines.GetDataRow("Select * from ServiceItem a, SMPLinkSetup b where a.ServiceID = b." + fName);
                if (dRow != null)
                    result = globals.GetString(dRow["TAXGROUPUID"].ToString());
            }
            return result;
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Calculates the taxes of an amount for a tax code or tax group and optionally stores them
    /// </summary>
    public static decimal CalcItemTaxes(string TaxUID, decimal ItemTotal, bool StoreIt, string UID, string tTable)
    {
        // An empty tax UID means no tax: 0 is returned before any query is made or any log text is
        // built.
        if (TaxUID == "")
            return 0;

        decimal taxRate, taxAmount;
        DataRow dTax;
        DataSet dCodes;
        DataTable codeTable;
        string procName = "dbglobals.CalcItemTaxes " + globals.QuotedStr(TaxUID) + ", " + ItemTotal.ToString() + ", " + globals.QuotedStr(StoreIt.ToString())
            + ", " + globals.QuotedStr(UID) + ", " + globals.QuotedStr(tTable);
        try
        {
            taxAmount = 0;
            // TaxUID is tried as a group first; each member code then adds ItemTotal × rate/100 to
            // taxAmount, with FormatCurrency applied to the running sum after each code. Example:
            // 200 under a group with codes 5 and 2.5 gives 10 and then 15.
            dTax = dbRoutines.getDataByUID("taxGroup", TaxUID);
            if (dTax != null)
            {
                dCodes = dbRoutines.getDataSet("Select * from TaxCodes where  UID in (select clink from TaxGroupL where gLink =  @p1)", TaxUID);
                if (dCodes == null)
                    return 0;
                codeTable = dCodes.Tables["Table"];
                foreach (DataRow dCode in codeTable.Rows)
                {
                    taxRate = globals.GetDecimal(dCode["TaxRate"].ToString()) / 100;
                    // A row is written to tTable for a code only when its rate is non-zero, the
                    // amount is positive and StoreIt is set; a zero or negative amount still adds
                    // its tax to the returned figure but writes nothing. The row stores the code's
                    // percentage rate, the taxed amount and that code's own tax.
                    if ((taxRate != 0) && (ItemTotal > 0) && (StoreIt))
                    {
                        taxAmount = globals.FormatCurrency(taxAmount + ItemTotal * taxRate);
                        WriteTaxTable(tTable, UID, globals.GetString(dCode["UID"].ToString()), globals.GetString(dCode["Name"].ToString()),
                            globals.GetDecimal(dCode["TAXRATE"].ToString()), ItemTotal, globals.FormatCurrency(ItemTotal * taxRate));
                    }
                    else
                        taxAmount = globals.FormatCurrency(taxAmount + ItemTotal * taxRate);
                }
            }
            else
            {
                // Not a group, so TaxUID is read as a single tax code and taxed once with that
                // code's rate.
                dTax = dbRoutines.getDataByUID("TaxCodes", TaxUID);
                taxRate = globals.GetDecimal(dTax["TAXRATE"].ToString()) / 100;
                if ((taxRate != 0) && (ItemTotal > 0) && (StoreIt))
                {
                    taxAmount = globals.FormatCurrency(ItemTotal * taxRate);
                    WriteTaxTable(tTable, UID, globals.GetString(dTax["UID"].ToString()), globals.GetString(dTax["NAME"].ToString()),
                        globals.GetDecimal(dTax["TAXRATE"].ToString()), ItemTotal, taxAmount);
                }
                else
                    taxAmount = globals.FormatCurrency(taxAmount + ItemTotal * taxRate);
            }
            return taxAmount;
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Finds the tax code UID for a payment row: the qbPayment row with QBID = ItemID, or, when
    /// that is empty or unmatched, the qbPayment whose Name equals the SMPLinkSetup column fName,
    /// such as DiscountBucket. Its TaxID is then matched to TaxCodes.TaxCodeID and that code's UID
    /// returned; "" when either lookup fails.
    /// </summary>
    private static string GetQBPaymentTaxes(string ItemID, string fName)
    {
        bool found;
        string result, taxID;
        DataRow dRow = null;
        result = "";
        string procName = "dbglobals.GetQBPaymentTaxes " + globals.QuotedStr(ItemID) + ", " + globals.QuotedStr(fName);
        try
        {
            found = false;
            if (ItemID != "")
                dRow = dbRoutines.getDataRow("Select * from qbPayment where QBID = @p1", ItemID);
            // The name-based fallback also runs when an ItemID was given but matched no row.
            if (dRow == null)
                dRow = dbRoutines.GetDataRow("Select a.* from qbPayment a, smplinksetup b where a.Name = b." + fName);
            if (dRow != null)
                found = true;
            if (found)
            {
                // The payment row stores the code's TaxCodeID rather than its UID, hence the
                // second lookup.
                taxID = globals.GetString(dRow["TaxID"].ToString());
                dRow = dbRoutines.getDataRow("Select * from TaxCodes where TaxCodeID = @p1", taxID);
                if (dRow != null)
                    result = globals.GetString(dRow["UID"].ToString());
            }
            return result;
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Calculates the tax breakouts of an order using item based taxes
    /// </summary>
    public static decimal CalcCATaxBreakOuts(DataRow dMaster, string mTable, string lTable, string sTable, string pTable, string tTable, bool StoreIt, int RecType)
    {
        // Works in one of two modes chosen below: item mode (groupUID empty) taxes each taxable
        // line with its own code, while group mode taxes everything with one group. Either way it
        // returns the total tax and sets TAXSUBTOTAL to the taxable base less the deductions taken
        // before tax.
        DataSet matRows, laborRows, serviceRows, packRows, taxRows;
        DataRow dSetup, dItem;
        DataRow dPackItem = null;
        decimal laborAmt = 0;
        decimal matAmt = 0;
        decimal serviceAmt = 0;
        decimal otherAmt = 0;
        decimal taxable = 0;
        decimal fixedTax = 0;
        string taxUID, payTaxUID;
        decimal deducted = 0;
        string groupUID;
        decimal totalTax = 0;
        string procName = "dbglobals.CalcCATaxBreakouts " + globals.QuotedStr(dMaster["UID"].ToString()) + ", " + globals.QuotedStr(mTable) + ", "
            + globals.QuotedStr(lTable) + ", " + globals.QuotedStr(sTable) + ", " + globals.QuotedStr(pTable) + ", " + globals.QuotedStr(tTable) + ", "
            + globals.QuotedStr(StoreIt.ToString()) + ", " + RecType.ToString();
        try
        {
            // SMPLinkSetup.ItemTaxes picks the mode; the four line sets are loaded up front, even
            // in group mode, where only package lines would be walked.
            dSetup = dbRoutines.GetDataRow("Select ItemTaxes from SMPLinkSetup");
            matRows = dbRoutines.getDataSet("Select * from " + mTable + " where Orderuid = @p1", dMaster["UID"]);
            laborRows = dbRoutines.getDataSet("Select * from " + lTable + " where Orderuid = @p1", dMaster["UID"]);
            serviceRows = dbRoutines.getDataSet("Select * from " + sTable + " where Orderuid = @p1", dMaster["UID"]);
            packRows = dbRoutines.getDataSet("Select * from " + pTable + " where Orderuid = @p1", dMaster["UID"]);
            // With StoreIt, and again whenever tTable is named, the order's old tax rows are
            // deleted so the rows written below replace them.
            if (StoreIt)
                dbRoutines.execQuery("Delete from " + tTable + " where Orderuid = @p1", dMaster["UID"]);
            // Group mode uses the order's TAXGROUPUID, or the customer's through
            // FindCustomerTaxGroup when the order has none; when that also comes back empty the
            // item mode is used after all.
            if (globals.GetBoolean(dSetup["ITEMTAXES"].ToString()))
                groupUID = "";
            else if (globals.IsEmpty(dMaster["TAXGROUPUID"].ToString()))
                groupUID = FindCustomerTaxGroup(globals.GetString(dMaster["CustUID"].ToString()));
            else
                groupUID = globals.GetString(dMaster["TAXGROUPUID"].ToString());
            // dSetup is reused for the Defaults row from here on; ItemTaxes has already been read.
            dSetup = dbRoutines.GetDataRow("Select Prepaidaspayment, discountbeforetax, creditBeforeTax from Defaults");
            if (tTable != "")
                dbRoutines.execQuery("Delete from " + tTable + " where OrderUID = @p1", dMaster["UID"]);
            if (groupUID == "")
            {
                // In item mode the taxable splits left by the total routines are the bases. In
                // group mode everything counts as taxable, so the order row is rewritten with
                // whole materials, labor and service as taxable and non-tax labor zeroed: labor
                // taxable 300 and non-tax 100 become LABORTAXABLE 400 and LABORNOTAX 0.
                matAmt = globals.GetDecimal(dMaster["MATTAXABLE"].ToString());
                laborAmt = globals.GetDecimal(dMaster["LABORTAXABLE"].ToString());
                serviceAmt = globals.GetDecimal(dMaster["SERVICETAXABLE"].ToString());
                otherAmt = globals.GetDecimal(dMaster["OTHERCHARGES"].ToString());
            }
            else
            {
                matAmt = globals.GetDecimal(dMaster["MATERIALS"].ToString());
                laborAmt = globals.GetDecimal(dMaster["LABORTAXABLE"].ToString()) + globals.GetDecimal(dMaster["LABORNOTAX"].ToString());
                serviceAmt = globals.GetDecimal(dMaster["SERVICE"].ToString());
                otherAmt = globals.GetDecimal(dMaster["OTHERCHARGES"].ToString());
                dMaster["MATTAXABLE"] = matAmt;
                dMaster["LABORTAXABLE"] = laborAmt;
                dMaster["LABORNOTAX"] = 0;
                dMaster["SERVICETAXABLE"] = serviceAmt;
                // In group mode the non-tax prepaid value is merged into PREPAIDTAXABLE as well,
                // for every RecType except 1.
                if (RecType != 1)
                {
                    dMaster["PREPAIDTAXABLE"] = globals.GetDecimal(dMaster["PREPAIDTAXABLE"].ToString()) + globals.GetDecimal(dMaster["PREPAIDNOTAX"].ToString());
                    dMaster["PREPAIDNOTAX"] = 0;
                }
            }
            // Premium, trip, freight and other charges are taxed one at a time, with the group or,
            // in item mode, with the code of the default service item in the matching SMPLinkSetup
            // bucket column.
            taxUID = groupUID;
            if (groupUID == "")
                taxUID = GetItemTaxRate(false, false, "", "PremiumBucket");
            totalTax = totalTax + CalcItemTaxes(taxUID, globals.GetDecimal(dMaster["PREMIUM"].ToString()), StoreIt, globals.GetString(dMaster["UID"].ToString()), tTable);
            if (groupUID == "")
                taxUID = GetItemTaxRate(false, false, "", "TripBucket");
            totalTax = totalTax + CalcItemTaxes(taxUID, globals.GetDecimal(dMaster["TripCharge"].ToString()), StoreIt, globals.GetString(dMaster["UID"].ToString()), tTable);
            if (groupUID == "")
                taxUID = GetItemTaxRate(false, false, "", "FreightBucket");
            totalTax = totalTax + CalcItemTaxes(taxUID, globals.GetDecimal(dMaster["Freight"].ToString()), StoreIt, globals.GetString(dMaster["UID"].ToString()), tTable);
            if (groupUID == "")
                taxUID = GetItemTaxRate(false, false, "", "OtherChargesBucket");
            totalTax = totalTax + CalcItemTaxes(taxUID, globals.GetDecimal(dMaster["OtherCharges"].ToString()), StoreIt, globals.GetString(dMaster["UID"].ToString()), tTable);
            // deducted collects amounts taken off the taxable base before tax; each deduction
            // subtracts its own tax computed with StoreIt false, so it lowers the returned total
            // but writes no row.
            deducted = 0;
            // RecType 2 and 3 deduct the taxable prepaid value: in group mode always, in item mode
            // only when prepaid is not treated as a payment, using the code of the qbPayment row
            // named by PrepaidBucket.
            if ((RecType == 2) || (RecType == 3))
            {
                if (groupUID == "")
                    payTaxUID = GetQBPaymentTaxes("", "PrepaidBucket");
                else
                    payTaxUID = groupUID;
                if (((groupUID == "") && (!(globals.GetBoolean(dSetup["PREPAIDASPAYMENT"].ToString())))) || (groupUID != ""))
                {
                    totalTax = totalTax - CalcItemTaxes(payTaxUID, globals.GetDecimal(dMaster["PrepaidTaxable"].ToString()), false, globals.GetString(dMaster["UID"].ToString()), tTable);
                    deducted = deducted + globals.GetDecimal(dMaster["PrepaidTaxable"].ToString());
                }
            }
            // The order discount is deducted in group mode always and in item mode only with
            // discountbeforetax, taxed with the DiscountBucket payment code in item mode.
            if (groupUID == "")
                payTaxUID = GetQBPaymentTaxes("", "DiscountBucket");
            else
                payTaxUID = groupUID;
            if (((groupUID == "") && (globals.GetBoolean(dSetup["DISCOUNTBEFORETAX"].ToString()))) || (groupUID != ""))
            {
                deducted = deducted + globals.GetDecimal(dMaster["DiscountAmt"].ToString());
                totalTax = totalTax - CalcItemTaxes(payTaxUID, globals.GetDecimal(dMaster["DiscountAmt"].ToString()), false, globals.GetString(dMaster["UID"].ToString()), tTable);
            }
            // RecType 3 alone also deducts CREDITAMT, in group mode always and in item mode only
            // with creditBeforeTax.
            if (RecType == 3)
            {
                if (groupUID == "")
                    payTaxUID = GetQBPaymentTaxes("", "CreditBucket");
                else
                    payTaxUID = groupUID;
                if (((groupUID == "") && (globals.GetBoolean(dSetup["CREDITBEFORETAX"].ToString()))) || (groupUID != ""))
                {
                    deducted = deducted + globals.GetDecimal(dMaster["CREDITAMT"].ToString());
                    totalTax = totalTax - CalcItemTaxes(payTaxUID, globals.GetDecimal(dMaster["CreditAmt"].ToString()), false, globals.GetString(dMaster["UID"].ToString()), tTable);
                }
            }
            // In group mode the base is taxed at once; otherAmt is taken back out because other
            // charges were already taxed above. Example: labor 400, materials 300, service 100 and
            // other 50 tax 800 under the group.
            taxable = laborAmt + matAmt + serviceAmt + otherAmt;
            if (groupUID != "")
                totalTax = totalTax + CalcItemTaxes(groupUID, taxable - otherAmt, StoreIt, globals.GetString(dMaster["UID"].ToString()), tTable);
            else if (globals.GetInt(dMaster["InvoiceTypeCode"].ToString()) == (int)globals.InvoiceTypes.tFixedFeeInv)
            {
                taxUID = GetItemTaxRate(true, false, globals.GetString(dMaster["FixedMatItemUID"].ToString()), "");
                fixedTax = fixedTax + CalcItemTaxes(taxUID, matAmt, StoreIt, globals.GetString(dMaster["UID"].ToString()), tTable);
                taxUID = GetItemTaxRate(false, false, globals.GetString(dMaster["FixedLaborItemUID"].ToString()), "DefaultLabor");
                fixedTax = fixedTax + CalcItemTaxes(taxUID, laborAmt, StoreIt, globals.GetString(dMaster["UID"].ToString()), tTable);
                taxUID = GetItemTaxRate(false, false, globals.GetString(dMaster["FixedServiceItemUID"].ToString()), "DefaultService");
                fixedTax = fixedTax + CalcItemTaxes(taxUID, serviceAmt, StoreIt, globals.GetString(dMaster["UID"].ToString()), tTable);
                dMaster["FixedTaxTotal"] = fixedTax;
                totalTax = totalTax + fixedTax;
            }
            else
            {
                // Otherwise each taxable line is taxed by its own TaxCodeUID when set, else by the
                // code of its item. A material line with a ServiceItem value resolves its ItemUID
                // as inventory; one without resolves it as a service item, with DefaultMaterial as
                // the fallback column.
                if (matRows != null)
                {
                    foreach (DataRow dRow in matRows.Tables["Table"].Rows)
                    {
                        if (!(globals.GetBoolean(dRow["NonTaxable"].ToString())))
                        {
                            if (globals.IsEmpty(dRow["ServiceItem"].ToString()) == false)
                            {
                                if (globals.IsEmpty(dRow["TaxCodeUID"].ToString()) == false)
                                    taxUID = globals.GetString(dRow["TaxCodeUID"].ToString());
                                else
                                    taxUID = GetItemTaxRate(true, false, dRow["ItemUID"].ToString(), "");
                            }
                            else
                            {
                                if (globals.IsEmpty(dRow["TaxCodeUID"].ToString()) == false)
                                    taxUID = globals.GetString(dRow["TaxCodeUID"].ToString());
                                else
                                    taxUID = GetItemTaxRate(false, false, dRow["ItemUID"].ToString(), "DefaultMaterial");
                            }
                            totalTax = totalTax + CalcItemTaxes(taxUID, globals.GetDecimal(dRow["TotalRetail"].ToString()), StoreIt, globals.GetString(dMaster["UID"].ToString()), tTable);
                        }
                    }
                }
                if (laborRows != null)
                {
                    // Labor lines fall back to their ServiceItemUID looked up by ServiceID (byID
                    // true), with DefaultLabor as the fallback column.
                    foreach (DataRow dRow in laborRows.Tables["Table"].Rows)
                    {
                        if (!(globals.GetBoolean(dRow["NonTaxable"].ToString())))
                        {
                            if (globals.IsEmpty(dRow["TaxCodeUID"].ToString()) == false)
                                taxUID = globals.GetString(dRow["TaxCodeUID"].ToString());
                            else
                                taxUID = GetItemTaxRate(false, true, globals.GetString(dRow["ServiceItemUID"].ToString()), "DefaultLabor");
                            totalTax = totalTax + CalcItemTaxes(taxUID, globals.GetDecimal(dRow["TotalCharge"].ToString()), StoreIt, globals.GetString(dMaster["UID"].ToString()), tTable);
                        }
                    }
                }
                // Service lines fall back to their ServiceUID looked up by UID, with
                // DefaultService as the fallback column.
                if (serviceRows != null)
                {
                    foreach (DataRow dRow in serviceRows.Tables["Table"].Rows)
                    {
                        if (!(globals.GetBoolean(dRow["NonTaxable"].ToString())))
                        {
                            if (globals.IsEmpty(dRow["TaxCodeUID"].ToString()) == false)
                                taxUID = globals.GetString(dRow["TaxCodeUID"].ToString());
                            else
                                taxUID = GetItemTaxRate(false, false, globals.GetString(dRow["ServiceUID"].ToString()), "DefaultService");
                            totalTax = totalTax + CalcItemTaxes(taxUID, globals.GetDecimal(dRow["TotalRetail"].ToString()), StoreIt, globals.GetString(dMaster["UID"].ToString()), tTable);
                        }
                    }
                }
                // Package lines are taxed only in item mode and only when the material line they
                // point to through PackDetail is taxable; whether ItemUID is a service item
                // decides between the service and the inventory lookup.
                if (packRows != null)
                {
                    foreach (DataRow dRow in packRows.Tables["Table"].Rows)
                    {
                        dPackItem = dbRoutines.getDataByUID(mTable, dRow["PackDetail"].ToString());
                        if (dPackItem != null)
                        {
                            if (!(globals.GetBoolean(dPackItem["Nontaxable"].ToString())))
                            {
                                if (groupUID == "")
                                {
                                    dItem = dbRoutines.getDataByUID("ServiceItem", globals.GetString(dRow["ItemUID"].ToString()));
                                    if (dItem != null)
                                        taxUID = GetItemTaxRate(false, false, globals.GetString(dRow["ItemUID"].ToString()), "DefaultService");
                                    else
                                        taxUID = GetItemTaxRate(true, false, globals.GetString(dRow["ItemUID"].ToString()), "DefaultMaterials");
                                    totalTax = totalTax + CalcItemTaxes(taxUID, globals.GetDecimal(dRow["TotalRetail"].ToString()), StoreIt, globals.GetString(dMaster["UID"].ToString()), tTable);
                                }
                            }
                        }
                    }
                }
            }
            // When storing, the rows written above, several per code, are read back grouped by
            // TaxUID, code and rate, deleted and written again as one row per code, so tTable ends
            // with one summary row each. totalTax is rebuilt from those sums.
            if (StoreIt)
            {
                taxRows = dbRoutines.getDataSet("Select TaxUID, TaxCode, TaxRate, coalesce(sum(TaxedAmount), 0) as tAmount,  coalesce(sum(taxTotal), 0) as tTotal from " + tTable
                    + " Where OrderUID = @p1 Group by TaxUID, taxCode, TaxRate", dMaster["UID"]);
                dbRoutines.execQuery("Delete from " + tTable + " Where OrderUID = @p1", dMaster["UID"]);
                totalTax = 0;
                // No grouped result leaves the total at 0; a tax-exempt order later keeps its
                // taxed amounts but gets 0 as each row's tax, while the returned total still adds
                // the grouped tax.
                if (taxRows == null)
                    totalTax = 0;
                else if (taxRows.Tables.Count == 0)
                    totalTax = 0;
                else
                {
                    foreach (DataRow dTax in taxRows.Tables["Table"].Rows)
                    {
                        totalTax = globals.FormatCurrency(totalTax + globals.GetDecimal(dTax["TTOTAL"].ToString()));
                        if (!(globals.GetBoolean(dMaster["TaxExempt"].ToString())))
                            WriteTaxTable(tTable, globals.GetString(dMaster["UID"].ToString()), globals.GetString(dTax["TAXUID"].ToString()), globals.GetString(dTax["TAXCODE"].ToString()),
                                globals.GetDecimal(dTax["TAXRATE"].ToString()), globals.GetDecimal(dTax["TAMOUNT"].ToString()), globals.GetDecimal(dTax["TTOTAL"].ToString()));
                        else
                            WriteTaxTable(tTable, globals.GetString(dMaster["UID"].ToString()), globals.GetString(dTax["TAXUID"].ToString()), globals.GetString(dTax["TAXCODE"].ToString()),
                                globals.GetDecimal(dTax["TAXRATE"].ToString()), globals.GetDecimal(dTax["TAMOUNT"].ToString()), 0);
                    }
                }
            }
            // TAXSUBTOTAL becomes the full taxable base, other charges included, less the
            // deductions: a base of 850 with a discount of 50 gives 800.
            dMaster["TAXSUBTOTAL"] = globals.FormatCurrency(taxable - deducted);
            return totalTax;
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Calculates the tax breakouts of an order using the order's tax group
    /// </summary>
    public static decimal CalcTaxBreakOuts(DataRow dMaster, string tTable, decimal Discount, decimal Credit, bool StoreIt, bool isOrder, bool MatFound)
    {
        // Tax calculation by the order's tax group alone. Each category amount (materials,
        // service, labor with taxed trip charge and premium, other charges, the whole tax
        // subtotal, and the three fixed prices) loses its proportional share of Discount and
        // Credit when the matching before-tax default is set. Each code of the order's group, or
        // its single code, then taxes the sum of the categories it flags.
        DataSet dTotals = null;
        DataRow dDefs = null;
        DataRow dGroup = null;
        DataSet dCodes = null;
        DataTable codeTable = null;
        decimal tripCharge = 0;
        decimal laborTax = 0;
        decimal matTax = 0;
        decimal serviceTax = 0;
        decimal otherTax = 0;
        decimal taxRate = 0;
        decimal taxedAmount = 0;
        decimal totalTax = 0;
        decimal creditPart = 0;
        decimal discountPart = 0;
        decimal taxSubTotal = 0;
        decimal taxAmount = 0;
        decimal fixedLabor = 0;
        decimal fixedMat = 0;
        decimal fixedService = 0;
        decimal fixedTaxTotal = 0;
        decimal fixedTaxed = 0;
        decimal fixedTaxable = 0;
        string taxGroupUID;
        string procName = "dbglobals.CalcTaxBreakouts " + globals.QuotedStr(dMaster["UID"].ToString()) + ", " + globals.QuotedStr(tTable) + ", " + Discount.ToString() + ", "
            + Credit.ToString() + ", " + globals.QuotedStr(StoreIt.ToString()) + ", " + globals.QuotedStr(isOrder.ToString()) + ", " + globals.QuotedStr(MatFound.ToString());
        try
        {
            // The full Defaults row supplies the before-tax switches, DTLOnly and which extra
            // charges are taxed.
            dDefs = dbRoutines.GetDataRow("Select * from Defaults");
            matTax = globals.GetDecimal(dMaster["MATTAXABLE"].ToString());
            if (StoreIt)
                dbRoutines.execQuery("Delete from " + tTable + " where Orderuid = @p1", dMaster["UID"]);
            // The share is Discount × amount / SUBTOTAL: discount 100, taxable materials 400 and
            // subtotal 1000 give 40, leaving 360 to tax. A SUBTOTAL of 0 or less gives no share,
            // so nothing is divided by it.
            if (globals.GetDecimal(dMaster["SUBTOTAL"].ToString()) > 0)
            {
                discountPart = Discount * (matTax / globals.GetDecimal(dMaster["SUBTOTAL"].ToString()));
                creditPart = Credit * (matTax / globals.GetDecimal(dMaster["SUBTOTAL"].ToString()));
            }
            else
            {
                discountPart = 0;
                creditPart = 0;
            }
            if ((Discount > 0) && (globals.GetBoolean(dDefs["DISCOUNTBEFORETAX"].ToString())))
                matTax = matTax - discountPart;
            if ((Credit > 0) && (globals.GetBoolean(dDefs["CREDITBEFORETAX"].ToString())))
                matTax = matTax - creditPart;

            // Taxable service gets the same proportional discount and credit reduction as
            // materials.
            serviceTax = globals.GetDecimal(dMaster["SERVICETAXABLE"].ToString());
            if (globals.GetDecimal(dMaster["SUBTOTAL"].ToString()) > 0)
            {
                discountPart = Discount * (serviceTax / globals.GetDecimal(dMaster["SUBTOTAL"].ToString()));
                creditPart = Credit * (serviceTax / globals.GetDecimal(dMaster["SUBTOTAL"].ToString()));
            }
            else
            {
                discountPart = 0;
                creditPart = 0;
            }
            if ((Discount > 0) && (globals.GetBoolean(dDefs["DISCOUNTBEFORETAX"].ToString())))
                serviceTax = serviceTax - discountPart;
            if ((Credit > 0) && (globals.GetBoolean(dDefs["CREDITBEFORETAX"].ToString())))
                serviceTax = serviceTax - creditPart;

            // Taxed trip charge and premium ride along with labor, so only codes flagged for labor
            // tax them.
            laborTax = globals.GetDecimal(dMaster["LABORTAXABLE"].ToString());
            if (globals.GetBoolean(dDefs["TAXTRIPCHARGE"].ToString()))
                tripCharge = globals.GetDecimal(dMaster["TRIPCHARGE"].ToString());
            laborTax = laborTax + tripCharge;
            if (globals.GetBoolean(dDefs["TAXPREMIUM"].ToString()))
                laborTax = laborTax + globals.GetDecimal(dMaster["PREMIUM"].ToString());
            // Under DTLOnly with no materials and no fixed material price, labor, trip charge and
            // premium are all dropped from tax together.
            if ((globals.GetBoolean(dDefs["DTLOnly"].ToString())) && (MatFound == false) && (globals.GetDecimal(dMaster["FIXEDMATPRICE"].ToString()) == 0))
                laborTax = 0;
            if (globals.GetDecimal(dMaster["SUBTOTAL"].ToString()) > 0)
            {
                discountPart = Discount * (laborTax / globals.GetDecimal(dMaster["SUBTOTAL"].ToString()));
                creditPart = Credit * (laborTax / globals.GetDecimal(dMaster["SUBTOTAL"].ToString()));
            }
            else
            {
                discountPart = 0;
                creditPart = 0;
            }
            if ((Discount > 0) && (globals.GetBoolean(dDefs["DISCOUNTBEFORETAX"].ToString())))
                laborTax = laborTax - discountPart;
            if ((Credit > 0) && (globals.GetBoolean(dDefs["CREDITBEFORETAX"].ToString())))
                laborTax = laborTax - creditPart;

            // Other charges enter only when TAXOTHERCHARGES is set.
            otherTax = globals.GetDecimal(dMaster["OTHERCHARGES"].ToString());
            if (!(globals.GetBoolean(dDefs["TAXOTHERCHARGES"].ToString())))
                otherTax = 0;
            // Excise tax is recalculated here except under DTLOnly when materials or a fixed
            // material price exist; CalcExciseTax writes it to the row itself and adds nothing to
            // the sales tax returned here.
            if ((!(globals.GetBoolean(dDefs["DTLOnly"].ToString()))) || ((MatFound == false) && (globals.GetDecimal(dMaster["FIXEDMATPRICE"].ToString()) == 0)))
                CalcExciseTax(dMaster, Discount, Credit);
            if (globals.GetDecimal(dMaster["SUBTOTAL"].ToString()) > 0)
            {
                discountPart = Discount * (otherTax / globals.GetDecimal(dMaster["SUBTOTAL"].ToString()));
                creditPart = Credit * (otherTax / globals.GetDecimal(dMaster["SUBTOTAL"].ToString()));
            }
            else
            {
                discountPart = 0;
                creditPart = 0;
            }
            if ((Discount > 0) && (globals.GetBoolean(dDefs["DISCOUNTBEFORETAX"].ToString())))
                otherTax = otherTax - discountPart;
            if ((Credit > 0) && (globals.GetBoolean(dDefs["CREDITBEFORETAX"].ToString())))
                otherTax = otherTax - creditPart;

            // The tax subtotal gets its share too; a code marked TAXORDER taxes this figure in
            // place of the separate categories.
            if (globals.GetDecimal(dMaster["SUBTOTAL"].ToString()) != 0)
            {
                discountPart = Discount * (globals.GetDecimal(dMaster["TAXSUBTOTAL"].ToString()) / globals.GetDecimal(dMaster["SUBTOTAL"].ToString()));
                creditPart = Credit * (globals.GetDecimal(dMaster["TAXSUBTOTAL"].ToString()) / globals.GetDecimal(dMaster["SUBTOTAL"].ToString()));
            }
            else
            {
                discountPart = 0;
                creditPart = 0;
            }
            taxSubTotal = globals.GetDecimal(dMaster["TAXSUBTOTAL"].ToString());
            if ((Discount > 0) && (globals.GetBoolean(dDefs["DISCOUNTBEFORETAX"].ToString())))
                taxSubTotal = taxSubTotal - discountPart;
            if ((Credit > 0) && (globals.GetBoolean(dDefs["CREDITBEFORETAX"].ToString())))
                taxSubTotal = taxSubTotal - creditPart;

            // Each fixed price counts only when its fixed item is taxable, and is reduced by the
            // same proportional discount and credit share.
            if (ItemTaxable(globals.GetString(dMaster["FixedMatItemUID"].ToString())))
            {
                fixedMat = globals.GetDecimal(dMaster["FIXEDMATPRICE"].ToString());
                if (globals.GetDecimal(dMaster["SUBTOTAL"].ToString()) > 0)
                {
                    discountPart = Discount * (fixedMat / globals.GetDecimal(dMaster["SUBTOTAL"].ToString()));
                    creditPart = Credit * (fixedMat / globals.GetDecimal(dMaster["SUBTOTAL"].ToString()));
                }
                else
                {
                    discountPart = 0;
                    creditPart = 0;
                }
                if ((Discount > 0) && (globals.GetBoolean(dDefs["DISCOUNTBEFORETAX"].ToString())))
                    fixedMat = fixedMat - discountPart;
                if ((Credit > 0) && (globals.GetBoolean(dDefs["CREDITBEFORETAX"].ToString())))
                    fixedMat = fixedMat - creditPart;
            }
            if (LaborTaxable(globals.GetString(dMaster["FixedLaborItemUID"].ToString())))
            {
                fixedLabor = globals.GetDecimal(dMaster["FIXEDLABORPRICE"].ToString());
                if (globals.GetDecimal(dMaster["SUBTOTAL"].ToString()) > 0)
                {
                    discountPart = Discount * (fixedLabor / globals.GetDecimal(dMaster["SUBTOTAL"].ToString()));
                    creditPart = Credit * (fixedLabor / globals.GetDecimal(dMaster["SUBTOTAL"].ToString()));
                }
                else
                {
                    discountPart = 0;
                    creditPart = 0;
                }
                if ((Discount > 0) && (globals.GetBoolean(dDefs["DISCOUNTBEFORETAX"].ToString())))
                    fixedLabor = fixedLabor - discountPart;
                if ((Credit > 0) && (globals.GetBoolean(dDefs["CREDITBEFORETAX"].ToString())))
                    fixedLabor = fixedLabor - creditPart;
            }
            if (ServiceTaxable(globals.GetString(dMaster["FixedServiceItemUID"].ToString())))
            {
                fixedService = globals.GetDecimal(dMaster["FIXEDSERVICEPRICE"].ToString());
                if (globals.GetDecimal(dMaster["SUBTOTAL"].ToString()) > 0)
                {
                    discountPart = Discount * (fixedService / globals.GetDecimal(dMaster["SUBTOTAL"].ToString()));
                    creditPart = Credit * (fixedService / globals.GetDecimal(dMaster["SUBTOTAL"].ToString()));
                }
                else
                {
                    discountPart = 0;
                    creditPart = 0;
                }
                if ((Discount > 0) && (globals.GetBoolean(dDefs["DISCOUNTBEFORETAX"].ToString())))
                    fixedService = fixedService - discountPart;
                if ((Credit > 0) && (globals.GetBoolean(dDefs["CREDITBEFORETAX"].ToString())))
                    fixedService = fixedService - creditPart;
            }
            // fixedTaxable is the fixed base that TAXORDER codes tax, while category codes take
            // only the fixed parts they flag.
            fixedTaxable = fixedMat + fixedLabor + fixedService;

            // With no group on the order nothing is taxed: the method sets FixedTaxTotal to 0 and
            // returns 0.
            taxGroupUID = globals.GetString(dMaster["TaxGroupUID"].ToString());
            if (globals.IsEmpty(taxGroupUID) == false)
            {
                // The UID is tried as a group and, failing that, as a single code, so the loop
                // below handles both the same way.
                dGroup = dbRoutines.getDataByUID("taxGroup", taxGroupUID);
                if (dGroup != null)
                    dCodes = dbRoutines.getDataSet("Select * from TaxCodes where  UID in (select clink from TaxGroupL where gLink =  @p1)", taxGroupUID);
                else
                    dCodes = dbRoutines.getDataSet("Select * from TaxCodes where UID = @p1", taxGroupUID);
                // Without a code table the method returns 0 at once, leaving FixedTaxTotal as it
                // was.
                if (dCodes == null)
                    return 0;
                codeTable = dCodes.Tables["Table"];
                if (codeTable == null)
                    return 0;
                foreach (DataRow dCode in codeTable.Rows)
                {
                    taxRate = globals.GetDecimal(dCode["TaxRate"].ToString()) / 100;
                    taxedAmount = 0;
                    fixedTaxed = 0;
                    // A code with rate 0 adds nothing and writes no row. TAXORDER codes tax the
                    // tax subtotal and the whole fixed base; other codes add each flagged
                    // category. Example: a 6 percent code flagged for materials and labor, with
                    // matTax 360 and laborTax 200, taxes 560 for 33.60.
                    if (taxRate != 0)
                    {
                        if (globals.GetBoolean(dCode["TAXORDER"].ToString()))
                        {
                            taxedAmount = taxedAmount + taxSubTotal;
                            fixedTaxed = fixedTaxed + fixedTaxable;
                        }
                        else
                        {
                            if (globals.GetBoolean(dCode["TAXMATERIALS"].ToString()))
                            {
                                taxedAmount = taxedAmount + matTax;
                                fixedTaxed = fixedTaxed + fixedMat;
                            }
                            if (globals.GetBoolean(dCode["TAXLABOR"].ToString()))
                            {
                                taxedAmount = taxedAmount + laborTax;
                                fixedTaxed = fixedTaxed + fixedLabor;
                            }
                            if (globals.GetBoolean(dCode["TAXOTHER"].ToString()))
                                taxedAmount = taxedAmount + otherTax;
                            if (globals.GetBoolean(dCode["TAXSERVICE"].ToString()))
                            {
                                taxedAmount = taxedAmount + serviceTax;
                                fixedTaxed = fixedTaxed + fixedService;
                            }
                        }
                        // When storing, each code writes its own row and its tax is formatted
                        // before it is added; otherwise the running total is formatted after each
                        // add.
                        if (StoreIt)
                        {
                            taxAmount = globals.FormatCurrency(taxedAmount * taxRate);
                            totalTax = totalTax + taxAmount;
                            if (!(globals.GetBoolean(dMaster["TaxExempt"].ToString())))
                                WriteTaxTable(tTable, globals.GetString(dMaster["UID"].ToString()), globals.GetString(dCode["UID"].ToString()), globals.GetString(dCode["NAME"].ToString()),
                                    globals.GetDecimal(dCode["TAXRATE"].ToString()), taxedAmount, taxAmount);
                            else
                                WriteTaxTable(tTable, globals.GetString(dMaster["UID"].ToString()), globals.GetString(dCode["UID"].ToString()), globals.GetString(dCode["NAME"].ToString()),
                                    globals.GetDecimal(dCode["TAXRATE"].ToString()), taxedAmount, 0);
                        }
                        else
                            totalTax = globals.FormatCurrency(totalTax + taxedAmount * taxRate);
                        // fixedTaxTotal is accumulated whether or not StoreIt is set, and only
                        // formatted once at the end.
                        fixedTaxTotal = fixedTaxTotal + fixedTaxed * taxRate;
                    }
                }
                // Stored rows are regrouped as in CalcCATaxBreakOuts, and the returned total
                // becomes the sum of their taxes.
                if (StoreIt)
                {
                    dTotals = dbRoutines.getDataSet("Select TaxUID, TaxCode, TaxRate, coalesce(sum(TaxedAmount), 0) as tAmount,  coalesce(sum(taxTotal), 0) as tTotal from " + tTable
                        + " Where OrderUID = @p1 Group by TaxUID, taxCode, TaxRate", dMaster["UID"]);
                    dbRoutines.execQuery("Delete from " + tTable + " Where OrderUID = @p1", dMaster["UID"]);
                    totalTax = 0;
                    taxAmount = 0;
                    if (dTotals == null)
                        taxAmount = 0;
                    else if (dTotals.Tables.Count == 0)
                        taxAmount = 0;
                    else
                    {
                        foreach (DataRow dTax in dTotals.Tables["Table"].Rows)
                        {
                            taxAmount = globals.FormatCurrency(taxAmount + globals.GetDecimal(dTax["TTOTAL"].ToString()));
                            if (!(globals.GetBoolean(dMaster["TaxExempt"].ToString())))
                                WriteTaxTable(tTable, globals.GetString(dMaster["UID"].ToString()), globals.GetString(dTax["TAXUID"].ToString()), globals.GetString(dTax["TAXCODE"].ToString()),
                                    globals.GetDecimal(dTax["TAXRATE"].ToString()), globals.GetDecimal(dTax["TAMOUNT"].ToString()), globals.GetDecimal(dTax["TTOTAL"].ToString()));
                            else
                                WriteTaxTable(tTable, globals.GetString(dMaster["UID"].ToString()), globals.GetString(dTax["TAXUID"].ToString()), globals.GetString(dTax["TAXCODE"].ToString()),
                                    globals.GetDecimal(dTax["TAXRATE"].ToString()), globals.GetDecimal(dTax["TAMOUNT"].ToString()), 0);
                        }
                    }
                    totalTax = taxAmount;
                }
            }
            // FixedTaxTotal is what CalcSubTotal adds into FIXEDTOTAL on its next pass.
            dMaster["FixedTaxTotal"] = globals.FormatCurrency(fixedTaxTotal);
            return totalTax;
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Returns the customer's own TAXGROUPUID; when that is empty and the customer is not billable,
    /// the group of the customer named by BillingUID; otherwise "". A missing customer also gives
    /// "".
    /// </summary>
    private static string FindCustomerTaxGroup(string aUID)
    {
        DataRow dCust, dBill;
        string result = "";
        string procName = "dbglobals.FindCustomerTaxGroup " + globals.QuotedStr(aUID);
        try
        {
            dCust = dbRoutines.getDataByUID("Cust", aUID);
            if (dCust != null)
            {
                if (globals.IsEmpty(dCust["TAXGROUPUID"].ToString()))
                {
                    if (!(globals.GetBoolean(dCust["ISBILLABLE"].ToString())))
                    {
                        dBill = dbRoutines.getDataByUID("Cust", dCust["BillingUID"].ToString());
                        result = globals.GetString(dBill["TAXGROUPUID"].ToString());
                    }
                }
                else
                    result = globals.GetString(dCust["TAXGROUPUID"].ToString());
            }
            return result;
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Appends one tax row for an order to tTable: tax UID, code, rate as a percentage, taxed
    /// amount, tax and today's date. Callers delete and regroup these rows themselves; this method
    /// only inserts.
    /// </summary>
    public static void WriteTaxTable(string tTable, string UID, string TaxUID, string Code, decimal Rate, decimal tAmount, decimal tTotal)
    {
        DataRow dRow;
        string procName = "dbglobals.WriteTaxTable " + globals.QuotedStr(tTable) + ", " + globals.QuotedStr(UID) + ", " + globals.QuotedStr(TaxUID) + ", "
            + globals.QuotedStr(Code) + ", " + Rate.ToString() + ", " + tAmount.ToString() + ", " + tTotal.ToString();
        try
        {
            // NewRec prepares a row for tTable with the "TT" argument, and InsertRecord writes it
            // once the fields are set.
            dRow = dbRoutines.NewRec(tTable, "TT");
            dRow["ORDERUID"] = UID;
            dRow["TAXUID"] = TaxUID;
            dRow["TAXCODE"] = Code;
            dRow["TAXRATE"] = Rate;
            dRow["TAXEDAMOUNT"] = globals.FormatCurrency(tAmount);
            dRow["TAXTOTAL"] = globals.FormatCurrency(tTotal);
            dRow["DATEIN"] = DateTime.Today;
            dbRoutines.InsertRecord(dRow, tTable);
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Calculates the total costs, sales taxes and profit
    /// </summary>
    /// <param name="dRow"></param>
    public static void CalcProfitLoss(DataRow dRow)
    {
        // dBottom is the total cost used as the base of the fixed markup percentage.
        decimal dBottom;

        string procName = "dbglobals.CalcProfitLoss " + globals.QuotedStr(dRow["UID"].ToString());
        try
        {
            // Sales and excise tax are recorded as a cost equal to what was charged, so
            // PROFITSALESTAX below comes out as their sum minus that same sum, which is 0.
            dRow["COSTSALESTAX"] = globals.GetCurrency(globals.GetDecimal(dRow["SALESTAX"].ToString()) + globals.GetDecimal(dRow["EXCISETAX"].ToString()));
            dRow["PROFITSALESTAX"] = 0;
            // COSTDISCOUNT is set to 0 before it is summed into COSTSUBTOTAL, so it adds nothing
            // there.
            dRow["COSTDISCOUNT"] = 0;
            dRow["COSTSUBTOTAL"] = globals.GetCurrency((globals.GetDecimal(dRow["COSTLABOR"].ToString()) +
                globals.GetDecimal(dRow["COSTMATERIALS"].ToString()) + globals.GetDecimal(dRow["COSTOTHER"].ToString())
                + globals.GetDecimal(dRow["COSTFREIGHT"].ToString()) + globals.GetDecimal(dRow["COSTSERVICE"].ToString()) +
                globals.GetDecimal(dRow["COSTDISCOUNT"].ToString())));
            dRow["COSTTOTAL"] = globals.GetCurrency((globals.GetDecimal(dRow["COSTSUBTOTAL"].ToString()) + globals.GetDecimal(dRow["COSTSALESTAX"].ToString())));
            // Each category profit is charge minus cost: labor 440 at cost 300 gives 140.
            dRow["PROFITLABOR"] = globals.GetCurrency((globals.GetDecimal(dRow["LABOR"].ToString()) - globals.GetDecimal(dRow["COSTLABOR"].ToString())));
            dRow["PROFITMATERIALS"] = globals.GetCurrency((globals.GetDecimal(dRow["MATERIALS"].ToString()) - globals.GetDecimal(dRow["COSTMATERIALS"].ToString())));
            dRow["PROFITOTHER"] = globals.GetCurrency((globals.GetDecimal(dRow["OTHERCHARGES"].ToString()) - globals.GetDecimal(dRow["COSTOTHER"].ToString())));
            dRow["PROFITFREIGHT"] = globals.GetCurrency((globals.GetDecimal(dRow["FREIGHT"].ToString()) - globals.GetDecimal(dRow["COSTFREIGHT"].ToString())));
            dRow["PROFITSERVICE"] = globals.GetCurrency((globals.GetDecimal(dRow["SERVICE"].ToString()) - globals.GetDecimal(dRow["COSTSERVICE"].ToString())));
            // The discount counts as a negative profit equal to DISCOUNTAMT: a discount of 50
            // gives PROFITDISCOUNT -50.
            dRow["PROFITDISCOUNT"] = globals.GetCurrency((globals.GetDecimal(dRow["discountamt"].ToString()) * -(1)));
            dRow["PROFITSALESTAX"] = globals.GetCurrency((globals.GetDecimal(dRow["EXCISETAX"].ToString()) + globals.GetDecimal(dRow["SALESTAX"].ToString()) - globals.GetDecimal(dRow["COSTSALESTAX"].ToString())));
            dRow["PROFITSUBTOTAL"] = globals.GetCurrency((globals.GetDecimal(dRow["PROFITLABOR"].ToString()) + globals.GetDecimal(dRow["PROFITMATERIALS"].ToString()) +
                globals.GetDecimal(dRow["PROFITSERVICE"].ToString()) + globals.GetDecimal(dRow["PROFITOTHER"].ToString()) + globals.GetDecimal(dRow["PROFITFREIGHT"].ToString()) +
                globals.GetDecimal(dRow["PROFITDISCOUNT"].ToString())));
            dRow["PROFITTOTAL"] = globals.GetCurrency((globals.GetDecimal(dRow["PROFITSUBTOTAL"].ToString()) + globals.GetDecimal(dRow["PROFITSALESTAX"].ToString())));
            // Fixed-fee rows get profits on the fixed prices. FixedProfitPct is profit over
            // FixedTotal and FixedMarkupPct is profit over total cost: profit 300, costs 1000 and
            // FixedTotal 1300 give about 23.08 and 30. A zero divisor gives 0.
            if (globals.GetInt(dRow["InvoiceTypeCode"].ToString()) == (int)globals.InvoiceTypes.tFixedFeeInv)
            {
                dRow["FixedMatProfit"] = globals.GetCurrency((globals.GetDecimal(dRow["FixedMatPrice"].ToString()) - globals.GetDecimal(dRow["CostMaterials"].ToString())));
                dRow["FixedLaborProfit"] = globals.GetCurrency((globals.GetDecimal(dRow["FixedLaborPrice"].ToString()) - globals.GetDecimal(dRow["CostLabor"].ToString())));
                dRow["FixedServiceProfit"] = globals.GetCurrency((globals.GetDecimal(dRow["FixedServicePrice"].ToString()) - globals.GetDecimal(dRow["CostService"].ToString())));
                dRow["FixedTotalProfit"] = globals.GetCurrency((globals.GetDecimal(dRow["FixedMatProfit"].ToString()) + globals.GetDecimal(dRow["FixedLaborProfit"].ToString()) +
                    globals.GetDecimal(dRow["FixedServiceProfit"].ToString())));
                if (globals.GetDecimal(dRow["FixedTotal"].ToString()) != 0)
                    dRow["FixedProfitPct"] = globals.GetDecimal(dRow["FixedTotalProfit"].ToString()) / globals.GetDecimal(dRow["FixedTotal"].ToString()) * 100;
                else
                    dRow["FixedProfitPct"] = 0;
                dBottom = globals.GetDecimal(dRow["CostLabor"].ToString()) + globals.GetDecimal(dRow["CostMaterials"].ToString()) +
                    globals.GetDecimal(dRow["CostService"].ToString());
                if (dBottom != 0)
                    dRow["FixedMarkupPct"] = globals.GetDecimal(dRow["FixedTotalProfit"].ToString()) / dBottom * 100;
                else
                    dRow["FixedMarkupPct"] = 0;
            }
            else
            {
                // Other invoice types have all fixed profit figures cleared, so stale values from
                // a former fixed-fee setting do not remain.
                dRow["FixedMatProfit"] = 0;
                dRow["FixedLaborProfit"] = 0;
                dRow["FixedServiceProfit"] = 0;
                dRow["FixedTotalProfit"] = 0;
                dRow["FixedProfitPct"] = 0;
                dRow["FixedMarkupPct"] = 0;
            }
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }

    }

    /// <summary>
    /// Derives how much of a proposal has been converted, or of an order invoiced, and stores a
    /// rate, a state code, its text and a yes/no flag on the row aTable.
    /// </summary>
    public static void CalcInvoiceState(DataRow aTable, bool isProposal)
    {
        bool bNone, bOver, bSome;
        globals.tInvState aState;
        string iCol, jCol, kCol;
        decimal dMatQty = 0;
        decimal dInvQty = 0;
        decimal dNotInv = 0;
        decimal dSubTotal = 0;
        decimal dInvTotal = 0;
        decimal dRate = 0;
        decimal dProgRate = 0;
        decimal dCountRate = 0;
        bool isProgress = false;
        DataRow dRow, dConv;

        string procName = "dbglobals.InvoiceState " + globals.QuotedStr(aTable["UID"].ToString()) + ", " + globals.QuotedStr(isProposal.ToString());
        try
        {
            // Converted or invoiced amounts and counts come from the link table; isProgress is
            // true when ProgressUID (proposals) or InvoiceUID (orders) is non-empty.
            if (isProposal)
            {
                dConv = dbRoutines.getDataRow("Select sum(OrderAmt) as Total, sum(OrderQty) as tCount from  PropOrderLink where ProposalUID = @p1", aTable["UID"]);
                isProgress = aTable["ProgressUID"].ToString().Length > 0;
            }
            else
            {
                dConv = dbRoutines.getDataRow("Select sum(InvoicedAmt) as Total, sum(invoicedQty) as tCount from  OrderInvLink where OrderUID = @p1", aTable["UID"]);
                isProgress = aTable["InvoiceUID"].ToString().Length > 0;
            }

            // Detail sums skip subtotal rows and rows with ItemTypeCode 9; coalesce gives 0 for an
            // order with no other detail.
            if (isProposal)
                dRow = dbRoutines.getDataRow("Select Coalesce(sum(TotalPrice), 0) as TotalPrice, coalesce(Sum(ItemQuantity), 0) as ItemQuantity, coalesce(sum(ConvertedCount), 0) as InvoicedCount from PropDetail where ItemTypeCode <> 9 and IsSubTotal = 'false' and orderuid = @p1", aTable["UID"]);
            else
                dRow = dbRoutines.getDataRow("Select Coalesce(sum(TotalPrice), 0) as TotalPrice, coalesce(Sum(ItemQuantity), 0) as ItemQuantity, coalesce(sum(InvoicedCount), 0) as InvoicedCount from OrderDetail where ItemTypeCode <> 9 and isSubTotal = 'false' and orderuid = @p1", aTable["UID"]);
            dInvTotal = globals.GetDecimal(dConv["Total"].ToString());
            dCountRate = globals.GetDecimal(dConv["tCount"].ToString());
            if (dRow != null)
            {
                dMatQty = globals.GetDecimal(dRow["ItemQuantity"].ToString());
                dInvQty = globals.GetDecimal(dRow["InvoicedCount"].ToString());
                dSubTotal = globals.GetDecimal(dRow["TotalPrice"].ToString());
                // dNotInv is the quantity not yet invoiced, negative when more was invoiced than
                // ordered. dRate is the invoiced amount as a percent of the detail price, capped
                // at 100: 250 of 1000 gives 25, and a price of 0 or less counts as 100.
                dNotInv = dMatQty - dInvQty;
                if (dSubTotal > 0)
                    dRate = dInvTotal / dSubTotal * 100;
                else
                    dRate = 100;
                if (dRate > 100)
                    dRate = 100;
            }
            // Progress rate: fixed-fee rows use the invoiced amount over FixedSubTotal, others the
            // invoiced quantity over total quantity, so 4 of 10 gives 40.
            if (globals.GetInt(aTable["InvoiceTypeCode"]) == (int)globals.InvoiceTypes.tFixedFeeInv)
            {
                if ((dInvTotal > 0) && (globals.GetCurrency(aTable["FixedSubTotal"]) != 0))
                    dProgRate = dInvTotal / (globals.GetCurrency(aTable["FixedSubTotal"])) * 100;
                else
                    dProgRate = 0;
            }
            else
            {
                if ((dMatQty == 0) || dRow == null)
                    dProgRate = 0;
                else
                    dProgRate = dInvQty / dMatQty * 100;
            }

            // No quantities and no progress, yet the row links to a progress or invoice record:
            // both rates are set to 100.
            if ((dMatQty == 0) && (dProgRate == 0) && isProgress)
            {
                dProgRate = 100;
                dRate = 100;
            }
            // Both rates go through FormatCurrency before they are compared.
            dProgRate = globals.FormatCurrency(dProgRate);
            dRate = globals.FormatCurrency(dRate);

            // Sets the state of the order.
            if (dProgRate > 0)
            {
                // With progress, the lower of the two rates is stored unless the amount rate is 0:
                // progress 40 and amount 25 store 25. Without progress the amount rate is stored,
                // or 0 when there is no detail price either.
                if ((dRate == 0) || (dProgRate < dRate))
                    aTable["InvoiceTotalRate"] = dProgRate;
                else
                    aTable["InvoiceTotalRate"] = dRate;
            }
            else if ((dSubTotal == 0) && (dProgRate == 0))
                aTable["InvoiceTotalRate"] = 0;
            else
                aTable["InvoiceTotalRate"] = dRate;
            aTable["InvoicedTotal"] = globals.FormatCurrency(dInvTotal);
            // When every quantity is invoiced the state comes from the stored rate rounded by
            // Convert.ToInt32, so 99.6 counts as 100 and means fully done. Otherwise it comes from
            // quantities: a negative remainder means over and any invoiced quantity means partial;
            // ordered 10 and invoiced 12 gives over.
            if (dNotInv == 0)
            {
                bNone = (Convert.ToInt32(globals.GetDecimal(aTable["InvoiceTotalRate"].ToString())) == 100);
                bOver = (Convert.ToInt32(globals.GetDecimal(aTable["InvoiceTotalRate"].ToString())) > 100);
                bSome = ((Convert.ToInt32(globals.GetDecimal(aTable["InvoiceTotalRate"].ToString())) > 0) && (Convert.ToInt32(globals.GetDecimal(aTable["InvoiceTotalRate"].ToString())) < 100));
            }
            else
            {
                bNone = false;
                bOver = dNotInv < 0;
                bSome = dInvQty > 0;
            }
            // The states are checked in the order full, over, partial, not, so a row that is both
            // over and partial counts as over.
            if (isProposal)
            {
                jCol = "ConvertedStatusCode";
                kCol = "ConvertedStatus";
                if (bNone)
                    aState = globals.tInvState.tConvFully;
                else if (bOver)
                    aState = globals.tInvState.tConvOver;
                else if (bSome)
                    aState = globals.tInvState.tConvPartial;
                else
                    aState = globals.tInvState.tConvNot;
            }
            else
            {
                jCol = "InvoiceStatusCode";
                kCol = "InvoiceStatus";
                if (bNone)
                    aState = globals.tInvState.tInvFully;
                else if (bOver)
                    aState = globals.tInvState.tInvOver;
                else if (bSome)
                    aState = globals.tInvState.tInvPartial;
                else
                    aState = globals.tInvState.tInvNot;
            }
            // Invoiced or Converted is false only in the not-invoiced or not-converted state.
            if (!isProposal)
            {
                if (aState == globals.tInvState.tInvNot)
                    aTable["Invoiced"] = false;
                else
                    aTable["Invoiced"] = true;
            }
            else
            {
                if (aState == globals.tInvState.tConvNot)
                    aTable["Converted"] = false;
                else
                    aTable["Converted"] = true;
            }
            // The numeric state and its text from InvoiceStateToStr go to the code and text
            // columns chosen above.
            iCol = globals.InvoiceStateToStr(Convert.ToInt32(aState));
            aTable[jCol] = Convert.ToInt32(aState);
            aTable[kCol] = iCol;
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Computes excise tax on the part of the order amount lying between the ExciseLow and
    /// ExciseHigh defaults, at the row's EXCISETAXRATE percent, and writes it to EXCISETAX.
    /// </summary>
    private static void CalcExciseTax(DataRow dRow, decimal Discount, decimal Credit)
    {
        decimal aTax, aAmount, dOrderAmount;
        DataRow dDefs;
        string procName = "dbglobals.CalcExciseTax " + globals.QuotedStr(dRow["UID"].ToString()) + ", " + Discount.ToString() + ", " + Credit.ToString();
        try
        {
            dDefs = dbRoutines.GetDataRow("Select ExciseLow, ExciseHigh from Defaults");
            aTax = 0;
            // The order amount is SubTotal less discount and credit.
            dOrderAmount = globals.GetDecimal(dRow["SubTotal"].ToString()) - (Discount + Credit);
            // Example with low 1000, high 5000 and rate 2: an amount of 3000 taxes 2000 for 40, an
            // amount of 6000 taxes the whole 4000 band for 80, and an amount below 1000, or a row
            // without ADDEXCISETAX, gets 0.
            if (globals.GetBoolean(dRow["ADDEXCISETAX"].ToString()))
            {
                if (dOrderAmount >= globals.GetDecimal(dDefs["EXCISELOW"].ToString()))
                {
                    if (dOrderAmount >= globals.GetDecimal(dDefs["EXCISEHIGH"].ToString()))
                        aAmount = globals.GetDecimal(dDefs["EXCISEHIGH"].ToString()) - globals.GetDecimal(dDefs["EXCISELOW"].ToString());
                    else
                        aAmount = dOrderAmount - globals.GetDecimal(dDefs["EXCISELOW"].ToString());
                    aTax = (globals.GetDecimal(dRow["EXCISETAXRATE"].ToString()) / 100) * aAmount;
                }
            }
            dRow["EXCISETAX"] = aTax;
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Returns the total of the taxes for an order or invoice
    /// </summary>
    public static decimal GetTaxTotal(string tName, string OrderUID)
    {
        // Sums TaxTotal over the order's rows in tax table tName, the kind of table WriteTaxTable
        // fills; 0 when the query gives no row.
        DataRow dRow;

        string procName = "dbglobals.getTaxTotal " + globals.QuotedStr(tName) + ", " + globals.QuotedStr(OrderUID);
        try
        {
            dRow = dbRoutines.getDataRow("Select coalesce(sum(TaxTotal), 0) as TaxTotal from " + tName + " Where OrderUID = @p1", OrderUID);
            if (dRow != null)
                return globals.GetDecimal(dRow["TaxTotal"].ToString());
            else
                return 0;
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }

    }

    /// <summary>
    /// Adds a new groupsetting for a new setting
    /// </summary>
    [SqlProcedure]
    public static void addGroupSettings(string aTag, string aValue, string aLabel)
    {
        // For every user group, inserts an SMESettings row with the tag, value and label unless
        // that group already has the tag; existing rows keep their values, so repeated calls add
        // nothing.
        DataTable sRows;
        DataRow uGRow, sRow;
        List<object> parms = new List<object>();

        string procName = "dbglobals.addGroupSettings " + globals.QuotedStr(aTag) + ", " + globals.QuotedStr(aValue) + ", " + globals.QuotedStr(aLabel);
        try
        {
            sRows = dbRoutines.GetDataTable("Select UID from userGroups");
            foreach (DataRow dRow in sRows.Rows)
            {
                // parms is rebuilt for each group: @p1 is the group UID and @p2 the tag.
                parms.Clear();
                parms.Add(dRow["UID"]);
                parms.Add(aTag);
                uGRow = dbRoutines.getDataRow("select * from SMESettings where groupuid = @p1 and tag = @p2", parms);
                if (uGRow == null)
                {
                    sRow = dbRoutines.NewRec("SMESettings", "UG");
                    sRow["GroupUID"] = dRow["UID"];
                    sRow["tag"] = aTag;
                    sRow["Value"] = aValue;
                    sRow["Label"] = aLabel;
                    dbRoutines.InsertRecord(sRow, "SMESettings");
                }
            }
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Adds settings for a new group
    /// </summary>
    [SqlProcedure]
    public static void cloneGroupSettings(string groupUID)
    {
        // Copies every SMESettings row of the group whose UID is 'admin' to groupUID, skipping
        // tags the new group already has. Each copied row gets a fresh UID from GetNewUID and the
        // new GroupUID before it is inserted.
        DataTable sRows;
        DataRow sRow, dRow;
        List<object> parms = new List<object>();

        string procName = "dbglobals.CloneGroupSettings " + globals.QuotedStr(groupUID);
        try
        {
            sRows = dbRoutines.GetDataTable("Select * from SMESettings where groupUID = 'admin'");
            if (sRows != null)
            {
                foreach (DataRow dRow1 in sRows.Rows)
                {
                    parms.Clear();
                    parms.Add(groupUID);
                    parms.Add(dRow1["Tag"]);
                    dRow = dbRoutines.getDataRow("select * from SMESettings where groupuid = @p1 and tag = @p2", parms);
                    if (dRow == null)
                    {
                        // The loaded admin row itself is changed in memory and inserted as the new
                        // record; the admin rows stored in the database are not updated.
                        dRow1["UID"] = globals.GetNewUID("UG");
                        dRow1["GroupUID"] = groupUID;
                        dbRoutines.InsertRecord(dRow1, "SMESettings");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    public static string GetDefaultLocation(string ZoneUID, string ItemUID)
    {
        // Picks a location UID in this order: the active default location of the given zone, or of
        // no zone when ZoneUID is empty; then the item's own DefaultLocationUID; then the active
        // location flagged IsDefault; then the row with UID 'default'; "" if none exists.
        DataRow dRow = null;
        string tSQL;
        string procName = "dbglobals.getDefaultLocation " + globals.QuotedStr(ZoneUID) + ", " + globals.QuotedStr(ItemUID);
        try
        {
            if (globals.IsEmpty(ZoneUID) == false)
            {
                // DefaultForZone is cast to bit with null counting as false, and
                // coalesce(len(ZoneUID), 0) > 0 excludes rows whose zone is null or empty.
                tSQL = "Select UID from Location where IsActive = 'true' and coalesce(len(ZoneUID), 0) > 0 and ZoneUID = @p1 and coalesce(cast(DefaultForZone as bit), 'false') = 'true'";
                dRow = dbRoutines.getDataRow(tSQL, ZoneUID);
            }
            else
            {
                tSQL = "Select UID from Location where IsActive = 'true' and coalesce(len(ZoneUID), 0) = 0  and coalesce(cast(DefaultForZone as bit), 'false') = 'true'";
                dRow = dbRoutines.GetDataRow(tSQL);
            }
            if ((dRow == null) && (ItemUID != ""))
            {
                dRow = dbRoutines.getDataRow("Select defaultlocationUID from Inventory where UID = @p1", ItemUID);
                if (dRow != null)
                {
                    // An item whose default location is empty falls through to the global defaults
                    // below.
                    if (globals.IsEmpty(dRow["DefaultLocationUID"].ToString()) == false)
                        return dRow["DefaultLocationUID"].ToString();
                    else
                        dRow = null;
                }
            }
            if (dRow == null)
                dRow = dbRoutines.GetDataRow("Select UID from Location where isActive = 'true' and IsDefault = 'true'");
            if (dRow == null)
                dRow = dbRoutines.getDataByUID("Location", "default");
            if (dRow != null)
                return globals.GetString(dRow["UID"].ToString());
            else
                return "";
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Returns the next number that matches the aType
    /// </summary>
    [SqlProcedure]
    public static void GetSMENum(int aType, out long result)
    {
        // Passes the request to nextNum.getNextNum; if that throws, the out value is never set,
        // which C# allows because the method then leaves by exception.
        string procName = "dbglobals.getSMENum " + aType.ToString();
        try
        {
            result = nextNum.getNextNum(aType);
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// For a Tech Get details about them
    /// </summary>

    [SqlProcedure]
    public static void getUserSetting(string techUID, string pField, out bool result)
    {
        // Procedure form of getGroupSettings; result is set to false before the rethrow.
        string procName = "dbglobals.getUserSettings " + globals.QuotedStr(techUID) + ", " + globals.QuotedStr(pField);
        try
        {
            result = getGroupSettings(techUID, pField);
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            result = false;
            throw ex;
        }
    }

    /// <summary>
    /// Reads the boolean column pField of the user's group: the SMPUser row supplies userGroupUID
    /// and the userGroups row supplies the value. False when the user has no group or the group row
    /// is missing.
    /// </summary>
    public static bool getGroupSettings(string TechUID, string pField)
    {
        DataRow dUser = null;
        DataRow dGroup = null;
        bool result = false;
        string procName = "dbglobals.getGroupSettings " + globals.QuotedStr(TechUID) + ", " + globals.QuotedStr(pField);
        try
        {
            dUser = dbRoutines.getDataRow("Select userGroupUID from SMPUser where UID = @p1", TechUID);
            if ((dUser != null) && (globals.IsEmpty(dUser["userGroupUID"].ToString()) == false))
            {
                // The column name is bracketed for the SQL but read back by the raw pField, which
                // matches the result column when pField is passed without brackets.
                dGroup = dbRoutines.getDataRow("Select " + QuoteIdentifier(pField) + " from userGroups where UID = @p1", dUser["UserGroupUID"]);
                if (dGroup != null)
                    result = globals.GetBoolean(dGroup[pField].ToString());
            }
            return result;
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Adds a gUpdates marker with dUpdate true and the current time, then deletes markers whose
    /// time is an hour old or older; the new row survives because its time is newer. This method
    /// has no logging wrapper, so failures go straight to the caller.
    /// </summary>
    public static void SetTechSave()
    {
        DataRow upRow = dbRoutines.NewRec("gUpdates", "DP");
        upRow["dUpdate"] = true;
        upRow["DispatchUpdate"] = DateTime.Now;
        dbRoutines.InsertRecord(upRow, "gUpdates");
        dbRoutines.execQuery("delete from gUpdates where dUpdate = 'true' and DispatchUpdate <= @p1", DateTime.Now.AddHours(-1));
    }

    /// <summary>
    /// Sets the SLA status for Tasks, parts and services when the service is Initialized
    /// </summary>
    [SqlProcedure]
    public static void InitializeSLA(string SLACatUID, string OrderUID)
    {
        // Sets SLACatUID on every task, material and service line of an order. The where clause
        // skips rows already on that category; the 'is null' test is needed because a comparison
        // with a null SLACatUID is unknown and would leave such rows unchanged.
        List<object> parms = new List<object>();

        string procName = "dbglobals.InitializeSLA " + globals.QuotedStr(SLACatUID) + ", " + globals.QuotedStr(OrderUID);
        try
        {
            parms.Add(SLACatUID);
            parms.Add(OrderUID);
            dbRoutines.execQuery("Update orderTask Set SLACatUID = @p1 where OrderUID = @p2 and (SLACatUID is null or SLACatUID <> @p1)", parms);
            dbRoutines.execQuery("Update ordermat Set SLACatUID = @p1 where OrderUID = @p2 and (SLACatUID is null or SLACatUID <> @p1)", parms);
            dbRoutines.execQuery("Update orderServices Set SLACatUID = @p1 where OrderUID = @p2 and (SLACatUID is null or SLACatUID <> @p1)", parms);
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }
    /// <summary>
    /// Same update as InitializeSLA for the proposal task, material and service tables.
    /// </summary>
    public static void InitializePropSLA(string SLACatUID, string OrderUID)
    {
        List<object> parms = new List<object>();

        string procName = "dbglobals.InitializePropSLA " + globals.QuotedStr(SLACatUID) + ", " + globals.QuotedStr(OrderUID);
        try
        {
            parms.Add(SLACatUID);
            parms.Add(OrderUID);
            dbRoutines.execQuery("Update propTask Set SLACatUID = @p1 where OrderUID = @p2 and (SLACatUID is null or SLACatUID <> @p1)", parms);
            dbRoutines.execQuery("Update propmat Set SLACatUID = @p1 where OrderUID = @p2 and (SLACatUID is null or SLACatUID <> @p1)", parms);
            dbRoutines.execQuery("Update propServices Set SLACatUID = @p1 where OrderUID = @p2 and (SLACatUID is null or SLACatUID <> @p1)", parms);
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Adds the Login to the user Log if not match with last one
    /// </summary>
    [SqlProcedure]
    public static void LoginUser(string userUID)
    {
        // Logs a user in: if the user is already flagged as logged in and Defaults.RequireLogout
        // is set, a logout entry is written first, then a login entry, and logState is set true.
        // An unknown user writes nothing to UserLog.
        DataRow dUser = null;
        DataRow logRow = null;
        DataRow defs;

        string procName = "dbglobals.LoginUser " + globals.QuotedStr(userUID);
        try
        {
            dUser = dbRoutines.getDataByUID("SMPUser", userUID);
            defs = dbRoutines.GetDataRow("Select RequireLogout from defaults");
            if (dUser != null)
            {
                // LogoutUser looks the user up again and writes its own entry before the login
                // entry, so UserLog shows both actions in order.
                if ((globals.GetBoolean(dUser["LogState"].ToString())) && (globals.GetBoolean(defs["RequireLogout"].ToString())))
                    LogoutUser(userUID);
                logRow = dbRoutines.NewRec("UserLog", "LI");
                logRow["UserUID"] = userUID;
                logRow["UserName"] = dUser["Name"].ToString();
                logRow["Action"] = "Log In";
                logRow["ActionDateTime"] = DateTime.Now;
                dbRoutines.InsertRecord(logRow, "UserLog");
                dbRoutines.execQuery("Update smpUser set logState = 'true' where UID = @p1", userUID);
            }
            // On every call, whether or not the user was found, custhours rows are marked expired
            // when they are not set never to expire, have an expiry date and that date is before
            // today.
            dbRoutines.execQuery("update custhours set isExpired = 'true' where isexpired = 'false' and (neverexpire = 'false' and expiredate is not null and expiredate < @p1)",
                DateTime.Now.Date);
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Logout a USEr
    /// </summary>
    [SqlProcedure]
    public static void LogoutUser(string userUID)
    {
        // Writes a 'Log Out' entry to UserLog and clears logState; nothing happens for an unknown
        // UID.
        DataRow dUser = null;
        DataRow logRow = null;

        string procName = "dbglobals.LogoutUser " + globals.QuotedStr(userUID);
        try
        {
            dUser = dbRoutines.getDataByUID("SMPUser", userUID);
            if (dUser != null)
            {
                logRow = dbRoutines.NewRec("UserLog", "LI");
                logRow["UserUID"] = userUID;
                logRow["UserName"] = dUser["Name"].ToString();
                logRow["Action"] = "Log Out";
                logRow["ActionDateTime"] = DateTime.Now;
                dbRoutines.InsertRecord(logRow, "UserLog");
                dbRoutines.execQuery("Update smpUser set logState = 'false' where UID = @p1", userUID);
            }
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Appends one RecNotes row with the given fields and the current time; the caller supplies all
    /// values, including the note type UID.
    /// </summary>
    public static void WriteLogEntry(string CustUID, string RecordUID, int ModuleID, string Source,
        string Subject, string NoteTypeUID, string NoteType, string Note)
    {
        DataRow dNewRow = null;
        string procName = "dbglobals.WriteLogEntry " + globals.QuotedStr(CustUID) + ", " + globals.QuotedStr(RecordUID) + ", "
            + ModuleID.ToString() + ", " + globals.QuotedStr(Source) + ", " + globals.QuotedStr(Subject) + ", " + globals.QuotedStr(NoteTypeUID)
            + ", " + globals.QuotedStr(NoteType) + ", " + globals.QuotedStr(Note);
        try
        {
            dNewRow = dbRoutines.NewRec("RecNotes", "EM");
            dNewRow["CustUID"] = CustUID;
            dNewRow["RecordUID"] = RecordUID;
            dNewRow["ModuleID"] = ModuleID;
            dNewRow["NoteDateTime"] = DateTime.Now;
            dNewRow["Source"] = Source;
            dNewRow["Subject"] = Subject;
            dNewRow["NoteTypeUID"] = NoteTypeUID;
            dNewRow["NoteType"] = NoteType;
            dNewRow["Note"] = Note;
            dbRoutines.InsertRecord(dNewRow, "RecNotes");
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    [SqlProcedure]
    public static void WriteLog(string empID, string orderUID, string subject,
         string noteType, string note, string source)
    {
        // Adds a note to the record orderUID. getModID finds which table holds the UID, getOrder
        // then loads it from that table and reports its module in mType, which is stored as
        // ModuleID. When no record is loaded the note is dropped without error.
        DataRow dNew = null;
        DataRow dUser = null;
        DataRow aOrder = null;
        globals.tSubModule mType = globals.tSubModule.tsDummy;
        string procName = "dbglobals.WriteLog " + globals.QuotedStr(empID) + ", " +
            globals.QuotedStr(orderUID) + ", " + globals.QuotedStr(subject) + ", " +
            globals.QuotedStr(noteType) + ", " + globals.QuotedStr(note) + ", " + globals.QuotedStr(source);
        try
        {
            // getOrder only searches the table for the type it receives, so the type from getModID
            // narrows the lookup to one table.
            mType = (globals.tSubModule)getModID(orderUID);
            aOrder = getOrder(orderUID, mType, out mType);
            if (aOrder == null)
                return;
            // findWSUser with no password finds the author by user name, employee id or UID and
            // then among vendor and contact records; the author fields stay empty when none
            // matches.
            dUser = findWSUser(empID, "");
            dNew = dbRoutines.NewRec("RecNotes", "EM");
            if (aOrder != null)
                dNew["CustUID"] = aOrder["CustUID"];
            dNew["RecordUID"] = orderUID;
            dNew["ModuleID"] = mType;
            dNew["NoteDateTime"] = DateTime.Now;
            dNew["Source"] = source;
            dNew["Subject"] = subject;
            // NoteTypeUID comes from the NoteType table by name; an unknown name stores "".
            dNew["NoteTypeUID"] = GetUIDByName("NoteType", noteType);
            dNew["NoteType"] = noteType;
            dNew["Note"] = note;
            if (dUser != null)
            {
                dNew["EditUID"] = dUser["UID"];
                dNew["WhoEdit"] = dUser["Name"];
            }
            dbRoutines.InsertRecord(dNew, "RecNotes");
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }

    }

    /// <summary>
    /// Finds the order of a certain type
    /// </summary>
    /// <param name="modID"></param>
    /// <param name="orderUID"></param>
    /// <returns></returns>
    public static DataRow findOrder(int modID, string orderUID)
    {
        // Loads an order by module: service, install or invoice; any other modID returns null.
        DataRow result = null;
        string procName = "dbglobals.FindOrder " + modID.ToString() + ", " + globals.QuotedStr(orderUID);
        try
        {
            if (modID == (int)globals.tSubModule.tsService)
                result = dbRoutines.getDataByUID("Service", orderUID);
            else if (modID == (int)globals.tSubModule.tsInstall)
                result = dbRoutines.getDataByUID("Install", orderUID);
            else if (modID == (int)globals.tSubModule.tsInvoices)
                result = dbRoutines.getDataByUID("Invoice", orderUID);
            return result;
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Finds a user for the web service
    /// </summary>
    public static DataRow findWSUser(string empID, string wPass)
    {
        // Looks up a web user. Without a password the UID is tried as smpUser user name, employee
        // id and UID (active users only), then as an active vendor UID, a vendor contact UID
        // (returning its vendor's UID) and a customer contact UID. With a password only smpUser,
        // vendor contact and customer contact rows qualify, and the password must match.
        DataRow result = null;
        List<object> parms = new List<object>();
        string procName = "dbglobals.FindUser " + globals.QuotedStr(empID);
        try
        {
            // Each query runs only when the one before it found nothing, so the first match in
            // this order wins.
            if (wPass == "")
            {
                result = dbRoutines.getDataRow("Select Name, UID from smpUser where UserName = @p1 and (isActive = 'true')", empID);
                if (result == null)
                    result = dbRoutines.getDataRow("Select Name, UID from smpUser where empID = @p1 and (isActive = 'true')", empID);
                if (result == null)
                    result = dbRoutines.getDataRow("Select Name, UID from smpUser where UID = @p1 and (isActive = 'true')", empID);
                if (result == null)
                    result = dbRoutines.getDataRow("Select UID,Name from Vendor where uid = @p1 and isActive = 'true'", empID);
                if (result == null)
                    result = dbRoutines.getDataRow("Select vendorUID as UID,Name from vContact where uid = @p1", empID);
                if (result == null)
                    result = dbRoutines.getDataRow("Select UID as UID,Name from CustCont where uid = @p1", empID);
            }
            else
            {
                // @p2 is the plain password and @p3 its EncryptString form; smpUser rows match
                // webPass to the plain text or password to the encrypted form, while contact rows
                // match webPass to either form.
                parms.Add(empID);
                parms.Add(wPass);
                parms.Add(globals.EncryptString(wPass));
                result = dbRoutines.getDataRow("Select Name, UID from smpUser where UserName = @p1 and (webPass = @p2 or password = @p3) and (isActive = 'true')", parms);
                if (result == null)
                    result = dbRoutines.getDataRow("Select Name, UID from smpUser where empID = @p1 and (webPass = @p2 or password = @p3) and (isActive = 'true')", parms);
                if (result == null)
                    result = dbRoutines.getDataRow("Select Name, UID from smpUser where UID = @p1 and (webPass = @p2 or password = @p3) and (isActive = 'true')", parms);
                if (result == null)
                    result = dbRoutines.getDataRow("Select UID,Name from vContact where uid = @p1 and (webPass = @p2 or webPass = @p3)", parms);
                if (result == null)
                    result = dbRoutines.getDataRow("Select UID,Name from custCont where uid = @p1 and (webPass = @p2 or webPass = @p3)", parms);
            }
            return result;
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Validates a username and password using the WebPAss value of the user
    /// </summary>
    /// <returns>A bool value if the user is validated, false if not.</returns>
    public static void validateUser(string empID, string wPass, out bool result, out string UID)
    {
        // UID comes back as the text "failed" when no user matches, otherwise as the found UID,
        // with result set to match.
        string procName = "dbglobals.validateUser " + globals.QuotedStr(empID);
        try
        {
            DataRow dUser = findWSUser(empID, wPass);
            if ((dUser == null) || (dUser.Table.Rows.Count == 0))
            {
                result = false;
                UID = "failed";
            }
            else
            {
                result = true;
                UID = globals.GetString(dUser["UID"]);
            }
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// True when the UID is an active technician in smpUser, or a vendor contact whose vendor is
    /// active and marked isSub.
    /// </summary>
    public static bool validateTech(string UID)
    {
        DataRow dRow;
        List<object> parms = new List<object>();
        string procName = "dbglobals.validateTech " + globals.QuotedStr(UID);
        try
        {
            dRow = dbRoutines.getDataRow("Select top 1 UID from smpUser where UID = @p1 and isActive = 'true' and isTech = 'true'", UID);
            if ((dRow == null) || (dRow.Table.Rows.Count == 0))
                dRow = dbRoutines.getDataRow("Select top 1 a.UID from vcontact a, vendor b where a.UID = @p1 and a.vendoruid = b.uid and b.isActive = 'true' and b.isSub = 'true'", UID);
            if ((dRow == null) || (dRow.Table.Rows.Count == 0))
                return false;
            return true;
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Validates certs for a particular tech if they have the certs for a part or service
    /// </summary>
    [SqlProcedure]
    public static void ValidateCerts(string OrderUID, string tTable, string sCode, string cCode, out string result)
    {
        // Builds a report of missing certifications for every technician on an order's lines in
        // tTable, as one text of failure lines in result.
        DataSet codes = null;
        DataSet techDS = null;
        DataRow tCert = null;
        List<string> tSQL = new List<string>();
        List<object> parms = new List<object>();
        result = "";
        string tChar = "";
        string procName = "dbglobals.validateCerts " + globals.QuotedStr(OrderUID) + ", " + globals.QuotedStr(tTable) +
            ", " + globals.QuotedStr(sCode);
        try
        {
            // With cCode, the certificates are the active ones linked to it through CertLink;
            // otherwise they are the required certificates that no CertDetail row restricts, plus,
            // when sCode is given, those tied to that service code.
            if (cCode != "")
            {
                parms.Add(cCode);
                tSQL.Add("Select UID, Name from Certificates where IsActive = 'true' and UID in (Select CertUID from CertLink where CertCodeUID = @p1)");
            }
            else
            {
                parms.Add(sCode);
                tSQL.Add("Select UID, Name from certificates where isRequired = 'true' and ");
                tSQL.Add("(");
                tSQL.Add("(UID not in (select certuid from certDetail))");
                if (sCode != "")
                    tSQL.Add(" or (UID in (select CertUID from CertDetail where servicecodeuid = @p1))");
                tSQL.Add(")");
            }
            codes = dbRoutines.getDataSet(globals.ListToString(tSQL), parms);
            if (codes != null)
            {
                // Technicians are taken distinct by TechUID, Tech and DateIn, so one technician on
                // two dates is checked once per date, each time against that date.
                techDS = dbRoutines.getDataSet("Select distinct TechUID, Tech, DateIn from " + QuoteIdentifier(tTable) + " where OrderUID = @p1", OrderUID);
                if (techDS != null)
                {
                    foreach (DataRow tRow in techDS.Tables["Table"].Rows)
                    {
                        foreach (DataRow tCode in codes.Tables["Table"].Rows)
                        {
                            parms.Clear();
                            parms.Add(tRow["TechUID"]);
                            parms.Add(tCode["UID"]);
                            parms.Add(tRow["DateIn"]);
                            // A certificate counts when a techCert row shows it passed and it has
                            // no expiry or expires after the line's date.
                            tCert = dbRoutines.getDataRow("Select * from techCert where UserUID = @p1 and CertUID = @p2 and (Passed = 'true') and (expireDate is null or ExpireDate > @p3)", parms);
                            if (tCert == null)
                            {
                                // Each failure reads as the technician name, "compliance failed
                                // for" and the certificate name; failures are joined by newlines,
                                // and an empty result means every technician passed.
                                result += tChar + tRow["Tech"].ToString() + " compliance failed for " + tCode["Name"].ToString();
                                tChar = "\n";
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Runs the given SQL text as is through dbRoutines.ExecQuery, logging and rethrowing on
    /// failure.
    /// </summary>
    [SqlProcedure]
    public static void ExecSQL(string aQuery)
    {
        string procName = "dbglobals.ExecSQL " + globals.QuotedStr(aQuery);
        try
        {
            dbRoutines.ExecQuery(aQuery);
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Runs aQuery through dbRoutines.ExecLibQuery with no logging wrapper, so errors reach the
    /// caller directly.
    /// </summary>
    [SqlProcedure]
    public static void ExecLibSQL(string aQuery)
    {
        dbRoutines.ExecLibQuery(aQuery);
    }

    /// <summary>
    /// Records qbID in qbDeletes once: a second call with the same qbID finds the existing row and
    /// adds nothing, even for another ModuleID.
    /// </summary>
    [SqlProcedure]
    public static void addQBDelete(int ModuleID, string qbID)
    {
        string procName = "dbglobals.addQBDelete " + ModuleID.ToString() + ", " + globals.QuotedStr(qbID);
        try
        {
            DataRow dRow = dbRoutines.getDataRow("select UID from qbdeletes where qbid = @p1", qbID);
            if (dRow == null)
            {
                DataRow nRow = dbRoutines.NewRec("qbDeletes", "QD");
                nRow["ModID"] = ModuleID;
                nRow["QBID"] = qbID;
                nRow["DateAdded"] = DateTime.Now;
                dbRoutines.InsertRecord(nRow, "qbDeletes");
            }
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Validates that a tech has the certification to do work on a service code.
    /// </summary>
    [SqlProcedure]
    public static void ValidateTechCerts(string techUID, string sCode, string cCode, DateTime tDate, out string result)
    {
        // Single-technician version of ValidateCerts: the same certificate list is checked for
        // techUID as of tDate. The name in the report comes from SMPUser or, failing that, Vendor;
        // an unknown techUID gives an empty result.
        DataRow tUser = null;
        DataSet codes = null;
        DataRow tCert = null;
        string tChar;
        List<string> tSQL = new List<string>();
        List<object> parms = new List<object>();
        result = "";
        tChar = "";
        string procName = "dbglobals.validateTechCerts " + globals.QuotedStr(techUID) + ", " + globals.QuotedStr(sCode) + ", "
              + globals.QuotedStr(cCode) + ", " + globals.QuotedStr(tDate.ToString());
        try
        {
            if (cCode != "")
            {
                parms.Add(cCode);
                tSQL.Add("Select UID, Name from Certificates where IsActive = 'true' and UID in (Select CertUID from CertLink where CertCodeUID = @p1)");
            }
            else
            {
                parms.Add(sCode);
                tSQL.Add("Select UID, Name from certificates where isRequired = 'true' and ");
                tSQL.Add("(");
                tSQL.Add("(UID not in (select certuid from certDetail))");
                if (sCode != "")
                    tSQL.Add(" or (UID in (select CertUID from CertDetail where servicecodeuid = @p1))");
                tSQL.Add(")");
            }
            codes = dbRoutines.getDataSet(globals.ListToString(tSQL), parms);
            if (codes != null)
            {
                tUser = dbRoutines.getDataByUID("SMPUser", techUID);
                if (tUser == null)
                    tUser = dbRoutines.getDataByUID("Vendor", techUID);
                if (tUser != null)
                {
                    foreach (DataRow tCode in codes.Tables["Table"].Rows)
                    {
                        parms.Clear();
                        parms.Add(techUID);
                        parms.Add(tCode["UID"]);
                        // The date is passed as ToShortDateString text, so SQL Server converts it
                        // back and any time of day is dropped.
                        parms.Add(tDate.ToShortDateString());
                        tCert = dbRoutines.getDataRow("Select * from techCert where UserUID = @p1 and CertUID = @p2  and (Passed = 'true') and (expireDate is null or ExpireDate > @p3)", parms);
                        if (tCert == null)
                        {
                            result += tChar + tUser["Name"].ToString() + " compliance failed for " + tCode["Name"].ToString();
                            tChar = "\n";
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Returns the retail price depending of the PriceBook
    /// </summary>
    [SqlProcedure]
    public static void CalcRetailPrice(string PBUID, string ItemUID, string PLevel,
        out decimal price, out bool nonTax, decimal vCost, bool ForceCost, out bool result,
        out decimal tCommissionRate, out decimal tCommissionFee, out bool tCostBased,
        out decimal sCommissionRate, out decimal sCommissionFee, out bool sCostBased,
        out decimal dItemRate, out decimal dItemAmt, out decimal pItemRate, out decimal pItemAmt)
    {
        // Works out an item's price under a price book. A pbDetail row for the item in that book
        // wins outright, supplying price, taxability, commissions and discounts; otherwise the
        // book's defaults supply commissions and discounts and CalcPBPrice computes the price.
        // result is false only when PBUID or ItemUID is empty or the price book is missing.
        int pbType;
        bool pbLower;
        int pbBaseCost;
        decimal pbPct;
        int pbRoundTo;
        decimal aCost, mCost, mRetail;
        DataRow dPriceBook = null;
        DataRow tRow = null;
        DataRow dRow = null;
        string vUID = "";
        tCommissionRate = 0;
        tCommissionFee = 0;
        tCostBased = false;
        sCommissionRate = 0;
        sCommissionFee = 0;
        sCostBased = false;
        dItemRate = 0;
        dItemAmt = 0;
        pItemRate = 0;
        pItemAmt = 0;
        price = 0;
        List<object> parms = new List<object>();
        nonTax = false;
        result = false;
        string procName = "dbglobals.CalcRetailPrice " + globals.QuotedStr(PBUID) + ", "
            + globals.QuotedStr(ItemUID) + ", " + globals.QuotedStr(PLevel) + ", " + globals.QuotedStr(ForceCost.ToString());
        try
        {
            if ((globals.IsEmpty(PBUID) == false) && (globals.IsEmpty(ItemUID) == false))
            {
                dPriceBook = dbRoutines.getDataByUID("PriceBook", PBUID);
                if (dPriceBook != null)
                {
                    pbType = globals.GetInt(dPriceBook["pbType"].ToString());
                    pbLower = globals.GetBoolean(dPriceBook["Lower"].ToString());
                    pbBaseCost = globals.GetInt(dPriceBook["BaseCost"].ToString());
                    pbPct = globals.GetDecimal(dPriceBook["pbPct"].ToString());
                    pbRoundTo = globals.GetInt(dPriceBook["RoundTo"].ToString());
                    // mCost starts as the caller's vCost; only a pbType of 0 replaces it with the
                    // stored item cost, and for inventory items not when ForceCost is set.
                    mCost = vCost;
                    mRetail = 0;
                    // Price level "0" is read as level 1, so retail comes from column Retail1,
                    // while level 3 reads Retail3.
                    if (PLevel == "0")
                        PLevel = "1";
                    // A vendor item that this price book lists for the item is preferred, and its
                    // pbDetail row is then looked up by the vendor item's UID.
                    getVendorItem(ItemUID, PBUID, out vUID);
                    if (vUID != "")
                    {
                        dRow = dbRoutines.getDataByUID("VendItem", vUID);
                        if (dRow != null)
                        {
                            if (pbType == 0)
                                mCost = globals.GetDecimal(dRow["Cost"].ToString());
                            mRetail = globals.GetDecimal(dRow["Retail"].ToString());
                        }
                        parms.Add(vUID);
                        parms.Add(PBUID);
                        tRow = dbRoutines.getDataRow("Select * from pbDetail where ItemUID = @p1 and PriceBookUID = @p2", parms);
                    }
                    else
                    {
                        // Without a vendor item the UID is tried as inventory, then service item,
                        // then package, whose cost and retail come from Package.getPackageTotals
                        // at the price level.
                        dRow = dbRoutines.getDataByUID("Inventory", ItemUID);
                        if (dRow != null)
                        {
                            if ((pbType == 0) && (!ForceCost))
                                mCost = globals.GetDecimal(dRow["Cost"].ToString());
                            mRetail = globals.GetDecimal(dRow["Retail" + PLevel].ToString());
                            nonTax = globals.GetBoolean(dRow["nonTaxable"].ToString());
                        }
                        else
                        {
                            dRow = dbRoutines.getDataByUID("ServiceItem", ItemUID);
                            if (dRow != null)
                            {
                                if (pbType == 0)
                                    mCost = globals.GetDecimal(dRow["Cost"].ToString());
                                mRetail = globals.GetDecimal(dRow["Retail" + PLevel].ToString());
                                nonTax = globals.GetBoolean(dRow["nonTaxable"].ToString());
                            }
                            else
                            {
                                dRow = dbRoutines.getDataByUID("Package", ItemUID);
                                if (dRow != null)
                                {
                                    Package.getPackageTotals(ItemUID, out mCost, out mRetail, PLevel);
                                    nonTax = globals.GetBoolean(dRow["nonTaxable"].ToString());
                                }
                            }
                        }
                        parms.Clear();
                        parms.Add(ItemUID);
                        parms.Add(PBUID);
                        tRow = dbRoutines.getDataRow("Select * from pbDetail where ItemUID = @p1 and PriceBookUID = @p2", parms);
                    }
                    // An explicit pbDetail row overrides everything, including the nonTax flag
                    // taken from the item.
                    if (tRow != null)
                    {
                        price = globals.GetDecimal(tRow["Price"].ToString());
                        nonTax = globals.GetBoolean(tRow["ItemNonTaxable"].ToString());
                        result = true;
                        tCommissionRate = globals.GetDecimal(tRow["TechCommissionRate"].ToString());
                        tCommissionFee = globals.GetDecimal(tRow["TechCommission"].ToString());
                        tCostBased = globals.GetBoolean(tRow["TechBaseOnCost"].ToString());
                        sCommissionRate = globals.GetDecimal(tRow["SalesCommissionRate"].ToString());
                        sCommissionFee = globals.GetDecimal(tRow["SalesCommission"].ToString());
                        sCostBased = globals.GetBoolean(tRow["SalesBaseOnCost"].ToString());
                        dItemRate = globals.GetDecimal(tRow["ItemDiscountRate"].ToString());
                        dItemAmt = globals.GetDecimal(tRow["ItemDiscount"].ToString());
                        pItemRate = globals.GetDecimal(tRow["PartnerDiscountRate"].ToString());
                        pItemAmt = globals.GetDecimal(tRow["PartnerDiscount"].ToString());
                        return;
                    }
                    // aCost stays 0 and goes to CalcPBPrice as dPrice, so a book based on that
                    // price (BaseCost 2) gives 0.
                    aCost = 0;
                    tCommissionRate = globals.GetDecimal(dPriceBook["TechCommissionRate"].ToString());
                    tCommissionFee = globals.GetDecimal(dPriceBook["TechCommission"].ToString());
                    tCostBased = globals.GetBoolean(dPriceBook["TechBaseOnCost"].ToString());
                    sCommissionRate = globals.GetDecimal(dPriceBook["SalesCommissionRate"].ToString());
                    sCommissionFee = globals.GetDecimal(dPriceBook["SalesCommission"].ToString());
                    sCostBased = globals.GetBoolean(dPriceBook["SalesBaseOnCost"].ToString());
                    dItemRate = globals.GetDecimal(dPriceBook["ItemDiscountRate"].ToString());
                    dItemAmt = globals.GetDecimal(dPriceBook["ItemDiscount"].ToString());
                    pItemRate = globals.GetDecimal(dPriceBook["PartnerDiscountRate"].ToString());
                    pItemAmt = globals.GetDecimal(dPriceBook["PartnerDiscount"].ToString());
                    // Example: BaseCost 0, pbPct 20, Lower false and retail 50 give 50 + 10 = 60.
                    price = CalcPBPrice(mCost, mRetail, aCost, pbType, pbBaseCost, pbRoundTo, pbLower, pbPct);
                    result = true;
                }
                else
                    result = false;
            }
            else
                result = false;
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Calculates the price based of the current retail and cost of an item.
    /// </summary>
    [SqlFunction]
    public static decimal CalcPBPrice(decimal aCost, decimal aRetail, decimal dPrice, int pbType,
        int pbBaseCost, int pbRoundTo, bool pbLower, decimal pbPct)
    {
        // Applies the price book percentage up or down to one base: BaseCost 0 uses retail, 1 cost
        // and 2 dPrice. Any other BaseCost returns dPrice unchanged.
        decimal result;
        string procName = "dbglobals.CalcPBPrice " + aCost.ToString() + ", " + aRetail.ToString() + ", "
            + dPrice.ToString() + ", " + pbType.ToString() + ", " + pbBaseCost.ToString() + ", " + pbRoundTo.ToString()
            + ", " + globals.QuotedStr(pbLower.ToString()) + ", " + pbPct.ToString();
        try
        {
            result = dPrice;
            pbPct = pbPct / 100;
            // pbPct arrives as a percentage: cost 40, BaseCost 1, pbPct 25 and Lower true give 40
            // - 10 = 30.
            if (pbBaseCost == 0)
            {
                if (pbLower == true)
                    result = aRetail - (aRetail * pbPct);
                else
                    result = aRetail + (aRetail * pbPct);
            }
            else if (pbBaseCost == 1)
            {
                if (pbLower == true)
                    result = aCost - (aCost * pbPct);
                else
                    result = aCost + (aCost * pbPct);
            }
            else if (pbBaseCost == 2)
            {
                if (pbLower == true)
                    result = dPrice - (dPrice * pbPct);
                else
                    result = dPrice + (dPrice * pbPct);
            }
            return result;
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Creates a snapshot of the material average cost and retail and cos
    /// </summary>
    [SqlProcedure]
    public static void doSnapShots(bool manual, bool forceAll)
    {
        // Takes a snapshot of each active inventory item, or of every item with forceAll. A manual
        // call always runs; an automatic one runs only when SnapDays is positive and the last
        // snapshot is missing or at least SnapDays days old, and it stamps today as lastSnapShot
        // before creating any snapshot.
        DataSet dRows = null;
        DataRow dRow = null;
        bool doSnap = false;
        TimeSpan ts;

        string procName = "dbglobals.doSnapShots " + globals.QuotedStr(manual.ToString()) + ", "
            + globals.QuotedStr(forceAll.ToString());
        try
        {
            if (manual == false)
            {
                dRow = dbRoutines.GetDataRow("Select UID, SnapShots, SnapDays, lastSnapShot from defaults");
                if (globals.GetInt(dRow["SnapDays"].ToString()) > 0)
                {
                    // Example: a last snapshot ten days ago with SnapDays 7 runs, while five days
                    // ago does not.
                    ts = DateTime.Now.Date.Subtract(globals.GetDate(dRow["LastSnapShot"].ToString()));
                    if (globals.IsEmpty(dRow["LastSnapShot"].ToString()) || ts.Days >= globals.GetInt(dRow["SnapDays"].ToString()))
                    {
                        doSnap = true;
                        dRow["lastSnapShot"] = DateTime.Now.Date;
                        dbRoutines.UpdateTable(dRow, "defaults", "lastSnapShot");
                    }
                }
            }
            else
                doSnap = true;
            if (doSnap == false)
                return;
            if (forceAll == false)
                dRows = dbRoutines.GetDataSet("Select UID from inventory where isActive = 'true'");
            else
                dRows = dbRoutines.GetDataSet("Select UID from inventory");
            // FixIt.CreateSnapShot is called once per inventory UID selected above.
            foreach (DataRow dRowW in dRows.Tables["Table"].Rows)
            {
                FixIt.CreateSnapShot(dRowW["UID"].ToString());
            }
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Creates a ranged snapshot for an item
    /// </summary>
    [SqlProcedure]
    public static void doRangedSnapShots(DateTime sDate, DateTime eDate)
    {
        // Calls FixIt.CreateRangedSnapShot with the date range for every inventory item, active or
        // not.
        DataSet dRows = null;
        string procName = "dbglobals.doRantedSnapShots " + globals.QuotedStr(sDate.ToString()) + ", " + globals.QuotedStr(eDate.ToString());
        try
        {
            dRows = dbRoutines.GetDataSet("Select UID from inventory");
            foreach (DataRow dRowW in dRows.Tables["Table"].Rows)
            {
                FixIt.CreateRangedSnapShot(dRowW["UID"].ToString(), sDate, eDate);
            }
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Formats the addresses of a custmer an order in accordance with the code settings
    /// </summary>
    public static void FormatAddresses(DataRow dRow, bool isCust)
    {
        // Builds the three address blocks and normalizes the phone columns for a customer (isCust,
        // block headed by NAME) or an order (block headed by Custname).
        string procName = "dbglobals.FormatAddresses " + globals.QuotedStr(dRow["UID"].ToString()) + ", " + globals.QuotedStr(isCust.ToString());
        try
        {
            if (isCust)
            {
                dRow["ADDRESSBLOCK"] = globals.FormatAddressBlock(globals.GetString(dRow["NAME"].ToString()), globals.GetString(dRow["ADDRESS1"].ToString()),
                    globals.GetString(dRow["ADDRESS2"].ToString()), globals.GetString(dRow["CITY"].ToString()), globals.GetString(dRow["ST"].ToString()),
                    globals.GetString(dRow["ZIP"].ToString()), "");
            }
            else
            {
                dRow["ADDRESSBLOCK"] = globals.FormatAddressBlock(globals.GetString(dRow["Custname"].ToString()),
                    globals.GetString(dRow["ADDRESS1"].ToString()), globals.GetString(dRow["ADDRESS2"].ToString()), globals.GetString(dRow["CITY"].ToString()),
                    globals.GetString(dRow["ST"].ToString()), globals.GetString(dRow["ZIP"].ToString()), "");
            }
            dRow["BILLADDRESSBLOCK"] = globals.FormatAddressBlock(globals.GetString(dRow["BILLNAME"].ToString()),
                globals.GetString(dRow["BILLADDRESS1"].ToString()), globals.GetString(dRow["BILLADDRESS2"].ToString()),
                globals.GetString(dRow["BILLCITY"].ToString()), globals.GetString(dRow["BILLST"].ToString()),
                globals.GetString(dRow["BILLZIP"].ToString()), "");
            dRow["MAILADDRESSBLOCK"] = globals.FormatAddressBlock(globals.GetString(dRow["MAILNAME"].ToString()), globals.GetString(dRow["MAILADDRESS1"].ToString()),
                globals.GetString(dRow["MAILADDRESS2"].ToString()), globals.GetString(dRow["MAILCITY"].ToString()), globals.GetString(dRow["MAILST"].ToString()),
                globals.GetString(dRow["MAILZIP"].ToString()), "");
            // Each F-prefixed phone column is formatted in place, and its plain column is then
            // derived from that formatted text, so the F columns are the input and the plain
            // columns are overwritten.
            dRow["FPHONE"] = globals.FormatPhone(globals.GetString(dRow["FPHONE"].ToString()));
            dRow["FFAX"] = globals.FormatPhone(globals.GetString(dRow["FFAX"].ToString()));
            dRow["FCELL"] = globals.FormatPhone(globals.GetString(dRow["FCELL"].ToString()));
            dRow["FPAGER"] = globals.FormatPhone(globals.GetString(dRow["FPAGER"].ToString()));
            dRow["FBILLPHONE"] = globals.FormatPhone(globals.GetString(dRow["FBILLPHONE"].ToString()));
            dRow["FBILLFAX"] = globals.FormatPhone(globals.GetString(dRow["FBILLFAX"].ToString()));
            dRow["FMAILPHONE"] = globals.FormatPhone(globals.GetString(dRow["FMAILPHONE"].ToString()));

            dRow["PHONE"] = globals.UnformatPhone(globals.GetString(dRow["FPHONE"].ToString()));
            dRow["FAX"] = globals.UnformatPhone(globals.GetString(dRow["FFAX"].ToString()));
            dRow["CELL"] = globals.UnformatPhone(globals.GetString(dRow["FCELL"].ToString()));
            dRow["PAGER"] = globals.UnformatPhone(globals.GetString(dRow["FPAGER"].ToString()));
            dRow["BILLPHONE"] = globals.UnformatPhone(globals.GetString(dRow["FBILLPHONE"].ToString()));
            dRow["BILLFAX"] = globals.UnformatPhone(globals.GetString(dRow["FBILLFAX"].ToString()));
            dRow["MAILPHONE"] = globals.UnformatPhone(globals.GetString(dRow["FMAILPHONE"].ToString()));
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Formats addresses for an SalesRep
    /// </summary>
    /// <param name="dRow"></param>
    public static void FormatSalesAddresses(DataRow dRow)
    {
        // Same as FormatAddresses for a sales record, whose main address block is headed by
        // Company.
        string procName = "dbglobals.FormatSalesAddresses " + globals.QuotedStr(dRow["UID"].ToString());
        try
        {
            dRow["ADDRESSBLOCK"] = globals.FormatAddressBlock(globals.GetString(dRow["Company"].ToString()), globals.GetString(dRow["ADDRESS1"].ToString()),
                globals.GetString(dRow["ADDRESS2"].ToString()), globals.GetString(dRow["CITY"].ToString()), globals.GetString(dRow["ST"].ToString()),
                globals.GetString(dRow["ZIP"].ToString()), "");
            dRow["BILLADDRESSBLOCK"] = globals.FormatAddressBlock(globals.GetString(dRow["BILLNAME"].ToString()), globals.GetString(dRow["BILLADDRESS1"].ToString()),
                globals.GetString(dRow["BILLADDRESS2"].ToString()), globals.GetString(dRow["BILLCITY"].ToString()), globals.GetString(dRow["BILLST"].ToString()),
                globals.GetString(dRow["BILLZIP"].ToString()), "");
            dRow["MAILADDRESSBLOCK"] = globals.FormatAddressBlock(globals.GetString(dRow["MAILNAME"].ToString()), globals.GetString(dRow["MAILADDRESS1"].ToString()),
                globals.GetString(dRow["MAILADDRESS2"].ToString()), globals.GetString(dRow["MAILCITY"].ToString()), globals.GetString(dRow["MAILST"].ToString()),
                globals.GetString(dRow["MAILZIP"].ToString()), "");
            dRow["FPHONE"] = globals.FormatPhone(globals.GetString(dRow["FPHONE"].ToString()));
            dRow["FFAX"] = globals.FormatPhone(globals.GetString(dRow["FFAX"].ToString()));
            dRow["FCELL"] = globals.FormatPhone(globals.GetString(dRow["FCELL"].ToString()));
            dRow["FPAGER"] = globals.FormatPhone(globals.GetString(dRow["FPAGER"].ToString()));
            dRow["FBILLPHONE"] = globals.FormatPhone(globals.GetString(dRow["FBILLPHONE"].ToString()));
            dRow["FBILLFAX"] = globals.FormatPhone(globals.GetString(dRow["FBILLFAX"].ToString()));
            dRow["FMAILPHONE"] = globals.FormatPhone(globals.GetString(dRow["FMAILPHONE"].ToString()));

            dRow["PHONE"] = globals.UnformatPhone(globals.GetString(dRow["FPHONE"].ToString()));
            dRow["FAX"] = globals.UnformatPhone(globals.GetString(dRow["FFAX"].ToString()));
            dRow["CELL"] = globals.UnformatPhone(globals.GetString(dRow["FCELL"].ToString()));
            dRow["PAGER"] = globals.UnformatPhone(globals.GetString(dRow["FPAGER"].ToString()));
            dRow["BILLPHONE"] = globals.UnformatPhone(globals.GetString(dRow["FBILLPHONE"].ToString()));
            dRow["BILLFAX"] = globals.UnformatPhone(globals.GetString(dRow["FBILLFAX"].ToString()));
            dRow["MAILPHONE"] = globals.UnformatPhone(globals.GetString(dRow["FMAILPHONE"].ToString()));
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// True when the custom table that CustTableName gives for the module exists; false when the
    /// module has no custom name.
    /// </summary>
    public static bool CustomExists(globals.tSubModule ModuleID, bool asDetail)
    {
        string tableName;

        string procName = "dbglobals.CustomExists " + ModuleID.ToString() + ", " + globals.QuotedStr(asDetail.ToString());
        try
        {
            tableName = CustTableName(ModuleID, asDetail);
            if (tableName != "")
                return dbRoutines.TableExists(tableName);
            else
                return false;
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Custom table name for a module: "c" plus globals.CustomModToString, with "d" appended for
    /// the detail table, so a module name X gives cX or cXd and an empty name gives "".
    /// </summary>
    public static string CustTableName(globals.tSubModule ModuleID, bool asDetail)
    {
        string tableName;

        string procName = "dbglobals.CustTableName " + ModuleID.ToString() + ", " + globals.QuotedStr(asDetail.ToString());
        try
        {
            tableName = globals.CustomModToString(ModuleID);
            if (tableName != "")
            {
                tableName = "c" + tableName;
                if (asDetail)
                    tableName += "d";
            }
            return tableName;
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Copies the custom record of master fMUID in one module to master tMUID in another. Both
    /// custom tables must exist; the target row is created when missing, filled with CopyRec,
    /// pointed at tMUID, and inserted or fully updated. No source row means nothing is written.
    /// </summary>
    public static void CopyCustoms(globals.tSubModule fModuleID, globals.tSubModule tModuleID, string fMUID, string tMUID)
    {

        DataRow dFrom = null;
        DataRow dTo = null;
        bool newRec = false;

        string procName = "dbglobals.CopyCustoms " + fModuleID.ToString() + ", " + tModuleID.ToString() + ", " +
            globals.QuotedStr(fMUID) + ", " + globals.QuotedStr(tMUID);
        try
        {
            if ((CustomExists(fModuleID, false)) && (CustomExists(tModuleID, false)))
            {
                dFrom = dbRoutines.getDataRow("Select * from " + CustTableName(fModuleID, false) + " where MasterUID = @p1", fMUID);
                dTo = dbRoutines.getDataRow("Select * from " + CustTableName(tModuleID, false) + " where MasterUID = @p1", tMUID);
                if (dTo == null)
                {
                    // A new target row exists only in memory here; it is inserted below only when
                    // a source row was found.
                    dTo = dbRoutines.NewRec(CustTableName(tModuleID, false), "cd");
                    newRec = true;
                }
                if ((dFrom != null) && (dTo != null))
                {
                    dbRoutines.CopyRec(dFrom, dTo);
                    dTo["MasterUID"] = tMUID;
                    if (newRec)
                        dbRoutines.InsertRecord(dTo, CustTableName(tModuleID, false));
                    else
                        dbRoutines.UpdateFullRec(dTo, CustTableName(tModuleID, false));
                }
            }
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Resets the taxrates in the MyOrder table.
    /// </summary>
    /// <param name="dRow"></param>
    public static void ResetTaxRates(DataRow dRow)
    {

        // Copies the five totals from GetTotalTaxRates for the row's TAXGROUPUID into the rate
        // columns; an empty or unknown group sets all five to 0.
        decimal matTax = 0;
        decimal LaborTax = 0;
        decimal ServiceTax = 0;
        decimal OTax = 0;
        decimal OrderTax = 0;

        string procName = "dbglobals.resetTaxRates " + globals.QuotedStr(dRow["UID"].ToString());
        try
        {
            GetTotalTaxRates(dRow["TAXGROUPUID"].ToString(), out LaborTax, out matTax, out OTax, out OrderTax, out ServiceTax);
            dRow["LABORTAXRATE"] = LaborTax;
            dRow["MATTAXRATE"] = matTax;
            dRow["OCTAXRATE"] = OTax;
            dRow["SERVICETAXRATE"] = ServiceTax;
            dRow["ORDERTAXRATE"] = OrderTax;
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Creates the custom record for a new master row: when the module's custom table exists, a new
    /// row is passed through CopyRec with the master and inserted with MasterUID set to the
    /// master's UID.
    /// </summary>
    public static void newCustom(globals.tSubModule ModuleID, DataRow dMaster)
    {
        DataRow dRow = null;
        string tableName = "";
        string procName = "dbglobals.resetTaxRates " + ModuleID.ToString() + ", " + globals.QuotedStr(dMaster["UID"].ToString());
        try
        {
            tableName = CustTableName(ModuleID, false);
            if ((tableName != "") && (dbRoutines.TableExists(tableName)))
            {
                dRow = dbRoutines.NewRec(tableName, "CD");
                dbRoutines.CopyRec(dMaster, dRow);
                dRow["MasterUID"] = dMaster["UID"].ToString();
                dbRoutines.InsertRecord(dRow, tableName);
            }
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// matches the particulat customs table and deletes the records that match the UID
    /// </summary>
    /// <param name="ModuleID"></param>
    /// <param name="mUID"></param>
    public static void DeleteCustoms(globals.tSubModule ModuleID, string mUID)
    {
        // Removes the custom and custom detail rows of master mUID from whichever of the two
        // tables exists.
        string procName = "dbglobals.DeleteCustoms " + ModuleID.ToString() + ", " + globals.QuotedStr(mUID);
        try
        {
            if (CustomExists(ModuleID, false))
                dbRoutines.execQuery("Delete from " + CustTableName(ModuleID, false) + " where MasterUID = @p1", mUID);
            if (CustomExists(ModuleID, true))
                dbRoutines.execQuery("Delete from " + CustTableName(ModuleID, true) + " where MasterUID = @p1", mUID);
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Creates a large custom field table 
    /// </summary>
    [SqlProcedure]
    public static void BuildCFTable(int ModuleID, string cfUID,
        string tName)
    {
        // Builds a work table tName for editing a custom field layout: every cfLayout field of the
        // module, plus layout columns and Include, IsNew, IsModified and IsDeleted flags, all
        // starting at 0. SELECT INTO creates the table, so tName must not exist yet.
        List<string> mSQL = new List<string>();
        string procName = "dbglobals.BuildCFTable " + ModuleID.ToString() + ", " + globals.QuotedStr(cfUID) + ", " + globals.QuotedStr(tName);
        try
        {
            mSQL.Add("Select cast(0 as bit) as Include, a.*, 0 as Col, 0 as iLeft, 0 as iTop, 0 as iHeight, 0 as iWidth, cast(0 as bit) as IsNew, cast(0 as bit) as IsModified, cast(0 as bit) as IsDeleted");
            mSQL.Add("Into " + QuoteIdentifier(tName));
            mSQL.Add("From cfLayout a ");
            mSQL.Add("where a.ModuleID = @p1");
            dbRoutines.execQuery(globals.ListToString(mSQL), ModuleID);
            mSQL.Clear();
            // Fields already placed on layout cfUID get their position, size and column from
            // cfDetail and are marked as included.
            mSQL.Add("Update a");
            mSQL.Add("Set a.Col = b.Col, a.iLeft = b.iLeft, a.iTop = b.iTop, a.iWidth = b.iWidth, a.iHeight = b.iHeight, a.Include = 'true'");
            mSQL.Add("From " + QuoteIdentifier(tName) + " a, cfDetail b");
            mSQL.Add("Where a.UID = b.FieldUID and b.HeaderUID= @p1");
            dbRoutines.execQuery(globals.ListToString(mSQL), cfUID);
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Processes the table of custom fields that have been added edited or deleted
    /// </summary>
    [SqlProcedure]
    public static void ProcessCFTable(string cfUID, string tName)
    {
        // Writes a work table edited after BuildCFTable back. Rows flagged deleted, new or
        // modified are applied to cfLayout, and then the layout's cfDetail rows are replaced by
        // one row per included, non-deleted field.
        DataSet dRows = null;
        DataRow dRow = null;
        string procName = "dbglobals.ProcessCFTables " + globals.QuotedStr(cfUID) + ", " + globals.QuotedStr(tName);
        try
        {
            dRows = dbRoutines.GetDataSet("Select * from " + QuoteIdentifier(tName) + " where isDeleted = 'true' or  isModified = 'true' or isNew = 'true'");
            if (dRows != null)
            {
                foreach (DataRow dRow1 in dRows.Tables["Table"].Rows)
                {
                    // The delete flag is checked first, so a field added and removed in the same
                    // edit is only deleted; deleting also drops its cfDetail placements in every
                    // layout.
                    if (globals.GetBoolean(dRow1["isDeleted"].ToString()))
                    {
                        dbRoutines.execQuery("Delete from cfLayout where UID = @p1", dRow1["UID"]);
                        dbRoutines.execQuery("Delete from cfDetail where FieldUID = @p1", dRow1["UID"]);
                    }
                    else if (globals.GetBoolean(dRow1["IsNew"].ToString()))
                    {
                        dRow = dbRoutines.NewRec("cfLayout", "CL");
                        dbRoutines.CopyRec(dRow1, dRow);
                        dRow["UID"] = dRow1["UID"].ToString();
                        dbRoutines.InsertRecord(dRow, "cfLayout");
                    }
                    else
                    {
                        // Modified fields overwrite the stored cfLayout row with the edited values
                        // through CopyRec and UpdateFullRec.
                        dRow = dbRoutines.getDataByUID("cfLayout", dRow1["UID"].ToString());
                        dbRoutines.CopyRec(dRow1, dRow);
                        dbRoutines.UpdateFullRec(dRow, "cfLayout");
                    }
                }
            }
            // All placements of this layout are cleared first and rebuilt, so removed fields
            // disappear from cfDetail.
            dbRoutines.execQuery("Delete from cfDetail where HeaderUID = @p1", cfUID);
            dRows = dbRoutines.GetDataSet("Select UID, Col, iLeft, iTop, iWidth, iHeight from " + QuoteIdentifier(tName) + " where include = 'true' and IsDeleted = 'false'");
            if (dRows != null)
            {
                foreach (DataRow dRow1 in dRows.Tables["Table"].Rows)
                {
                    dRow = dbRoutines.NewRec("CFDetail", "CD");
                    dRow["HeaderUID"] = cfUID;
                    dRow["FieldUID"] = dRow1["UID"].ToString();
                    dbRoutines.CopyRec(dRow1, dRow);
                    dbRoutines.InsertRecord(dRow, "CFDetail");
                }
            }
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Sums sales and technician commissions over the order's lines in the material, labor and
    /// service tables and stores both totals on the order row.
    /// </summary>
    public static void CalcCommissions(DataRow dData, string mtable, string ttable, string stable)
    {
        decimal tCommission = 0;
        decimal sCommission = 0;
        DataRow dRow = null;
        string procName = "dbglobals.CalcCommissions " + globals.QuotedStr(dData["UID"].ToString()) + ", " + globals.QuotedStr(mtable) + ", "
             + globals.QuotedStr(ttable) + ", " + globals.QuotedStr(stable);
        try
        {
            dRow = dbRoutines.getDataRow("Select coalesce(Sum(totalSalesCommission), 0) as sCommission, coalesce(sum(TotalTechCommission), 0) as tCommission from " + mtable + " where orderUID = @p1", dData["UID"]);
            if (dRow != null)
            {
                sCommission = globals.GetDecimal(dRow["sCommission"].ToString());
                tCommission = globals.GetDecimal(dRow["tCommission"].ToString());
            }
            dRow = dbRoutines.getDataRow("Select coalesce(Sum(totalSalesCommission), 0) as sCommission, coalesce(sum(TotalTechCommission), 0) as tCommission from " + ttable + " where orderUID = @p1", dData["UID"]);
            if (dRow != null)
            {
                sCommission = sCommission + globals.GetDecimal(dRow["sCommission"].ToString());
                tCommission = tCommission + globals.GetDecimal(dRow["tCommission"].ToString());
            }
            dRow = dbRoutines.getDataRow("Select coalesce(Sum(totalSalesCommission), 0) as sCommission, coalesce(sum(TotalTechCommission), 0) as tCommission from " + stable + " where orderUID = @p1", dData["UID"]);
            if (dRow != null)
            {
                sCommission = sCommission + globals.GetDecimal(dRow["sCommission"].ToString());
                tCommission = tCommission + globals.GetDecimal(dRow["tCommission"].ToString());
            }
            dData["TotalSalesCommission"] = globals.FormatCurrency(sCommission);
            dData["TotalTechCommission"] = globals.FormatCurrency(tCommission);
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Returns a Settings value by name, or the text "0" when no row has that name.
    /// </summary>
    public static string GetValueSetting(string aName)
    {
        DataRow dRow = null;
        string procName = "dbglobals.getValueSetting " + globals.QuotedStr(aName);
        try
        {
            dRow = dbRoutines.getDataRow("Select Value from Settings where Name = @p1", aName);
            if (dRow != null)
                return globals.GetString(dRow["Value"].ToString());
            else
                return "0";
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Creates/Verifies email queues and services
    /// </summary>


    public static void CreateQueueAndService()
    {
        // Creates the Service Broker queue FSEmailQ, activated through procedure dbo.FSEmailFromQ
        // with one reader, and the service FSEmailService on that queue, each only if missing, so
        // the batch can be run repeatedly.
        List<string> mSQL = new List<string>();
        string procName = "dbglobals.CreateQueurAndService";
        try
        {
            mSQL.Add("IF  NOT EXISTS (SELECT * FROM sys.service_queues WHERE name = " + globals.QuotedStr("FSEmailQ") + ")");
            mSQL.Add("CREATE QUEUE [FSEmailQ] WITH STATUS = ON , RETENTION = ON ,");
            mSQL.Add("ACTIVATION");
            mSQL.Add("(STATUS = ON,PROCEDURE_NAME = [dbo].[FSEmailFromQ] ,MAX_QUEUE_READERS = 1 ,");
            mSQL.Add("EXECUTE AS OWNER) ON [PRIMARY];");
            mSQL.Add("IF NOT EXISTS (SELECT * FROM sys.services WHERE name = " + globals.QuotedStr("FSEmailService") + ")");
            mSQL.Add("CREATE SERVICE [FSEmailService] AUTHORIZATION [dbo] ON QUEUE [dbo].[FSEmailQ] ([DEFAULT]);");
            dbRoutines.ExecQuery(globals.ListToString(mSQL));
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Returns true if the Library is installed
    /// </summary>
    public static bool LibExists(string libName)
    {
        // Checks sys.assemblies for a CLR assembly named libName and returns the bit the batch
        // selects; the name is inserted as a quoted literal through QuotedStr.
        List<string> mSQL = new List<string>();
        DataRow dRow = null;
        bool result;
        string procName = "dbglobals.CreateQueurAndService";
        try
        {
            mSQL.Add(" Declare @IsThere as bit");
            mSQL.Add("IF  EXISTS (SELECT * FROM sys.assemblies asms ");
            mSQL.Add("WHERE asms.name = " + globals.QuotedStr(libName) + ")");
            mSQL.Add(" Set @IsThere = 'true'");
            mSQL.Add(" Else");
            mSQL.Add(" Set @isThere = 'false'");
            mSQL.Add(" select @isThere as IsThere");
            dRow = dbRoutines.GetDataRow(globals.ListToString(mSQL));
            result = globals.GetBoolean(dRow["ISTHERE"].ToString());
            return result;
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Does the email SQL library exist
    /// </summary>
    public static bool doEmail()
    {
        // True when the assembly with the fixed name checked here is installed in the database.
        string procName = "dbglobals.DoEmail";
        try
        {
            return LibExists("FieldScheduler");
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Creates a list of the children for a particular parent in an adjacency list.
    /// </summary>
    /// <param name="aUID"></param>
    /// <param name="tableName"></param>
    /// <param name="ttemp"></param>
    [SqlProcedure]
    public static void GetChildren(string aUID, string tableName, string ttemp, out int result)
    {
        // Lists every descendant of aUID in the ParentUID adjacency list of tableName into the
        // work table ttemp and returns their count. Each pass asks for rows whose parent is any
        // UID found so far and whose own UID is not yet found, until a pass finds nothing.
        bool doEnd = false;
        string mSQL = "";
        string ls, sChar;
        int nIndex = 1;
        result = 0;
        List<object> parms = new List<object>();
        string procName = "dbglobals.GetChildren " + globals.QuotedStr(aUID) + ", " + globals.QuotedStr(tableName) + ", " + globals.QuotedStr(ttemp);
        try
        {
            DataSet dRows = null;
            dbRoutines.DropTempTable(ttemp);
            List<string> LItems = new List<string>();
            // The padded literals fix the UID and ParentUID columns of ttemp at 20 characters, and
            // the seed row itself stays in the table with blank UIDs and zeros.
            dbRoutines.ExecQuery("Select '                    ' as UID, '                    ' as ParentUID, 0 as pndx, 0 as level into " + QuoteIdentifier(ttemp));
            LItems.Add(aUID);
            dRows = dbRoutines.getDataSet("Select UID, ParentUID from " + QuoteIdentifier(tableName) + "  where ParentUID  = @p1", aUID);
            while ((doEnd == false) && (dRows != null))
            {
                if ((dRows != null) && (dRows.Tables["Table"].Rows.Count > 0))
                {
                    foreach (DataRow dRow in dRows.Tables["Table"].Rows)
                    {
                        // Values go into this insert as quoted literals rather than parameters.
                        dbRoutines.ExecQuery("insert into " + QuoteIdentifier(ttemp) + "(UID, ParentUID, pndx, Level) values (" + globals.QuotedStr(dRow["UID"].ToString()) + ", "
                            + globals.QuotedStr(dRow["ParentUID"].ToString()) + ", 0, " + nIndex.ToString() + ")");
                        nIndex = nIndex + 1;
                        LItems.Add(dRow["UID"].ToString());
                    }
                    // Each pass rebuilds two lists over the same parameters: with three UIDs found
                    // the clause is (ParentUID = @p1 or ParentUID = @p2 or ParentUID = @p3) and
                    // (UID <> @p1 and UID <> @p2 and UID <> @p3).
                    mSQL = "";
                    sChar = "";
                    ls = "";
                    parms.Clear();
                    foreach (string Item in LItems)
                    {
                        parms.Add(Item);
                        ls = ls + sChar + "ParentUID = @p" + parms.Count.ToString();
                        sChar = " or ";
                    }
                    if (ls != "")
                        mSQL = "(" + ls + ")";
                    ls = "";
                    sChar = "";
                    parms.Clear();
                    foreach (string Item in LItems)
                    {
                        parms.Add(Item);
                        ls = ls + sChar + "UID <> @p" + parms.Count.ToString();
                        sChar = " and ";
                    }
                    if (ls != "")
                        mSQL = mSQL + " and (" + ls + ")";
                    dRows = dbRoutines.getDataSet("Select UID, ParentUID from " + QuoteIdentifier(tableName) + "  where " + mSQL, parms);
                }
                else
                    doEnd = true;
            }
            // The start UID is in LItems but is not a descendant, hence minus one: a parent with
            // two children and one grandchild gives 3.
            result = LItems.Count - 1;
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    [SqlProcedure]
    public static void GetAllChildren(string aUID, string tableName, string ttemp, out int result)
    {
        // Same pass-by-pass walk as GetChildren, ordered by Sequence within each pass, with each
        // row's Sequence also kept in ndx so that Resequence can order siblings.
        bool doEnd = false;
        string mSQL = "";
        string ls, sChar;
        int nIndex = 1;
        List<object> parms = new List<object>();
        result = 0;
        string procName = "dbglobals.GetAllChildren " + globals.QuotedStr(aUID) + ", " + globals.QuotedStr(tableName) + ", " + globals.QuotedStr(ttemp);
        try
        {
            DataSet dRows = null;
            dbRoutines.DropTempTable(ttemp);
            List<string> LItems = new List<string>();
            dbRoutines.ExecQuery("Select '                    ' as UID, '                    ' as ParentUID, 0 as pndx, 0 as level, 0 as ndx into " + QuoteIdentifier(ttemp));
            LItems.Add(aUID);

            dRows = dbRoutines.getDataSet("Select UID, ParentUID, Sequence from " + QuoteIdentifier(tableName) + "  where ParentUID  = @p1 order by sequence", aUID);
            while ((doEnd == false) && (dRows != null))
            {
                if ((dRows != null) && (dRows.Tables["Table"].Rows.Count > 0))
                {
                    foreach (DataRow dRow in dRows.Tables["Table"].Rows)
                    {
                        dbRoutines.ExecQuery("insert into " + QuoteIdentifier(ttemp) + "(UID, ParentUID, pndx, Level, ndx) values (" + globals.QuotedStr(dRow["UID"].ToString()) + ", "
                            + globals.QuotedStr(dRow["ParentUID"].ToString()) + ", 0, " + nIndex.ToString() + ", " + dRow["Sequence"].ToString() + ")");
                        nIndex = nIndex + 1;
                        LItems.Add(dRow["UID"].ToString());
                    }
                    mSQL = "";
                    sChar = "";
                    ls = "";
                    parms.Clear();
                    foreach (string Item in LItems)
                    {
                        parms.Add(Item);
                        ls = ls + sChar + "ParentUID = @p" + parms.Count.ToString();
                        sChar = " or ";
                    }
                    if (ls != "")
                        mSQL = "(" + ls + ")";
                    ls = "";
                    sChar = "";
                    parms.Clear();
                    foreach (string Item in LItems)
                    {
                        parms.Add(Item);
                        ls = ls + sChar + "UID <> @p" + parms.Count.ToString();
                        sChar = " and ";
                    }
                    if (ls != "")
                        mSQL = mSQL + " and (" + ls + ")";
                    dRows = dbRoutines.getDataSet("Select UID, ParentUID, Sequence from " + QuoteIdentifier(tableName) + "  where " + mSQL + " order by sequence", parms);
                }
                else
                    doEnd = true;
            }
            result = LItems.Count - 1;
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }

    }

    /// <summary>
    /// Checks if the parent is valid to be assigned
    /// </summary>
    [SqlProcedure]
    public static void ParentValid(string UID, string ParentUID, string tableName, out bool result)
    {
        // Rejects a parent that would create a loop: starting at ParentUID it follows the
        // ParentUID chain upward and returns false if it meets UID. An empty ParentUID or an
        // unknown parent is accepted.
        string tMaster, tParent;
        DataRow dRow = null;

        result = true;
        if (ParentUID == "")
            return;
        string procName = "dbglobals.ParentValid " + globals.QuotedStr(UID) + ", " + globals.QuotedStr(ParentUID) + ", " + globals.QuotedStr(tableName);
        try
        {
            dRow = dbRoutines.getDataRow("Select UID, ParentUID from " + QuoteIdentifier(tableName) + " where UID = @p1", ParentUID);
            if (dRow != null)
            {
                tMaster = dRow["UID"].ToString();
                tParent = dRow["ParentUID"].ToString();
                // tMaster jumps to the parent before the loop, so each lookup fetches the next
                // ancestor. Example: UID A, ParentUID B, B under C and C under A: C is checked
                // first, then A is reached and the result is false.
                if (globals.IsEmpty(tParent) == false)
                    tMaster = tParent;

                while ((globals.IsEmpty(tParent) == false) && (result))
                {
                    if ((globals.IsEmpty(tParent) == false) && (tParent == UID))
                        result = false;
                    if (result)
                    {
                        dRow = dbRoutines.getDataRow("Select UID, ParentUID from " + QuoteIdentifier(tableName) + " where UID = @p1", tMaster);
                        if (dRow != null)
                        {
                            tMaster = dRow["UID"].ToString();
                            tParent = dRow["ParentUID"].ToString();
                            if (globals.IsEmpty(tParent) == false)
                                tMaster = tParent;
                        }
                        else
                            tParent = "";
                    }
                }
            }
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    [SqlProcedure]
    public static void SuperValid(string UID, string SuperUID, out bool result)
    {
        // Supervisor version of ParentValid over smpUser.SupervisorUID: it follows the supervisor
        // chain from SuperUID and returns false if that chain reaches UID.
        string tMaster, tSuper;
        DataRow dRow = null;
        List<string> seen = new List<string>();

        result = true;
        if (SuperUID == "")
            return;
        string procName = "dbglobals.SuperValid " + globals.QuotedStr(UID) + ", " + globals.QuotedStr(SuperUID);
        try
        {
            dRow = dbRoutines.getDataRow("Select UID, SupervisorUID from smpUser where UID = @p1", SuperUID);
            if (dRow != null)
            {
                tMaster = dRow["UID"].ToString();
                tSuper = dRow["SupervisorUID"].ToString();
                if (globals.IsEmpty(tSuper) == false)
                    tMaster = tSuper;

                // seen stops the walk when a supervisor repeats, so a loop in the chain that does
                // not include UID ends with true.
                while ((globals.IsEmpty(tSuper) == false) && (result) && !seen.Contains(tSuper))
                {
                    seen.Add(tSuper);
                    if ((globals.IsEmpty(tSuper) == false) && (tSuper == UID))
                        result = false;
                    if (result)
                    {
                        dRow = dbRoutines.getDataRow("Select UID, SupervisorUID from smpUser where UID = @p1", tMaster);
                        if (dRow != null)
                        {
                            tMaster = dRow["UID"].ToString();
                            tSuper = dRow["SupervisorUID"].ToString();
                            if (globals.IsEmpty(tSuper) == false)
                                tMaster = tSuper;
                        }
                        else
                            tSuper = "";
                    }
                }
            }
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    public static void UpdateAllChildren(DataRow dRow, bool forDelete, string tName, bool isVendor, bool hasName, bool isDetail, string qbField = "")
    {

        // Pushes a parent's changes to its direct children in tName. On delete the children are
        // detached; on update with names they get the parent's VendorID, id and FullName; detail
        // tables are resequenced instead.
        List<string> mSQL = new List<string>();
        List<object> parms = new List<object>();
        string procName = "dbglobals.UpdateAllChildren " + globals.QuotedStr(dRow["UID"].ToString()) + ", " + globals.QuotedStr(forDelete.ToString()) + ", "
            + globals.QuotedStr(tName) + ", " + globals.QuotedStr(isVendor.ToString()) + ", " + globals.QuotedStr(hasName.ToString()) + ", " + globals.QuotedStr(isDetail.ToString());
        try
        {
            // On delete, parent links are cleared and FullName is reset to Name, and in vendor
            // tables VendorID is cleared where qbVendor is false.
            if (forDelete)
            {
                if (isVendor)
                {
                    mSQL.Add("Update " + tName + " Set VendorID = ''");
                    mSQL.Add("where ParentUID = @p1");
                    mSQL.Add("and qbVendor = 'false'");
                    dbRoutines.execQuery(globals.ListToString(mSQL), dRow["UID"]);
                    mSQL.Clear();
                }
                mSQL.Add("Update " + tName);
                mSQL.Add("Set ParentUID = '', ParentRecUID = 0");
                if (hasName)
                    mSQL.Add(",ParentName = '', FullName = Name, ParentID = ''");
                mSQL.Add("Where ParentUID = @p1");
                dbRoutines.execQuery(globals.ListToString(mSQL), dRow["UID"]);
            }
            else if (hasName)
            {
                if (isVendor)
                {
                    parms.Add(dRow["VendorID"]);
                    parms.Add(dRow["UID"]);
                    mSQL.Add("Update " + tName + " Set VendorID = @p1");
                    mSQL.Add(" where ParentUID = @p2");
                    mSQL.Add(" and qbVendor = 'false'");
                    dbRoutines.execQuery(globals.ListToString(mSQL), parms);
                    mSQL.Clear();
                }
                parms.Clear();
                // A child's ParentID holds its parent's own id (qbField), as UpdateFromParent sets it.
                parms.Add(qbField != "" ? dRow[qbField] : dRow["ParentID"]);
                parms.Add(dRow["FullName"]);
                parms.Add(dRow["UID"]);
                mSQL.Add("Update " + tName + " Set ParentID = @p1");
                mSQL.Add(", ParentName = @p2");
                // Example: parent FullName "North" and child Name "Site 2" give child FullName
                // "North:Site 2". Only direct children change here; grandchildren keep their old
                // FullName.
                mSQL.Add(", FullName = @p2 + ':' + Name");
                mSQL.Add(" where ParentUID = @p3");
                dbRoutines.execQuery(globals.ListToString(mSQL), parms);
            }
            else if (isDetail)
            {
                Resequence(dRow["OrderUID"].ToString(), tName);
            }
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    public static void Resequence(string aUID, string tName)
    {
        // Renumbers Sequence and pSortIndex of an order's detail rows in display order: each
        // top-level row (ParentRecUID 0), taken in current sequence order, gets the next number
        // and is followed at once by its descendants numbered depth first.
        string ttemp;
        int ccount = 0;
        DataSet dRows = null;
        DataSet children = null;
        string Masters;
        List<object> parms = new List<object>();


        int sIndex = 0;
        string procName = "dbglobals.Resequence " + globals.QuotedStr(aUID) + ", " + globals.QuotedStr(tName);
        try
        {
            dRows = dbRoutines.getDataSet("Select UID,Sequence from " + tName + " Where orderUID = @p1 and ParentRecUID = 0 order by sequence", aUID);
            ttemp = globals.GetUID("#tc");
            foreach (DataRow dRow in dRows.Tables["Table"].Rows)
            {
                Masters = dRow["UID"].ToString();
                // GetAllChildren rebuilds the shared work table ttemp for each top-level row,
                // dropping the previous one, so ccount is that row's descendant count.
                GetAllChildren(dRow["UID"].ToString(), tName, ttemp, out ccount);
                sIndex = sIndex + 1;
                parms.Clear();
                parms.Add(sIndex);
                parms.Add(Masters);
                dbRoutines.execQuery("Update " + tName + " set sequence = @p1, pSortIndex = @p1 where UID = @p2 and (psortIndex is null or pSortIndex <> @p1)", parms);
                if (ccount > 0)
                {
                    // Direct children are numbered in ndx order, each followed at once by its own
                    // subtree through ResequenceKids, with sIndex carrying on across them.
                    // Example: master 1 with children X and Y, X having child Z, gives X 2, Z 3
                    // and Y 4.
                    children = dbRoutines.getDataSet("Select * from " + ttemp + " where pndx = 0 and ParentUID = @p1 order by ndx", Masters);
                    foreach (DataRow iRow in children.Tables["Table"].Rows)
                    {
                        sIndex = sIndex + 1;
                        parms.Clear();
                        parms.Add(sIndex);
                        parms.Add(iRow["UID"]);
                        dbRoutines.execQuery("Update " + ttemp + " set pndx = @p1 where UID = @p2", parms);
                        ResequenceKids(iRow, ref sIndex, ttemp);
                    }
                    // Numbers stored in pndx are copied to the child rows of tName; top-level rows
                    // were already updated directly above.
                    dbRoutines.ExecQuery("Update a set a.sequence = b.pndx, a.pSortIndex = b.pndx from " + tName + " a, " + ttemp + " b where a.ParentUID <> '' and a.uid = b.uid and (a.pSortINdex is null or a.pSortIndex <> b.pndx)");

                }
            }
            // Finally Sequence is aligned with pSortIndex for any row of the order where the two
            // differ.
            dbRoutines.execQuery("Update " + tName + " set sequence = pSortIndex where orderuid = @p1 and pSortindex <> Sequence", aUID);
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    private static void ResequenceKids(DataRow dKid, ref int sIndex, string ttable)
    {
        // Depth-first numbering of the work table: each child whose pndx is still 0 gets the next
        // number, and its own children are numbered before the next sibling. sIndex is passed by
        // ref so the caller sees where numbering stopped.
        DataSet children = null;
        List<object> parms = new List<object>();
        string aUID;
        string procName = "dbglobals.ResequenceKids " + globals.QuotedStr(dKid["UID"].ToString()) + ", " + sIndex.ToString() + ", " + globals.QuotedStr(ttable);
        try
        {
            aUID = dKid["UID"].ToString();
            children = dbRoutines.getDataSet("Select * from " + ttable + " where pndx = 0 and ParentUID = @p1 order by ndx", aUID);
            foreach (DataRow dRow in children.Tables["Table"].Rows)
            {
                sIndex = sIndex + 1;
                parms.Clear();
                parms.Add(sIndex);
                parms.Add(dRow["UID"]);
                dbRoutines.execQuery("Update " + ttable + " set pndx = @p1 where UID = @p2", parms);
                ResequenceKids(dRow, ref sIndex, ttable);
            }
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Updates a record from it's parentUID
    /// </summary>
    public static void UpdateFromParent(DataRow dRow, DataRow dDeleted, string tTable, string qbField, bool hasName, bool isVendor, bool isDetail)
    {
        // Refreshes a record's parent link fields from its parent and saves only those fields.
        // With no parent found the link fields are cleared.
        DataRow dParent = null;
        string fList = "";
        string procName = "dbglobals.UpdateFromParent " + globals.QuotedStr(dRow["UID"].ToString()) + ", " + globals.QuotedStr(tTable) + ", " + globals.QuotedStr(qbField)
            + ", " + globals.QuotedStr(hasName.ToString()) + ", " + globals.QuotedStr(isVendor.ToString()) + ", " + globals.QuotedStr(isDetail.ToString());
        try
        {
            // The parent is found by the qbField column matching ParentID first, else by
            // ParentUID; a record is never made its own parent.
            if ((qbField != "") && (globals.IsEmpty(dRow["ParentID"].ToString()) == false))
                dParent = dbRoutines.getDataRow("Select * from " + tTable + " where " + qbField + " = @p1", dRow["ParentID"]);
            if ((dParent == null) && (globals.IsEmpty(dRow["ParentUID"].ToString()) == false)
                && (dRow["ParentUID"].ToString() != dRow["UID"].ToString()))
                dParent = dbRoutines.getDataRow("Select * from " + tTable + " where UID = @p1", dRow["ParentUID"]);
            if ((dParent != null) && (dParent["UID"].ToString() != dRow["UID"].ToString()))
            {
                dRow["ParentUID"] = dParent["UID"].ToString();
                dRow["ParentRecUID"] = dParent["RecUID"];
                if (hasName)
                {
                    dRow["ParentName"] = dParent["FullName"].ToString();
                    if (qbField != "")
                        dRow["ParentID"] = dParent[qbField].ToString();
                    // FullName is the parent's FullName, a colon, then the record's own Name:
                    // parent "North" and Name "Site 2" give "North:Site 2".
                    dRow["FullName"] = dRow["ParentName"].ToString() + ":" + dRow["Name"].ToString();
                }
                if (isVendor)
                {
                    // VendorID follows the parent only on rows whose QBVendor flag is false.
                    if (globals.GetBoolean(dRow["QBVendor"].ToString()) == false)
                        dRow["VendorID"] = dParent["VendorID"].ToString();
                }
            }
            else
            {
                if (hasName)
                {
                    dRow["ParentName"] = "";
                    dRow["FullName"] = dRow["Name"].ToString();
                    dRow["ParentID"] = "";
                    if (isVendor)
                    {
                        if (globals.GetBoolean(dRow["QBVendor"].ToString()) == false)
                            dRow["VendorID"] = "";
                    }
                }
                dRow["ParentUID"] = "";
                dRow["ParentRecUID"] = 0;
            }
            // fList names the columns UpdateTable writes, separated by ';', so only the link
            // fields are saved.
            fList = "parentuid;parentrecuid";
            if (hasName)
                fList += ";parentname;fullname;parentid";
            if (isVendor)
                fList += ";VendorID";
            dbRoutines.UpdateTable(dRow, tTable, fList);
            // dDeleted holds the previous values; when qbField is set and the parent, id, Name or
            // FullName changed, the change is passed on to the direct children.
            if (dDeleted != null)
            {
                if ((qbField != "") && ((globals.CompFields(dRow, dDeleted, "ParentUID") == false)
                    || (globals.CompFields(dRow, dDeleted, "ParentID") == false) ||
                    (globals.CompFields(dRow, dDeleted, "Name") == false) || (globals.CompFields(dRow, dDeleted, "FullName") == false)))
                    UpdateAllChildren(dRow, false, tTable, isVendor, hasName, isDetail, qbField);
            }
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    public static void UpdateDetailsFromParent(DataRow dRow, DataRow dDeleted, string tTable)
    {
        // Propagates two changes of a detail row to rows in tTable whose orderdetailuid is its
        // UID: a new parent, copied to dParentUID and dParentRecUID, and a changed PrintHide,
        // copied to internal. Nothing runs without dDeleted, the previous values.
        List<string> mSQL = new List<string>();
        List<object> parms = new List<object>();
        string procName = "dbglobals.UpdateDetailsFromParent " + globals.QuotedStr(dRow["UID"].ToString()) + ", " + globals.QuotedStr(tTable);
        try
        {
            if ((dDeleted != null) && (dRow["ParentUID"].ToString() != dDeleted["ParentUID"].ToString()))
            {
                parms.Add(dRow["ParentUID"]);
                parms.Add(dRow["ParentRecUID"]);
                parms.Add(dRow["UID"]);
                mSQL.Add("Update " + tTable);
                mSQL.Add(" set dParentUID = @p1");
                mSQL.Add(", dParentRecUID = @p2");
                mSQL.Add("where orderdetailuid = @p3");
                mSQL.Add("and (dParentUID <> @p1");
                mSQL.Add(" or dParentRecUID <> @p2)");
                dbRoutines.execQuery(globals.ListToString(mSQL), parms);
            }
            if ((dDeleted != null) && (dRow["PrintHide"].Equals(dDeleted["PrintHide"]) == false))
            {
                parms.Clear();
                mSQL.Clear();
                parms.Add(dRow["PrintHide"]);
                parms.Add(dRow["UID"]);
                mSQL.Add("Update " + tTable);
                mSQL.Add(" set internal = @p1");
                mSQL.Add("where orderdetailuid = @p2");
                mSQL.Add("and internal <> @p1");
                dbRoutines.execQuery(globals.ListToString(mSQL), parms);
            }
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    public static void SubtotalDetails(string TableName, string OrderUID)
    {
        // Updates the order's subtotal rows and rows with ItemTypeCode 9 without changing any
        // value; the statement's only effect is whatever the database does when those rows are
        // updated.
        string procName = "dbglobals.subTotalDetails " + globals.QuotedStr(TableName) + ", " + globals.QuotedStr(OrderUID);
        try
        {
            dbRoutines.execQuery("Update " + TableName + " set UID = UID where OrderUID = @p1 and (isSubTotal = 'true' or ItemTypeCode = 9)",
                OrderUID);
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }
    public static void SetLeadTech(DataRow dOrder)
    {
        // Sets the order's lead technician: an active lead tech of the order's zone, or of no zone
        // when the order has none, else any active lead tech; the order stays unchanged if none
        // exists.
        DataRow dRow;
        string procName = "dbglobals.setLeadTech " + globals.QuotedStr(dOrder["UID"].ToString());
        try
        {
            if (globals.IsEmpty(dOrder["ZoneUID"].ToString()))
                dRow = dbRoutines.GetDataRow("Select UID, Name from SMPuser where isTech = 'true' and isActive = 'true' and LeadTech = 'true' and coalesce(len(ZoneUID), 0) = 0");
            else
                dRow = dbRoutines.getDataRow("Select UID, Name from SMPUser where isTech = 'true' and isActive = 'true' and LeadTech = 'true' and ZoneUID = @p1", dOrder["ZoneUID"]);
            if (dRow == null)
                dRow = dbRoutines.GetDataRow("Select UID, Name from SMPUser where isTech = 'true' and isActive = 'true' and LeadTech = 'true'");
            if (dRow != null)
            {
                dOrder["LeadTechnicianUID"] = dRow["UID"].ToString();
                dOrder["LeadTechnician"] = dRow["Name"].ToString();
            }
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Sets orders where sla has closed into defined order status.
    /// </summary>
    [SqlProcedure]
    public static void CheckSLAStatus()
    {
        // Moves overdue SLA orders to their category's follow-up status. It selects open service
        // and install orders with an SLA category that has hours or NextDay set, no OrderTask rows
        // and a due time at or before now, then sets each order's status to the category's
        // nOrderStatusUID when that differs and the status exists.
        DataSet dOrders = null;
        DataRow dRow = null;
        List<string> mSQL = new List<string>();
        DataRow nd = null;
        DataRow nos = null;
        List<object> parms = new List<object>();
        DateTime aNow = DateTime.Now;
        parms.Add(aNow);
        string procName = "dbglobals.CheckSLAStatus";
        try
        {
            dRow = dbRoutines.GetDataRow("Select SLATimeCheck from defaults");
            // A SLATimeCheck of 0 or less turns the whole check off.
            if (globals.GetInt(dRow["SLATimeCheck"].ToString()) <= 0)
                return;
            aNow.AddMinutes(globals.GetInt(dRow["SLATimeCheck"].ToString()));
            // The left join with b.UID is null keeps only orders that have no OrderTask rows.
            mSQL.Add("Select a.UID, a.OrderStatusUID, a.SLACatUID, 'true' as IsService from Service a left outer join OrderTask b on a.UID = b.Orderuid where ");
            mSQL.Add("a.SLACatUID is not null and a.SLACatUID in (select UID from SLACategory where (coalesce(hours, 0) > 0 or coalesce(NextDay, cast(0 as bit)) = 'true'))");
            mSQL.Add("and b.UID is null");
            mSQL.Add("and a.DateTimeDue is not null and a.DateTimeDue <= @p1");
            mSQL.Add("and a.Closed = 'false'");
            mSQL.Add("union");
            mSQL.Add("Select a.UID, a.OrderStatusUID, a.SLACatUID, 'false' as IsService from Install a left outer join OrderTask b on a.UID = b.Orderuid where ");
            mSQL.Add("a.SLACatUID is not null and a.SLACatUID in (select UID from SLACategory where (coalesce(hours, 0) > 0 or coalesce(NextDay, cast(0 as bit)) = 'true'))");
            mSQL.Add("and b.UID is null");
            mSQL.Add("and a.DateTimeDue is not null and a.DateTimeDue <= @p1");
            mSQL.Add("and a.Closed = 'false'");
            dOrders = dbRoutines.getDataSet(globals.ListToString(mSQL), parms);
            if (dOrders != null)
            {
                foreach (DataRow dRow1 in dOrders.Tables["Table"].Rows)
                {
                    nd = dbRoutines.getDataByUID("SLACategory", dRow1["SLACatUID"].ToString());
                    if ((nd != null) && (globals.IsEmpty(nd["nOrderStatusUID"].ToString()) == false)
                        && (nd["nOrderStatusUID"].ToString().Equals(dRow1["OrderStatusUID"].ToString()) == false))
                    {
                        nos = dbRoutines.getDataByUID("OrderStatus", nd["nOrderSTatusUID"].ToString());
                        if (nos != null)
                        {
                            // parms is reused: @p1 is the status UID, @p2 its name and @p3 the
                            // order.
                            parms.Clear();
                            parms.Add(nd["nOrderStatusUID"].ToString());
                            parms.Add(nos["Name"].ToString());
                            parms.Add(dRow1["UID"].ToString());
                            if (globals.GetBoolean(dRow1["IsService"].ToString()))
                                dbRoutines.execQuery("update service set orderstatusUID = @p1, OrderStatus = @p2 where UID = @p3", parms);
                            else
                                dbRoutines.execQuery("update install set orderstatusUID = @p1, OrderStatus = @p2 where UID = @p3", parms);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    public static bool ItemTaxable(string itemUID)
    {
        // Decides whether a material item is taxable: the inventory item's nonTaxable flag; when
        // the item is empty or unknown, the flag of the default material in SMPLinkSetup (a qbItem
        // row found by InventoryID); failing both, the taxMaterial default.
        bool aTemp = false;
        bool gotIt = false;
        DataRow dRow;
        DataRow dDef = null;
        string procName = "dbglobals.ItemTaxable " + globals.QuotedStr(itemUID);
        try
        {
            if (!(globals.IsEmpty(itemUID)))
            {
                dRow = dbRoutines.getDataRow("Select nonTaxable from Inventory where UID = @p1", itemUID);
                if (dRow != null)
                {
                    aTemp = !(globals.GetBoolean(dRow["nonTaxable"].ToString()));
                    gotIt = true;
                }
            }
            if (!(gotIt))
            {
                dDef = dbRoutines.GetDataRow("Select  DefaultMaterial from SMPLinkSetup");
                if (dDef != null)
                {
                    dRow = dbRoutines.getDataRow("Select nonTaxable from inventory where qbItem = 'true' and inventoryID = @p1", dDef["DefaultMaterial"]);
                    if (dRow != null)
                    {
                        aTemp = !(globals.GetBoolean(dRow["nonTaxable"].ToString()));
                        gotIt = true;
                    }
                }
            }
            if (!(gotIt))
            {
                dDef = dbRoutines.GetDataRow("Select taxMaterial from defaults");
                if (dDef != null)
                    aTemp = globals.GetBoolean(dDef["taxMaterial"].ToString());
            }
            return aTemp;
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    public static bool LaborTaxable(string itemUID)
    {
        // Labor version: the service item by UID, then the DefaultLabor service item, then the
        // taxLabor default.
        bool aTemp = false;
        bool gotIt = false;
        DataRow dRow;
        DataRow dDef = null;
        string procName = "dbglobals.LaborTaxable " + globals.QuotedStr(itemUID);
        try
        {
            if (!(globals.IsEmpty(itemUID)))
            {
                dRow = dbRoutines.getDataRow("Select nonTaxable from serviceItem where UID = @p1", itemUID);
                if (dRow != null)
                {
                    aTemp = !(globals.GetBoolean(dRow["nonTaxable"].ToString()));
                    gotIt = true;
                }
            }
            if (!(gotIt))
            {
                dDef = dbRoutines.GetDataRow("Select  DefaultLabor from SMPLinkSetup");
                if (dDef != null)
                {
                    dRow = dbRoutines.getDataRow("Select nonTaxable from serviceitem where qbItem = 'true' and ServiceID = @p1", dDef["DefaultLabor"]);
                    if (dRow != null)
                    {
                        aTemp = !(globals.GetBoolean(dRow["nonTaxable"].ToString()));
                        gotIt = true;
                    }
                }
            }
            if (!(gotIt))
            {
                dDef = dbRoutines.GetDataRow("Select taxLabor from defaults");
                if (dDef != null)
                    aTemp = globals.GetBoolean(dDef["taxLabor"].ToString());
            }
            return aTemp;
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    public static bool ServiceTaxable(string itemUID)
    {
        // Service version with DefaultService and taxService as its fallbacks.
        bool aTemp = false;
        bool gotIt = false;
        DataRow dRow;
        DataRow dDef = null;
        string procName = "dbglobals.ServiceTaxable " + globals.QuotedStr(itemUID);
        try
        {
            if (!(globals.IsEmpty(itemUID)))
            {
                dRow = dbRoutines.getDataRow("Select nonTaxable from serviceItem where UID = @p1", itemUID);
                if (dRow != null)
                {
                    aTemp = !(globals.GetBoolean(dRow["nonTaxable"].ToString()));
                    gotIt = true;
                }
            }
            if (!(gotIt))
            {
                dDef = dbRoutines.GetDataRow("Select  DefaultService from SMPLinkSetup");
                if (dDef != null)
                {
                    dRow = dbRoutines.getDataRow("Select nonTaxable from serviceitem where qbItem = 'true' and ServiceID = @p1", dDef["DefaultService"]);
                    if (dRow != null)
                    {
                        aTemp = !(globals.GetBoolean(dRow["nonTaxable"].ToString()));
                        gotIt = true;
                    }
                }
            }
            if (!(gotIt))
            {
                dDef = dbRoutines.GetDataRow("Select taxService from defaults");
                if (dDef != null)
                    aTemp = globals.GetBoolean(dDef["taxService"].ToString());
            }
            return aTemp;
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    public static bool custTaxable(string aUID)
    {
        // Taxable unless the Cust row, or failing that the Sales row, has QBNonTaxed set; an
        // unknown UID counts as taxable.
        bool result = true;
        DataRow dRow;
        string procName = "dbglobals.custTaxable " + globals.QuotedStr(aUID);
        try
        {
            dRow = dbRoutines.getDataRow("Select QBNonTaxed from Cust where UID = @p1", aUID);
            if (dRow != null)
                result = !(globals.GetBoolean(dRow["QBNonTaxed"].ToString()));
            else
            {
                dRow = dbRoutines.getDataRow("Select QBNonTaxed from Sales where UID = @p1", aUID);
                if (dRow != null)
                    result = !(globals.GetBoolean(dRow["QBNonTaxed"].ToString()));
            }
            return result;
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// Returns the top parent of a record in an adjacency list
    /// </summary>
    [SqlProcedure]
    public static void GetTopParent(string UID, string tableName, out string result)
    {
        // Follows ParentUID from UID to the top and returns the last UID reached; "" when UID has
        // no parent or is not found. The walk stops at an empty parent, a missing row, a return to
        // the start UID or a self-parent.
        string tUID;
        bool gotOne = false;
        DataRow dRow = null;

        result = "";
        string procName = "dbglobals.getTopParent " + globals.QuotedStr(UID) + ", " + globals.QuotedStr(tableName);
        try
        {
            dRow = dbRoutines.getDataRow("Select UID, ParentUID from " + QuoteIdentifier(tableName) + " where UID = @p1", UID);
            if (dRow != null)
            {
                tUID = dRow["ParentUID"].ToString();
                result = tUID;
                while ((!globals.IsEmpty(tUID)) && (!gotOne))
                {
                    result = tUID;
                    dRow = dbRoutines.getDataRow("Select UID, ParentUID from " + QuoteIdentifier(tableName) + " where UID = @p1", tUID);
                    if (dRow != null)
                    {
                        tUID = dRow["ParentUID"].ToString();
                        // Example: A under B under C returns C, since after B the walk reaches C,
                        // whose empty parent ends it.
                        if ((globals.IsEmpty(tUID)) || (tUID == UID) || (tUID == result))
                            gotOne = true;
                    }
                    else
                        gotOne = true;
                }
            }
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    [SqlProcedure]
    public static void getVendorItem(string ItemUID,
        string pbUID, out string result)
    {
        // Finds a VendItem for ItemUID that has a pbDetail row in price book pbUID; "" when none.
        DataRow dRow = null;
        List<object> parms = new List<object>();

        parms.Add(ItemUID);
        parms.Add(pbUID);

        result = "";
        string procName = "dbglobals.getVendorItem " + globals.QuotedStr(ItemUID) + ", " + globals.QuotedStr(pbUID);
        try
        {
            dRow = dbRoutines.getDataRow("select a.UID from venditem a, pbdetail b where a.uid = b.itemuid and a.itemuid = @p1 and  b.pricebookuid = @p2 ",
                parms);
            if (dRow != null)
                result = globals.GetString(dRow["UID"].ToString());
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    public static int getModID(string UID)
    {
        // Says which table holds UID by probing service, install, invoice, cust and custEquip in
        // that order; the first hit wins and 0 means none.
        DataRow dRow = null;
        string procName = "dbglobals.getModID " + globals.QuotedStr(UID);
        try
        {
            dRow = dbRoutines.getDataRow("Select UID from service where UID = @p1", UID);
            if (dRow != null)
                return (int)globals.tSubModule.tsService;
            dRow = dbRoutines.getDataRow("Select UID from install where UID = @p1", UID);
            if (dRow != null)
                return (int)globals.tSubModule.tsInstall;
            dRow = dbRoutines.getDataRow("Select UID from invoice where UID = @p1", UID);
            if (dRow != null)
                return (int)globals.tSubModule.tsInvoices;
            dRow = dbRoutines.getDataRow("Select UID from cust where UID = @p1", UID);
            if (dRow != null)
                return (int)globals.tSubModule.tsCustomer;
            dRow = dbRoutines.getDataRow("Select UID from custEquip where UID = @p1", UID);
            if (dRow != null)
                return (int)globals.tSubModule.tsCustEquip;
            return 0;
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    public static DataRow getOrder(string orderUID, globals.tSubModule oType, out globals.tSubModule nType)
    {
        // Loads an order of type oType, or with tsDummy probes the proposal, service, install,
        // invoice, recurring order and recurring tables in that order. nType reports the table
        // that matched, or tsDummy when none did.
        DataRow result = null;

        nType = oType;
        string procName = "dbglobals.getOrder " + globals.QuotedStr(orderUID) + ", " + ((int)oType).ToString();
        try
        {
            // A specific type searches only its own table; a type other than tsDummy and these six
            // finds nothing.
            if ((oType == globals.tSubModule.tsDummy) || (oType == globals.tSubModule.tsProposals))
            {
                nType = globals.tSubModule.tsProposals;
                result = dbRoutines.getDataByUID("Proposal", orderUID);
            }
            if ((result == null) && ((oType == globals.tSubModule.tsDummy) || (oType == globals.tSubModule.tsService)))
            {
                nType = globals.tSubModule.tsService;
                result = dbRoutines.getDataByUID("Service", orderUID);
            }
            if ((result == null) && ((oType == globals.tSubModule.tsDummy) || (oType == globals.tSubModule.tsInstall)))
            {
                nType = globals.tSubModule.tsInstall;
                result = dbRoutines.getDataByUID("Install", orderUID);
            }
            if ((result == null) && ((oType == globals.tSubModule.tsDummy) || (oType == globals.tSubModule.tsInvoices)))
            {
                nType = globals.tSubModule.tsInvoices;
                result = dbRoutines.getDataByUID("Invoice", orderUID);
            }
            if ((result == null) && ((oType == globals.tSubModule.tsDummy) || (oType == globals.tSubModule.tsRecurOrder)))
            {
                nType = globals.tSubModule.tsRecurOrder;
                result = dbRoutines.getDataByUID("ROOrder", orderUID);
            }
            if ((result == null) && ((oType == globals.tSubModule.tsDummy) || (oType == globals.tSubModule.tsRecurring)))
            {
                nType = globals.tSubModule.tsRecurring;
                result = dbRoutines.getDataByUID("Recurring", orderUID);
            }
            // A failed search reports tsDummy, whatever type was asked for.
            if (result == null)
                nType = globals.tSubModule.tsDummy;
            return result;
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }

    public static int getGroupAccessLevel(globals.tSubModule aMod, string uGroup)
    {
        // Maps a module to its CF_ column in userGroups and returns that integer for the group; -1
        // for an unmapped module, an empty group or a missing group row.
        string pField;
        int result = -1;
        DataRow dRow = null;

        // "oops" marks that no column was mapped, so no query is made.
        pField = "oops";
        string procName = "dbglobals.getGroupAccessLevel " + ((int)aMod).ToString() + ", " + globals.QuotedStr(uGroup);
        try
        {
            if (aMod == globals.tSubModule.tsService) pField = "CF_Service"; else if (aMod == globals.tSubModule.tsInstall) pField = "CF_Install";
            else if (aMod == globals.tSubModule.tsInvoices) pField = "CF_Invoice";
            else if (aMod == globals.tSubModule.tsCustomer) pField = "CF_Customer";
            else if (aMod == globals.tSubModule.tsLeads) pField = "CF_Leads";
            else if (aMod == globals.tSubModule.tsProposals) pField = "CF_Proposal";
            else if (aMod == globals.tSubModule.tsMaintenance) pField = "CF_Contract";
            else if (aMod == globals.tSubModule.tsCustEQ) pField = "CF_CustEQ";
            else if (aMod == globals.tSubModule.tsUserAdmin) pField = "CF_User"; else if (aMod == globals.tSubModule.tsVendors) pField = "CF_Vendor";
            else if (aMod == globals.tSubModule.tsPurchaseOrders) pField = "CF_PO"; else if (aMod == globals.tSubModule.tsProjects) pField = "CF_PROJ";
            else if (aMod == globals.tSubModule.tsRecurOrder) pField = "CF_ROrder"; else if (aMod == globals.tSubModule.tsCustIssue) pField = "CF_KBASE";
            else if (aMod == globals.tSubModule.tsRecurring) pField = "CF_RECUR"; else if (aMod == globals.tSubModule.tsInventory) pField = "CF_Inven";
            else if (aMod == globals.tSubModule.tsTransfer) pField = "CF_Transfer";
            if (pField != "oops")
            {
                if (globals.IsEmpty(uGroup) == false)
                {
                    dRow = dbRoutines.getDataRow("Select " + pField + " from userGroups where UID = @p1", uGroup);
                    if (dRow != null)
                        result = globals.GetInt(dRow[pField].ToString());
                }
            }
            return result;
        }
        catch (Exception ex)
        {
            writeELog(procName, ex.Message, ex);
            throw ex;
        }
    }


    /// <summary>
    /// Records an error: builds a call-stack text from the exception's trace, its inner trace and
    /// the current environment trace, and inserts an eLog row with the time, call text, message,
    /// library and stored versions and the SQL login; it then tries the event log.
    /// </summary>
    public static void writeELog([SqlFacet(MaxSize = -1)] string mySQL, [SqlFacet(MaxSize = -1)] string myError, Exception Ex)
    {
        List<string> ts = new List<string>();
        DataRow dDefs = null;

        if (Ex != null)
        {
            ts.Add("StackTrack: " + Ex.StackTrace);
            if (Ex.InnerException != null)
                ts.Add("Inner Track: " + Ex.InnerException.StackTrace);
            ts.Add("Environment Trace : " + Environment.StackTrace);
        }
        dDefs = dbRoutines.GetDataRow("Select curVer from defaults");
        DataRow dRow = dbRoutines.NewRec("eLog", "RR");
        // SUser_sName() returns the login of the current SQL Server session.
        DataRow sRow = dbRoutines.GetDataRow("Select SUser_sName() as sName");
        dRow["eDate"] = DateTime.Now;
        dRow["SQL"] = mySQL;
        dRow["Error"] = myError;
        dRow["CallStack"] = globals.ListToString(ts);
        dRow["LibVersion"] = globals.GetLibVersion();
        if (dDefs != null)
            dRow["SMEVersion"] = dDefs["curVer"];
        if (sRow != null)
            dRow["Login"] = sRow["sName"];
        dbRoutines.InsertRecord(dRow, "eLog");
        try
        {
            // Any failure of the event log write is swallowed; the eLog row is already written by
            // then.
            EventLog.WriteEntry("SME Routines",
                "LibVersion " + globals.GetLibVersion() + " SQL : " + mySQL + "\n Error :  " + myError + "\n Exception: " + Ex.Message,
                EventLogEntryType.Error);
        }
        catch
        {
            //Continue if the user has no permissions even debugmode will fail.
        }
    }
}
