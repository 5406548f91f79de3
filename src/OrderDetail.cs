/*
 * Keeps the order, proposal, recurring and RO detail lines consistent from inside SQL Server CLR
 * triggers. Each trigger reads the affected rows one UID at a time. On delete it removes the
 * line's Mat, Task and Services rows and refreshes the parent through dbglobals. On insert or
 * update it passes the new and old row to DetailTableUpdate, which numbers new lines, derives
 * invoice or conversion state, gets subtotal sums from SubTotalDetail and writes the derived
 * columns back, before changes are pushed to child tables, order totals or the RO header.
 * UpdateDetailRecord copies a labor, service or item row into a detail line keyed by DetailUID,
 * and BuildItemSelectTable fills a selection table with an order's or proposal's lines.
 */
using System;
using System.Data;
using System.Data.SqlTypes;
using Microsoft.SqlServer.Server;
using System.Collections.Generic;



    /// <summary>
    /// Holds only static members. The four trigger methods are bound by their SqlTrigger attributes
    /// to the OrderDetail, PropDetail, RecurDetail and RODetail tables, and the private helpers
    /// below are shared by them.
    /// </summary>
    public class OrderDetail
    {
        /// <summary>
        /// Returns the semicolon-separated column names that UpdateDetailRecord hands to
        /// dbRoutines.UpdateTable when it rewrites an existing detail line; for an RO line the
        /// schedule columns are appended to this list. A column that UpdateDetailRecord newly fills
        /// on the target row must also be added here to be part of that update.
        /// </summary>
        public static string GetFList()
        {
            return "UID" + ";" +
                "OrderUID" + ";" +
                "ItemTypeCode" + ";" +
                "ItemType" + ";" +
                "Sequence" + ";" +
                "DetailUID" + ";" +
                "ItemName" + ";" +
                "ItemText" + ";" +
                "ItemDate" + ";" +
                "ItemQuantity" + ";" +
                "totalCost" + ";" + 
                "TotalPrice" + ";" +
                "TotalProfit" + ";" +
                "ClassUID" + ";" +
                "Class" + ";" +
                "TotalDiscount" + ";" +
                "ParentUID" + ";" +
                "ParentRecUID" + ";" + 
                "CustEQUID" + ";" +
                "CustEQItem" + ";" +
                "CustEQSerial" + ";" +
                "SLACatUID" + ";" +
                "SLACategory" + ";" +
                "LineNumber" + ";" +
                "PrintHide" + ";" +
                "hasJit" + ";" +
                "hasAllocated" + ";" +
                "fullClassName"; 
             }

            /// <summary>
            /// Runs for every insert, update or delete on OrderDetail. The affected rows are read
            /// through dbRoutines helpers by table name and handled one UID at a time, so a
            /// statement touching several lines runs the whole sequence once per line.
            /// </summary>
            [Microsoft.SqlServer.Server.SqlTrigger(Name = "OrderDetailTableUpdate", Target = "OrderDetail", Event = "FOR INSERT, UPDATE, DELETE")]
            public static void OrderDetailTableUpdate()
            {
                DataSet ds;
                DataSet dsOld;
                DataRow dRow;
                // Later code and the helpers treat a null dOld as a newly inserted line, so it
                // starts out null.
                DataRow dOld = null;
                bool Result = false;

                // Passed to the dbRoutines and dbglobals helpers; it selects which trigger rows
                // are read and which table the numbering queries in DetailTableUpdate run against.
                String TableName = "OrderDetail";
                Boolean isSubTotal = false;

                SqlTriggerContext triggContext = SqlContext.TriggerContext;
                String procString = "OrderDetail.OrderDetailTableUpdate ";

                try
                {
                
                    // Only the three actions named in the attribute reach this method; any other
                    // action would fall through both branches and do nothing.
                    if(triggContext.TriggerAction == TriggerAction.Delete)
                    {
                        //Delete any childeren
                        dsOld = dbRoutines.GetDeletedDataSet(TableName);
                        // A null deleted set skips both the child cleanup and the header refresh.
                        if(dsOld != null)
                        {
                            //Delete the child record for each master record.
                            foreach (DataRow dr in dsOld.Tables["Table"].Rows)
                            {
                                // The full deleted row is fetched again by UID so that DetailUID
                                // and the parent columns used by UpdateAllChildren are available.
                                dRow = dbRoutines.GetDeletedRow(dr["UID"].ToString(), TableName);
                                
                                // Child Mat, Task and Services rows are matched on their own UID
                                // against this line's DetailUID, which UpdateDetailRecord sets to
                                // the UID of the source record the line was built from. They are
                                // removed before UpdateAllChildren runs with the true flag, which
                                // only this delete path passes.
                                dbRoutines.execQuery("Delete from OrderMat where UID = @p1", dRow["DetailUID"]);
                                dbRoutines.execQuery("Delete from OrderTask where uid = @p1", dRow["DetailUID"]);
                                dbRoutines.execQuery("Delete from OrderServices where uid = @p1", dRow["DetailUID"]);

                                //Update the header
                                dbglobals.UpdateAllChildren(dRow, true, "OrderDetail", false, false, true);
                                
                            } // foreach

                        }  //if dsDeleted;

                     }
                    else if ((triggContext.TriggerAction == TriggerAction.Update) || (triggContext.TriggerAction == TriggerAction.Insert))
                        {
                            ds = dbRoutines.GetInsertedDataSet(TableName);
                            foreach (DataRow dr in ds.Tables["Table"].Rows)
                            {
                                dRow = dbRoutines.GetInsertedRow(dr["UID"].ToString(), TableName);
                                
                                // The deleted set is searched with the same UID: for an update
                                // this gives the values before the change, and for an insert the
                                // code below works with a null old row.
                                dOld = dbRoutines.GetDeletedRow(dRow["UID"].ToString(), "OrderDetail");
                                // A fractional Sequence marks a subtotal line: 3.5 % 1 gives 0.5,
                                // so isSubTotal is true, while 3 % 1 gives 0. It is read from the
                                // row as it arrived, before DetailTableUpdate may renumber a new
                                // line.
                                isSubTotal = ((globals.GetDecimal(dRow["Sequence"]) % 1) != 0);
                                
                                // Order matters: DetailTableUpdate changes dRow in place,
                                // numbering the line and setting its derived columns, and the
                                // propagation calls below then work from that updated row.
                                DetailTableUpdate(dRow, dOld, TableName, false, false);

                                // UpdateFromParent and the three UpdateDetailsFromParent calls all
                                // receive both the new and the old row, the old one being null for
                                // an insert; subtotal lines additionally get UpdateAllChildren
                                // with the false flag.
                                dbglobals.UpdateFromParent(dRow, dOld, TableName, "", false, false, true);
                                if(isSubTotal) dbglobals.UpdateAllChildren(dRow, false, TableName, false, false, true);
                                
                                // update Child Details;
                                dbglobals.UpdateDetailsFromParent(dRow, dOld, "OrderTask");
                                dbglobals.UpdateDetailsFromParent(dRow, dOld, "OrderMat");
                                dbglobals.UpdateDetailsFromParent(dRow, dOld, "OrderServices");
                                
                                //update the order totals;
                                
                                if(dOld!= null)
                                    if (!globals.CompFields(dRow, dOld, "InvoicedCount"))
                                    {
                                        // Totals are recalculated only on an update whose
                                        // InvoicedCount differs from the old row; an insert never
                                        // gets here because dOld is null. CalcOrderTotals reports
                                        // through Result, and only when that comes back false is
                                        // CalcInvoiceTotals tried with the same OrderUID.
                                        Order.CalcOrderTotals(dRow["OrderUID"].ToString(), out Result);
                                        if (!Result) Invoice.CalcInvoiceTotals(dRow["OrderUID"].ToString(), out Result);
                                    }
                                

                            } //foreach
                        
                        } //if Insert or Update

                }
                catch (Exception ex)
                {
                    // The exception is logged with the trigger name and then rethrown, so the
                    // statement that fired the trigger receives the error.
                    dbglobals.writeELog(procString, ex.Message, ex);
                    throw ex;
                }

            } //OrderDetailTableUpate


            /// <summary>
            /// Same flow as the OrderDetail trigger, with PropMat, PropTask and PropServices as
            /// children. DetailTableUpdate is told this is a proposal, so it derives converted
            /// rather than invoiced state, and no order or invoice totals are recalculated
            /// afterwards.
            /// </summary>
            [Microsoft.SqlServer.Server.SqlTrigger(Name = "PropDetailTableUpdate", Target="PropDetail", Event="FOR INSERT, UPDATE, DELETE")]
            public static void PropDetailTableUpdate()
            {
                DataSet ds;
                DataSet dsOld;
                DataRow dRow;
                DataRow dOld;
                // SubTotalDetail lowercases the name before comparing it to propdetail, so this
                // spelling still selects its proposal branch there.
                String TableName = "propDetail";
                Boolean isSubTotal = false;

                SqlTriggerContext triggContext = SqlContext.TriggerContext;
                String procString = "OrderDetail.PropDetailTableUpdate ";

                try
                {

                    if (triggContext.TriggerAction == TriggerAction.Delete)
                    {
                        //Delete any childeren
                        dsOld = dbRoutines.GetDeletedDataSet(TableName);
                        if (dsOld != null)
                        {
                            //Delete the child record for each master record.
                            foreach (DataRow dr in dsOld.Tables["Table"].Rows)
                            {
                                dRow = dbRoutines.GetDeletedRow(dr["UID"].ToString(), TableName);

                                // Child rows go by the deleted line's DetailUID before the header
                                // refresh, in the same order as for order lines.
                                dbRoutines.execQuery("Delete from PropMat where UID = @p1", dRow["DetailUID"]);
                                dbRoutines.execQuery("Delete from PropTask where uid = @p1", dRow["DetailUID"]);
                                dbRoutines.execQuery("Delete from PropServices where uid = @p1", dRow["DetailUID"]);

                                //Update the header
                                dbglobals.UpdateAllChildren(dRow, true, TableName, false, false, true);

                            } // foreach

                        }  //if dsDeleted;

                    }
                    else if ((triggContext.TriggerAction == TriggerAction.Update) || (triggContext.TriggerAction == TriggerAction.Insert))
                    {
                        ds = dbRoutines.GetInsertedDataSet(TableName);
                        
                        foreach (DataRow dr in ds.Tables["Table"].Rows)
                        {
                            dRow = dbRoutines.GetInsertedRow(dr["UID"].ToString(), TableName);

                            dOld = dbRoutines.GetDeletedRow(dRow["UID"].ToString(), TableName);
                            // Same fractional test as for order lines: a Sequence such as 2.5
                            // marks a subtotal and triggers UpdateAllChildren below.
                            isSubTotal = ((globals.GetDecimal(dRow["Sequence"]) % 1) != 0);

                            // isProposal is true and isRecurring false, so the conversion columns
                            // and PropOrderLink drive the line's state.
                            DetailTableUpdate(dRow, dOld, TableName, true, false);
                            dbglobals.UpdateFromParent(dRow, dOld, TableName, "", false, false, true);
                            if (isSubTotal) dbglobals.UpdateAllChildren(dRow, false, TableName, false, false, true);

                            // update Child Details;
                            dbglobals.UpdateDetailsFromParent(dRow, dOld, "PropTask");
                            dbglobals.UpdateDetailsFromParent(dRow, dOld, "PropMat");
                            dbglobals.UpdateDetailsFromParent(dRow, dOld, "PropServices");
                            


                        } //foreach

                    } //if Insert or Update

                }
                catch (Exception ex)
                {
                    dbglobals.writeELog(procString, ex.Message, ex);
                    throw ex;
                }

            } //PropDetailTableUpate

            
            /// <summary>
            /// Recurring lines follow the same flow with RecurMat, RecurTask and RecurServices as
            /// children. DetailTableUpdate is called with isRecurring set, which skips invoice and
            /// conversion state and writes back only the names, totals and ordering columns.
            /// </summary>
            [Microsoft.SqlServer.Server.SqlTrigger(Name = "RecurDetailTableUpdate", Target="RecurDetail", Event="FOR INSERT, UPDATE, DELETE")]
            public static void RecurDetailTableUpdate()
            {
                DataSet ds;
                DataSet dsOld;
                DataRow dRow;
                DataRow dOld;
                // This name matches neither state branch in SubTotalDetail, so a recurring
                // subtotal gets its cost, price, profit and discount sums but no invoice or
                // conversion state.
                String TableName = "recurDetail";
                Boolean isSubTotal = false;

                SqlTriggerContext triggContext = SqlContext.TriggerContext;
                String procString = "OrderDetail.RecurDetailTableUpdate ";

                try
                {

                    if (triggContext.TriggerAction == TriggerAction.Delete)
                    {
                        //Delete any childeren
                        dsOld = dbRoutines.GetDeletedDataSet(TableName);
                        if (dsOld != null)
                        {
                            //Delete the child record for each master record.
                            foreach (DataRow dr in dsOld.Tables["Table"].Rows)
                            {
                                dRow = dbRoutines.GetDeletedRow(dr["UID"].ToString(), TableName);

                                dbRoutines.execQuery("Delete from RecurMat where UID = @p1", dRow["DetailUID"]);
                                dbRoutines.execQuery("Delete from RecurTask where uid = @p1", dRow["DetailUID"]);
                                dbRoutines.execQuery("Delete from RecurServices where uid = @p1", dRow["DetailUID"]);

                                //Update the header
                                dbglobals.UpdateAllChildren(dRow, true, TableName, false, false, true);

                            } // foreach

                        }  //if dsDeleted;

                    }
                    else if ((triggContext.TriggerAction == TriggerAction.Update) || (triggContext.TriggerAction == TriggerAction.Insert))
                    {
                        ds = dbRoutines.GetInsertedDataSet(TableName);

                        foreach (DataRow dr in ds.Tables["Table"].Rows)
                        {
                            dRow = dbRoutines.GetInsertedRow(dr["UID"].ToString(), TableName);

                            dOld = dbRoutines.GetDeletedRow(dRow["UID"].ToString(), TableName);
                            isSubTotal = ((globals.GetDecimal(dRow["Sequence"]) % 1) != 0);

                            // isRecurring is true, so no state is derived and no link table is
                            // read for these lines.
                            DetailTableUpdate(dRow, dOld, TableName, false, true);
                            dbglobals.UpdateFromParent(dRow, dOld, TableName, "", false, false, true);
                            if (isSubTotal) dbglobals.UpdateAllChildren(dRow, false, TableName, false, false, true);

                            // update Child Details;
                            dbglobals.UpdateDetailsFromParent(dRow, dOld, "RecurTask");
                            dbglobals.UpdateDetailsFromParent(dRow, dOld, "RecurMat");
                            dbglobals.UpdateDetailsFromParent(dRow, dOld, "RecurServices");



                        } //foreach

                    } //if Insert or Update

                }
                catch (Exception ex)
                {
                    dbglobals.writeELog(procString, ex.Message, ex);
                    throw ex;
                }

            } //RecurDetailTableUpdate


            /// <summary>
            /// RO lines share the recurring path through DetailTableUpdate but have no subtotal
            /// test or UpdateAllChildren call on insert or update. Instead, a change to the
            /// schedule fields is pushed to the RO children and the RO order header by
            /// UpdateRODetails.
            /// </summary>
            [Microsoft.SqlServer.Server.SqlTrigger(Name = "RODetailTableUpdate", Target="RODetail", Event="FOR INSERT, UPDATE, DELETE")]
            public static void RODetailTableUpdate()
            {
                DataSet ds;
                DataSet dsOld;
                DataRow dRow;
                DataRow dOld;
                String TableName = "roDetail";
                SqlTriggerContext triggContext = SqlContext.TriggerContext;
                String procString = "OrderDetail.RODetailTableUpdate ";

                try
                {

                    if (triggContext.TriggerAction == TriggerAction.Delete)
                    {
                        //Delete any childeren
                        dsOld = dbRoutines.GetDeletedDataSet(TableName);
                        if (dsOld != null)
                        {
                            //Delete the child record for each master record.
                            foreach (DataRow dr in dsOld.Tables["Table"].Rows)
                            {
                                dRow = dbRoutines.GetDeletedRow(dr["UID"].ToString(), TableName);

                                dbRoutines.execQuery("Delete from ROMat where UID = @p1", dRow["DetailUID"]);
                                dbRoutines.execQuery("Delete from ROTask where uid = @p1", dRow["DetailUID"]);
                                dbRoutines.execQuery("Delete from ROServices where uid = @p1", dRow["DetailUID"]);

                                //Update the header
                                dbglobals.UpdateAllChildren(dRow, true, TableName, false, false, true);

                            } // foreach

                        }  //if dsDeleted;

                    }
                    else if ((triggContext.TriggerAction == TriggerAction.Update) || (triggContext.TriggerAction == TriggerAction.Insert))
                    {
                        ds = dbRoutines.GetInsertedDataSet(TableName);

                        foreach (DataRow dr in ds.Tables["Table"].Rows)
                        {
                            dRow = dbRoutines.GetInsertedRow(dr["UID"].ToString(), TableName);

                            dOld = dbRoutines.GetDeletedRow(dRow["UID"].ToString(), TableName);

                            // Called with isRecurring true, as in the recurring trigger, so no
                            // invoice state is tracked on RO lines.
                            DetailTableUpdate(dRow, dOld, TableName, false, true);
                            // if there was an update to any date or duration, calculate the new next date from this date
                            if((dOld == null) || 
                                ((dOld != null) && (
                                !dOld["Duration"].Equals(dRow["Duration"]) || 
                                !dOld["FreqIndex"].Equals(dRow["FreqIndex"]) || 
                                !dOld["NextDate"].Equals(dRow["NextDate"]))))
                            {
                                // Reached for every insert and for any update where Duration,
                                // FreqIndex or NextDate differs; Frequency alone is not compared.
                                // Values are compared with Equals, under which two DBNull values
                                // are equal, so null to null is no change. A NextDate that
                                // globals.isNullDate reports as empty stops the push entirely.
                                if(!globals.isNullDate(dRow["NextDate"].ToString()))
                                    UpdateRODetails(dRow);

                             }

                            // Runs after UpdateRODetails, so when the schedule was pushed the RO
                            // children already hold it before UpdateDetailsFromParent touches
                            // them.
                            dbglobals.UpdateFromParent(dRow, dOld, TableName, "", false, false, true);

                            // update Child Details;
                            dbglobals.UpdateDetailsFromParent(dRow, dOld, "ROTask");
                            dbglobals.UpdateDetailsFromParent(dRow, dOld, "ROMat");
                            dbglobals.UpdateDetailsFromParent(dRow, dOld, "ROServices");


                        } //foreach

                    } //if Insert or Update

                }
                catch (Exception ex)
                {
                    dbglobals.writeELog(procString, ex.Message, ex);
                    throw ex;
                }

            } //RODetailTableUpdate

            

        /// <summary>
        /// Derives and writes back the computed columns of one detail line: numbering for a new
        /// line, invoice or conversion state for non-recurring lines, the item type and SLA
        /// category names, and subtotal sums through SubTotalDetail. The triggers pass false/false
        /// for orders, true/false for proposals and false/true for recurring and RO lines.
        /// </summary>
        private static void DetailTableUpdate(DataRow dRow, DataRow dOld, String TableName, Boolean isProposal, Boolean isRecurring)
        {
            String ListItemField;
            String ListItemDes;
            String ListQtyField;
            String ListUpdateField;
            String ListLinkTable;

            globals.tInvState newInvState;
            String strInvState;
            String ListNullFields;

            decimal iCount;

            DataRow dr = null;
            decimal iSeq = 0;
            decimal iSortIndex = 0;
            DataRow sRow = null;

            // Carries all arguments so the error log shows which line, table and mode failed.
            String procString = "OrderDetail.DetailTableUpdate " + globals.QuotedStr(dRow["UID"].ToString()) + ", " + globals.QuotedStr(TableName) + ", " + globals.QuotedStr(isProposal.ToString()) + ", " + globals.QuotedStr(isRecurring.ToString());
                                  
            
            // Collects the semicolon-separated columns that UpdateTable writes back at the end;
            // each branch below sets it before the total and ordering columns are appended.
            ListNullFields = "";

            try
            {
                // Only a freshly inserted line with no Sequence is numbered. Its Sequence becomes
                // one past the highest among its siblings, so with siblings at 1, 2 and 4 it gets
                // 5, and with none Coalesce gives 0 and it gets 1.
                if ((dOld == null) && (globals.GetDecimal(dRow["Sequence"].ToString()).Equals(0)))
                {
                    // Siblings are the lines under the same ParentRecUID when GetLongInt gives a
                    // positive value; otherwise they are all lines of the order.
                    if (globals.GetLongInt(dRow["ParentRecUID"].ToString()) > 0)
                        dr = dbRoutines.getDataRow("Select Coalesce(max(Sequence), 0)  as cSeq  from " + TableName + " where ParentRecUID = @p1", dRow["ParentRecUID"]);
                    else dr = dbRoutines.getDataRow("Select Coalesce(max(Sequence), 0)  as cSeq from " + TableName + " where OrderUID = @p1", dRow["OrderUID"]);

                    iSeq = globals.GetDecimal(dr["cSeq"].ToString());
                    iSeq = iSeq + 1;

                    if(globals.GetDecimal(dRow["Sequence"].ToString()) == 0) 
                        dRow["Sequence"] = iSeq;
                    
                    if (globals.GetLongInt(dRow["ParentRecUID"].ToString()) > 0)
                        dr = dbRoutines.getDataRow("Select Coalesce(max(pSortIndex), 0)  as pSeq  from " + TableName + " where ParentRecUID = @p1", dRow["ParentRecUID"]);
                    else dr = dbRoutines.getDataRow("Select Coalesce(max(pSortIndex), 0)  as pSeq from " + TableName + " where OrderUID = @p1", dRow["OrderUID"]);

                    iSortIndex = globals.GetDecimal(dr["pSeq"].ToString());
                    // pSortIndex is taken from its own maximum with the same sibling rule, so it
                    // can differ from Sequence on a new line; it is only filled when the row
                    // brought none.
                    iSortIndex++;

                    if (globals.GetDecimal(dRow["pSortindex"].ToString()) == 0)
                        dRow["pSortIndex"] = iSortIndex;
                }
                else
                {
                    // Every other case, an update or an insert that already carries a Sequence,
                    // copies Sequence into pSortIndex, so after such a pass the two match,
                    // fractional subtotal numbers included.
                    iSeq = globals.GetDecimal(dRow["Sequence"].ToString());
                    dRow["pSortIndex"] = iSeq;
                }
               

                // Recurring lines skip state tracking. For the others the defaults name the
                // invoice columns and orderInvLink, and a proposal swaps in the conversion columns
                // and PropOrderLink, with OrderQty as the quantity summed.
                if (!isRecurring)
                {

                    //Select the list item fields for the invoice state
                    ListItemField = "InvoiceStateCode";
                    ListItemDes = "InvoiceState";
                    ListUpdateField = "InvoicedCount";
                    ListQtyField = "InvoicedQty";
                    ListLinkTable = "orderInvLink";

                    if (isProposal)
                    {
                        ListItemField = "ConvertedStateCode";
                        ListItemDes = "ConvertedState";
                        ListUpdateField = "ConvertedCount";
                        ListQtyField = "OrderQty";
                        ListLinkTable = "PropOrderLink";

                    }


                    // Update the invoice State fields 
                    //  only if its not a subtotal or spacer
                    if (globals.GetInt(dRow["ItemTypeCode"].ToString()) != (int)globals.tODItemType.tODText)
                    {
                        //determine the quantity from the row
                        Decimal tQty = globals.GetDecimal(dRow["ITEMQUANTITY"].ToString());

                        // The linked quantity is the sum of the chosen quantity column over every
                        // link row whose detailuid is this line; Coalesce turns no links into 0.
                        // It is stored in the count column before the state is chosen. Text lines
                        // skip this block entirely.
                        sRow = dbRoutines.getDataRow("Select coalesce(sum(" + ListQtyField + "), 0) as iCount from " + ListLinkTable + "  where detailuid = @p1", dRow["UID"]);
                                
                        iCount = globals.GetDecimal(sRow["iCount"].ToString());

                        dRow[ListUpdateField] = iCount;

                        // Tested in this order: equal is fully, nothing linked is not, a larger
                        // line quantity is partial, otherwise over. With quantity 5, linked 5 is
                        // fully, 0 is not, 2 is partial and 7 is over. A zero-quantity line with
                        // nothing linked counts as fully, because equality is tested first.
                        if (tQty == iCount)
                        {
                            if(isProposal) 
                                newInvState = globals.tInvState.tConvFully;
                            else
                                newInvState = globals.tInvState.tInvFully;
                        }
                        else if (iCount == 0) 
                        {
                            if (isProposal)
                                newInvState = globals.tInvState.tConvNot;
                            else
                                newInvState = globals.tInvState.tInvNot;
                        }
                        else if (tQty > iCount)
                        {
                            if (isProposal)
                                newInvState = globals.tInvState.tConvPartial;
                            else
                                newInvState = globals.tInvState.tInvPartial;
                        } 
                        else
                        {
                            if (isProposal)
                                newInvState = globals.tInvState.tConvOver;
                            else
                                newInvState = globals.tInvState.tInvOver;
                        }

                        // InvoiceStateToStr gives the display text stored beside the numeric code;
                        // proposals use the same function for their conversion states.
                        strInvState = globals.InvoiceStateToStr((int)newInvState);

                        dRow[ListItemField] = (int)newInvState;
                        dRow[ListItemDes] = strInvState;
                        // The state, its text and the count are written back only on this path;
                        // text and recurring lines write back only the SLA and type names besides
                        // the totals and ordering.
                        ListNullFields = ListItemField + ";" + ListItemDes + ";" + ListUpdateField + ";SLACategory;ItemType";
                    }
                    else
                        ListNullFields = "SLACategory;ItemType";
                } 
                else
                {
                    ListNullFields = "SLACategory;ItemType";
                }

                // ItemType and SLACategory are display copies refreshed from ItemTypeCode and
                // slaCatUID on every pass; an empty slaCatUID sets the name to an empty string.
                String strItemType = globals.ItemTypeToStr(globals.GetInt(dRow["ItemTypeCode"].ToString()));
                String strslaCategory;

                if (!globals.IsEmpty(dRow["slaCatUID"].ToString()))
                    strslaCategory = dbglobals.GetNameByUID("SLACategory", dRow["SLACATUID"].ToString());
                else strslaCategory = "";

                dRow["SLACategory"] = strslaCategory;
                dRow["ItemType"] = strItemType;

                // Runs after the names are set and before the write-back, because it can overwrite
                // the four totals and, for subtotal order and proposal lines, the state columns in
                // dRow.
                SubTotalDetail(TableName, dRow);

                // These are the only columns written back, with the Sequence a new line is
                // numbered with above.
                ListNullFields = ListNullFields + ";totalcost;totalprice;totalprofit;totaldiscount;pSortIndex;Sequence";

                if (ListNullFields != "")
                    dbRoutines.UpdateTable(dRow, TableName, ListNullFields);

            } // try

            catch (Exception ex)
            {
                dbglobals.writeELog(procString, ex.Message, ex);
                throw ex;
            }
           
        } //DetailTableUpdate

        
        
        /// <summary>
        /// For a subtotal line, marked by ItemTypeCode or the IsSubTotal flag, sums cost, price,
        /// profit and discount over the lines it covers into dRow, and for orders and proposals
        /// sets an all-or-nothing state. For any other line it issues a no-op update on the order's
        /// subtotal rows. It only changes dRow; the caller writes it back.
        /// </summary>
        private static void SubTotalDetail(String TableName, DataRow dRow)
        {
            DataRow dr = null;
            List<String> sqlStr = new List<string>();
            String tIDs;
            int iCount = 0;
            globals.tInvState newInvState;
            String strInvState;
            String procString = "OrderDetail.SubTotalDetail " + globals.QuotedStr(TableName) + ", " + globals.QuotedStr(dRow["UID"].ToString());

            try
            {

                if ((globals.GetInt(dRow["ItemTypeCode"].ToString()) == (int)globals.tODItemType.tODSubTotalItem) || (globals.GetBoolean(dRow["IsSubTotal"].ToString())))
                {
                    // The covered lines are gathered in a temporary table named by GetUID with the
                    // #tOD prefix; a leading # makes it a session-local temporary table in SQL
                    // Server. GetAllChildren fills it and returns a count in iCount.
                    tIDs = globals.GetUID("#tOD");

                    // A subtotal with a ParentUID gathers the children of that parent; one without
                    // gathers its own children.
                    if (!globals.IsEmpty(dRow["ParentUID"].ToString()))
                        dbglobals.GetAllChildren(dRow["ParentUID"].ToString(), TableName, tIDs, out iCount);
                    else
                    {
                        dbglobals.GetAllChildren(dRow["UID"].ToString(), TableName, tIDs, out iCount);
                        // With no children found, a fresh name is taken and the table is created
                        // by SELECT INTO from every line of the order whose ItemTypeCode is
                        // non-zero and which is not flagged as a subtotal, so such a subtotal sums
                        // across the whole order.
                        if (iCount == 0)
                        {
                            tIDs = globals.GetUID("#tOD");
                            dbRoutines.execQuery("Select UID into " + tIDs + " from " + TableName + " where ItemTypeCode <> 0 and  isSubTotal = 'false' and orderUID = @p1", dRow["OrderUID"]);

                        }

                    }
                    // Rows are excluded both by the IsSubTotal flag and by the subtotal item type,
                    // so no subtotal's sums are added into another. Coalesce makes an empty set
                    // total 0 rather than null.
                    sqlStr.Add("Select Coalesce(sum(a.TotalCost), 0) as TotalCost, coalesce(sum(a.TotalPrice), 0) as TotalPrice,");
                    sqlStr.Add("coalesce(sum(a.TotalProfit), 0) as TotalProfit, coalesce(sum(a.TotalDiscount), 0) as TotalDiscount");
                    sqlStr.Add("from " + TableName + " a, " + tIDs + " b");
                    sqlStr.Add("where (a.UID = b.UID");
                    sqlStr.Add(") and isSubTotal = 'false'  and ItemTypeCode <> " + ((int)globals.tODItemType.tODSubTotalItem).ToString());


                    //Get the totals for the subtotal
                    dr = dbRoutines.GetDataRow(globals.ListToString(sqlStr));
                    // Copied into dRow only; DetailTableUpdate writes these four columns back
                    // through its fixed list.
                    dRow["TotalCost"] = dr["TotalCost"];
                    dRow["TotalPrice"] = dr["TotalPrice"];
                    dRow["TotalProfit"] = dr["TotalProfit"];
                    dRow["TotalDiscount"] = dr["TotalDiscount"];

                    sqlStr.Clear();

                    //Get Invoice values for the subtotals
                    if(TableName.ToLower() == "orderdetail")
                    {

                        // Order state for a subtotal is all or nothing: if the covered quantities
                        // sum to their invoiced counts it is fully invoiced and InvoicedCount
                        // becomes the subtotal's own ItemQuantity; any other result, partial or
                        // over included, is not invoiced with a count of 0. For example 10 ordered
                        // and 10 invoiced gives fully, while 10 and 6 gives not.
                        sqlStr.Add("Select coalesce(sum(ItemQuantity), 0) as qCount, coalesce(sum(InvoicedCount), 0) as iCount");
                        sqlStr.Add("from " + TableName + " a, " + tIDs + " b");
                        sqlStr.Add("where (a.UID = b.UID");
                        sqlStr.Add(") and isSubTotal = 'false'  and ItemTypeCode <> " + ((int)globals.tODItemType.tODSubTotalItem).ToString());

                        dr = dbRoutines.GetDataRow(globals.ListToString(sqlStr));

                        if(globals.GetDecimal(dr["qCount"].ToString()).Equals(globals.GetDecimal(dr["iCount"].ToString())))
                        {
                            newInvState = globals.tInvState.tInvFully;
                            strInvState = globals.InvoiceStateToStr((int)newInvState);
                            dRow["InvoiceStateCode"] = (int)newInvState;
                            dRow["InvoiceState"] = strInvState;
                            dRow["InvoicedCount"] = dRow["ItemQuantity"];
                        }
                        else
                        {
                            newInvState = globals.tInvState.tInvNot;
                            strInvState = globals.InvoiceStateToStr((int)newInvState);
                            dRow["InvoiceStateCode"] = (int)newInvState;
                            dRow["InvoiceState"] = strInvState;
                            dRow["InvoicedCount"] = 0;
                        }
                    }
                    else if(TableName.ToLower() == "propdetail")
                    {
                        // Proposals use the same all-or-nothing rule over ConvertedCount;
                        // recurring and RO table names match neither branch and get no state here.
                        sqlStr.Add("Select coalesce(sum(ItemQuantity), 0) as qCount, coalesce(sum(ConvertedCount), 0) as iCount");
                        sqlStr.Add("from " + TableName + " a, " + tIDs + " b");
                        sqlStr.Add("where (a.UID = b.UID");
                        sqlStr.Add(") and isSubTotal = 'false'  and ItemTypeCode <> " + ((int)globals.tODItemType.tODSubTotalItem).ToString());

                        dr = dbRoutines.GetDataRow(globals.ListToString(sqlStr));

                        if (globals.GetDecimal(dr["qCount"].ToString()).Equals(globals.GetDecimal(dr["iCount"].ToString())))
                        {
                            newInvState = globals.tInvState.tConvFully;
                            strInvState = globals.InvoiceStateToStr((int)newInvState);
                            dRow["ConvertedStateCode"] = (int)newInvState;
                            dRow["ConvertedState"] = strInvState;
                            dRow["ConvertedCount"] = dRow["ItemQuantity"];
                        }
                        else
                        {
                            newInvState = globals.tInvState.tConvNot;
                            strInvState = globals.InvoiceStateToStr((int)newInvState);
                            dRow["ConvertedStateCode"] = (int)newInvState;
                            dRow["ConvertedState"] = strInvState;
                            dRow["ConvertedCount"] = 0;
                        }

                    }



                } //if SubTotal
                else
                {
                    //Force an update to the subtotal records just in case a line has added or been
                    //deleted and needs to recalculate the subtotal. Use the Order UID to select records
                    // since the subtotal can now return in the middle of a list of detail records
                    // select where the item type = subtotal or if the isSubtotal flag has been set

                    dbRoutines.execQuery("Update " + TableName + " set UID = UID where OrderUID = @p1 and (IsSubTotal = 'true' or ItemTypeCode = " + ((int)globals.tODItemType.tODSubTotalItem).ToString() + ")", dRow["OrderUID"]);
                } // Else

                
            } 

            catch (Exception ex)
            {
                dbglobals.writeELog(procString, ex.Message, ex);
                throw ex;
            }

        } //SubtotalDetail


        /// <summary>
        /// Creates or refreshes the detail line that mirrors one source row (labor, service or
        /// item) in TableName, matching on DetailUID equal to the source UID. The source must carry
        /// the columns read below for its item type, plus the schedule columns when isRO is set. On
        /// success result is true and the target line's UID is returned.
        /// </summary>
        public static string UpdateDetailRecord(String TableName, DataRow dRow, int itemType, out Boolean result, Boolean isRO)
        {
            DataRow dTargetRow;
            Boolean isNewRecord = false;
            String strTxt;
            globals.tODItemType odItemType;
            decimal iSeq;

            String procString = "OrderDetail.UpdateDetailRecord " + globals.QuotedStr(TableName) + ", " + globals.QuotedStr(dRow["UID"].ToString()) + ", " + itemType.ToString() + ", " + globals.QuotedStr(isRO.ToString());

            try
            {
                //Check if the record exists
                dTargetRow = dbRoutines.getDataRow("Select * from " + TableName + "  Where DetailUID = @p1", dRow["UID"]);

                // A missing target means a new line; only then is a Sequence computed, one past
                // the order's highest, for example 7 when the largest is 6, and 1 when the order
                // has no lines.
                isNewRecord = (dTargetRow == null);
                result = false;
                
                if (isNewRecord)
                {
                    dTargetRow = dbRoutines.getDataRow("Select Coalesce(max(Sequence), 0)  as cSeq from " + TableName + " where OrderUID = @p1", dRow["OrderUID"]);
                    iSeq = globals.GetDecimal(dTargetRow["cSeq"].ToString());
                    iSeq++;
                }
                else
                    iSeq = 1;

                // A new line starts from NewRec with today's date and that Sequence; an existing
                // line keeps the Sequence and ItemDate it already has.
                if(isNewRecord)
                {    
                    //Make a new empty row so that we can assign the Flist values
                    dTargetRow = dbRoutines.NewRec(TableName, "OD");
                    dTargetRow["ITEMDATE"] = System.DateTime.Now.Date;
                    dTargetRow["Sequence"] = iSeq;
                }
                else
                    dTargetRow = dbRoutines.getDataRow("Select * from " + TableName + " where DetailUID = @p1", dRow["UID"]);
            
                // The int is cast straight to the enum, so any code other than the labor, service
                // and text members falls into the final item branch.
                odItemType = (globals.tODItemType) itemType;

                dTargetRow["ORDERUID"] = dRow["OrderUID"];
                dTargetRow["DETAILUID"] = dRow["UID"];
                dTargetRow["SLACATUID"] = dRow["SLACATUID"];
                dTargetRow["ClassUID"] = dRow["ClassUID"];
                dTargetRow["LineNumber"] = dRow["LineNumber"];
                dTargetRow["Class"] = dbglobals.GetNameByUID("Classes", dRow["ClassUID"].ToString());
                dRow["FullClassName"] = dbglobals.GetFullNameByUID("Classes", globals.GetString(dRow["ClassUID"]));
                dTargetRow["ITEMTYPECODE"] = itemType;
                // The source supplies the parent keys under dParentUID and dParentRecUID, which
                // become the line's ParentUID and ParentRecUID.
                dTargetRow["ParentUID"] = dRow["dParentUID"];
                dTargetRow["ParentRecUID"] = dRow["dParentRecUID"];
                // Equipment UID and item are copied together only when the source has a UID;
                // otherwise both are set to empty strings. The serial is copied either way.
                if (!globals.IsEmpty(dRow["CustEQUID"].ToString()))
                {
                    dTargetRow["CustEQUID"] = dRow["CustEQUID"];
                    dTargetRow["CustEQItem"] = dRow["CustEQItem"];
                } else
                {
                    dTargetRow["CustEQUID"] = "";
                    dTargetRow["CustEQItem"] = "";
                }
                dTargetRow["CustEQSerial"] = dRow["SerialNumber"];
                // The source's Internal flag becomes PrintHide on the line.
                dTargetRow["PrintHide"] = dRow["Internal"];


                // Labor lines name the tech, or the work group when no tech is set, put the start
                // time in ItemText, and bill BillHours when non-zero, else ScheduledHours. The
                // price comes from TotalCharge.
                if ((odItemType == globals.tODItemType.tODLabor) || (odItemType == globals.tODItemType.tODPackLabor))
                {
                    dTargetRow["ItemText"] = "Start :  " + dRow["StartDateTime"].ToString();
                    if (globals.IsEmpty(dRow["Tech"]))
                        dTargetRow["ItemName"] = dRow["WorkGroup"];
                    else
                        dTargetRow["ItemName"] = dRow["Tech"];

                    //Use bill hours if filled otherwise use scheduled hours
                    if (globals.GetDecimal(dRow["BillHours"].ToString()) != 0)
                        dTargetRow["ITEMQUANTITY"] = dRow["BILLHOURS"];
                    else
                        dTargetRow["ITEMQUANTITY"] = dRow["SCHEDULEDHOURS"];

                    dTargetRow["TOTALCOST"] = dRow["TotalCost"];
                    dTargetRow["TOTALPRICE"] = dRow["TOTALCHARGE"];
                    dTargetRow["TotalProfit"] = dRow["TotalProfit"];

                } else if ((odItemType == globals.tODItemType.tODService) || (odItemType == globals.tODItemType.tODPackService))
                {
                    // Services take ServiceName and InvoiceDesc, with the price from TotalRetail.
                    dTargetRow["ITEMNAME"] = dRow["SERVICENAME"];
                    dTargetRow["ITEMTEXT"] = dRow["InvoiceDESC"];
                    dTargetRow["ITEMQUANTITY"] = dRow["QUANTITY"];
                    dTargetRow["TOTALCOST"] = dRow["TOTALCOST"];
                    dTargetRow["TOTALPRICE"] = dRow["TOTALRETAIL"];
                    dTargetRow["TOTALPROFIT"] = dRow["TOTALPROFIT"];
                }
                else if(!(odItemType == globals.tODItemType.tODText))
                {
                    // Every other non-text type is treated as an item and also copies the item
                    // number and the HasJit and hasAllocated flags. A text line sets none of the
                    // name, quantity or total columns here, so a new text line keeps what NewRec
                    // gave it.
                    dTargetRow["ITEMTEXT"] = dRow["ITEMDESC"];
                    dTargetRow["ITEMNAME"] = dRow["ITEMNAME"];
                    dTargetRow["ITEMQUANTITY"] = dRow["QUANTITY"];
                    dTargetRow["TOTALCOST"] = dRow["TOTALCOST"];
                    dTargetRow["TOTALPRICE"] = dRow["TOTALRETAIL"];
                    dTargetRow["TOTALPROFIT"] = dRow["TOTALPROFIT"];
                    dTargetRow["ItemNumber"] = dRow["ItemNum"];
                    dTargetRow["HasJit"] = dRow["HasJit"];
                    dTargetRow["hasAllocated"] = dRow["hasAllocated"];
                    
                }
                

                // ItemName is cut to its first 40 characters, so a 55-character tech name keeps
                // only 40.
                strTxt = dTargetRow["ItemName"].ToString();
                if (strTxt.Length > 40)
                    dTargetRow["ItemName"] = strTxt.Substring(0, 40);
              
                dTargetRow["WhoEdit"] = dRow["WhoEdit"];
                dTargetRow["EditDateTime"] = System.DateTime.Now;
                dTargetRow["EditModule"] = dRow["EditModule"];

                // RO lines also copy Duration, FreqIndex, Frequency, NextDate and LastDate, the
                // columns the update list gains below.
                if (isRO)
                {
                    dTargetRow["duration"] = dRow["Duration"];
                    dTargetRow["FreqIndex"] = dRow["FreqIndex"];
                    dTargetRow["Frequency"] = dRow["Frequency"];
                    dTargetRow["NextDate"] = dRow["NextDate"];
                    dTargetRow["LastDate"] = dRow["LastDate"];
                }


                dTargetRow["TotalDiscount"] = dRow["TotalDiscount"];


                // A new line is inserted whole; an existing one is updated through the GetFList
                // columns, plus the schedule columns and LineNumber for RO.
                if (isNewRecord)
                    dbRoutines.InsertRecord(dTargetRow, TableName);
                else if (!isRO)
                    dbRoutines.UpdateTable(dTargetRow, TableName, GetFList());
                else dbRoutines.UpdateTable(dTargetRow, TableName, GetFList() + ";duration;freqindex;frequency;lastdate;nextdate;LineNumber");

                result = true;

                return dTargetRow["UID"].ToString();

            }

            catch (Exception ex)
            {
                dbglobals.writeELog(procString, ex.Message, ex);
                throw ex;
            }

        } //UpdateDetailRecord


        /// <summary>
        /// Pushes an RO line's schedule onto its roMat, roServices and roTask rows, matched by UID
        /// against the line's DetailUID. It then sets the RO order header's nextGeneration to the
        /// earliest NextDate across the order's RO lines. The RO trigger calls it only when the
        /// schedule changed and NextDate is set.
        /// </summary>
        public static void UpdateRODetails(DataRow dRow)
        {
            String cmdStr;
            DataRow dMinRow = null;
            List<Object> eList = new List<object>();

            String procString = "OrderDetail.UpdateRODetails" + globals.QuotedStr(dRow["UID"].ToString());

            try
            {

                // Values bind by position: Duration, FreqIndex, Frequency and NextDate become @p1
                // to @p4, and DetailUID becomes @p5.
                eList.Add(dRow["Duration"]);
                eList.Add(dRow["FreqIndex"]);
                eList.Add(dRow["Frequency"]);
                eList.Add(dRow["NextDate"]);
                eList.Add(dRow["DetailUID"]);
         
                // The extra condition leaves children that already match untouched, so their own
                // triggers do not fire for nothing. A child value that is still null counts as
                // different when the parent has a value; a null parent value alone is no change.
                cmdStr = "set duration = @p1, FreqIndex = @p2, Frequency = @p3, NextDate = @p4 where UID = @p5 and (duration <> @p1 or freqIndex <> @p2 or frequency <> @p3 or nextDate <> @p4"
                    + " or (duration is null and @p1 is not null) or (freqIndex is null and @p2 is not null) or (frequency is null and @p3 is not null) or (nextDate is null and @p4 is not null))";

                //Update the Schedule Parts, Tasks and fees
                dbRoutines.execQuery("Update roMat " + cmdStr, eList);
                dbRoutines.execQuery("Update roServices " + cmdStr, eList);
                dbRoutines.execQuery("Update roTask " + cmdStr, eList);
                
                // The list is reused for the header update, so it has to be emptied first or the
                // five earlier values would still occupy @p1 to @p5.
                eList.Clear();
         
                // Update the order header with the  Earliest next generation date
                dMinRow = dbRoutines.getDataRow("Select min(NextDate) as nextdate from roDetail where orderUID = @p1", dRow["OrderUID"]);
                // MIN without GROUP BY always yields a single row, holding null when the order has
                // no RO lines.
                if(dMinRow != null)
                {
                    eList.Add(dMinRow["NextDate"]);
                    eList.Add(dRow["OrderUID"]);
                    // The header is written only when its nextGeneration is null or differs from
                    // the earliest date, which avoids a needless update of roOrder.
                    dbRoutines.execQuery("Update roOrder Set nextGeneration = @p1 where UID = @p2  and (NextGeneration is null or NextGeneration <> @p1)", eList);
                }

            }

            catch (Exception ex)
            {
                dbglobals.writeELog(procString, ex.Message, ex);
                throw ex;
            }

        }  //UpdateRODetails


        /// <summary>
        /// Exposed as a SQL CLR stored procedure. Drops any table of the given name, creates it
        /// with an identity RecUID and an Include bit, and copies the order's or proposal's lines
        /// into it with Include set to false.
        /// </summary>
        [Microsoft.SqlServer.Server.SqlProcedure]
        public static void BuildItemSelectTable(String tTableName, String OrderUID, Boolean isProposal)
        {

            List<String> sqlStr = new List<String>();

            String procString = "OrderDetail.BujldItemSelectTable " + globals.QuotedStr(tTableName) + ", " + globals.QuotedStr(OrderUID) + ", " + globals.QuotedStr(isProposal.ToString());

            try
            {
                // The drop is given the raw name; only the CREATE and INSERT text use the
                // bracketed form from QuoteTableName.
                dbRoutines.DropTempTable(tTableName);

                String quotedTableName = QuoteTableName(tTableName);

                sqlStr.Add("Create Table " + quotedTableName);
                sqlStr.Add("(");
                sqlStr.Add("RecUID bigInt Identity,");
                sqlStr.Add("Include bit,");
                sqlStr.Add("ItemType varchar(20),");
                sqlStr.Add("UID varchar(20),");
                sqlStr.Add("ItemGroup varchar(40), ");
                sqlStr.Add("ItemName varchar(40),");
                sqlStr.Add("ItemText varchar(255), ");
                sqlStr.Add("ItemDate DateTime,");
                sqlStr.Add("ItemQuantity numeric(15,4),");
                sqlStr.Add("TotalCost numeric(15,4),");
                sqlStr.Add("TotalPrice numeric(15,4),");
                sqlStr.Add("InvoicedCount numeric(15,4),");
                sqlStr.Add("InvoiceState varchar(20),");
                sqlStr.Add("SLACategory varchar(40),");
                sqlStr.Add("Class varchar(40)");
                sqlStr.Add(")");
                               
                dbRoutines.ExecCreateQuery(globals.ListToString(sqlStr));

                sqlStr.Clear();


                // Order lines fill InvoicedCount and InvoiceState from their own columns; proposal
                // lines put ConvertedCount and ConvertedState into those same columns, so the
                // table has one layout for both.
                if (!isProposal)
                {
                    sqlStr.Add("Insert into " + quotedTableName + "(Include, ItemType, UID, ItemGroup, ItemName, ItemText, ItemDate, ItemQuantity, TotalCost, ");
                    sqlStr.Add("TotalPrice, InvoicedCount, InvoiceState, SLACategory, Class)");
                    sqlStr.Add("select 'false', ItemType, UID, ItemGroup, ItemName, ItemText, ItemDate, ItemQuantity, TotalCost, ");
                    sqlStr.Add("TotalPrice, InvoicedCount, InvoiceState, SLACategory, Class");
                    sqlStr.Add(" from orderdetail");
                    sqlStr.Add("where  OrderUID = @p1");

                    dbRoutines.execQuery(globals.ListToString(sqlStr), OrderUID);
                }
                else
                {
                    sqlStr.Add("Insert into " + quotedTableName + "(Include, ItemType, UID, ItemGroup, ItemName, ItemText, ItemDate, ItemQuantity, TotalCost, ");
                    sqlStr.Add("TotalPrice, InvoicedCount, InvoiceState, SLACategory, Class)");
                    sqlStr.Add("select 'false', ItemType, UID, ItemGroup, ItemName, ItemText, ItemDate, ItemQuantity, TotalCost, ");
                    sqlStr.Add("TotalPrice, ConvertedCount, ConvertedState, SLACategory, Class");
                    sqlStr.Add("from Propdetail");
                    sqlStr.Add("where OrderUID = @p1");

                    dbRoutines.execQuery(globals.ListToString(sqlStr), OrderUID);

                }
            }

            catch (Exception ex)
            {
                dbglobals.writeELog(procString, ex.Message, ex);
                throw ex;
            }
        } //Build ItemSelectTable

        /// <summary>
        /// Brackets each dot-separated part of a table name and doubles any ] inside it, so
        /// dbo.tmp]x becomes [dbo].[tmp]]x]. Empty parts stay empty, keeping db..t as [db]..[t],
        /// and every dot is taken as a separator.
        /// </summary>
        private static String QuoteTableName(String name)
        {
            String[] parts = name.Split('.');
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i].Length > 0)
                    parts[i] = "[" + parts[i].Replace("]", "]]") + "]";
            }
            return String.Join(".", parts);
        }

    }
