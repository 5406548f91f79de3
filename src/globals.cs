/*
 * Shared helpers and code tables, with several methods marked to be callable from SQL Server as
 * functions or procedures. The enums hold the numeric status and type codes, and many are built by
 * casting members of other enums so that both share the same number. Lenient converters turn any
 * object into a number, date, boolean or string and fall back to a default rather than throw. Text
 * helpers format phones, addresses, RTF and code labels, and the ID builders join a timestamp with
 * random or GUID digits. The only state is one shared Random, and FormatFloat, GetNewUID, GetUID,
 * the trigger checks and getLoggedin query the database through dbRoutines.
 */
using System;
using System.Collections.Generic;
using Microsoft.SqlServer.Server;

using System.Data;
using System.Text;
using System.Text.RegularExpressions;
using System.Reflection;


/// <summary>
/// Static-only helpers; no instance state, every member is static.
/// </summary>
public class globals
{
    /// <summary>
    /// One shared Random instance feeds NextSeq, GetUID and GetNewUID, so those draws all come from
    /// the same stream.
    /// </summary>
    static readonly Random seq = Random.Shared;

    #region Enums

    /// <summary>
    /// Module codes 0 through 57. The last two names are aliases: tsProposal equals tsProposals (2)
    /// and tsRepairEstimate equals tsRecurOrder (47). CustomModToString maps these values to short
    /// text.
    /// </summary>
    public enum tSubModule
    {
        tsDummy = 0,
        tsLeads = 1,
        tsProposals = 2,
        tsDirect = 3,
        tsEMM = 4,
        tsCustomer = 5,
        tsMaintenance = 6,
        tsSubContractor = 7,
        tsService = 8,
        tsInstall = 9,
        tsProjects = 10,
        tsScheduledService = 11,
        tsInvoices = 12,
        tsPayments = 13,
        tsRecurring = 14,
        tsInventory = 15,
        tsPackages = 16,
        tsInvServices = 17,
        tsVendors = 18,
        tsPurchaseOrders = 19,
        tsRMA = 20,
        tsFixedA = 21,
        tsVehicle = 22,
        tsComputer = 23,
        tsKnowledgeBase = 24,
        tsSalesBase = 25,
        tsCustIssue = 26,
        tsReports = 27,
        tsDocs = 28,
        tsSMPUtils = 29,
        tsCompany = 30,
        tsTechAdmin = 31,
        tsUserAdmin = 32,
        tsPRolodex = 33,
        tsRolodex = 34,
        tsCustEQ = 35,
        tsInvDetail = 36,
        tsPayDetail = 37,
        tsContacts = 38,
        tsOrderMat = 39,
        tsMatDetail = 40,
        tsMatLink = 41,
        tsEmail = 42,
        tsJitCount = 43,
        tsSub = 44,
        tsVContacts = 45,
        tsPOSelect = 46,
        tsRecurOrder = 47,
        tsReport = 48,
        tsInvenD = 49, 
        tsTransfer = 50,
        tsPriceBook = 51,
        tsWorkGroup = 52,
        tsTechQry = 53,
        tsPayroll = 54,
        tsCustEquip = 55,
        tsVendItems = 56,
        tsCustom = 57,
        tsProposal = tsProposals,
        tsRepairEstimate = tsRecurOrder
    }

    /// <summary>
    /// Codes 0 through 12 naming the kind of record a search targets.
    /// </summary>
    public enum tSearchMasters
    {
        tSMasterDummy = 0,
        tSMasterCust = 1,
        tSMasterOrder = 2,
        tSMasterProposal = 3,
        tSMasterSales = 4,
        tSMasterVendor = 5,
        tSMasterInventory = 6,
        tSMasterService = 7,
        tSMasterPackage = 8,
        tSMasterPO = 9,
        tSMasterCallback = 10,
        tSMasterRMA = 11, 
        tSMasterCUSTEQ = 12
    }

    /// <summary>
    /// Search field selectors, 0 through 7.
    /// </summary>
    public enum tSearchType
    {
        tSearchAll = 0,
        tSearchName = 1,
        tSearchItem = 2,
        tSearchPhone = 3,
        tSearchSerial = 4,
        tSearchNumber = 5,
        tSearchNotes = 6,
        tSearchLong = 7
    }

    /// <summary>
    /// Payment type codes; PayTypeToString gives their labels.
    /// </summary>
    public enum tPayType
    {
        ptDummy = 0,
        ptCash = 1,
        ptCheck = 2,
        ptCreditCard = 3,
        ptDeposit = 4,
        ptCreditMemo = 5,
        ptRefund = 6,
        ptOther = 7,
        ptRMARefund = 8,
        ptDiscount = 9,
        ptReverseCredit = 10,
        ptBalancing = 11
    }

    /// <summary>
    /// Inventory transaction codes 0 through 62; TransTypeToStr labels them. iOrderXferAdd and
    /// iOrderXferRem are aliases of 34 and 35, and tTransType and tInvTransType reuse these
    /// numbers.
    /// </summary>
    public enum tInvAction
    {
        iDummy = 0,
        iHold = 1,
        iReverseHold = 2,
        iCommitHold = 3,
        /// <summary>
        /// The trailing numeric comments repeat the value assigned on the same line.
        /// </summary>
        iReverseCommit = 4, // 4
        iCommitSale = 5,    // 5
        iReverseSale = 6,    // 6
        iRental = 7,
        iRentalReturn = 8,
        iPOReceive = 9,
        iPOOrder = 10,
        iStockAdd = 11,
        iTransferOut = 12,
        iTransferIn = 13,
        iStockRemove = 14,
        iRemoveJIT = 15,
        iReceiveJIT = 16,
        iRMAOut = 17,
        iRMAIn = 18,
        iReversePOOrder = 19,
        iReverseInvoice = 20,
        iItemRemoved = 21,
        iQBStockAdd = 22,
        iQBStockAdjust = 23,
        iRMARemoved = 24,
        iDeleteOrder = 25,
        iRMAReceive = 26,  // 26
        iRMAReverseReceive = 27,  //27
        iReverseRMAIn = 28,//28
        iReverseRMAOut = 29,//29
        iReverseRMARemove = 30,//30
        iStockAdjust = 31,
        iModifyHold = 32,
        iModifySale = 33,
        iOrderMoveIn = 34,
        iOrderMoveOut = 35,
        iOrderXfer = 36,
        iRecreate = 37,
        iItemReturn = 38,
        iItemJit = 39,
        iReverseReturn = 40,
        iCancelJit = 41,
        iPOCancelled = 42,
        iForceInvoice = 43,
        iDelete0Stock = 44,
        iMoved = 45,  // 45 
        iCustEQAdd = 46,  // 46
        iCustEQOut = 47,
        iCustEQIn = 48,
        iCustEQReplace = 49,
        iCustEQDelete = 50,
        iConvert = 51,
        iAllocate = 52,
        iUnallocate = 53,  // 53
        iDeleted = 54, // 54
        iDelivered = 55,  // 55
        iReverseDeliver = 56,  // 56
        iCustEQInvoiced = 57,
        iPOModified = 58,
        iRMAModified = 59,
        iStockSplit = 60,  // 60
        iTransCleared = 61,  // 61
        iReversePOReceive = 62, // 62
        iOrderXferAdd = iOrderMoveIn,
        iOrderXferRem = iOrderMoveOut
    }

