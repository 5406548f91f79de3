using System;
using System.Collections.Generic;
using System.Data;

/// <summary>
/// Moves data between JSON text and DataRows for the web-service calls in wsCalls. The JSON work
/// itself is done by fastJSON.JSON.
/// </summary>
public class JSONData
{
    /// <summary>
    /// Turns JSON text into one DataRow whose columns are the JSON object's names. The text may
    /// be a single object, an array of objects (the first is used), or a data set written by
    /// dataToJSON (the first row of its first table is used). JSON null becomes DBNull. It returns
    /// null when the text holds no object.
    /// </summary>
    public static DataRow JSONToDataRow(string jData)
    {
        object jObject;
        Dictionary<string, object> jRow = null;
        DataTable dTable;
        DataRow dRow;
        string errLoc = "JSONData.JSONToDataRow " + globals.QuotedStr(jData);
        try
        {
            jObject = fastJSON.JSON.Instance.ToObject(jData, typeof(object));
            if (jObject is List<object>)
                jObject = (((List<object>)jObject).Count > 0) ? ((List<object>)jObject)[0] : null;
            jRow = jObject as Dictionary<string, object>;
            if (jRow == null)
                return null;
            // A data set is an object whose every value is a list of rows. The first row of its
            // first table is taken.
            if (jRow.Count > 0)
            {
                bool isDataSet = true;
                foreach (KeyValuePair<string, object> item in jRow)
                {
                    if (!(item.Value is List<object>))
                        isDataSet = false;
                }
                if (isDataSet)
                {
                    List<object> rows = null;
                    foreach (KeyValuePair<string, object> item in jRow)
                    {
                        rows = (List<object>)item.Value;
                        break;
                    }
                    if (rows.Count == 0 || !(rows[0] is Dictionary<string, object>))
                        return null;
                    jRow = (Dictionary<string, object>)rows[0];
                }
            }

            dTable = new DataTable("Table");
            foreach (KeyValuePair<string, object> item in jRow)
                dTable.Columns.Add(item.Key, typeof(object));
            dRow = dTable.NewRow();
            foreach (KeyValuePair<string, object> item in jRow)
            {
                if (item.Value == null)
                    dRow[item.Key] = DBNull.Value;
                else
                    dRow[item.Key] = item.Value;
            }
            dTable.Rows.Add(dRow);
            return dRow;
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(errLoc, ex.Message, ex);
            throw (ex);
        }
    }

    /// <summary>
    /// Writes a data set as JSON text: an object with one array of row objects per table, each
    /// row holding its column values. JSONToDataRow reads this form back.
    /// </summary>
    public static string dataToJSON(DataSet dSet)
    {
        string errLoc = "JSONData.dataToJSON ";
        try
        {
            return fastJSON.JSON.Instance.ToJSON(dSet);
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(errLoc, ex.Message, ex);
            throw (ex);
        }
    }

    /// <summary>
    /// Parses JSON text into plain objects: Dictionary&lt;string, object&gt; for objects,
    /// List&lt;object&gt; for arrays, and the values themselves otherwise.
    /// </summary>
    public static object jSonToObject(string jString)
    {
        string errLoc = "JSONData.jSonToObject " + globals.QuotedStr(jString);
        try
        {
            return fastJSON.JSON.Instance.ToObject(jString, typeof(object));
        }
        catch (Exception ex)
        {
            dbglobals.writeELog(errLoc, ex.Message, ex);
            throw (ex);
        }
    }
}
