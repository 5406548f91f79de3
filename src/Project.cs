/*
 * Keeps the stored totals and hour figures of Projects rows in step with the Service, Install,
 * Proposal and Invoice rows linked to them. The ProjectUpdate trigger sends each inserted or
 * updated row through SetTotals, which recalculates it with RecalcProject, refreshes its lookup
 * names with UpdateCodes and writes back one combined field list. On delete, the trigger clears
 * ProjectUID in the linked tables and removes the project's custom values. CalcProjectTotals can
 * be called from other code, as Proposal does, to push a stored project row back through
 * UpdateTable.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Data.SqlClient;
using Microsoft.SqlServer.Server;

using static dbRoutines;
using static globals;
using static dbglobals;

public class Project
{

    /// <summary>
    /// The field list that SetTotals writes back: tax rates, IsDirty and the hour fields, followed
    /// by every summed total field.
    /// </summary>
    static string GetFList()
    {
        return "LaborTaxRate;MatTaxRate;OCTaxRate;ServiceTaxRate;OrderTaxRate;IsDirty;PROPOSALHOURS;COMMITTEDHOURS;TOTALTIME;COMPLETEDTIME;REMAININGTIME;PERCENTCOMPLETE;" + GetTotalsList();
    }
    /// <summary>
    /// Each name here must exist as a column on Projects and on each table queried in
    /// BuildTotalQuery, because RecalcProject and BuildTotalQuery use this one list for both sides.
    /// </summary>
    static string GetTotalsList()
    {
        return "Materials;CostMaterials;MatNoTax;MatTaxable;TripCharge;Labor;CostLabor;LaborTaxable;LaborNoTax;Service;CostService;ServiceTaxable;ServiceNoTax;TaxSubTotal;NonTaxSubTotal;SubTotal;DiscountAmt;CostSalesTax;ProfitSalesTax;CostDiscount;CostSubTotal;CostTotal;ProfitLabor;ProfitMaterials;ProfitOther;ProfitFreight;profitService;profitDiscount;ProfitSubTotal;ProfitTotal;SalesTax;Total;ExciseTax;Premium;OtherCharges;Freight;TotalItemDiscount;TotalOrderDiscount;TotalPartnerDiscount;PDTotal";
    }
    [SqlTrigger(Name = "ProjectUpdate", Target = "Projects", Event = "FOR INSERT, UPDATE, DELETE")]
    public static void ProjectUpdate()
    {
        DataSet dDataSet;
        DataSet mDataSet;
        DataRow inDataRow;
        DataRow deldRow;
        string s_Table_Name = "Projects";
        SqlTriggerContext tcInfo = SqlContext.TriggerContext;
        string c_ErrBase = "Projects.ProjectUpdate ";

        try
        {
            if (tcInfo.TriggerAction == TriggerAction.Delete)
            {

                // Each deleted project unlinks its child records rather than deleting them, so
                // those records stay in place with a null ProjectUID.
                dDataSet = GetDeletedDataSet(s_Table_Name);

                if (dDataSet != null)
                {
                    foreach (DataRow dRow in dDataSet.Tables["Table"].Rows)
                    {
                        deldRow = GetDeletedRow(dRow["UID"].ToString(), s_Table_Name);
                        execQuery("Update Proposal set ProjectUID = null where ProjectUID = @p1", deldRow["UID"]);
                        execQuery("Update Service set ProjectUID = null where ProjectUID = @p1", deldRow["UID"]);
                        execQuery("Update Install set ProjectUID = null where ProjectUID = @p1", deldRow["UID"]);
                        execQuery("Update Invoice set ProjectUID = null where ProjectUID = @p1", deldRow["UID"]);

                        DeleteCustoms(globals.tSubModule.tsProjects, deldRow["UID"].ToString());
                    }
                }
            }
            else if (tcInfo.TriggerAction == TriggerAction.Update || tcInfo.TriggerAction == TriggerAction.Insert)
            {
                
                mDataSet = GetInsertedDataSet(s_Table_Name);

                foreach (DataRow dRow in mDataSet.Tables["Table"].Rows)
                {

                    inDataRow = GetInsertedRow(dRow["UID"].ToString(), s_Table_Name);

                    // Recalculation and the write-back both happen inside SetTotals, once for each
                    // inserted or updated row.
                    SetTotals(inDataRow);
                }
            }
        }
        catch (Exception ex)
        {
            writeELog(c_ErrBase, ex.Message, ex);
            throw ex;
        }
    }

    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void CalcProjectTotals(string UID, out bool result)
    {
        DataRow dRow;
        string c_ErrBase = "Projects.CalcProjectTotals " + QuotedStr(UID);

        result = false;

        try
        {
            // Only the stored row is read and handed to UpdateTable with the field list "UID"; the
            // totals are recalculated in ProjectUpdate when the Projects table is inserted or
            // updated. result is false when no row has that UID.
            dRow = getDataByUID("Projects", UID);
            if (dRow != null)
            {
                UpdateTable(dRow, "Projects", "UID");
                result = true;
            }
            else
                result = false;


        }

        catch (Exception ex)
        {
            writeELog(c_ErrBase, ex.Message, ex);
            throw ex;
        }
    }
    /// <summary>
    /// Recalculation must come before UpdateCodes and the write, and the list from UpdateCodes ends
    /// in ";", so the combined list reads like "ProjStatus;Manager;LaborTaxRate;...".
    /// </summary>
    static void SetTotals(DataRow dRow)
    {
        string c_List;
        string c_ErrBase = "Projects.SetTotals " + QuotedStr(dRow["UID"].ToString());

        try
        {
            RecalcProject(dRow);
            c_List = UpdateCodes(dRow);


            UpdateTable(dRow, "Projects", c_List + GetFList());

        }
        catch (Exception ex)
        {
            writeELog(c_ErrBase, ex.Message, ex);
            throw ex;
        }

    }
    /// <summary>
    /// Fills the total fields of dRow from the linked records, sets the hour fields and the percent
    /// complete, and clears ISDIRTY; nothing is written to the database here.
    /// </summary>
    public static void RecalcProject(DataRow dRow)
    {
        string c_List = GetTotalsList();
        string[] F = c_List.Split(';');
        DataSet dDataSet = null;
        DataRow mRow = null;
        decimal CommittedHours, proposalHours, TotalHours, CompletedHours, RemainingHours;
        Int32 PercentComplete;
        string c_ErrBase = "Projects.RecalcProject " + QuotedStr(dRow["UID"].ToString());

        try
        {
            // Every total field is reset to 0 first so that values from earlier runs are not
            // carried into the sums below.
            foreach (string c_Lookup in F)
            {
                dRow[c_Lookup] = 0;
            }

            // BuildTotalQuery uses UID only in its error text; the value reaches the query through
            // the @p1 parameter.
            dDataSet = getDataSet(BuildTotalQuery(dRow["UID"].ToString()), dRow["UID"]);

            if (dDataSet != null)
            {
                // The query yields one aggregate row for each of its four parts (Service, Install,
                // open Proposal, non-order Invoice), and each field is added across those rows.
                foreach (DataRow dsRow in dDataSet.Tables["Table"].Rows)
                {
                    foreach (string c_Lookup in F)
                    {
                        dRow[c_Lookup] = GetDecimal(dRow[c_Lookup].ToString()) + GetDecimal(dsRow[c_Lookup].ToString());

                    }

                }

            }

            // Committed hours are the scheduled task hours on service, install and non-order
            // invoice records of the project, whether closed or not.
            mRow = getDataRow("Select coalesce(sum(ScheduledHours), 0) as TotalHours from ordertask where orderuid in " +
                        " (select UID from Service where projectuid = @p1 union " +
                        " select UID from Install where projectuid = @p1 union " +
                        " select UID from Invoice where IsFromOrder = 'false' and " +
                        " projectuid = @p1)", dRow["UID"]);

            if (mRow != null)
                CommittedHours = GetDecimal(mRow["TotalHours"].ToString());
            else
                CommittedHours = 0;

            // Completed hours use the same sources but only records marked closed.
            mRow = getDataRow("Select coalesce(sum(ScheduledHours), 0) as TotalHours from ordertask where orderuid in " +
                    " (select UID from Service where closed = 'true' and projectuid = @p1 union " +
                    " select UID from Install where closed = 'true' and projectuid = @p1 union " +
                    " select UID from Invoice where IsFromOrder = 'false' and closed = 'true' and " +
                    " projectuid = @p1)", dRow["UID"]);

            if (mRow != null)
                CompletedHours = GetDecimal(mRow["TotalHours"].ToString());
            else
                CompletedHours = 0;

            // Proposal hours come from task rows of the project's open proposals.
            mRow = getDataRow("Select coalesce(sum(ScheduledHours), 0) as TotalHours from proptask where orderuid in  " +
                " (select UID from Proposal where closed = 'false' and projectuid = @p1)", dRow["UID"]);

            if (mRow != null)
                proposalHours = GetDecimal(mRow["TotalHours"].ToString());
            else
                proposalHours = 0;

            TotalHours = CommittedHours + proposalHours;

            RemainingHours = TotalHours - CompletedHours;

            // Example: 40 total hours with 10 completed leaves 30 remaining and gives 25 percent.
            // When remaining is zero or less, including a project with no hours at all, the result
            // is 100 and the division is skipped.
            if (RemainingHours > 0)
                PercentComplete = (Int32)(Math.Truncate(((CompletedHours/ TotalHours) * 100)));
            else
                PercentComplete = 100;


            dRow["PROPOSALHOURS"] = proposalHours;
            dRow["COMMITTEDHOURS"] = CommittedHours;
            dRow["TOTALTIME"] = TotalHours;
            dRow["COMPLETEDTIME"] = CompletedHours;
            dRow["REMAININGTIME"] = RemainingHours;
            dRow["PERCENTCOMPLETE"] = PercentComplete;
            dRow["ISDIRTY"] = false;

        }
        catch (Exception ex)
        {
            writeELog(c_ErrBase, ex.Message, ex);
            throw ex;
        }

    }

    /// <summary>
    /// Builds four SELECTs joined by UNION ALL, each summing every total field with coalesce so an
    /// empty source gives 0 rather than NULL, for example "coalesce(sum(Materials), 0) as
    /// Materials".
    /// </summary>
    static string BuildTotalQuery(string UID)
    {

        string c_List = GetTotalsList();
        string[] F = c_List.Split(';');
        string Lead = "";
        string c_Query;
        string c_AList = "";
        string c_ErrBase = "Projects.BuildTotalQuery " + QuotedStr(UID);

        try
        {
            foreach (string c_Lookup in F)
            {
                c_AList = c_AList + Lead + "coalesce(sum(" + c_Lookup + "), 0) as " + c_Lookup;
                Lead = ", ";
            }

            // Every part repeats the @p1 parameter, so one project UID value serves all four.
            c_Query = " Select " + c_AList + " from Service where ProjectUID = @p1";
            c_Query = c_Query + " union all ";
            c_Query = c_Query + " Select " + c_AList + " from Install where ProjectUID = @p1";
            c_Query = c_Query + " union all ";
            c_Query = c_Query + " Select " + c_AList + " from Proposal where closed = 'false' and ProjectUID = @p1";
            c_Query = c_Query + " union all ";
            c_Query = c_Query + " Select " + c_AList + " from Invoice where IsFromOrder = 'false' and ProjectUID = @p1";

            return c_Query;

        }

        catch (Exception ex)
        {
            writeELog(c_ErrBase, ex.Message, ex);
            throw ex;
        }
    }

    /// <summary>
    /// The three lists run in parallel: the display field on the row, the UID field it is keyed by
    /// and the table the name is looked up in.
    /// </summary>
    static string UpdateCodes(DataRow dRow)
    {
        string c_List;
        string Lead = "";
        List<string> Lookup = new List<string>();
        List<string> Lookup1 = new List<string>();
        List<string> Lookup2 = new List<string>();

        string c_ErrBase = "Projects.UpdateCodes " + QuotedStr(dRow["UID"].ToString());

        try
        {
            Lookup.Add("ProjStatus");
            Lookup1.Add("ProjStatusUID");
            Lookup2.Add("ProjStatus");

            Lookup.Add("Manager");
            Lookup1.Add("ManagerUID");
            Lookup2.Add("SMPUser");

            for (int i = 0; i < Lookup.Count; i++)
                UpdateCodeValues(dRow, Lookup[i], Lookup1[i], Lookup2[i]);

            c_List = "";

            // Returns the display field names joined by ";" with a trailing ";", here
            // "ProjStatus;Manager;", so that SetTotals can prepend them to GetFList.
            for (int i = 0; i < Lookup.Count; i++)
            {
                c_List = c_List + Lead + Lookup[i];
                Lead = ";";
            }
            c_List = c_List + ";";

            return c_List;
        }

        catch (Exception ex)
        {
            writeELog(c_ErrBase, ex.Message, ex);
            throw ex;
        }
    }


};