    /// <summary>
    /// Values 0 through 14 are distinct. Every name after tMatPInvoice aliases one of them:
    /// tMatIssued and tMatInStock both equal tMatOnHold (1), so LinkStatusToStr shows "Reserved"
    /// for all three.
    /// </summary>
    public enum tMatLinkStatus
    {
        tMatDummy = 0,
        tMatOnHold = 1,
        tMatDelivered = 2,
        tMatOnRMA = 3,
        tMatReturned = 4,
        tMatInvoiced = 5,
        tMatSold = 6,
        tMatUnlinkedEQ = 7,
        tMatLinkedEQ = 8,
        tMatHasJit = 9,
        tMatHasOrderedJit = 10,
        tMatRMACredit = 11,
        tMatReplacement = 12,
        tMatAllocate = 13,
        tMatPInvoice = 14,
        tMatIssued = tMatOnHold,
        tMatInStock = tMatOnHold,
        tMatOnStockToCust = tMatDelivered,
        tMatOnOrderToCust = tMatSold,
        tMatSetup = tMatLinkedEQ,
        tMatJit = tMatHasJit,
        tMatToStock = tMatHasJit,
        tMatOnOrder = tMatHasOrderedJit,
        tMatAllocated = tMatAllocate
    }

    /// <summary>
    /// tCTNone is an alias of tCTDummy, both 0.
    /// </summary>
    public enum tChargeType
    {
        tCTDummy = 0,
        tCTLabor = 1,
        tCTMaterial = 2,
        tCTService = 3,
        tCTNone = tCTDummy
    }

    /// <summary>
    /// Line item kinds 0 through 9, with tODSubTotalItem an alias of 9. ItemTypeToStr, tItemType,
    /// orderDetailTypes and DetailTypeCodes all use these numbers.
    /// </summary>
    public enum tODItemType
    {
        tODText = 0,
        tODLabor = 1,
        tODService = 2,
        tODMaterial = 3,
        tODPackage = 4,
        tODPackItem = 5,
        tODPackService = 6,
        tODUnavailable = 7,
        tODPackLabor = 8,
        tODSubTotal = 9,
        tODSubTotalItem = tODSubTotal
    }

    public enum tPropType
    {
        tPropDummy = 0,
        tPropService = 1,
        tPropInstall = 2,
        tPropInvoice = 3
    }

    /// <summary>
    /// tiiPrepaid aliases tiiTillDone, which aliases tCombined, so all three are 7. tiiFixed equals
    /// tFixed (5).
    /// </summary>
    public enum tInvType
    {
        tItemized = 0,
        tFull = 1,
        tPartial = 2,
        tPct = 3,
        tDollar = 4,
        tFixed = 5,
        tNonBillable = 6,
        tCombined = 7,
        tCredit = 8,
        tRecurring = 9,
        tQBInvoice = 10,
        tiiFixed = tFixed,
        tiiTillDone = tCombined,
        tiiPrepaid = tiiTillDone
    }

    /// <summary>
    /// Values 0 to 3 track invoicing and 4 to 7 track conversion; InvoiceStateToStr labels both
    /// ranges.
    /// </summary>
    public enum tInvState
    {
        tInvNot = 0,
        tInvPartial = 1,
        tInvFully = 2,
        tInvOver = 3,
        tConvNot = 4,
        tConvPartial = 5,
        tConvFully = 6,
        tConvOver = 7
    }

    public enum tPOStatus
    {
        tPODummy = 0,
        tPOOnOrder = 1,
        tPOReceived = 2,
        tPOReversed = 3,
        tPOCancel = 4
    }

    /// <summary>
    /// Number series codes 0 through 13; tNumMaster, NextType and OrderTypes pick values from here.
    /// </summary>
    public enum tNumTypes
    {
        ntsDummy = 0,
        ntService = 1,
        ntInstall = 2,
        ntInvoice = 3,
        ntProposal = 4,
        ntPO = 5,
        ntAsset = 6,
        ntRMA = 7,
        ntCust = 8,
        ntSalesBase = 9,
        ntTechBase = 10,
        ntContract = 11,
        ntTransfer = 12,
        ntROOrders = 13
    }

    /// <summary>
    /// Mirrors ntService (1) and ntInstall (2) by cast, so the numbers stay equal if tNumTypes
    /// changes.
    /// </summary>
    public enum tNumMaster
    {
        tnService = (int)tNumTypes.ntService,
        tnInstall = (int)tNumTypes.ntInstall
    }

    /// <summary>
    /// Two pairs share a value: ttAddStock and ttNewMatDetail are both 11, and ttMatDetailDeleted
    /// and ttDeleteFromInventory are both 54.
    /// </summary>
    public enum tTransType
    {
        ttAddStock = (int)tInvAction.iStockAdd,
        ttNewMatDetail = (int)tInvAction.iStockAdd,
        ttRemoveStock = (int)tInvAction.iStockRemove,
        ttDetailRecalced = (int)tInvAction.iRecreate,
        ttMatDetailDeleted = (int)tInvAction.iDeleted,
        ttDeleteFromInventory = (int)tInvAction.iDeleted
    }

    public enum tInvTransType
    {
        tttCustEQ = (int)tInvAction.iCustEQAdd
    }

    /// <summary>
    /// tlReserved and tlToDeliver are both 1 (tMatOnHold), tlDelivered is 2 and tlCompleted is 5.
    /// </summary>
    public enum tLinkstatus
    {
        tlReserved = (int)tMatLinkStatus.tMatOnHold,
        tlToDeliver = (int)tMatLinkStatus.tMatOnHold,
        tlDelivered = (int)tMatLinkStatus.tMatDelivered,
        tlCompleted = (int)tMatLinkStatus.tMatInvoiced
    }

    /// <summary>
    /// Killed takes tMatReturned (4) and Illogical takes tMatInvoiced (5).
    /// </summary>
    public enum tEqStatus
    {
        Killed = (int)tMatLinkStatus.tMatReturned,
        Illogical = (int)tMatLinkStatus.tMatInvoiced
    }

    public enum holdOrderTypes
    {
        holdOrderMatRecoursed = (int)tMatLinkStatus.tMatAllocate
    }

    /// <summary>
    /// Customer equipment status codes 0 through 5.
    /// </summary>
    public enum tCustEQStat
    {
        tcsDummy = 0,
        tcsInstalled = 1,
        tcsSpare = 2,
        tcsInRMA = 3,
        tcsRetired = 4,
        tcsReplacement = 5
    }

    public enum tCustEQAudit
    {
        tcaDummy = 0,
        tcaAuditOkay = 1,
        tcaStatusChange = 2,
        tcaNotAvail = 3
    }

    /// <summary>
    /// Each name takes its number from tODItemType, for example itMatItem is 3 and itMarkupLabor is
    /// 8.
    /// </summary>
    public enum tItemType
    {
        itTaskItem = (int)tODItemType.tODLabor,
        itSvcItem = (int)tODItemType.tODService,
        itMatItem = (int)tODItemType.tODMaterial,
        itCustEQItem = (int)tODItemType.tODPackage,
        itSubEQItem = (int)tODItemType.tODPackItem,
        itMarkupSvcItem = (int)tODItemType.tODPackService,
        itMarkupLabor = (int)tODItemType.tODPackLabor
    }

    /// <summary>
    /// kitHeader shares 0 with tODText; the other names take the labor and service numbers 1, 2, 6
    /// and 8.
    /// </summary>
    public enum orderDetailTypes
    {
        kitHeader = (int)tODItemType.tODText,
        Labor = (int)tODItemType.tODLabor,
        Service = (int)tODItemType.tODService,
        kitService = (int)tODItemType.tODPackService,
        kitLabor = (int)tODItemType.tODPackLabor
    }

    public enum tInvoiceTypes
    {
        Combined = (int)tInvType.tCombined
    }

    /// <summary>
    /// stReadyToInvoice is 0 and stReadyToConvert is 4, the two "not yet" states of tInvState.
    /// </summary>
    public enum tInvoiceState
    {
        stReadyToInvoice = (int)tInvState.tInvNot,
        stReadyToConvert = (int)tInvState.tConvNot
    }

    public enum frequencyTypes
    {
        ftDaily = 0,
        ftWeekly = 1,
        ftMonthly = 2,
        ftYearly = 3
    }

    /// <summary>
    /// Module values reused from tSubModule: 8, 9 and 26.
    /// </summary>
    public enum Modules
    {
        mService = (int)tSubModule.tsService,
        mInstall = (int)tSubModule.tsInstall,
        mIssue = (int)tSubModule.tsCustIssue
    }

    public enum OrderType
    {
        otOrder = 1
    }

    public enum tQBSaleAction
    {
        tQBCredit = 2
    }

    public enum tCanadaTaxCodes
    {
        tcctcMixed = 2
    }

    // Item type codes of detail rows (itemTypeCode), the same numbers as tODItemType.
    public enum DetailTypeCodes
    {
        /// <summary>
        /// tMatPackage is 4 and tKitMat is 5; the add-on names map to 6 and 8.
        /// </summary>
        tTaskDetail = (int)tODItemType.tODLabor,
        tServiceDetail = (int)tODItemType.tODService,
        tMaterialDetail = (int)tODItemType.tODMaterial,
        tMatPackage = (int)tODItemType.tODPackage,
        tKitMat = (int)tODItemType.tODPackItem,
        tServiceAddOnDetail = (int)tODItemType.tODPackService,
        tTaskAddOnDetail = (int)tODItemType.tODPackLabor
    }

    // Number types passed to nextNum.getNextNum.
    public enum NextType
    {
        tInvoice = (int)tNumTypes.ntInvoice
    }

    // Invoice type codes (INVOICETYPECODE), the same numbers as tInvType.
    public enum InvoiceTypes
    {
        tFixedFeeInv = (int)tInvType.tFixed,
        tNonBillableInv = (int)tInvType.tNonBillable,
        tRecurringInv = (int)tInvType.tRecurring
    }

    // The number type Clone.CloneDataSets draws a clone's number from; 0 keeps the source number.
    public enum OrderTypes
    {
        /// <summary>
        /// tORecurring casts ntsDummy, so its value is 0.
        /// </summary>
        tORecurring = (int)tNumTypes.ntsDummy,
        tOService = (int)tNumTypes.ntService,
        tOInstall = (int)tNumTypes.ntInstall,
        tOProposal = (int)tNumTypes.ntProposal,
        tORepair = (int)tNumTypes.ntROOrders
    }

    #endregion Enums
    
    #region trunicating procedures

    /// <summary>
    /// Returns a fixed literal, exposed to SQL as a scalar function.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlFunction]
    public static string GetLibVersion()
    {
        return "8.0.4.61";
    }

    /// <summary>
    /// Returns true only when every character is an ASCII digit 0 to 9. The loop stops at the first
    /// other character. An empty string returns true because the loop never runs, and a null string
    /// throws on .Length.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlFunction]
    public static bool IsDigitString(string aString)
    {
        bool Result = true;
        for (int i = 0; i < aString.Length; i++)
        {
            if ((aString[i] >= '0') && (aString[i] <= '9'))
                Result = true;
            else
            {
                Result = false;
                break;
            }
        }
        return Result;
    }

    /// <summary>
    /// Returns true as soon as any ASCII digit appears, so "ab3" gives true. An empty string gives
    /// false.
    /// </summary>
    public static bool HasDigit(string aString)
    {
        bool Result = false;
        for (int i = 0; i < aString.Length; i++)
        {
            if ((aString[i] >= '0') && (aString[i] <= '9'))
            {
                Result = true;
                break;
            }
            else
                Result = false;            
        }
        return Result;
    }

    /// <summary>
    /// Doubles each single quote and wraps the text in single quotes, so O'Neil becomes 'O''Neil'.
    /// The result is built for pasting into SQL text, as the trigger checks do. A null argument
    /// throws on Replace.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlFunction]
    public static string QuotedStr(string aString)
    {
        aString = aString.Replace("'", "''");
        return "'" + GetString(aString) + "'";
    }

    /// <summary>
    /// Same steps and result as QuotedStr.
    /// </summary>
    public static string QuotedXMLStr(string aString)
    {
        aString = aString.Replace("'", "''");
        return "'" + GetString(aString) + "'";
    }

    /// <summary>
    /// True for null or for anything whose Convert.ToString form has length 0. DBNull.Value
    /// converts to an empty string, so database nulls count as empty too.
    /// </summary>
    public static bool IsEmpty(object aString)
    {
        if (aString == null)
            return true;
        else
            return Convert.ToString(aString).Length == 0;
    }

    /// <summary>
    /// Random.Next(aStep + 1) yields 0 through aStep inclusive, so NextSeq(5) gives 0 to 5. aStep =
    /// -1 gives 0. A lower aStep makes the upper bound negative and Next throws. The string round
    /// trip through GetInt leaves the value unchanged.
    /// </summary>
    public static int NextSeq(int aStep)
    {
        return GetInt(seq.Next(aStep + 1).ToString());
    }

    /// <summary>
    /// Maps a tODItemType number to a label; material rows read "Item". Any number outside 0 to 9
    /// gives "Undefined".
    /// </summary>
    public static string ItemTypeToStr(int iType)
    {
        string Result;
        switch ((tODItemType)(iType))
        {
        case tODItemType.tODText:
            Result = "Text";
            break;
        case tODItemType.tODLabor:
            Result = "Labor";
            break;
        case tODItemType.tODService:
            Result = "Service";
            break;
        case tODItemType.tODMaterial:
            Result = "Item";
            break;
        case tODItemType.tODPackage:
            Result = "Package";
            break;
        case tODItemType.tODPackItem:
            Result = "Pack Item";
            break;
        case tODItemType.tODPackService:
            Result = "Pack Service";
            break;
        case tODItemType.tODPackLabor:
            Result = "Pack Labor";
            break;
        case tODItemType.tODUnavailable:
            Result = "Unavailable";
            break;
        case tODItemType.tODSubTotal:
            Result = "SubTotal";
            break;
        default:
            Result = "Undefined";
            break;
        }
        return Result;
    }

    /// <summary>
    /// Starts at "Not Invoiced", so tInvNot and any unknown value both return it.
    /// </summary>
    public static string InvoiceStateToStr(int aInvState)
    {
        string Result = "Not Invoiced";
        switch ((tInvState)(aInvState))
        {
        case tInvState.tInvPartial:
            Result = "Partial Invoiced";
            break;
        case tInvState.tInvFully:
            Result = "Fully Invoiced";
            break;
        case tInvState.tInvOver:
            Result = "Over Invoiced";
            break;
        case tInvState.tConvNot:
            Result = "Not Converted";
            break;
        case tInvState.tConvPartial:
            Result = "Partial Converted";
            break;
        case tInvState.tConvFully:
            Result = "Fully Converted";
            break;
        case tInvState.tConvOver:
            Result = "Over Converted";
            break;
        }
        return Result;
    }

    /// <summary>
    /// Builds a 20-character ID unless the prefix contains '#'. In that case it keeps drawing
    /// random numbers until dbRoutines.TempExists reports false for prefix plus number, and returns
    /// that shorter name.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlFunction]
    public static string GetUID(string prefix)
    {
        DateTime createDate;
        string dVal, sTime;
        bool result = false;
        // Next(999999) gives 0 to 999998, so aVal and seqD are 1 to 6 digits each and are not
        // zero-padded.
        string aVal = seq.Next(999999).ToString();
        string seqD = seq.Next(999999).ToString();

        // Only this branch leaves the loop; result is never set, so exit happens only by the
        // return.
        if (prefix.Contains("#"))
        {
            while (!result)
            {
                if (!dbRoutines.TempExists(prefix + aVal))
                    return prefix + aVal;
                aVal = seq.Next(999999).ToString();
            }
        }

        // The timestamp part is yyyyMMddHHmm, 12 characters, from local time.
        createDate = DateTime.Now;
        sTime = createDate.Year.ToString();
        dVal = sTime.PadLeft(4, '0');
        sTime = createDate.Month.ToString();
        dVal += sTime.PadLeft(2, '0');
        sTime = createDate.Day.ToString();
        dVal += sTime.PadLeft(2, '0');
        sTime = createDate.Hour.ToString();
        dVal += sTime.PadLeft(2, '0');
        sTime = createDate.Minute.ToString();
        dVal += sTime.PadLeft(2, '0');
        sTime = aVal + seqD;
        while (sTime.Length < 20) sTime += "0";
        dVal += sTime;
        
        dVal = prefix + dVal;
        // Cuts everything to 20 characters, so the prefix eats into the random tail. With a
        // 3-character prefix, 3 + 12 timestamp characters leave 5 random digits. A prefix of 20 or
        // more characters leaves only the prefix.
        return dVal.Substring(0, 20);
    }

    /// <summary>
    /// Like GetUID, but the random part comes from a SQL newID() GUID and the timestamp is only
    /// yyyyMMdd (8 characters).
    /// </summary>
    public static string GetNewUID(string prefix)
    {
        DateTime createDate;
        string dVal, aUID;
        string aVal = seq.Next(999999).ToString();
        string sTime;

        // Needs a database round trip each call. The GUID text has 32 hex digits once dashes are
        // removed.
        DataRow aRow = dbRoutines.GetDataRow("Select newID() as NewUID");

        aUID = GetString(aRow["NewUID"].ToString()).Replace("-", "");
        // The GUID is longer than 20 characters, so the code keeps its last 20 hex digits.
        if (aUID.Length < 20) aUID = aUID + aVal;
        aUID = (aUID.Substring(aUID.Length - 20, 20));

        createDate = DateTime.Now;
        sTime = createDate.Year.ToString();
        dVal = sTime.PadLeft(4, '0');
        sTime = createDate.Month.ToString();
        dVal +=  sTime.PadLeft(2, '0');
        sTime = createDate.Day.ToString();
        dVal += sTime.PadLeft(2, '0');
        while (aUID.Length < 20) aUID = "0" + aUID;
        dVal += aUID;
        dVal = prefix + dVal;
        // With prefix "PO": "PO" + 8 date digits + the first 10 of those 20 GUID digits gives 20
        // characters.
        return dVal.Substring(0, 20);
    }

    /// <summary>
    /// SQL-callable form where the caller passes the GUID text. After dashes are removed it must
    /// still hold at least 20 characters, or Substring throws.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlFunction]
    public static string GetNewUID(string prefix, string NewUID)
    {
        DateTime createDate;
        string dVal, aUID;
        string sTime;

        aUID = NewUID.Replace("-", "");
        // Keeps the last 20 characters, so the result matches GetNewUID(prefix) for the same GUID.
        aUID = (aUID.Substring(aUID.Length - 20, 20));

        createDate = DateTime.Now;
        sTime = createDate.Year.ToString();
        dVal = sTime.PadLeft(4, '0');
        sTime = createDate.Month.ToString();
        dVal +=  sTime.PadLeft(2, '0');
        sTime = createDate.Day.ToString();
        dVal += sTime.PadLeft(2, '0');
        while (aUID.Length < 20) aUID = "0" + aUID;
        dVal += aUID;
        dVal = prefix + dVal;
        return dVal.Substring(0, 20);
    }

    /// <summary>
    /// Null, unparseable text or a conversion failure all give 0. Parsing uses the current culture,
    /// so "12.5" gives 12.5 and "abc" gives 0.
    /// </summary>
    public static decimal GetDecimal(object aString)
    {
        if (aString == null) return 0;
        decimal rValue;
        try
        {
            String sVal = Convert.ToString(aString);
            if (!decimal.TryParse(sVal, out rValue))
                rValue = 0;
        }
        catch 
        {
            rValue = 0;
        }
        return rValue;
    }

    /// <summary>
    /// Rounds to 2 places with halves away from zero: 2.345 becomes 2.35 and -2.345 becomes -2.35.
    /// </summary>
    public static decimal FormatCurrency(decimal aValue)
    {
        return Math.Round(aValue, 2,MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Reads AfterDec from the defaults table on every call. A missing row, blank value or 0 falls
    /// back to 2 places. With AfterDec 3, 1.23456 becomes 1.235. Math.Round throws if the stored
    /// count is negative or above 28.
    /// </summary>
    public static decimal FormatFloat(decimal aValue)
    {
        DataRow dRow = dbRoutines.GetDataRow("Select AfterDec from defaults");
        int DecPlaces = 0;
        if (dRow != null)
             DecPlaces = GetInt(dRow["AfterDec"].ToString());
        if (DecPlaces == 0) DecPlaces = 2;
        return Math.Round(aValue, DecPlaces,MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Lenient parse followed by 2-place rounding, so "3.005" gives 3.01 and "x" gives 0.00.
    /// </summary>
    public static decimal GetCurrency(object aString)
    {
        return globals.FormatCurrency(GetDecimal(aString));
    }

    /// <summary>
    /// Lenient parse followed by FormatFloat, which also queries the database.
    /// </summary>
    public static decimal GetFloat(object aString)
    {
        return globals.FormatFloat(GetDecimal(aString));
    }

    /// <summary>
    /// Boolean.TryParse accepts only "true" or "false" in any case, with surrounding spaces
    /// allowed. So "1", "yes" and null all give false.
    /// </summary>
    public static bool GetBoolean(object aString)
    {
        if (aString == null) return false;
        bool rValue;
        try
        {
            String sVal = Convert.ToString(aString);
            if (!Boolean.TryParse(sVal, out rValue))
                rValue = false;
        }
        catch
        {
            rValue = false;
        }
        return rValue;
    }

    /// <summary>
    /// Null or unparseable input gives today at midnight, not the current time. A parsed value
    /// keeps its time part.
    /// </summary>
    public static DateTime GetDateTime(object aString)
    {
        if (aString == null) return DateTime.Today;
        DateTime rValue;
        try
        {
            String sVal = Convert.ToString(aString);
            if (!DateTime.TryParse(sVal, out rValue))
                rValue = DateTime.Today;
        }
        catch
        {
            rValue = DateTime.Today;
        }
        return rValue;
    }

    /// <summary>
    /// Same fallback as GetDateTime, but a parsed value also drops its time part, so the result is
    /// always midnight.
    /// </summary>
    public static DateTime GetDate(object aString)
    {
        DateTime rValue;
        String sVal;

        if (aString == null) return DateTime.Today.Date;
        try
        {
            sVal = Convert.ToString(aString);
            if (!DateTime.TryParse(sVal, out rValue))
                rValue = DateTime.Today.Date;
            else
                rValue = rValue.Date;

        }
        catch
        {
            rValue = DateTime.Today.Date;
        }
        return rValue;
    }

    /// <summary>
    /// Only the exact text "12/30/1899 12:00:00 AM" or an empty value counts. The same moment
    /// written in another format does not match.
    /// </summary>
    public static bool isNullDate(string aString)
    {
        if (IsEmpty(aString)) return true;
        if (aString == "12/30/1899 12:00:00 AM") return true;
        return false;
    }

    /// <summary>
    /// HH is 24-hour and tt still adds the AM/PM mark, so 14:05 prints as "14:05 PM" and 09:30 as
    /// "09:30 AM".
    /// </summary>
    public static string DateTimeToStr(DateTime aDateTime)
    {
        return aDateTime.ToString("yyyy-MM-dd HH:mm tt");
    }

    public static string DateToStr(DateTime aDateTime)
    {
        return aDateTime.ToString("yyyy-MM-dd");
    }

    /// <summary>
    /// Moves only the hour and minute of the input onto a fixed base day; seconds are dropped.
    /// Unparseable text uses the current time of day on that base day. A null input returns
    /// DateTime.Now unchanged, with today's date.
    /// </summary>
    public static DateTime GetTime(object aString)
    {
        if (aString == null) return DateTime.Now;
        DateTime rValue = new DateTime(1899, 1, 1);
        DateTime dTime;
        TimeSpan atime;
        try
        {
            String sVal = Convert.ToString(aString);
            if (!DateTime.TryParse(sVal, out dTime))
                atime = DateTime.Now.TimeOfDay;
            else
                atime = dTime.TimeOfDay;
        }
        catch
        {
            atime = DateTime.Now.TimeOfDay;
        }
        rValue = rValue.AddHours(atime.Hours);
        rValue = rValue.AddMinutes(atime.Minutes);
        return rValue;
    }

    /// <summary>
    /// Integer text only. "12.5" and out-of-range text such as "3000000000" give 0, as do null and
    /// blanks.
    /// </summary>
    public static int GetInt(object aString)
    {
        if (aString == null) return 0;
        int rValue;
        try
        {
            String sVal = Convert.ToString(aString);
            if (!Int32.TryParse(sVal, out rValue))
                rValue = 0;
        }
        catch
        {
            rValue = 0;
        }
        return rValue;
    }

    /// <summary>
    /// 64-bit form of GetInt. "3000000000" parses here, while "12.5" still gives 0.
    /// </summary>
    public static Int64 GetLongInt(object aString)
    {
        if (aString == null) return 0;
        Int64 rValue;
        try
        {
            String sVal = Convert.ToString(aString);
            if (!Int64.TryParse(sVal, out rValue))
                rValue = 0;
        }
        catch
        {
            rValue = 0;
        }
        return rValue;
    }

    /// <summary>
    /// Null, DBNull or anything with an empty string form gives ""; otherwise gives
    /// Convert.ToString of the value.
    /// </summary>
    public static string GetString(object aString)
    {
        if (aString == null)
            return "";
        string Result;
        try
        {
            String sVal = Convert.ToString(aString);
            if (!IsEmpty(sVal))
                Result = sVal;
            else
                return "";
        }
        catch
        {
            return "";
        }
        return Result;
    }

    /// <summary>
    /// Current-culture double parse; null or unparseable gives 0.
    /// </summary>
    public static double GetDouble(object aString)
    {
        if (aString == null) return 0;
        double rValue;
        try
        {
            String sVal = Convert.ToString(aString);
            if (!double.TryParse(sVal, out rValue))
                rValue = 0;
        }
        catch
        {
            rValue = 0;
        }
        return rValue;
    }

    #endregion

    /// <summary>
    /// Aliases share values, so tMatInStock, tMatIssued and tlReserved all read "Reserved". Unknown
    /// values read "UnDefined".
    /// </summary>
    public static string LinkStatusToStr(int aLinkStatus)
    {
        string Result = "UnDefined";
        switch ((tMatLinkStatus)(aLinkStatus))
        {
        case tMatLinkStatus.tMatOnHold:
            Result = "Reserved";
            break;
        case tMatLinkStatus.tMatDelivered:
            Result = "Delivered";
            break;
        case tMatLinkStatus.tMatOnRMA:
            Result = "On RMA";
            break;
        case tMatLinkStatus.tMatReturned:
            Result = "Returned";
            break;
        case tMatLinkStatus.tMatInvoiced:
            Result = "Invoiced";
            break;
        case tMatLinkStatus.tMatSold:
            Result = "Sold";
            break;
        case tMatLinkStatus.tMatUnlinkedEQ:
            Result = "Unlinked EQ.";
            break;
        case tMatLinkStatus.tMatLinkedEQ:
            Result = "Linked EQ - no order";
            break;
        case tMatLinkStatus.tMatHasJit:
            Result = "Has JIT items";
            break;
        case tMatLinkStatus.tMatHasOrderedJit:
            Result = "Has ordered Items";
            break;
        case tMatLinkStatus.tMatRMACredit:
            Result = "RMA Credited";
            break;
        case tMatLinkStatus.tMatReplacement:
            Result = "RMA Replacement";
            break;
        case tMatLinkStatus.tMatAllocate:
            Result = "Allocated";
            break;
        case tMatLinkStatus.tMatPInvoice:
            Result = "Part. Inv.";
            break;
        }
        return Result;
    }

    /// <summary>
    /// Starts at "Itemized", so tItemized and any unlisted value return it. tiiPrepaid and
    /// tiiTillDone, being 7, read "Combined".
    /// </summary>
    public static string InvTypeToStr(tInvType InvType)
    {
        string Result = "Itemized";
        switch (InvType)
        {
        case tInvType.tFull:
            Result = "Full";
            break;
        case tInvType.tPartial:
            Result = "Partial";
            break;
        case tInvType.tPct:
            Result = "Percent";
            break;
        case tInvType.tDollar:
            Result = "Dollar";
            break;
        case tInvType.tFixed:
            Result = "Fixed";
            break;
        case tInvType.tNonBillable:
            Result = "NonBillable";
            break;
        case tInvType.tCombined:
            Result = "Combined";
            break;
        case tInvType.tCredit:
            Result = "Credit";
            break;
        case tInvType.tRecurring:
            Result = "Recurring";
            break;
        case tInvType.tQBInvoice:
            Result = "QB Invoice";
            break;
        }
        return Result;
    }

    /// <summary>
    /// Labels differ from the names in places: iCommitHold reads "Delivered" and iRemoveJIT reads
    /// "Order Invoiced". Values with no case, such as iQBStockAdjust (23), keep "Undefined".
    /// </summary>
    public static string TransTypeToStr(int iAction)
    {
        string Result = "Undefined";
        switch ((tInvAction)(iAction))
        {
            case tInvAction.iDummy: Result = "Undefined";
                break;
            case tInvAction.iHold: Result = "Hold";
                break;
            case tInvAction.iReverseHold: Result = "Reverse Hold";
                break;
            case tInvAction.iCommitHold: Result = "Delivered";
                break;
            case tInvAction.iReverseCommit: Result = "Reverse Deliver";
                break;
            case tInvAction.iCommitSale: Result = "Commit Sale";
                break;
            case tInvAction.iReverseSale: Result = "Reverse Sale";
                break;
            case tInvAction.iRental: Result = "Rental";
                break;
            case tInvAction.iRentalReturn: Result = "Rental Return";
                break;
            case tInvAction.iPOReceive: Result = "PO Receive";
                break;
            case tInvAction.iPOOrder: Result = "PO Order";
                break;
            case tInvAction.iStockAdd: Result = "Stock Add";
                break;
            case tInvAction.iTransferOut: Result = "Transfer Out";
                break;
            case tInvAction.iTransferIn: Result = "Transfer In";
                break;
            case tInvAction.iStockRemove: Result = "Stock Remove";
                break;
            case tInvAction.iRemoveJIT: Result = "Order Invoiced";
                break;
            case tInvAction.iReceiveJIT: Result = "Receive JIT";
                break;
            case tInvAction.iRMAOut: Result = "RMA Out";
                break;
            case tInvAction.iRMAIn: Result = "RMA In";
                break;
            case tInvAction.iReversePOOrder: Result = "Reverse PO";
                break;
            case tInvAction.iReverseInvoice: Result = "Reverse Order Invoice";
                break;
            case tInvAction.iItemRemoved: Result = "Item removed";
                break;
            case tInvAction.iQBStockAdd: Result = "QB Stock Add";
                break;
            case tInvAction.iRMARemoved: Result = "RMA Removal";
                break;
            case tInvAction.iDeleteOrder: Result = "Order Deleted";
                break;
            case tInvAction.iRMAReceive: Result = "RMA Received";
                break;
            case tInvAction.iReverseRMAIn: Result = "RMA In Reversed";
                break;
            case tInvAction.iReverseRMAOut: Result = "RMA Out Reversed";
                break;
            case tInvAction.iRMAReverseReceive: Result = "RMA Recv'd Reversed";
                break;
            case tInvAction.iReverseRMARemove: Result = "RMA Remove Reversed";
                break;
            case tInvAction.iStockAdjust: Result = "Stock Adjustment";
                break;
            case tInvAction.iModifyHold: Result = "Status Modified";
                break;
            case tInvAction.iModifySale: Result = "Order Modified";
                break;
            case tInvAction.iOrderMoveIn: Result = "Transferred Reserved In";
                break;
            case tInvAction.iOrderMoveOut: Result = "Transferred Reserved Out";
                break;
            case tInvAction.iOrderXfer: Result = "Transferred from Order";
                break;
            case tInvAction.iRecreate: Result = "Recreated";
                break;
            case tInvAction.iItemReturn: Result = "Item Returned";
                break;
            case tInvAction.iItemJit: Result = "Jit Item";
                break;
            case tInvAction.iReverseReturn: Result = "Return Reversed";
                break;
            case tInvAction.iCancelJit: Result = "Jit Cancelled";
                break;
            case tInvAction.iPOCancelled: Result = "PO Cancelled";
                break;
            case tInvAction.iForceInvoice: Result = "Invoice Forced";
                break;
            case tInvAction.iDelete0Stock: Result = "Delete 0 stock";
                break;
            case tInvAction.iMoved: Result = "Moved to new location";
                break;
            case tInvAction.iCustEQAdd: Result = "Added to Customer";
                break;
            case tInvAction.iCustEQOut: Result = "Moved from site";
                break;
            case tInvAction.iCustEQIn: Result = "Moved to site";
                break;
            case tInvAction.iCustEQReplace: Result = "Equipment Replacement";
                break;
            case tInvAction.iCustEQDelete: Result = "Equipment Deleted";
                break;
            case tInvAction.iAllocate: Result = "Allocated";
                break;
            case tInvAction.iUnallocate: Result = "Allocate Reversed";
                break;
            case tInvAction.iDeleted: Result = "Record Deleted";
                break;
            case tInvAction.iDelivered: Result = "Item Delivered";
                break;
            case tInvAction.iReverseDeliver: Result = "Reverse Delivery";
                break;
            case tInvAction.iCustEQInvoiced: Result = "Invoiced Qty Changed";
                break;
            case tInvAction.iPOModified: Result = "Purchase Order Modified";
                break;
            case tInvAction.iRMAModified: Result = "RMA Modified";
                break;
            case tInvAction.iStockSplit: Result = "Status Stock Split";
                break;
            case tInvAction.iConvert: Result = "Converted";
                break;
            case tInvAction.iTransCleared: Result = "Transactions Cleared";
                break;
            case tInvAction.iReversePOReceive: Result = "Received Reversed";  
                break;
        }
        return Result;
    }

    /// <summary>
    /// Zero and unknown codes return an empty string.
    /// </summary>
    public static string POStatusToStr(int aPOStatus)
    {
        string Result = "";
        switch ((tPOStatus)(aPOStatus))
        {
        case tPOStatus.tPOOnOrder:
            Result = "On PO";
            break;
        case tPOStatus.tPOReceived:
            Result = "Received";
            break;
        case tPOStatus.tPOReversed:
            Result = "Reversed";
            break;
        case tPOStatus.tPOCancel:
            Result = "Cancelled";
            break;
        }
        return Result;
    }

    /// <summary>
    /// Calls RuntimeHelpers.PrepareMethod on every declared method of every type in the executing
    /// assembly, including private, static and instance ones. This forces their code to be prepared
    /// up front instead of on first call.
    /// </summary>
    public static void BuildLib()
    {
        Assembly thisAssembly = Assembly.GetExecutingAssembly();
        foreach (Type type in thisAssembly.GetTypes())
        {
            foreach (MethodInfo method in type.GetMethods(
                BindingFlags.Static |
                BindingFlags.NonPublic |
                BindingFlags.Public |
                BindingFlags.Instance |
                BindingFlags.DeclaredOnly))
            {
                System.Runtime.CompilerServices.RuntimeHelpers.PrepareMethod(method.MethodHandle);
            }
        }
    }

    /// <summary>
    /// Keeps only the digits, so "(555) 123-4567" becomes "5551234567".
    /// </summary>
    [Microsoft.SqlServer.Server.SqlFunction]
    public static string UnformatPhone(string aPhone)
    {
        return DelChars(aPhone);
    }

    [Microsoft.SqlServer.Server.SqlFunction]
    public static string FormatAddressBlock(string aLine1, string aLine2, string aLine3,
                                            string aCity, string aSt, string aZip, string aPhone)
    {
        string Result,sep;
        List<string> AdString = new List<string>();

        Result = "";
        sep = "";
        if (!IsEmpty(aLine1))
            AdString.Add(aLine1);
        if (!IsEmpty(aLine2))
            AdString.Add(aLine2);
        if (!IsEmpty(aLine3))
            AdString.Add(aLine3);
        if (!IsEmpty(aCity))
        {
            Result = aCity;
            sep = ", ";
        }
        // Setting sep to a space on both branches makes sure the zip is always separated from
        // whatever came before it.
        if (!IsEmpty(aSt))
        {
            Result += sep + aSt;
            sep = " ";
        }
        else
            sep = " ";
        if (!IsEmpty(aZip))
        {
            Result += sep + aZip;
        }
        if (Result != "") AdString.Add(Result);
        if (!IsEmpty(aPhone))
            AdString.Add(aPhone);
 
        Result = "";
        sep = "";
        for (int i = 0; i < AdString.Count; i++)
        {
            Result = Result + sep + AdString[i];
            sep = "\n";
        }
        return Result;
    }

    /// <summary>
    /// Expects 10 characters, or 11 that start with "1", which is removed. Any other length,
    /// counted before non-digits are stripped, returns the input unchanged. "15551234567" becomes
    /// "(555)123-4567". Null throws on .Length.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlFunction]
    public static string FormatPhone(string aPhone)
    {
        string Result, AC, Pre, St;
        if (aPhone.Length == 11)
            if (aPhone.StartsWith("1"))
                aPhone = stripFront(aPhone, 1);

        if (aPhone.Length != 10) return aPhone;
        // Stripping runs after the length test. So "(555)12345" passes as 10 characters, leaves
        // the digits "55512345" and formats as "(555)123-45".
        aPhone = UnformatPhone(aPhone);

        St = aPhone;
        Result = aPhone;
        Pre = "";
        AC = "";
        if (St.Length > 3)
        {
            AC = St.Substring(0, 3);
            St = St.Remove(0, 3);
        }
        else
        {
            Result = "(" + St;
            St = "";
        }
        if (St.Length > 3)
        {
            Pre = St.Substring(0, 3);
            St = St.Remove(0, 3);
        }
        else
        {
            Result = "(" + AC + ")" + St;
            St = "";
        }
        // This last assignment replaces whatever the two branches above set. Only the area code,
        // prefix and leftover digits decide the output.
        if (St.Length > 0)
            Result = "(" + AC + ")" + Pre + '-' + St;
        else Result = "(" + AC + ")" + Pre;
        
        return Result;
    }

    /// <summary>
    /// Removes the first n characters when n is at most the length, so stripFront("abc", 1) gives
    /// "bc". A larger n returns S unchanged, and n equal to the length gives "".
    /// </summary>
    public static string stripFront(string S, int n)
    {
        string Result = S;
        if (n <= S.Length)
            Result = S.Remove(0,n);
        return Result;
    }

    /// <summary>
    /// Keeps ASCII digits only; everything else, including letters, is dropped.
    /// </summary>
    public static string DelChars(string S)
    {
        string Result = "";
        for (int i = 0; i < S.Length; i++)
        {
            if ((S[i] >= '0') && (S[i] <= '9'))
                Result = Result + S[i];
        }
        return Result;
    }

    /// <summary>
    /// Removes only the space character; tabs and newlines stay.
    /// </summary>
    public static string DelSpace(string S)
    {
        string Result = "";
        for (int i = 0; i < S.Length; i++)
        {
            if (S[i] != ' ')
                Result = Result + S[i];
        }
        return Result;
    }

    /// <summary>
    /// Keeps ASCII letters and digits only, so "A-b 1" becomes "Ab1" and accented letters are
    /// dropped.
    /// </summary>
    public static string CleanString(string S)
    {
        string Result = "";
        for (int i = 0; i < S.Length; i++)
        {
            if ((S[i] >= 'a') && (S[i] <= 'z') ||
                (S[i] >= 'A') && (S[i] <= 'Z') ||
                (S[i] >= '0') && (S[i] <= '9'))
                Result = Result + S[i];
        }
        return Result;
    }

    /// <summary>
    /// Same test as CleanString, but every other character becomes "_" instead of vanishing, so
    /// "A-b 1" becomes "A_b_1" and the length is preserved.
    /// </summary>
    public static string CleanNameString(string S)
    {
        string Result = "";
        for (int i = 0; i < S.Length; i++)
        {
            if ((S[i] >= 'a') && (S[i] <= 'z') ||
                (S[i] >= 'A') && (S[i] <= 'Z') ||
                (S[i] >= '0') && (S[i] <= '9'))
                Result = Result + S[i];
            else
                Result = Result + "_";
        }
        return Result;
    }

    /// <summary>
    /// Compares the upper-cased frequency with six fixed words. Anything else, including "WEEKLY"
    /// or a typo, falls through to one month, the same as "MONTHLY". AddMonths clamps to the last
    /// day of the month, so the 31st plus one month lands on the 30th or on February's last day.
    /// </summary>
    public static DateTime RecurNextDate(DateTime aDate, string frequency)
    {
        string freq;
        DateTime Result = aDate;
        freq = frequency.ToUpper();
        if (freq == "BI-WEEKLY")
            Result = Result.AddDays(14);
        else
            if (freq == "BI-MONTHLY") 
                Result = Result.AddMonths(2);
            else
                if (freq == "MONTHLY") 
                    Result = Result.AddMonths(1);
                else
                    if (freq == "QUARTERLY")
                        Result = Result.AddMonths(3);
                    else
                        if (freq == "SEMI ANNUALLY") Result = Result.AddMonths(6);
                        else
                            if (freq == "ANNUALLY") Result = Result.AddYears(1);
                            else Result = Result.AddMonths(1);
        return Result;
    }

    /// <summary>
    /// Adds "\n" after every item, the last one too. An empty list gives "". getLoggedin uses this
    /// to join lines of SQL text.
    /// </summary>
    public static string ListToString(List<string> aList)
    {
        StringBuilder newList = new StringBuilder();
        foreach (string vString in aList)
        {
            newList.Append(vString).Append("\n");
        }
        return newList.ToString();
    }

    /// <summary>
    /// The first alternative removes a "{\" group up to its first "}" as one match, so "{\rtf1
    /// Hello}" collapses to a space and its text is lost. The second removes a backslash word up to
    /// the next word boundary, so "\par Hello" becomes "Hello" after trimming. Stray "}", NUL and
    /// "\n" characters then become spaces.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlFunction]
    public static string StripRTF(string rtfText)
    {
        if (rtfText == null)
            return "";
        string rtfPattern =
        @"(\{\\)(.+?)(\})|(\\)(.+?)(\b)";
        Regex rtfRegexp = new Regex(rtfPattern);
        string text = rtfRegexp.Replace(rtfText, " ");
        text = text.Replace('\0', ' ');
        text = text.Replace('\n', ' ');
        text = text.Replace("}", " ");
        text = text.Trim();
        return text;
    }

    #region Date Routines

    /// <summary>
    /// Moves to the next month, takes day 1 of it and steps back a day, so any day in April gives
    /// April 30. The time part is lost.
    /// </summary>
    public static DateTime LastDateOfMonth(DateTime aDate)
    {
        int dYear, dMonth, dDay;
        DateTime Result = aDate;
        Result = Result.AddMonths(1);
        dYear = Result.Year;
        dMonth = Result.Month;
        dDay = 1;
        Result = new DateTime(dYear, dMonth, dDay);
        Result = Result.AddDays(-1);
        return Result;
    }

    /// <summary>
    /// Day 1 of the following month at midnight; December rolls into January of the next year
    /// through AddMonths.
    /// </summary>
    public static DateTime FirstDateOfNextMonth(DateTime aDate)
    {
        int dYear, dMonth, dDay;
        DateTime Result = aDate;
        Result = Result.AddMonths(1);
        dYear = Result.Year;
        dMonth = Result.Month;
        dDay = 1;
        Result = new DateTime(dYear, dMonth, dDay);
        return Result;
    }

    /// <summary>
    /// aday follows DayOfWeek numbering, 0 for Sunday through 6 for Saturday, and the loop ends
    /// only for a value in that range. It finds the first such weekday from day 1, then adds occ -
    /// 1 weeks. In a month starting on Wednesday, aday 2 with occ 2 gives the 7th plus 7, the 14th.
    /// A large occ can run into the next month.
    /// </summary>
    public static DateTime EncodeDateMonthWeek(int yy, int mm, int occ ,int aday)
    {
        DateTime Result = new DateTime(yy,mm,1);
        while ((int)Result.DayOfWeek != aday)
            Result = Result.AddDays(1);
        Result = Result.AddDays((occ - 1) * 7);
        return Result;
    }
    #endregion

    #region CYVOVANTriggers

    /// <summary>
    /// SQL procedure form of TriggerIsActive that returns the answer through an out parameter. It
    /// is true when an enabled trigger with that exact name exists in sys.triggers.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlProcedure]
    public static void CheckATrigger(string tName, out bool isActive)
    {
        DataRow atrigger = null;

        // The name goes into the SQL text through QuotedStr, so embedded single quotes are
        // doubled.
        atrigger = dbRoutines.GetDataRow("SELECT * FROM sys.triggers WHERE is_disabled = 0 and name = " + QuotedStr(tName));
        isActive = (atrigger != null);
    }

    /// <summary>
    /// Same query as CheckATrigger; a returned row means the trigger exists and is not disabled.
    /// </summary>
    public static bool TriggerIsActive(string tName)
    {
        DataRow atrigger = null;

        atrigger = dbRoutines.GetDataRow("SELECT * FROM sys.triggers WHERE is_disabled = 0 and name = " + QuotedStr(tName));
        return (atrigger != null);
    }

    /// <summary>
    /// Reads the LinkStatusCode column. A DBNull or non-integer value becomes 0 (tMatDummy). A row
    /// without that column throws from the DataRow indexer.
    /// </summary>
    public static tMatLinkStatus GetLinkStatus(DataRow dRow)
    {
        return (tMatLinkStatus)(GetInt(dRow["LinkStatusCode"].ToString()));
    }

    /// <summary>
    /// ptDiscount reads "QB Discount". Zero and any unlisted value read "Undefined".
    /// </summary>
    public static string PayTypeToString(int aType)
    {
        string Result;
        switch ((tPayType)(aType))
        {
            case tPayType.ptDummy: Result = "Undefined";
                break;
            case tPayType.ptCash: Result = "Cash";
                break;
            case tPayType.ptCheck: Result = "Check";
                break;
            case tPayType.ptCreditCard: Result = "Credit Card";
                break;
            case tPayType.ptDeposit: Result = "Deposit";
                break;
            case tPayType.ptCreditMemo: Result = "Credit Memo";
                break;
            case tPayType.ptRefund: Result = "Refund";
                break;
            case tPayType.ptOther: Result = "Other";
                break;
            case tPayType.ptRMARefund: Result = "RMA Refund";
                break;
            case tPayType.ptDiscount: Result = "QB Discount";
                break;
            case tPayType.ptReverseCredit: Result = "Reverse Credit";
                break;
            case tPayType.ptBalancing: Result = "Balancing";
                break;
            default: Result = "Undefined";
               break;
        }
        return Result;
    }

    /// <summary>
    /// Aliases share labels: tsProposal reads "Proposal" and tsRepairEstimate reads "ROOrder".
    /// Modules without a case, such as tsDummy, tsReports or tsEmail, give "".
    /// </summary>
    public static string CustomModToString(tSubModule ModuleID)
    {
        string Result;
        switch (ModuleID)
        {
            case tSubModule.tsLeads: Result = "Sales"; break;
	        case tSubModule.tsProposals: Result = "Proposal";break;
	        case tSubModule.tsDirect: Result = "Direct";break;
	        case tSubModule.tsEMM: Result = "EMM";break;
	        case tSubModule.tsCustomer: Result = "Cust";break;
	        case tSubModule.tsMaintenance: Result = "Maint";break;
	        case tSubModule.tsSubContractor: Result = "SubContractor";break;
	        case tSubModule.tsService: Result = "Service";break;
	        case tSubModule.tsInstall: Result = "Install";break;
	        case tSubModule.tsProjects: Result = "Projects";break;
	        case tSubModule.tsScheduledService: Result = "PM";break;
	        case tSubModule.tsInvoices: Result = "Invoice";break;
	        case tSubModule.tsPayments: Result = "Payments";break;
	        case tSubModule.tsRecurring: Result = "Recurring";break;
	        case tSubModule.tsInventory: Result = "Inventory";break;
	        case tSubModule.tsPackages: Result = "Package";break;
	        case tSubModule.tsInvServices: Result = "ServiceItem";break;
	        case tSubModule.tsVendors: Result = "Vendor";break;
	        case tSubModule.tsPurchaseOrders: Result = "PO";break;
	        case tSubModule.tsRMA: Result = "RMA";break;
	        case tSubModule.tsFixedA: Result = "Fixed";break;
	        case tSubModule.tsVehicle: Result = "Vehicle";break;
	        case tSubModule.tsComputer: Result = "CPU";break;
	        case tSubModule.tsKnowledgeBase: Result = "TechBase";break;
	        case tSubModule.tsSalesBase: Result = "SalesBase";break;
	        case tSubModule.tsCustIssue: Result = "Issue";break;
	        case tSubModule.tsUserAdmin: Result = "User";break;
	        case tSubModule.tsPRolodex: Result = "Parts";break;
	        case tSubModule.tsRolodex: Result = "Rolodex";break;
	        case tSubModule.tsContacts: Result = "Contacts";break;
	        case tSubModule.tsRecurOrder: Result = "ROOrder";break;
	        case tSubModule.tsTransfer: Result = "Transfer";break;
	        case tSubModule.tsCustEquip: Result = "CustEQuip";break;
	        case tSubModule.tsCustEQ: Result = "CustEQ";break;
            default: Result = "";break;
        }
             
        return Result;
    }

    /// <summary>
    /// If oldData's table has no such column, the field counts as unchanged and the result is true.
    /// Otherwise NewData must also have it, or its indexer throws. Values are compared with Equals,
    /// so two DBNull values match, while the same number boxed as int and as long does not.
    /// </summary>
    public static bool CompFields(DataRow NewData, DataRow oldData, string fName)
    {
        if (oldData.Table.Columns.IndexOf(fName) != -1)
        {
            if ((NewData[fName] != null) && (oldData[fName] != null))
                return NewData[fName].Equals(oldData[fName]);
            else if ((NewData[fName] == null) && (oldData[fName] == null))
                return true;
            else return false;
        }
        return true;
    }

    /// <summary>
    /// Undoes EncryptString by taking the string's character count from each Windows-1252 byte.
    /// EncryptString("abc") gives "def", and ValidateStr("def") gives back "abc". Characters with
    /// no single 1252 byte do not map back to themselves.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlFunction]
    public static string ValidateStr(string encrypted)
    {
        string Result = "";
        char C;
        byte[] array = System.Text.Encoding.Convert(
            System.Text.Encoding.UTF8,
            System.Text.Encoding.GetEncoding(1252),
            System.Text.Encoding.UTF8.GetBytes(encrypted));
        byte B;
        int num;
        string cString = "";
        int length = encrypted.Length;
        for (int i = 0; i < length; i++)
        {
            B = array[i];
            // A byte is never below zero, so num is always the plain byte value.
            if (B < 0)
            {
                num = B + 255;
            }
            else
            {
                num = (int)B;
            }
            num = num - length;
            C = (char)(num);
            cString = cString + C;
            Result = cString;
        }
        return Result;
    }

    /// <summary>
    /// Adds the string's character count to each Windows-1252 byte and turns the sum back into a
    /// char. For "abc" the shift is 3, so 'a' (97) becomes 'd' (100).
    /// </summary>
    public static string EncryptString(string eString)
    {
        string Result = "";
        char C;
        byte[] array = System.Text.Encoding.Convert(
            System.Text.Encoding.UTF8,
            System.Text.Encoding.GetEncoding(1252),
            System.Text.Encoding.UTF8.GetBytes(eString));
        byte B;
        int num;
        string cString = "";
        int length = eString.Length;
        for (int i = 0; i < length; i++)
        {
            B = array[i];
            if (B < 0)
            {
                num = B + 255;
            }
            else
            {
                num = (int)B;
            }
            num = num + length;
            C = (char)(num);
            cString = cString + C;
            Result = cString;
        }
        return Result;
    }

    /// <summary>
    /// Builds one SELECT that returns host name, ": ", application name, a space, the login name, a
    /// space and the current server time in SQL style 100 (mon dd yyyy hh:miAM/PM). A blank host or
    /// application name is replaced by "". If no row comes back the result is "".
    /// </summary>
    public static string getLoggedin()
    {
        List<string> cmdQuery = new List<string>();
        DataRow lRow = null;

        cmdQuery.Add("select   CASE ");
        cmdQuery.Add("WHEN LEN(HOST_NAME()) < 1 THEN ''");
        cmdQuery.Add("ELSE");
        cmdQuery.Add("HOST_NAME() ");
        cmdQuery.Add("END + ': ' + ");
        cmdQuery.Add("CASE ");
        cmdQuery.Add("WHEN LEN(APP_NAME()) < 1 THEN ''");
        cmdQuery.Add("ELSE");
        cmdQuery.Add("APP_NAME()");
        cmdQuery.Add("END +  ' ' + ");
        cmdQuery.Add("SUSER_SNAME() + ' ' + CONVERT(nvarchar, GETDATE(), 100) as Ulogin");

        lRow = dbRoutines.GetDataRow(globals.ListToString(cmdQuery));
        if (lRow != null)
            return lRow["ULogin"].ToString();
        return "";
    }

    #endregion

}

/// <summary>
/// Lets the globals routines be called as methods of string and List&lt;string&gt;, e.g.
/// aUID.QuotedStr() or query.ListToString(). Each one hands the work to globals.
/// </summary>
public static class globalsExtensions
{
    public static string QuotedStr(this string aString) { return globals.QuotedStr(aString); }
    /// <summary>
    /// An extension method can be called on a null string, so a null value gives true here instead
    /// of throwing.
    /// </summary>
    public static bool IsEmpty(this string aString) { return globals.IsEmpty(aString); }
    public static string GetString(this string aString) { return globals.GetString(aString); }
    /// <summary>
    /// Same integer-only rules, so "12.5".GetInt() gives 0.
    /// </summary>
    public static int GetInt(this string aString) { return globals.GetInt(aString); }
    public static bool GetBoolean(this string aString) { return globals.GetBoolean(aString); }
    public static string ListToString(this List<string> aList) { return globals.ListToString(aList); }
}
