/*
 * Runs a web page that lists a branch's challans for one form type, shows the deductions linked to
 * a chosen challan, and lets the user unlink deductions one by one or for a whole quarter, or
 * delete unlinked deductions. Page_Load takes the form type from the query string and reads the
 * license flags. On the first request it binds the filters and the first page of challans; on
 * later requests the button and pager handlers call the loaders. Four grids each keep their page
 * index and size in hidden fields, and matching First, Previous, Next, Last and go-to handlers
 * page them by fetching a total count and then one page from the business facades. Checkbox
 * choices for unlinking are kept in a session list and choices for deletion in view state, and
 * each must be saved from the current grid before that grid is rebound. When isUBI is set, the
 * unlink actions also append timestamped lines to a per-user text file.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Web.SessionState;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Text.RegularExpressions;
using System.IO;
using System.Drawing;

public partial class DisplayLinkedChallans : BasePage
{
    #region Sections
    #region Constants N Variables
    /// <summary>
    /// Form type for this request. Page_Load overwrites it from the query string, and it stays
    /// Form24 when the query value is not null and matches none of the four known forms. Every
    /// facade call and most caption texts depend on it.
    /// </summary>
    private Jalsano.Framework.FormType _formType = Jalsano.Framework.FormType.Form24;
    /// <summary>
    /// Bank license flags, read again in Page_Load on every request. If any of them is set, the
    /// Unlink and Unlink All buttons are hidden. isUBI alone also turns on the file logging done by
    /// WriteStatus.
    /// </summary>
    private bool isUBI;
    private bool isIB;
    private bool isAB;
    private bool isCB;
    private bool isSBP;
    private bool isCBI;
    private bool isUCO;
    private bool isKB;	
	private bool isJK;   
    private double _incomeTax = 0;
    private double _surCharge = 0;
    private double _cess = 0;
    private double _taxDed = 0;
    /// <summary>
    /// Log file path for the current request. The two click handlers that start an unlink set it
    /// when isUBI is set, and every later WriteStatus call in that request is given it.
    /// </summary>
    private string FilePath = string.Empty;
    #endregion

    #region Properties
    /// <summary>
    /// Typed accessors that cast the request's profile, application instance and master page to the
    /// site's own types.
    /// </summary>
    protected System.Web.Profile.DefaultProfile Profile
    {
        get { return ((System.Web.Profile.DefaultProfile)this.Context.Profile); }
    }
    protected ASP.global_asax ApplicationInstance
    {
        get { return ((ASP.global_asax)this.Context.ApplicationInstance); }
    }
    /// <summary>
    /// Cast to SaralTDS so that Page_Load can set the master page's PanelHeader text.
    /// </summary>
    public SaralTDS Master
    {
        get
        {
            return ((SaralTDS)this.Page.Master);
        }
    }
    #endregion

    #region Common
    /// <summary>
    /// Copies the locked quarters from the default settings into two hidden fields.
    /// hdnLockedQuarters gets a comma list, such as "2,4" when Q2 and Q4 are locked, or a single
    /// digit such as "3". hdnIsQuarterLocked becomes "1" if any quarter is locked. The list is
    /// cleared first, but this method only ever sets the flag and never clears it. When no settings
    /// come back, the list is left cleared and the flag keeps its earlier value.
    /// </summary>
    private void IsQuarterLocked()
    {
        hdnLockedQuarters.Value = "";
        Jalsano.TDS.BusinessObjects.DefaultSettings defSetting = new Jalsano.TDS.BusinessLayer.Facade.DefaultSettingsFacade().GetDefaultSettings();
        if (defSetting != null)
        {
            if (defSetting.LockQ1 == true)
            {
                hdnIsQuarterLocked.Value = "1";
                hdnLockedQuarters.Value = "1";
            }
            if (defSetting.LockQ2 == true)
            {
                hdnIsQuarterLocked.Value = "1";
                // Each quarter is appended with a comma only when the list already has an entry,
                // so the list never starts with a comma. With Q1 and Q3 locked, the steps give "1"
                // and then "1,3".
                hdnLockedQuarters.Value = hdnLockedQuarters.Value == "" ? "2" : hdnLockedQuarters.Value + ",2";
            }
            if (defSetting.LockQ3 == true)
            {
                hdnIsQuarterLocked.Value = "1";
                hdnLockedQuarters.Value = hdnLockedQuarters.Value == "" ? "3" : hdnLockedQuarters.Value + ",3";
            }
            if (defSetting.LockQ4 == true)
            {
                hdnIsQuarterLocked.Value = "1";
                hdnLockedQuarters.Value = hdnLockedQuarters.Value == "" ? "4" : hdnLockedQuarters.Value + ",4";
            }
        }
    }

    /// <summary>
    /// Fetches the tax sections for the form type, removes some section ids depending on the
    /// financial year, and puts an "All" entry with id -1 in front. It binds that one list to both
    /// section filters. For Form24 both filters are then disabled, so they keep showing the first
    /// item.
    /// </summary>
    private void LoadSections()
    {
        List<Jalsano.TDS.BusinessObjects.TaxSections> taxSections = new Jalsano.TDS.BusinessLayer.Facade.DeductionFacade().GetTaxSecs((int)_formType);
        // For financial year 2012 or earlier, section ids 25, 23 and 24 are removed; for later
        // years only 23 and 24. Each removal first checks that FindIndex found the id, because
        // RemoveAt with -1 would throw.
        if (Jalsano.Framework.Common.ConvertToInt(SessionHelper.Current.FinYear) <= 2012)
        {
            if (taxSections.FindIndex(delegate (Jalsano.TDS.BusinessObjects.TaxSections item)
            {
                return item.SectionId == 25;
            }) > -1)
            {
                taxSections.RemoveAt(taxSections.FindIndex(delegate (Jalsano.TDS.BusinessObjects.TaxSections item)
                {
                    return item.SectionId == 25;
                }));
            }

            if (taxSections.FindIndex(delegate (Jalsano.TDS.BusinessObjects.TaxSections item)
            {
                return item.SectionId == 23;
            }) > -1)
            {
                taxSections.RemoveAt(taxSections.FindIndex(delegate (Jalsano.TDS.BusinessObjects.TaxSections item)
                {
                    return item.SectionId == 23;
                }));
            }

            if (taxSections.FindIndex(delegate (Jalsano.TDS.BusinessObjects.TaxSections item)
            {
                return item.SectionId == 24;
            }) > -1)
            {
                taxSections.RemoveAt(taxSections.FindIndex(delegate (Jalsano.TDS.BusinessObjects.TaxSections item)
                {
                    return item.SectionId == 24;
                }));
            }

        }
        else
        {
            if (taxSections.FindIndex(delegate (Jalsano.TDS.BusinessObjects.TaxSections item)
            {
                return item.SectionId == 23;
            }) > -1)
            {
                taxSections.RemoveAt(taxSections.FindIndex(delegate (Jalsano.TDS.BusinessObjects.TaxSections item)
                {
                    return item.SectionId == 23;
                }));
            }

            if (taxSections.FindIndex(delegate (Jalsano.TDS.BusinessObjects.TaxSections item)
            {
                return item.SectionId == 24;
            }) > -1)
            {
                taxSections.RemoveAt(taxSections.FindIndex(delegate (Jalsano.TDS.BusinessObjects.TaxSections item)
                {
                    return item.SectionId == 24;
                }));
            }
        }
        // Inserted after the removals, so "All" is always the first entry. Its id -1 is the same
        // value the loaders send when a filter has no selected item.
        taxSections.Insert(0, new Jalsano.TDS.BusinessObjects.TaxSections() { SectionName = "All", SectionId = -1 });
        ddlUnlinkedDeductionSection.DataSource = taxSections;
        ddlUnlinkedDeductionSection.DataTextField = "SectionName";
        ddlUnlinkedDeductionSection.DataValueField = "SectionId";
        ddlUnlinkedDeductionSection.DataBind();

        ddlChallanSection.DataSource = taxSections;
        ddlChallanSection.DataTextField = "SectionName";
        ddlChallanSection.DataValueField = "SectionId";
        ddlChallanSection.DataBind();

        ddlChallanSection.Enabled = (_formType == Jalsano.Framework.FormType.Form24) ? false : true;
        ddlUnlinkedDeductionSection.Enabled = (_formType == Jalsano.Framework.FormType.Form24) ? false : true;
    }

    /// <summary>
    /// Builds a quarter list from the Quarter enum twice. The first table feeds the challan and
    /// unlinked-deduction quarter filters, and each gets an "All" item of value -1 at the top. The
    /// second table gets an extra "All" row of value 5 at the end for the Unlink All dropdown, and
    /// UnlinkAll treats 5 as every quarter.
    /// </summary>
    private void LoadQuarters()
    {
        // The using blocks dispose each table once binding is done; after DataBind the dropdowns
        // hold their own list items.
        using (DataTable dt = Jalsano.Framework.Utils.EnumConvertor.ToDataTable(typeof(Jalsano.Framework.Quarter), typeof(Jalsano.Framework.Utils.HumanReadableAttribute)))
        {
            ddlChallanQuarter.DataSource = dt;
            ddlChallanQuarter.DataTextField = "Name";
            ddlChallanQuarter.DataValueField = "Value";
            ddlChallanQuarter.DataBind();
            // The "All" item is inserted after DataBind, because binding rebuilds the items and
            // would drop an item added earlier.
            ddlChallanQuarter.Items.Insert(0, new ListItem("All", "-1"));

            cmbUnlinkedDeductionQuarter.DataSource = dt;
            cmbUnlinkedDeductionQuarter.DataTextField = "Name";
            cmbUnlinkedDeductionQuarter.DataValueField = "Value";
            cmbUnlinkedDeductionQuarter.DataBind();
            cmbUnlinkedDeductionQuarter.Items.Insert(0, new ListItem("All", "-1"));
        }

        using (DataTable dt = Jalsano.Framework.Utils.EnumConvertor.ToDataTable(typeof(Jalsano.Framework.Quarter), typeof(Jalsano.Framework.Utils.HumanReadableAttribute)))
        {
            // Added as a table row rather than as a dropdown item, so in ddlQuarterUnlinkAll "All"
            // (5) comes last, unlike in the other two filters. btnUnlinkAll_Click removes it by
            // value when any quarter is locked.
            DataRow dr = dt.NewRow();
            dr["Name"] = "All";
            dr["Value"] = 5;
            dt.Rows.Add(dr);

            ddlQuarterUnlinkAll.DataSource = dt;
            ddlQuarterUnlinkAll.DataTextField = "Name";
            ddlQuarterUnlinkAll.DataValueField = "Value";
            ddlQuarterUnlinkAll.DataBind();
        }
    }

    /// <summary>
    /// Loads one page of challans for the branch, the form type, the section and quarter filters
    /// and the linked choice passed in IsLinked, then binds the page to rptrChallan. A filter with
    /// no selected item is sent as -1. The projection adds ITSurCess, the sum of income tax,
    /// surcharge and cess. rptrChallan_ItemDataBound compares it with TotalDedAmount to colour each
    /// row.
    /// </summary>
    private void LoadChallans(int pageIndex, int pageSize, int IsLinked)
    {
        List<Jalsano.TDS.BusinessObjects.Challan> challans = new Jalsano.TDS.BusinessLayer.Facade.ChallanFacade().GetAllChallans(pageIndex, pageSize
            , SessionHelper.Current.SelectedBranchID, (int)_formType, ddlChallanSection.SelectedItem == null ? -1 : Convert.ToInt32(ddlChallanSection.SelectedItem.Value),
            ddlChallanQuarter.SelectedItem == null ? -1 : Convert.ToInt32(ddlChallanQuarter.SelectedItem.Value), IsLinked);

        // The sort runs after the page has been fetched, so it orders rows only within this page:
        // first by quarter, then by serial number. Paid and cheque dates equal to DefaultDate are
        // shown as empty strings.
        var items = (from chaDet in challans select new { SLNo = chaDet.ChallanSerialNo, ChallanID = chaDet.ChallanID, Quarter = chaDet.Quarter, Section = chaDet.SectionName, ITax = chaDet.IncomeTax, AdditionalCharges = chaDet.Surcharge, Cess = chaDet.EducationCess, ITSurCess = chaDet.IncomeTax + chaDet.Surcharge + chaDet.EducationCess, 
            TotalChallanAmount = chaDet.TotalChallanAmount,BankChallanNumber = chaDet.BankChallanNumber, 
            ChallanPaidDate = chaDet.ChallanPaidDate == Jalsano.Framework.Common.DefaultDate ? string.Empty : chaDet.ChallanPaidDate.ToString("dd/MM/yyyy"),
            ChequeNumber = chaDet.ChequeNumber, ChequeDate = chaDet.ChequeDate == Jalsano.Framework.Common.DefaultDate ? string.Empty : chaDet.ChequeDate.ToString("dd/MM/yyyy"), BankBSRCode = chaDet.BankBSRCode, TotalDedAmount = chaDet.TotalDedAmount,
            IsLinked = chaDet.IsLinked
        }).ToList().OrderBy(item => item.Quarter).ThenBy(item => item.SLNo);

        rptrChallan.DataSource = items;
        rptrChallan.DataBind();
        // With fewer than 5 rows the scroll panel shrinks to 250 pixels; otherwise it keeps its
        // height from the markup.
        if (challans.Count < 5)
        {
            navPanel.Height = 250;
        }
    }

    /// <summary>
    /// Saves the checkbox state of the current rptrUnlink page into the session list SelItems
    /// before the grid is rebound. A row whose checkbox is cleared has its DedChallanLinkID added,
    /// and a checked row has its id removed, so across pages the list holds the cleared rows. The
    /// grid is read only when hdnIsUnchecked is true. The flag is always reset to "False", so a
    /// second call in the same request changes nothing.
    /// </summary>
    private void UpdateSession()
    {
        if (Jalsano.Framework.Common.ConvertToBoolean(hdnIsUnchecked.Value))
        {
            // Needs the list that rptrChallan_ItemCommand stores under SelItems when a challan is
            // chosen.
            List<Int32> lstSelItems = (List<Int32>)Session["SelItems"];
            if (rptrUnlink.Items.Count > 0)
            {
                for (int i = 0; i < rptrUnlink.Items.Count; i++)
                {
                    CheckBox chkSelect = (CheckBox)rptrUnlink.Items[i].FindControl("chkSelect");
                    Label lblDedChallanLinkID = (Label)rptrUnlink.Items[i].FindControl("lblDedChallanLinkID");
                    if (!chkSelect.Checked)
                    {
                        // The Contains check keeps each id in the list once, even when the same
                        // page is saved several times. An id such as 41 cleared on two visits is
                        // still listed once.
                        if (!lstSelItems.Contains(Jalsano.Framework.Common.ConvertToInt(lblDedChallanLinkID.Text)))
                        {
                            lstSelItems.Add(Jalsano.Framework.Common.ConvertToInt(lblDedChallanLinkID.Text));
                        }
                    }
                    else
                    {
                        // Removing an id that is not in the list does nothing, so a box that was
                        // never recorded as cleared leaves the list unchanged.
                        lstSelItems.Remove(Jalsano.Framework.Common.ConvertToInt(lblDedChallanLinkID.Text));
                    }
                }
            }
        }
        hdnIsUnchecked.Value = "False";
    }

    /// <summary>
    /// After a page change, rows whose DedChallanLinkID is in the session list are shown unchecked. This
    /// keeps the selection consistent across pages.
    /// </summary>
    private void UpdateSelectUnselect()
    {
        List<Int32> lstSelItems = (List<Int32>)Session["SelItems"];
        // There is nothing to restore when the list is empty or the grid has no rows. Only rows
        // whose id is in the list are changed; all other rows keep the state the binding gave
        // them.
        if (lstSelItems.Count > 0 && rptrUnlink.Items.Count > 0)
        {
            for (int i = 0; i < rptrUnlink.Items.Count; i++)
            {
                CheckBox chkSelect = (CheckBox)rptrUnlink.Items[i].FindControl("chkSelect");
                Label lblDedChallanLinkID = (Label)rptrUnlink.Items[i].FindControl("lblDedChallanLinkID");
                if (lstSelItems.Contains(Convert.ToInt32(lblDedChallanLinkID.Text)))
                {
                    chkSelect.Checked = false;
                }
            }
        }
    }

    /// <summary>
    /// Reports whether an e-return has been generated for the branch for any form type number 1 to
    /// 3 in any quarter 1 to 4, which is twelve checks. The loops do not stop at the first hit, so
    /// all twelve facade calls run. UnlinkAll uses the result to refuse unlinking every quarter at
    /// once.
    /// </summary>
    private bool GetEreturnStatus()
    {
        bool result = false;
        for (int formtype = 1; formtype < 4; formtype++)
        {
            for (int qrtno = 1; qrtno < 5; qrtno++)
            {
                if (new Jalsano.TDS.BusinessLayer.CommonFacade().IsEReturnGenerated(SessionHelper.Current.SelectedBranchID, formtype, qrtno))
                {
                    result= true;
                }
            }
        }
        return result;
    }
    #endregion

    #region Deductions
    /// <summary>
    /// Loads one page of the deductions linked to challanID, filtered by deducteeName, and binds
    /// them to rptrDeduction ordered by serial number within the page. Page_Load and
    /// btnLoadChallan_Click call it with -1 and an empty name before any challan is chosen.
    /// hdnDedsCount receives the number of rows returned for this page, not the total.
    /// </summary>
    private void LoadDeductions(int pageIndex, int pageSize, int challanID, string deducteeName)
    {
        List<Jalsano.TDS.BusinessObjects.Deduction> deductions = new Jalsano.TDS.BusinessLayer.Facade.ChallanDeductionLinkFacade().GetDeds(pageIndex, pageSize,
                                                                  SessionHelper.Current.SelectedBranchID, (int)_formType, challanID, deducteeName);
        var items = (from deduction in deductions
                     select new
                     {
                         // The payment date is always formatted, while a deducted date equal to
                         // DefaultDate is shown as an empty string.
                         SLNo = deduction.DeductionSerialNo,
                         DeductionID = deduction.DeductionID,
                         QuarterWise = deduction.Quarter,
                         Name = deduction.DeducteeName,
                         PAN = deduction.DeducteePAN,
                         AmountOfPayment = deduction.OriginalPaymentMade,
                         amntPaidDate = deduction.PaymentDate.ToString("dd/MM/yyyy"),
                         _ITax = deduction.IncomeTax,
                         _Surcharge = deduction.Surcharge,
                         _Cess = deduction.EducationCess,
                         _TaxDed = deduction.TaxDeducted,
                         _TaxRate = deduction.TaxDeductedRate,
                         deductDate = (deduction.DeductedDate == Jalsano.Framework.Common.DefaultDate) ? string.Empty : deduction.DeductedDate.ToString("dd/MM/yyyy")
                     }).ToList().OrderBy(item => item.SLNo);

        rptrDeduction.DataSource = items;
        rptrDeduction.DataBind();
        if (deductions.Count < 5)
        {
            navPanelDeduction.Height = 250;
        }
        hdnDedsCount.Value = Convert.ToString(deductions.Count);
    }

    /// <summary>
    /// Runs the same query and projection as LoadDeductions, with four differences: the name filter
    /// comes from txtDeductionName as typed, rows keep the facade's order, the panel height is not
    /// touched, and hdnDedsCount is taken from the bound repeater's item count. Used after a name
    /// search and after an unlink.
    /// </summary>
    private void LoadDedsPaged(int pageIndex, int pageSize, int challanID)
    {  
        string deducteeName = txtDeductionName.Text;
        List<Jalsano.TDS.BusinessObjects.Deduction> deductions = new Jalsano.TDS.BusinessLayer.Facade.ChallanDeductionLinkFacade().GetDeds(pageIndex, pageSize,
                                                                  SessionHelper.Current.SelectedBranchID, (int)_formType, challanID, deducteeName);
        var items = (from deduction in deductions
                     select new
                     {
                         SLNo = deduction.DeductionSerialNo,
                         DeductionID = deduction.DeductionID,
                         QuarterWise = deduction.Quarter,
                         Name = deduction.DeducteeName,
                         PAN = deduction.DeducteePAN,
                         AmountOfPayment = deduction.OriginalPaymentMade,
                         amntPaidDate = deduction.PaymentDate.ToString("dd/MM/yyyy"),
                         _ITax = deduction.IncomeTax,
                         _Surcharge = deduction.Surcharge,
                         _Cess = deduction.EducationCess,
                         _TaxDed = deduction.TaxDeducted,
                         _TaxRate = deduction.TaxDeductedRate,
                         deductDate = (deduction.DeductedDate == Jalsano.Framework.Common.DefaultDate) ? string.Empty : deduction.DeductedDate.ToString("dd/MM/yyyy")
                     }).ToList();

        rptrDeduction.DataSource = items;
        rptrDeduction.DataBind();
        hdnDedsCount.Value = Convert.ToString(rptrDeduction.Items.Count);
    }

    /// <summary>
    /// Loads one page of deductions linked to challanID for the unlink grid, filtered by the name
    /// in txtLinkedDeductionName. IsSelect is false for deductions that have part payment details
    /// and true otherwise. Each row also carries DedChallanLinkID, which UpdateSession and
    /// UpdateSelectUnselect read back from the row's label.
    /// </summary>
    private void LoadDeductionsToUnlink(int pageIndex, int pageSize, int challanID)
    {
        string deducteeName = txtLinkedDeductionName.Text;
        List<Jalsano.TDS.BusinessObjects.Deduction> deductions = new Jalsano.TDS.BusinessLayer.Facade.ChallanDeductionLinkFacade().GetDeds(pageIndex, pageSize,
                                                                  SessionHelper.Current.SelectedBranchID, (int)_formType, challanID, deducteeName);
        var items = (from deduction in deductions
                     select new { SLNo = deduction.DeductionSerialNo, DeductionID = deduction.DeductionID, Quarter = deduction.Quarter, Section = deduction.SectionName, 
                         Date = deduction.PaymentDate.ToString("dd/MMM/yyyy"), deducteeName = deduction.DeducteeName, ITax = deduction.IncomeTax, AdditionalCharges = deduction.Surcharge, Cess = deduction.EducationCess, ITSurCess = deduction.TaxDeducted, IsSelect = deduction.HasPartPaymentDetail ? false : true,DedChallanLinkID= deduction.DedChallanLinkID,ChallanSrno=deduction.ChallanSrNo })
                        .ToList();

        rptrUnlink.DataSource = items;
        rptrUnlink.DataBind();
        if (deductions.Count < 5)
        {
            navPanelUnlink.Height = 250;
        }
    }

    /// <summary>
    /// Loads one page of unlinked deductions, filtered by quarter, section and the trimmed name,
    /// and sorts them within the page by quarter and then serial number. The stored non-deduction
    /// reason code is turned into text. It then decides whether deletion is offered: only when the
    /// license grants DeleteUnlinkedDepositInfo_UBI for the financial year and the user is a super
    /// admin.
    /// </summary>
    private void LoadUnlinkedDeductions(int pageIndex, int pageSize)
    {
        List<Jalsano.TDS.BusinessObjects.Deduction> deductions = new Jalsano.TDS.BusinessLayer.Facade.DeductionFacade()
            .GetUnLinkedDeds(pageIndex, pageSize, SessionHelper.Current.SelectedBranchID, (int)_formType
            , (cmbUnlinkedDeductionQuarter.SelectedItem == null) ? -1 : Convert.ToInt32(cmbUnlinkedDeductionQuarter.SelectedItem.Value)
            , (ddlUnlinkedDeductionSection.SelectedItem == null) ? -1 : Convert.ToInt32(ddlUnlinkedDeductionSection.SelectedItem.Value), txtUnlinkedDeductionName.Text.Trim());

        var items = (from deduction in deductions
                     select new
                     {
                         DeductionID = deduction.DeductionID
                         ,
                         SLNo = deduction.DeductionSerialNo
                         ,
                         Quarter = deduction.Quarter
                         ,
                         DeducteeID = deduction.DeducteeID
                         ,
                         DeducteeName = deduction.DeducteeName
                         ,
                         PAN = deduction.DeducteePAN
                         ,
                         SectionWise = deduction.SectionName
                         ,
                         SectionId = deduction.SectionID
                         ,
                         AmountOfPayment = deduction.PaymentMade
                         ,
                         DatePayment = deduction.PaymentDate.ToString("dd/MM/yyyy")
                         ,
                         TaxDeducted = deduction.TaxDeducted
                         ,
                         DateTaxDeducted = deduction.DeductedDate.ToString("dd/MM/yyyy")
                         ,
                         NonDedReason = GetNonDeductionReason(deduction.NonDeductionReason)
                     }).ToList().OrderBy(item => item.Quarter).ThenBy(item => item.SLNo);

        rptrUnlinkedDed.DataSource = items;
        rptrUnlinkedDed.DataBind();
        // The panel height is 200 pixels for fewer than 5 rows and 340 otherwise, so each load
        // sets it again instead of keeping the previous page's height.
        if (deductions.Count() < 5)
        {
            navPanelUnlinkDed.Height = 200;
        }
        else
        {
            navPanelUnlinkDed.Height = 340;
        }

        // rptrUnlinkedDed_ItemDataBound evaluates the same rule to show or hide the select column,
        // so the delete button, the header cell and the row cells appear or disappear together.
        bool isUnlinkedDeductionDelAccess = Jalsano.ApplicationHelper.Current.License.Features[SessionHelper.Current.FinancialYear].AccessControls[Jalsano.WebLicense.Access.DeleteUnlinkedDepositInfo_UBI]
           && SessionHelper.Current.AuthenticationService.AuthenticatedUser.IsSuperAdmin;

        btnDeleteUnLinkedDeduction.Visible = isUnlinkedDeductionDelAccess;
        tdSelectUnSelect.Visible = isUnlinkedDeductionDelAccess;
        // When the delete controls are hidden, the pager table is aligned to the right.
        if (!isUnlinkedDeductionDelAccess)
            tblPaging.Align = "right";
    }
    /// <summary>
    /// Turns a stored reason code into display text using the reason enum of the current form type.
    /// On a Form26 page, for example, the code is cast to NonDeductionReasonForForm26 and passed to
    /// EnumToHumanReadable. Code 0 gives an empty string, and so does a form type outside the four
    /// listed.
    /// </summary>
    private string GetNonDeductionReason(int nonDedReason)
    {
        if (nonDedReason == 0)
        {
            return "";
        }
        string result = string.Empty;
        if (_formType == Jalsano.Framework.FormType.Form24)
        {
            Jalsano.Framework.NonDeductionReasonForForm24 obj24 = (Jalsano.Framework.NonDeductionReasonForForm24)nonDedReason;
            result = Jalsano.Framework.Utils.EnumToHumanReadable.StringFor(obj24);
        }
        else if (_formType == Jalsano.Framework.FormType.Form26)
        {
            Jalsano.Framework.NonDeductionReasonForForm26 obj26 = (Jalsano.Framework.NonDeductionReasonForForm26)nonDedReason;
            result = Jalsano.Framework.Utils.EnumToHumanReadable.StringFor(obj26);
        }
        else if (_formType == Jalsano.Framework.FormType.Form27)
        {
            Jalsano.Framework.NonDeductionReasonForForm27 obj27 = (Jalsano.Framework.NonDeductionReasonForForm27)nonDedReason;
            result = Jalsano.Framework.Utils.EnumToHumanReadable.StringFor(obj27);
        }
        else if (_formType == Jalsano.Framework.FormType.Form27E)
        {
            Jalsano.Framework.NonDeductionReasonForForm27E obj27E = (Jalsano.Framework.NonDeductionReasonForForm27E)nonDedReason;
            result = Jalsano.Framework.Utils.EnumToHumanReadable.StringFor(obj27E);
        }

        return result;
    }


    /// <summary>
    /// Returns the session list SelItems, or null when none has been stored. The list holds the
    /// DedChallanLinkID values that UpdateSession records for rows whose checkbox is cleared.
    /// </summary>
    private List<int> GetCheckedRowValues()
    {
        List<int> lstSelItems = null;

        if (Session["SelItems"] != null)
        {
            lstSelItems = (List<int>)Session["SelItems"];
        }

        return lstSelItems;
    }
    #endregion

    /// <summary>
    /// Maps the quarter digits "1" to "4" to Quarter values; any other string, such as "5", falls
    /// back to Q1. btnUnlinkAll_Click passes it the digits taken from hdnLockedQuarters.
    /// </summary>
    private Jalsano.Framework.Quarter GetQuarter(string quarter)
    {
        Jalsano.Framework.Quarter lQuarter = Jalsano.Framework.Quarter.Q1;
        switch (quarter)
        {
            case "1":
                lQuarter = Jalsano.Framework.Quarter.Q1;
                break;
            case "2":
                lQuarter = Jalsano.Framework.Quarter.Q2;
                break;
            case "3":
                lQuarter = Jalsano.Framework.Quarter.Q3;
                break;
            case "4":
                lQuarter = Jalsano.Framework.Quarter.Q4;
                break;
        }
        return lQuarter;
    }

    /// <summary>
    /// Fills the summary labels for the challan in hdnChallanID from totals the facade returns for
    /// the given name filter. It shows the count plus income tax, surcharge, cess and tax deducted.
    /// Each amount is rounded to 2 decimals, or shown as "Nil" when it is zero; an income tax total
    /// of 1234.567 shows as 1234.57. On Form27E the labels speak of collection instead of
    /// deduction. rptrChallan_ItemCommand later reads the count back out of lblDedListed.
    /// </summary>
    private void SetDeductionStatus(string name)
    {
        Jalsano.TDS.BusinessObjects.Deduction ded = new Jalsano.TDS.BusinessLayer.Facade.ChallanDeductionLinkFacade().GetDeductionDetailBasedOnChallanID((int)_formType
        , Jalsano.Framework.Common.ConvertToInt(hdnChallanID.Value), name);
        lblDedListed.Text = ((_formType == Jalsano.Framework.FormType.Form27E) ? "Coll. Listed: " : "Ded. Listed: ") + ded.Count;
        lblIncomeTax.Text = string.Format("Income Tax: {0}", ((ded.IncomeTax) == 0 ? "Nil" : Math.Round(ded.IncomeTax, 2).ToString()));
        lblSurcharge.Text = string.Format("Surcharge: {0}", ((ded.Surcharge) == 0 ? "Nil" : Math.Round(ded.Surcharge, 2).ToString()));
        lblCess.Text = string.Format("Cess: {0}", ((ded.EducationCess) == 0 ? "Nil" : Math.Round(ded.EducationCess, 2).ToString()));
        lblTaxDed.Text = string.Format((_formType == Jalsano.Framework.FormType.Form27E)? "Tax Coll: {0}" : "Tax Ded: {0}", ((ded.TaxDeducted) == 0 ? "Nil" : Math.Round(ded.TaxDeducted, 2).ToString()));
    }
    #endregion

    #region Events
    /// <summary>
    /// Runs on every request. It adds the theme stylesheet, resolves the form type, reads the bank
    /// license flags and sets the unlink buttons' visibility and access. On the first request it
    /// binds the filters and the first pages of challans and deductions. On a postback it handles
    /// the "Unlink" and "UnlinkSelected" event arguments, which call UnlinkAll and UnlinkSelected
    /// with IsPostBack true.
    /// </summary>
    protected void Page_Load(object sender, EventArgs e)
    {
        // The theme file name comes from Session["SelectTheme"], which must already be set;
        // ToString on a missing entry would throw.
        Literal lit = new Literal() { Text = "<link href=\"" + this.Page.ResolveUrl("~/App_Themes/Standard/" + Session["SelectTheme"].ToString()) + "\"  \r\n            type=\"text/css\" rel=\"stylesheet\" />" };
        this.Page.Header.Controls.Add(lit);

        //Check form type
        string formNo = DisplayLinkedChallans.Decrypt_Query_String_Master(Request.QueryString["Form"]);
        // A null value redirects home. An unmatched string leaves _formType at Form24 and formNo
        // as it is, so the rights checks below, which test formNo, set nothing for it.
        switch (formNo)
        {
            case "Form24":
                _formType = Jalsano.Framework.FormType.Form24;
                break;
            case "Form26":
                _formType = Jalsano.Framework.FormType.Form26;
                break;
            case "Form27":
                _formType = Jalsano.Framework.FormType.Form27;
                break;
            case "Form27E":
                _formType = Jalsano.Framework.FormType.Form27E;
                break;
            case null:
                Response.Redirect("~/Shared/Home.aspx");
                break;
        }

        // The flags are read on every request because each request gets a new page instance whose
        // fields start false.
        isUBI = Jalsano.ApplicationHelper.Current.License.Features[SessionHelper.Current.FinancialYear]
            .AccessControls[Jalsano.WebLicense.Access.UBI];
        isIB = Jalsano.ApplicationHelper.Current.License.Features[SessionHelper.Current.FinancialYear]
            .AccessControls[Jalsano.WebLicense.Access.IB];
        isAB = Jalsano.ApplicationHelper.Current.License.Features[SessionHelper.Current.FinancialYear]
            .AccessControls[Jalsano.WebLicense.Access.TelteviaBank];
        isCB = Jalsano.ApplicationHelper.Current.License.Features[SessionHelper.Current.FinancialYear]
            .AccessControls[Jalsano.WebLicense.Access.CB];
        isSBP = Jalsano.ApplicationHelper.Current.License.Features[SessionHelper.Current.FinancialYear]
            .AccessControls[Jalsano.WebLicense.Access.SBP_BJP];
        isCBI = Jalsano.ApplicationHelper.Current.License.Features[SessionHelper.Current.FinancialYear]
            .AccessControls[Jalsano.WebLicense.Access.CBI];
        isUCO = Jalsano.ApplicationHelper.Current.License.Features[SessionHelper.Current.FinancialYear]
            .AccessControls[Jalsano.WebLicense.Access.UCO];
        isKB = Jalsano.ApplicationHelper.Current.License.Features[SessionHelper.Current.FinancialYear]
            .AccessControls[Jalsano.WebLicense.Access.KB];
		isJK = Jalsano.ApplicationHelper.Current.License.Features[SessionHelper.Current.FinancialYear]
            .AccessControls[Jalsano.WebLicense.Access.JK];

        // Any of these licenses hides both unlink buttons. The rights checks below and the
        // postback branch both test Visible, so they then leave the buttons alone.
        if (isUBI || isIB || isAB || isCB || isSBP || isCBI || isUCO || isKB || isJK)
        {
            btnUnlink.Visible = false;
            btnUnlinkAll.Visible = false;
        }

        //Grant Rights for the Current User
        if (btnUnlink.Visible == true)
        {
            // Enabled is set from the user's rights for the current form's page key; Visible stays
            // as set above.
            if (formNo == "Form24")
            {
                btnUnlink.Enabled = CheckAccessForControl("F24QDisLinkCha", "Unlink");
            }
            else if (formNo == "Form26")
            {
                btnUnlink.Enabled = CheckAccessForControl("F26QDisLinkCha", "Unlink");
            }
            else if (formNo == "Form27")
            {
                btnUnlink.Enabled = CheckAccessForControl("F27QDisLinkCha", "Unlink");
            }
            else if (formNo == "Form27E")
            {
                btnUnlink.Enabled = CheckAccessForControl("F27EQDisLinkCha", "Unlink");
            }
        }

        if (btnUnlinkAll.Visible == true)
        {
            if (formNo == "Form24")
            {
                btnUnlinkAll.Enabled = CheckAccessForControl("F24QDisLinkCha", "UnlinkAll");
            }
            else if (formNo == "Form26")
            {
                btnUnlinkAll.Enabled = CheckAccessForControl("F26QDisLinkCha", "UnlinkAll");
            }
            else if (formNo == "Form27")
            {
                btnUnlinkAll.Enabled = CheckAccessForControl("F27QDisLinkCha", "UnlinkAll");
            }
            else if (formNo == "Form27E")
            {
                btnUnlinkAll.Enabled = CheckAccessForControl("F27EQDisLinkCha", "UnlinkAll");
            }
        }

        if (!Page.IsPostBack)
        {
            // The super-admin status is kept in a hidden field as "1" or "0".
            hdnIsSuperAdmin.Value = (SessionHelper.Current.AuthenticationService.AuthenticatedUser.IsSuperAdmin) ? "1" : "0";
            if (_formType == Jalsano.Framework.FormType.Form27E)
            {
                lblDedListed.Text = "Coll. Listed: 0";
                lblTaxDed.Text = "Tax Coll: Nil";
                lblDeductionDetail.Text = "Collection Details";
                hdnFormType.Value = _formType.ToString();
            }
            else
            {
                lblDedListed.Text = "Ded. Listed: 0";
                lblTaxDed.Text = "Tax Ded: Nil";
                lblDeductionDetail.Text = "Deduction Details";
            }

            // Checked only on the first request: a user without a license for this form type is
            // sent home.
            if (!CheckLicenseForForm(_formType))
            {
                Response.Redirect("~/Shared/Home.aspx");
            }

            Master.PanelHeader = formNo + "Q -> Display Linked Challans";

            // The filters must be bound before LoadChallans and GetChallanCount, which both read
            // the selected items; GetChallanCount would fail on an empty dropdown.
            LoadSections();
            LoadQuarters();

            selPageSizeChallan.Value = "10";
            selPageIndexChallan.Value = "1";
            //Load the Challans
            LoadChallans(1, 10, Convert.ToInt32(ddlType.SelectedItem.Value));

            // The count uses the same filters as the page, so the status label and the pager
            // buttons match it. With 23 challans the label reads "Showing 1-10 of 23 [Page 1 of
            // 3]".
            int challanCount = GetChallanCount(Convert.ToInt32(ddlType.SelectedItem.Value));
            UpdateStatusOfChallan(1, challanCount, 10);

            selPageSizeDeds.Value = "10";
            selPageIndexDeds.Value = "1";
            // No challan is chosen yet, so the deduction grid is loaded with challan -1 and its
            // pager is set as if it had no rows, which also resets the summary labels to Nil.
            LoadDeductions(1, 10, -1,string.Empty);
            UpdateStatusOfDeds(1, 0, 10);

            if (formNo == "Form24")
            {
                // btnUnlinked's access is set only on the first request; later requests keep it
                // through view state.
                btnUnlinked.Enabled = CheckAccessForControl("F24QDisLinkCha", "Unlinked");
            }
            else if (formNo == "Form26")
            {
                btnUnlinked.Enabled = CheckAccessForControl("F26QDisLinkCha", "Unlinked");
            }
            else if (formNo == "Form27")
            {
                btnUnlinked.Enabled = CheckAccessForControl("F27QDisLinkCha", "Unlinked");
            }
            else if (formNo == "Form27E")
            {
                btnUnlinked.Enabled = CheckAccessForControl("F27EQDisLinkCha", "Unlinked");
            }
        }
        else
        {
            isUBI = Jalsano.ApplicationHelper.Current.License.Features[SessionHelper.Current.FinancialYear].AccessControls[Jalsano.WebLicense.Access.UBI];
            // postBackEvent is the posted __EventArgument value. The unlink runs again only for a
            // super admin, and only when the matching button is visible and enabled, the same
            // conditions the rights checks above produce.
            string postBackEvent = Request["__EventArgument"];
            bool isSuperAdmin = SessionHelper.Current.AuthenticationService.AuthenticatedUser.IsSuperAdmin;

            if (postBackEvent == "Unlink")
            {
                if (isSuperAdmin && btnUnlinkAll.Visible && btnUnlinkAll.Enabled)
                {
                    UnlinkAll(true);
                }
            }
            else if (postBackEvent == "UnlinkSelected")
            {
                if (isSuperAdmin && btnUnlink.Visible && btnUnlink.Enabled)
                {
                    UnlinkSelected(true);
                }
            }
        }
    }
    /// <summary>
    /// Switches to the Unlink All view. When IsQuarterLocked finds a locked quarter, it removes the
    /// "All" item (value 5) and then each locked quarter from ddlQuarterUnlinkAll, so only unlocked
    /// quarters can be chosen. For "2,4" the split gives "2" and "4", and the items whose text
    /// equals the enum names GetQuarter returns for them are removed.
    /// </summary>
    protected void btnUnlinkAll_Click(object sender, EventArgs e)
    {

        vwDisplayLinkedChallan.ActiveViewIndex = vwDisplayLinkedChallan.Views.IndexOf(vwUnlinkAll);

        IsQuarterLocked();
        if (hdnIsQuarterLocked.Value == "1")
        {
            // A single locked quarter has no comma, so splitting on a space gives a one-item array
            // such as "3".
            string[] lockedQts = hdnLockedQuarters.Value.Contains(',') ? hdnLockedQuarters.Value.Split(',') : hdnLockedQuarters.Value.Split(' ');
            ddlQuarterUnlinkAll.Items.Remove(ddlQuarterUnlinkAll.Items.FindByValue("5"));
            foreach (var qrt in lockedQts)
            {
                ddlQuarterUnlinkAll.Items.Remove(ddlQuarterUnlinkAll.Items.FindByText(GetQuarter(qrt).ToString()));
            }
        }
    }
    /// <summary>
    /// Opens the unlinked-deductions view with its pager on page 1 of size 10 and the name and
    /// filters cleared. It then loads the rows and counts them with -1 for quarter and section and
    /// an empty name, matching the cleared filters.
    /// </summary>
    protected void btnUnlinked_Click(object sender, EventArgs e)
    {
        vwDisplayLinkedChallan.ActiveViewIndex = vwDisplayLinkedChallan.Views.IndexOf(vwUnlinkedDeduction);

        selPageIndexUnlinked.Value = "1";
        selPageSizeUnlinked.Value = "10";

        txtUnlinkedDeductionName.Text = String.Empty;
        ddlUnlinkedDeductionSection.SelectedIndex = -1;
        cmbUnlinkedDeductionQuarter.SelectedIndex = -1;

        LoadUnlinkedDeductions(1, 10);

        int deductionCount = new Jalsano.TDS.BusinessLayer.Facade.DeductionFacade().GetUnlinkedDedsCount(
           SessionHelper.Current.SelectedBranchID, Convert.ToInt32(_formType), -1, -1, string.Empty);
        UpdateStatus(1, deductionCount, 10);

    }
    /// <summary>
    /// Opens the unlink view for the challan chosen in rptrChallan. It refuses when the challan's
    /// quarter is locked, and BlockUnlink refuses when the facade reports a block for the challan.
    /// Otherwise it resets the name filter and the pager, loads page 1 sorted by challan serial
    /// number within the page, counts all linked deductions, and shows the challan's serial number
    /// and section.
    /// </summary>
    protected void btnUnlink_Click(object sender, EventArgs e)
    {
        IsQuarterLocked();
        // hdnChallanQuarter holds the quarter label text, such as "Quarter3"; Substring(7, 1)
        // takes its digit, "3", to compare with the locked list. The text must be at least 8
        // characters long for this call.
        string[] lockedQts = hdnLockedQuarters.Value.Contains(',') ? hdnLockedQuarters.Value.Split(',') : hdnLockedQuarters.Value.Split(' ');
        if (hdnIsQuarterLocked.Value == "1" && lockedQts.Contains(hdnChallanQuarter.Value.Substring(7, 1)))
        {
            ShowAlertMessage("Quarter is locked, cannot unlink.");
            return;
        }
        if (BlockUnlink(Jalsano.Framework.Common.ConvertToInt(hdnChallanID.Value)))
        {
            // Index 2 must remain the position of the unlink view in vwDisplayLinkedChallan,
            // because here it is not looked up by name.
            vwDisplayLinkedChallan.ActiveViewIndex = 2;

            txtLinkedDeductionName.Text = string.Empty;

            selPageSizeUnlink.Value = "10";
            selPageIndexUnlink.Value = "1";

            // The index and size are read back from the hidden fields just set, so this is always
            // page 1 of 10 with no name filter.
            List<Jalsano.TDS.BusinessObjects.Deduction> deductions = new Jalsano.TDS.BusinessLayer.Facade.ChallanDeductionLinkFacade().GetDeds(
            Jalsano.Framework.Common.ConvertToInt(selPageIndexUnlink.Value)
            , Jalsano.Framework.Common.ConvertToInt(selPageSizeUnlink.Value), SessionHelper.Current.SelectedBranchID
            , (int)_formType, Jalsano.Framework.Common.ConvertToInt(hdnChallanID.Value), string.Empty);

            var items = (from deduction in deductions select 
                         new { SLNo = deduction.DeductionSerialNo, DeductionID = deduction.DeductionID, Quarter = deduction.Quarter, ChallanSrNo = deduction.ChallanSrNo, Section = deduction.SectionName, 
                             Date = deduction.PaymentDate.ToString("dd/MM/yyyy"), deducteeName = deduction.DeducteeName, ITax = deduction.IncomeTax, AdditionalCharges = deduction.Surcharge, Cess = deduction.EducationCess, 
                             ITSurCess = deduction.TaxDeducted,IsSelect = deduction.HasPartPaymentDetail ? false : true,DedChallanLinkID= deduction.DedChallanLinkID}).ToList().OrderBy(item => item.ChallanSrNo);

            rptrUnlink.DataSource = items;
            rptrUnlink.DataBind();
            // For fewer than 5 rows the panel shrinks to 150 pixels here, while
            // LoadDeductionsToUnlink uses 250 on later loads.
            if (deductions.Count < 5)
            {
                navPanelUnlink.Height = 150;
            }

            int deductionCount = new Jalsano.TDS.BusinessLayer.Facade.ChallanDeductionLinkFacade().GetDedsCount(
                SessionHelper.Current.SelectedBranchID, (int)_formType, Jalsano.Framework.Common.ConvertToInt(hdnChallanID.Value), string.Empty);
            UpdateStatusToUnlink(1, deductionCount, 10);

            lblUnLinkChallanInfo.Text = "Challan Sr. No.: " + hdnChallanSrNo.Value + "; Section: " + hdnSection.Value;
        }
    }
    protected void btnCloseUnlinkAll_Click(object sender, EventArgs e)
    {
        // Returns to view 0 of vwDisplayLinkedChallan.
        vwDisplayLinkedChallan.ActiveViewIndex = 0;
    }
    protected void btnCloseUnLinkedDeduction_Click(object sender, EventArgs e)
    {
        // Also resets the unlinked-deduction search flag to "0".
        vwDisplayLinkedChallan.ActiveViewIndex = 0;
        hdnIsUnLnkDedSearchParameterChanged.Value = "0";
    }
    protected void btnCloseLinkedDeduction_Click(object sender, EventArgs e)
    {
        vwDisplayLinkedChallan.ActiveViewIndex = 0;
    }

    /// <summary>
    /// Handles the "Load" command of a challan row. It stores the challan id, quarter, serial
    /// number and section in hidden fields, where the unlink and search handlers read them later.
    /// For a positive id it shows the challan's amount figures, starts a new SelItems list, and
    /// loads page 1 of the challan's deductions with their summary. A zero or negative id only sets
    /// the challan amount to Nil.
    /// </summary>
    protected void rptrChallan_ItemCommand(Object source, RepeaterCommandEventArgs e)
    {
        if (e.CommandArgument.ToString() != string.Empty && e.CommandName == "Load")
        {
            hdnChallanID.Value = e.CommandArgument.ToString();
            hdnChallanQuarter.Value = ((Label)e.Item.FindControl("lblChallanQuarter")).Text;
            hdnChallanSrNo.Value = ((Label)e.Item.FindControl("lblChalSerNo")).Text;
            hdnSection.Value = ((Label)e.Item.FindControl("lblSection")).Text;
            txtDeductionName.Text = string.Empty;
            if (Jalsano.Framework.Common.ConvertToInt(hdnChallanID.Value) > 0)
            {
                // hdnIsAutoGeneratedChallan becomes "1" or "0" from the facade's check on this
                // challan id.
                hdnIsAutoGeneratedChallan.Value = new Jalsano.TDS.BusinessLayer.Facade.ChallanFacade().IsAutoGeneratedChallan(hdnChallanID.Value, -1, -1) ? "1" : "0";
                double challanAmount = 0;
                double linkedAmount = 0;
                Jalsano.TDS.BusinessObjects.Challan chalDetail = new Jalsano.TDS.BusinessLayer.Facade.ChallanFacade().GetChallanDetail(Jalsano.Framework.Common.ConvertToInt(hdnChallanID.Value));
                if (chalDetail != null)
                {
                    // The challan amount adds all six parts. With income tax 900, cess 100 and
                    // interest 50 it is 1050.00; with 1000 linked, the unlinked label then shows
                    // 50.00.
                    challanAmount = chalDetail.IncomeTax + chalDetail.Surcharge + chalDetail.EducationCess + chalDetail.Interest + chalDetail.Penalty + chalDetail.Others;
                    lblChallanAmount.Text = "Challan Amount: " + challanAmount.ToString("0.00");

                    Jalsano.TDS.BusinessObjects.Challan chaAvlAmt = new Jalsano.TDS.BusinessLayer.Facade.ChallanFacade().GetChallanTotalAvailableAmount(Jalsano.Framework.Common.ConvertToInt(hdnChallanID.Value));
                    if (chaAvlAmt != null)
                    {
                        // A linked total of 0 prints as Nil, and the unlinked amount prints as Nil
                        // only when the double subtraction gives exactly 0.
                        lblLinkedAmount.Text = (chaAvlAmt.TotalDedAmount == 0) ? "Linked Amount: Nil" : "Linked Amount: " + chaAvlAmt.TotalDedAmount.ToString("0.00");

                        if ((challanAmount - chaAvlAmt.TotalDedAmount) == 0)
                            lblUnLinkedAmount.Text = "Unlinked Amount: Nil";
                        else
                        {
                            lblUnLinkedAmount.Text = "Unlinked Amount: " + (challanAmount - chaAvlAmt.TotalDedAmount).ToString("0.00");
                        }
                    }

                    lblExcludedAmount.Text = (chalDetail.ExcludedAmount == 0) ? "Excluded Amount: Nil" : "Excluded Amount: " + chalDetail.ExcludedAmount.ToString("0.00");
                }

                // The previous challan's list is dropped and a new empty one stored, so ids saved
                // by UpdateSession never carry over from one challan to the next.
                if (Session["SelItems"] != null)
                {
                    Session["SelItems"] = null;
                }
                List<Int32> lstSelItems = new List<Int32>();
                Session["SelItems"] = lstSelItems;

                //Load the Deductions
                selPageSizeDeds.Value = "10";
                selPageIndexDeds.Value = "1";
                LoadDeductions(1, 10, Jalsano.Framework.Common.ConvertToInt(hdnChallanID.Value), string.Empty);

                SetDeductionStatus(string.Empty);
                // Recovers the count from the label text SetDeductionStatus wrote. Splitting "Ded.
                // Listed: 12" on runs of non-digits gives "" and "12", so subs[1] is 12. With
                // fewer than two pieces the count stays 0.
                string[] subs = Regex.Split(lblDedListed.Text, @"\D+");
                int deductionCount = 0;
                if (subs.Count() > 1)
                {
                    deductionCount = Jalsano.Framework.Common.ConvertToInt(subs[1]);
                }
                UpdateStatusOfDeds(1, deductionCount, 10);
            }
            else
            {
                lblChallanAmount.Text = "Challan Amount: Nil";
            }
        }
    }
    /// <summary>
    /// Sets the header caption for the form type, and colours each data row by comparing ITSurCess
    /// with the row's total deduction amount. Both values are read back from the row's labels, and
    /// label text that does not parse counts as 0 or false.
    /// </summary>
    protected void rptrChallan_ItemDataBound(object sender, RepeaterItemEventArgs e)
    {

        if (e.Item.ItemType == ListItemType.Header)
        {
            //Header Part & Heading Part
            ((Label)e.Item.FindControl("lblTotDedAmnt")).Text = _formType == Jalsano.Framework.FormType.Form27E ? "Total Coll. Amount" : "Total Ded. Amount";
        }

        if ((e.Item.ItemType == ListItemType.Item || e.Item.ItemType == ListItemType.AlternatingItem))
        {
            //Body PART
            double itSurCess;
            double.TryParse(((Label)e.Item.FindControl("lblITSurCess")).Text, out itSurCess);
            bool IsLinked;
            bool.TryParse(((Label)e.Item.FindControl("lblIsLinked")).Text, out IsLinked);
            double TotalDeductionAmount;
            double.TryParse(((Label)e.Item.FindControl("lblTotDed")).Text, out TotalDeductionAmount);

            //For Blue colour
            if ((TotalDeductionAmount == 0) && IsLinked == true)
            {
                // A linked challan with no deduction total is shown in blue. Each control in the
                // row is cast to Label; controls that are not labels throw, and the empty catch
                // skips them, so only labels change colour.
                foreach (System.Web.UI.Control ctrl in e.Item.Controls)
                {
                    try
                    {
                        ((Label)ctrl).ForeColor = System.Drawing.Color.Blue;
                    }
                    catch { }
                }
            }
            //For Green / Red / Blue
            else if (TotalDeductionAmount == 0 && !IsLinked)
            {
                return;//do not color anything for this challan [will default to black]
            }
            else
            {
                // Otherwise, tax above the deducted total is blue, tax below it is red, and equal
                // amounts are dark green. For example, ITSurCess 1000 is blue against 800, red
                // against 1200 and green against 1000.
                if (itSurCess > TotalDeductionAmount)
                {
                    foreach (System.Web.UI.Control ctrl in e.Item.Controls)
                    {
                        try
                        {
                            ((Label)ctrl).ForeColor = System.Drawing.Color.Blue;
                        }
                        catch { }
                    }
                }
                else if (itSurCess < TotalDeductionAmount)
                {
                    foreach (System.Web.UI.Control ctrl in e.Item.Controls)
                    {
                        try
                        {
                            ((Label)ctrl).ForeColor = System.Drawing.Color.Red;
                        }
                        catch { }
                    }
                }
                else
                {
                    foreach (System.Web.UI.Control ctrl in e.Item.Controls)
                    {
                        try
                        {
                            ((Label)ctrl).ForeColor = System.Drawing.Color.DarkGreen;
                        }
                        catch { }
                    }
                }
            }
        }
    }
    /// <summary>
    /// Renames three header captions for Form27E and hides the tax rate column for Form24. The
    /// header cell and every row cell use the same test, so the column goes from every row and the
    /// table stays aligned.
    /// </summary>
    protected void rptrDeduction_ItemDataBound(object sender, RepeaterItemEventArgs e)
    {

        if (e.Item.ItemType == ListItemType.Header)
        {
            //Header Part & Heading Part
            ((Label)e.Item.FindControl("lblTotalDed")).Text = _formType == Jalsano.Framework.FormType.Form27E ? "Collected Date" : "Deducted Date";
            ((Label)e.Item.FindControl("lblAmountOfPayment")).Text = _formType == Jalsano.Framework.FormType.Form27E ? "Amount Received" : "Amount Paid";
            ((Label)e.Item.FindControl("lblAmntPaidDate")).Text = _formType == Jalsano.Framework.FormType.Form27E ? "Received/Debited Date" : "Amount Paid Date";
          
            ((HtmlTableCell)e.Item.FindControl("taxRateHeader")).Visible = _formType == Jalsano.Framework.FormType.Form24 ? false : true;
        }
        if ((e.Item.ItemType == ListItemType.Item || e.Item.ItemType == ListItemType.AlternatingItem))
        {
            ((HtmlTableCell)e.Item.FindControl("taxRateData")).Visible = _formType == Jalsano.Framework.FormType.Form24 ? false : true;
        }
    }

    /// <summary>
    /// Sets the header captions for the form type, and shows the select column only when the delete
    /// rule holds; LoadUnlinkedDeductions uses the same rule for the delete button. The rule is
    /// evaluated again for every bound item, header and rows alike.
    /// </summary>
    protected void rptrUnlinkedDed_ItemDataBound(object sender, RepeaterItemEventArgs e)
    {
        bool isDeleteUnlinkedDedAccessibile = Jalsano.ApplicationHelper.Current.License.Features[SessionHelper.Current.FinancialYear].AccessControls[Jalsano.WebLicense.Access.DeleteUnlinkedDepositInfo_UBI]
            && SessionHelper.Current.AuthenticationService.AuthenticatedUser.IsSuperAdmin;

        if (e.Item.ItemType == ListItemType.Header)
        {
            //Header Part & Heading Part
            ((Label)e.Item.FindControl("lblTaxDeducted")).Text = _formType == Jalsano.Framework.FormType.Form27E ? "Tax Collected" : "Tax Deducted";
            ((Label)e.Item.FindControl("lblTaxDedDate")).Text = _formType == Jalsano.Framework.FormType.Form27E ? "Tax Collected Date" : "Tax Deducted Date";
            ((Label)e.Item.FindControl("lblNonDedReason")).Text = _formType == Jalsano.Framework.FormType.Form27E ? "Collection Remarks" : "Non Deduction Reason";
            ((Label)e.Item.FindControl("lblAmountPaidDate")).Text = _formType == Jalsano.Framework.FormType.Form27E ? "Received/Debited Date" : "Amount Paid Date";
            ((HtmlTableCell)e.Item.FindControl("thSelect")).Visible = isDeleteUnlinkedDedAccessibile;
        }
        if (e.Item.ItemType == ListItemType.AlternatingItem || e.Item.ItemType == ListItemType.Item)
        {
            ((HtmlTableCell)e.Item.FindControl("tdSelect")).Visible = isDeleteUnlinkedDedAccessibile;
        }
    }
    /// <summary>
    /// Returns the license access for the given form in the current financial year; any form type
    /// outside the four cases gets false.
    /// </summary>
    private bool CheckLicenseForForm(Jalsano.Framework.FormType formType)
    {
        switch (formType)
        {
            case Jalsano.Framework.FormType.Form24:
                return Jalsano.ApplicationHelper.Current.License.Features[SessionHelper.Current.FinancialYear]
                    .AccessControls[Jalsano.WebLicense.Access.Form24];

            case Jalsano.Framework.FormType.Form26:
                return Jalsano.ApplicationHelper.Current.License.Features[SessionHelper.Current.FinancialYear]
                    .AccessControls[Jalsano.WebLicense.Access.Form26];

            case Jalsano.Framework.FormType.Form27:
                return Jalsano.ApplicationHelper.Current.License.Features[SessionHelper.Current.FinancialYear]
                    .AccessControls[Jalsano.WebLicense.Access.Form27];

            case Jalsano.Framework.FormType.Form27E:
                return Jalsano.ApplicationHelper.Current.License.Features[SessionHelper.Current.FinancialYear]
                    .AccessControls[Jalsano.WebLicense.Access.Form27E];
        }
        return false;
    }

    /// <summary>
    /// Returns true when the unlink may go ahead, which is when the facade's UnlinkBlock count for
    /// the challan is 0. A positive count shows an alert, worded for collections on Form27E and for
    /// deductions otherwise, and returns false.
    /// </summary>
    public bool BlockUnlink(int challanId)
    {
        int cnt = new Jalsano.TDS.BusinessLayer.Facade.ChallanFacade().UnlinkBlock(challanId);
        if (cnt > 0)
        {
            string msg = _formType == Jalsano.Framework.FormType.Form27E ? "Collection(s)" : "Deduction(s)";
            ShowAlertMessage("Respective Quarter" + msg + "linked is Locked");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Counts challans for the branch, the form type and the current filters. It reads SelectedItem
    /// of both filters directly, so they must already be bound. This facade call takes quarter
    /// before section, the reverse of the order GetAllChallans takes.
    /// </summary>
    public int GetChallanCount(int IsLinked)
    {
        return new Jalsano.TDS.BusinessLayer.Facade.ChallanFacade().GetAllChallansCount(
               SessionHelper.Current.SelectedBranchID, Convert.ToInt32(_formType),
               Convert.ToInt32(ddlChallanQuarter.SelectedItem.Value),
               Convert.ToInt32(ddlChallanSection.SelectedItem.Value), IsLinked);
    }

    /// <summary>
    /// Applies the challan filters. It clears the chosen challan by setting hdnChallanID to -1,
    /// reloads page 1 of 10 challans with its count, empties the deduction grid the same way
    /// Page_Load does, and clears the challan search flag.
    /// </summary>
    protected void btnLoadChallan_Click(object sender, EventArgs e)
    {
        hdnChallanID.Value = "-1";
        selPageSizeChallan.Value = "10";
        selPageIndexChallan.Value = "1";
        LoadChallans(1, 10, Convert.ToInt32(ddlType.SelectedItem.Value));

        int challanCount = GetChallanCount(Convert.ToInt32(ddlType.SelectedItem.Value));
        UpdateStatusOfChallan(1, challanCount, 10);

        selPageSizeDeds.Value = "10";
        selPageIndexDeds.Value = "1";
        LoadDeductions(1, 10, -1,"");
        UpdateStatusOfDeds(1, 0, 10);
        hdnIsChaSearchParameterChanged.Value = "0";
    }
    /// <summary>
    /// Each challan pager handler reads the size from selPageSizeChallan, recounts with the current
    /// filters and type, and stores the new index in selPageIndexChallan before loading the page
    /// and updating the status, so the hidden fields always hold the page on screen.
    /// </summary>
    protected void btnChallanFirst_Click(object sender, EventArgs e)
    {
        int pageSize = Convert.ToInt32(selPageSizeChallan.Value);
        int totalRowCount = GetChallanCount(Convert.ToInt32(ddlType.SelectedItem.Value));
        selPageIndexChallan.Value = "1";
        LoadChallans(1, pageSize, Convert.ToInt32(ddlType.SelectedItem.Value));
        UpdateStatusOfChallan(1, totalRowCount, pageSize);
    }
    protected void btnChallanPrevious_Click(object sender, EventArgs e)
    {
        int pageId;
        int pageSize = Convert.ToInt32(selPageSizeChallan.Value);
        int totalRowCount = GetChallanCount(Convert.ToInt32(ddlType.SelectedItem.Value));
        int extraRows = totalRowCount % pageSize;
        int totalPages = ((totalRowCount - extraRows) / pageSize);
        // Goes back one page only while the result is at least 1; on page 1 nothing is reloaded.
        pageId = Convert.ToInt32(selPageIndexChallan.Value) - 1;
        if (pageId > 0)
        {
            selPageIndexChallan.Value = pageId.ToString();
            LoadChallans(pageId, pageSize, Convert.ToInt32(ddlType.SelectedItem.Value));
            UpdateStatusOfChallan(pageId, totalRowCount, pageSize);
        }
    }
    protected void btnChallanNext_Click(object sender, EventArgs e)
    {
        int pageId;
        int pageSize = Convert.ToInt32(selPageSizeChallan.Value);
        int totalRowCount = GetChallanCount(Convert.ToInt32(ddlType.SelectedItem.Value));
        // Total pages is the row count divided by the page size, rounded up. With 23 rows and size
        // 10, 23 % 10 is 3, so extraRows is 1 and totalPages is (23 - 3) / 10 + 1 = 3. The next
        // page loads only while it does not go past that.
        int extraRows = ((totalRowCount % pageSize) > 0) ? 1 : 0;
        int totalPages = ((totalRowCount - totalRowCount % pageSize) / pageSize) + extraRows;
        pageId = Convert.ToInt32(selPageIndexChallan.Value) + 1;
        if (totalPages >= pageId)
        {
            selPageIndexChallan.Value = pageId.ToString();
            LoadChallans(pageId, pageSize, Convert.ToInt32(ddlType.SelectedItem.Value));
            UpdateStatusOfChallan(pageId, totalRowCount, pageSize);
        }
    }
    protected void btnChallanLast_Click(object sender, EventArgs e)
    {
        int pageId;
        int pageSize = Convert.ToInt32(selPageSizeChallan.Value);
        int totalRowCount = GetChallanCount(Convert.ToInt32(ddlType.SelectedItem.Value));
        int extraRows = ((totalRowCount % pageSize) > 0) ? 1 : 0;
        int totalPages = ((totalRowCount - totalRowCount % pageSize) / pageSize) + extraRows;
        // Jumps straight to the computed last page; 40 rows at size 10 leave no remainder, so the
        // last page is 4.
        pageId = totalPages;
        selPageIndexChallan.Value = pageId.ToString();
        LoadChallans(pageId, pageSize, Convert.ToInt32(ddlType.SelectedItem.Value));
        UpdateStatusOfChallan(pageId, totalRowCount, pageSize);
    }
    /// <summary>
    /// Runs when the page-size dropdown changes. It keeps the page number typed in
    /// txtChallanGoToPage, stores the new size, and clamps the page to the new last page. With 23
    /// rows, switching to size 20 leaves 2 pages, so a typed 3 becomes 2. If the page box does not
    /// hold a number, nothing changes.
    /// </summary>
    protected void ddlChallanGoTo_SelectedIndexChanged(object sender, EventArgs e)
    {
        int result;
        if (!(int.TryParse(txtChallanGoToPage.Text, out result)))
            return;

        selPageSizeChallan.Value = ddlChallanGoTo.Text;
        int pageSize = Convert.ToInt32(selPageSizeChallan.Value);
        int totalRowCount = GetChallanCount(Convert.ToInt32(ddlType.SelectedItem.Value));
        int extraRows = ((totalRowCount % pageSize) > 0) ? 1 : 0;
        int totalPages = ((totalRowCount - totalRowCount % pageSize) / pageSize) + extraRows;
        int pageId;

        if (result > totalPages)
            result = pageId = totalPages;
        else
            pageId = result;

        selPageIndexChallan.Value = pageId.ToString();
        LoadChallans(pageId, pageSize, Convert.ToInt32(ddlType.SelectedItem.Value));
        txtChallanGoToPage.Text = pageId.ToString();
        UpdateStatusOfChallan(pageId, totalRowCount, pageSize);
    }

    /// <summary>
    /// Runs when a page number is typed. Text that is not a number, or a number below 1, is
    /// replaced with the current page from selPageIndexChallan and nothing reloads; a number above
    /// the last page is lowered to the last page.
    /// </summary>
    protected void txtChallanGoToPage_TextChanged(object sender, EventArgs e)
    {
        int pageSize = Convert.ToInt32(selPageSizeChallan.Value);
        int result;

        if (!(int.TryParse(txtChallanGoToPage.Text, out result)))
        {
            txtChallanGoToPage.Text = selPageIndexChallan.Value;
            return;
        }
        if (result < 1)
        {
            txtChallanGoToPage.Text = selPageIndexChallan.Value;
            return;
        }

        int totalRowCount = GetChallanCount(Convert.ToInt32(ddlType.SelectedItem.Value));
        int extraRows = ((totalRowCount % pageSize) > 0) ? 1 : 0;
        int totalPages = ((totalRowCount - totalRowCount % pageSize) / pageSize) + extraRows;
        int pageId;

        if (result > totalPages)
        {
            result = totalPages;
            pageId = totalPages;
        }
        else
            pageId = result;

        selPageIndexChallan.Value = pageId.ToString();
        LoadChallans(pageId, pageSize, Convert.ToInt32(ddlType.SelectedItem.Value));
        UpdateStatusOfChallan(pageId, totalRowCount, pageSize);
    }

    /// <summary>
    /// Writes the status label and enables the pager controls for the given page. For page 3 at
    /// size 10 with 23 rows, firstRow is 21, temp is 30 and lastRow is capped at 23, so the label
    /// reads "Showing 21-23 of 23 [Page 3 of 3]". With no rows every pager control is disabled, the
    /// page box shows 0, and the method returns early.
    /// </summary>
    private void UpdateStatusOfChallan(int currentPageIndex, int totalRowCount, int pageSize)
    {
        //"Showing 2 to 5 of 5348 [Page 2 of 535]"
        int firstRow = ((currentPageIndex - 1) * pageSize) + 1;
        int temp = firstRow + pageSize - 1;
        int lastRow = (temp > totalRowCount) ? totalRowCount : temp;

        int extraRows = ((totalRowCount % pageSize) > 0) ? 1 : 0;
        int totalPages = ((totalRowCount - totalRowCount % pageSize) / pageSize) + extraRows;

        if (totalRowCount > 0)
        {
            ddlChallanGoTo.Enabled = true;
            txtChallanGoToPage.Enabled = true;
            lblChallanGridStatus.Text = string.Format("Showing {0}-{1} of {2} [Page {3} of {4}]", firstRow, lastRow, totalRowCount, currentPageIndex, totalPages);
        }
        else
        {
            lblChallanGridStatus.Text = "Showing 0-0 of 0 [Page 0 of 0]";

            btnChallanFirst.Enabled = false;
            btnChallanPrevious.Enabled = false;
            btnChallanNext.Enabled = false;
            btnChallanLast.Enabled = false;

            ddlChallanGoTo.Enabled = false;
            txtChallanGoToPage.Enabled = false;
            txtChallanGoToPage.Text = "0";
            return;
        }

        // First and Previous are off on page 1 and Next and Last are off on the last page, so a
        // single page disables all four.
        if (currentPageIndex == 1)
        {
            btnChallanFirst.Enabled = false;
            btnChallanPrevious.Enabled = false;
            if (currentPageIndex == totalPages)
            {
                btnChallanNext.Enabled = false;
                btnChallanLast.Enabled = false;
            }
            else
            {
                btnChallanNext.Enabled = true;
                btnChallanLast.Enabled = true;
            }
        }
        else
        {
            btnChallanFirst.Enabled = true;
            btnChallanPrevious.Enabled = true;
            if (currentPageIndex == totalPages)
            {
                btnChallanNext.Enabled = false;
                btnChallanLast.Enabled = false;
            }
            else
            {
                btnChallanNext.Enabled = true;
                btnChallanLast.Enabled = true;
            }
        }

        // The size dropdown and the page box are set back to the values actually used, replacing
        // any out-of-range entry the user typed.
        ddlChallanGoTo.Text = pageSize.ToString();
        txtChallanGoToPage.Text = currentPageIndex.ToString();

    }
    #endregion

    #region Unlink All
    /// <summary>
    /// Starts Unlink All for the quarter chosen in ddlQuarterUnlinkAll. When isUBI is set, it first
    /// makes sure the log folder exists, builds a new log file name, and records the user, branch
    /// code, form type and quarter, logging value 5 as all quarters. UnlinkAll then does the work.
    /// </summary>
    protected void btnUnlinkAllUnlinkAll_Click(object sender, EventArgs e)
    {
        if (isUBI)
        {
            Jalsano.TDS.BusinessObjects.Company.CompanyBranch objcomp = new Jalsano.TDS.BusinessLayer.Facade.CompanyFacade().GetCompanyBranch(SessionHelper.Current.SelectedBranchID);
            // For FinYear 2023 the folder is UserFiles\2023-24\Unlinked under the site root,
            // because 2024 as text without its first two characters is 24. The file name adds the
            // user name, the branch code and a ddMMyyyy_hhmmss stamp, in which hh is the 12-hour
            // clock.
            CreateFolder(Server.MapPath("~") + "\\UserFiles\\" + SessionHelper.Current.FinYear + "-" + ((Convert.ToInt32(SessionHelper.Current.FinYear)) + 1).ToString().Substring(2) + "\\Unlinked");
            FilePath = Server.MapPath("~") + "\\UserFiles\\" + SessionHelper.Current.FinYear + "-" + ((Convert.ToInt32(SessionHelper.Current.FinYear)) + 1).ToString().Substring(2) + "\\Unlinked\\"
                                                     + SessionHelper.Current.AuthenticationService.AuthenticatedUser.UserName + "_" + objcomp.Code + "_" + DateTime.Now.ToString("ddMMyyyy_hhmmss") + ".txt";
            WriteStatus("Unlinking All", FilePath);
            WriteStatus("UserName : " + SessionHelper.Current.AuthenticationService.AuthenticatedUser.UserName, FilePath);
            WriteStatus("Branch Code : " + objcomp.Code, FilePath);
            WriteStatus("\nForm Type : " + _formType, FilePath);
            WriteStatus("Quarter : " + (ddlQuarterUnlinkAll.SelectedValue == "5" ? "All" : ddlQuarterUnlinkAll.SelectedValue), FilePath);
            WriteStatus("\nUnlinked All deductions For " + (ddlQuarterUnlinkAll.SelectedValue == "5" ? "All Quarters" : "Quarter " + ddlQuarterUnlinkAll.SelectedValue), FilePath);
        }
        // Runs for every license; only the logging above depends on isUBI.
        UnlinkAll(false);
    }

    private void UnlinkAll(bool IsPostBack)
    {
        // Inside this method IsPostBack is the parameter, which hides the page property of the
        // same name.
        if (!IsPostBack && new Jalsano.TDS.BusinessLayer.Facade.ChallanFacade().IsAutoGeneratedChallan("", Jalsano.Framework.Common.ConvertToInt(ddlQuarterUnlinkAll.SelectedValue), SessionHelper.Current.SelectedBranchID) == true)
        {
            if (SessionHelper.Current.AuthenticationService.AuthenticatedUser.IsSuperAdmin == true)
            {
                WriteStatus("Unlinking All Cofirmation", FilePath);
                // After the script is registered the method ends without unlinking; because of the
                // else-if chain, the lock check below is not reached on this path.
                ScriptManager.RegisterClientScriptBlock(this, GetType(), "", "ConfirmUnlink();", true);
            }
            else
            {
                WriteStatus("Unlinking All Aborted", FilePath);
                ShowAlertMessage("Selected Quarter has Autogenerated Challans cannot Unlink");
                return;
            }
        }
        else if (new Jalsano.TDS.BusinessLayer.Facade.ChallanFacade().LockUnlock(SessionHelper.Current.SelectedBranchID, Convert.ToInt32(_formType), Convert.ToInt32(ddlQuarterUnlinkAll.SelectedItem.Value)) == false)
        {
            // Value 5 checks e-returns for form types 1 to 3 in every quarter through
            // GetEreturnStatus, while a single quarter checks only this form type and that
            // quarter.
            if (ddlQuarterUnlinkAll.SelectedIndex != -1)
            {
                if (Convert.ToInt32(ddlQuarterUnlinkAll.SelectedItem.Value) == 5)
                {
                    if (GetEreturnStatus())
                    {
                        ShowAlertMessage("Since eReturn has been filed. This option is not available");
                    }
                    else
                    {
                        // The all-quarters call passes false as the last argument, and the
                        // single-quarter call below passes true.
                        new Jalsano.TDS.BusinessLayer.Facade.ChallanDeductionLinkFacade().UnLink(SessionHelper.Current.SelectedBranchID, (int)_formType, 5, false);
                    }
                }
                else
                {
                    if (new Jalsano.TDS.BusinessLayer.CommonFacade().IsEReturnGenerated(SessionHelper.Current.SelectedBranchID, (int)_formType, Convert.ToInt32(ddlQuarterUnlinkAll.SelectedItem.Value)))
                    {
                        ShowAlertMessage("Since eReturn has been filed. This option is not available");
                    }
                    else
                    {
                        WriteStatus("Unlinking All Succeeded", FilePath);
                        new Jalsano.TDS.BusinessLayer.Facade.ChallanDeductionLinkFacade().UnLink(SessionHelper.Current.SelectedBranchID, (int)_formType, Convert.ToInt32(ddlQuarterUnlinkAll.SelectedItem.Value), true);
                    }
                }
                // The challan list reloads on page 1 even when an e-return alert has stopped the
                // unlink.
                selPageSizeChallan.Value = "10";
                selPageIndexChallan.Value = "1";
                LoadChallans(1, 10, Convert.ToInt32(ddlType.SelectedItem.Value));

                int challanCount = GetChallanCount(Convert.ToInt32(ddlType.SelectedItem.Value));
                UpdateStatusOfChallan(1, challanCount, 10);
            }
        }
        else
        {
            ShowAlertMessage("Respective Quarter is Locked. Unlink cannot be done");
        }
    }
    #endregion

    #region Unlinked Deductions
    /// <summary>
    /// Each unlinked-deduction pager handler first saves the current page's ticks with
    /// UpdateSessionForUnlinkedDeductions, because loading a new page replaces the repeater items
    /// the checkboxes are read from. After loading, UpdateSelectUnselectUnlinkedDeductions ticks
    /// the saved ids again, and then the status is updated.
    /// </summary>
    protected void btnUnLinkedDeductionFirst_Click(object sender, EventArgs e)
    {
        UpdateSessionForUnlinkedDeductions();
        int pageSize = Convert.ToInt32(selPageSizeUnlinked.Value);

        // The count uses the same quarter, section and name filters as the page load, so the
        // status matches the rows shown.
        int totalRowCount = new Jalsano.TDS.BusinessLayer.Facade.DeductionFacade().GetUnlinkedDedsCount(
           SessionHelper.Current.SelectedBranchID, Convert.ToInt32(_formType)
           , (cmbUnlinkedDeductionQuarter.SelectedItem == null) ? -1 : Convert.ToInt32(cmbUnlinkedDeductionQuarter.SelectedItem.Value)
           , (ddlUnlinkedDeductionSection.SelectedItem == null) ? -1 : Convert.ToInt32(ddlUnlinkedDeductionSection.SelectedItem.Value), txtUnlinkedDeductionName.Text);

        selPageIndexUnlinked.Value = "1";
        LoadUnlinkedDeductions(1, pageSize);
        UpdateSelectUnselectUnlinkedDeductions();
        UpdateStatus(1, totalRowCount, pageSize);
    }

    protected void btnUnLinkedDeductionPrevious_Click(object sender, EventArgs e)
    {
        UpdateSessionForUnlinkedDeductions();
        int pageId;
        int pageSize = Convert.ToInt32(selPageSizeUnlinked.Value);

        int totalRowCount = new Jalsano.TDS.BusinessLayer.Facade.DeductionFacade().GetUnlinkedDedsCount(
            SessionHelper.Current.SelectedBranchID, Convert.ToInt32(_formType)
            , (cmbUnlinkedDeductionQuarter.SelectedItem == null) ? -1 : Convert.ToInt32(cmbUnlinkedDeductionQuarter.SelectedItem.Value)
            , (ddlUnlinkedDeductionSection.SelectedItem == null) ? -1 : Convert.ToInt32(ddlUnlinkedDeductionSection.SelectedItem.Value), txtUnlinkedDeductionName.Text);

        int extraRows = totalRowCount % pageSize;
        int totalPages = ((totalRowCount - extraRows) / pageSize);
        pageId = Convert.ToInt32(selPageIndexUnlinked.Value) - 1;
        if (pageId > 0)
        {
            selPageIndexUnlinked.Value = pageId.ToString();
            LoadUnlinkedDeductions(pageId, pageSize);
            UpdateSelectUnselectUnlinkedDeductions();
            UpdateStatus(pageId, totalRowCount, pageSize);
        }
    }

    protected void btnUnLinkedDeductionNext_Click(object sender, EventArgs e)
    {
        UpdateSessionForUnlinkedDeductions();
        int pageId;
        int pageSize = Convert.ToInt32(selPageSizeUnlinked.Value);

        int totalRowCount = new Jalsano.TDS.BusinessLayer.Facade.DeductionFacade().GetUnlinkedDedsCount(
           SessionHelper.Current.SelectedBranchID, Convert.ToInt32(_formType)
           , (cmbUnlinkedDeductionQuarter.SelectedItem == null) ? -1 : Convert.ToInt32(cmbUnlinkedDeductionQuarter.SelectedItem.Value)
           , (ddlUnlinkedDeductionSection.SelectedItem == null) ? -1 : Convert.ToInt32(ddlUnlinkedDeductionSection.SelectedItem.Value), txtUnlinkedDeductionName.Text);

        // Pages are rounded up the same way as in the challan pager; 23 rows at size 10 give 3
        // pages.
        int extraRows = ((totalRowCount % pageSize) > 0) ? 1 : 0;
        int totalPages = ((totalRowCount - totalRowCount % pageSize) / pageSize) + extraRows;
        pageId = Convert.ToInt32(selPageIndexUnlinked.Value) + 1;
        if (totalPages >= pageId)
        {
            selPageIndexUnlinked.Value = pageId.ToString();
            LoadUnlinkedDeductions(pageId, pageSize);
            UpdateSelectUnselectUnlinkedDeductions();
            UpdateStatus(pageId, totalRowCount, pageSize);
        }
    }

    protected void btnUnLinkedDeductionLast_Click(object sender, EventArgs e)
    {
        UpdateSessionForUnlinkedDeductions();
        int pageId;
        int pageSize = Convert.ToInt32(selPageSizeUnlinked.Value);

        int totalRowCount = new Jalsano.TDS.BusinessLayer.Facade.DeductionFacade().GetUnlinkedDedsCount(
           SessionHelper.Current.SelectedBranchID, Convert.ToInt32(_formType)
           , (cmbUnlinkedDeductionQuarter.SelectedItem == null) ? -1 : Convert.ToInt32(cmbUnlinkedDeductionQuarter.SelectedItem.Value)
           , (ddlUnlinkedDeductionSection.SelectedItem == null) ? -1 : Convert.ToInt32(ddlUnlinkedDeductionSection.SelectedItem.Value), txtUnlinkedDeductionName.Text);

        int extraRows = ((totalRowCount % pageSize) > 0) ? 1 : 0;
        int totalPages = ((totalRowCount - totalRowCount % pageSize) / pageSize) + extraRows;
        // Loads the computed last page; 40 rows at size 10 give page 4.
        pageId = totalPages;
        selPageIndexUnlinked.Value = pageId.ToString();
        LoadUnlinkedDeductions(pageId, pageSize);
        UpdateSelectUnselectUnlinkedDeductions();
        UpdateStatus(pageId, totalRowCount, pageSize);

    }

    protected void ddlUnLinkedDeductionGoTo_SelectedIndexChanged(object sender, EventArgs e)
    {
        // Runs when the unlinked grid's page-size dropdown changes. It saves the ticks first, then
        // clamps the typed page to the new last page the same way
        // ddlChallanGoTo_SelectedIndexChanged does.
        UpdateSessionForUnlinkedDeductions();
        int result;
        if (!(int.TryParse(txtUnLinkedDeductionGoToPage.Text, out result)))
            return;

        selPageSizeUnlinked.Value = ddlUnLinkedDeductionGoTo.Text;
        int pageSize = Convert.ToInt32(selPageSizeUnlinked.Value);
        int totalRowCount = new Jalsano.TDS.BusinessLayer.Facade.DeductionFacade().GetUnlinkedDedsCount(
            SessionHelper.Current.SelectedBranchID, Convert.ToInt32(_formType)
            , (cmbUnlinkedDeductionQuarter.SelectedItem == null) ? -1 : Convert.ToInt32(cmbUnlinkedDeductionQuarter.SelectedItem.Value)
            , (ddlUnlinkedDeductionSection.SelectedItem == null) ? -1 : Convert.ToInt32(ddlUnlinkedDeductionSection.SelectedItem.Value), txtUnlinkedDeductionName.Text);

        int extraRows = ((totalRowCount % pageSize) > 0) ? 1 : 0;
        int totalPages = ((totalRowCount - totalRowCount % pageSize) / pageSize) + extraRows;
        int pageId;

        if (result > totalPages)
            result = pageId = totalPages;
        else
            pageId = result;

        selPageIndexUnlinked.Value = pageId.ToString();
        LoadUnlinkedDeductions(pageId, pageSize);
        txtUnLinkedDeductionGoToPage.Text = pageId.ToString();

        UpdateSelectUnselectUnlinkedDeductions();
        UpdateStatus(pageId, totalRowCount, pageSize);
    }

    protected void txtUnLinkedDeductionGoToPage_TextChanged(object sender, EventArgs e)
    {
        // Runs when a page is typed for the unlinked grid. A value that is not a number, or is
        // below 1, restores the current page number; a value above the last page is clamped to it.
        UpdateSessionForUnlinkedDeductions(); 
        int pageSize = Convert.ToInt32(selPageSizeUnlinked.Value);
        int result;

        if (!(int.TryParse(txtUnLinkedDeductionGoToPage.Text, out result)))
        {
            txtUnLinkedDeductionGoToPage.Text = selPageIndexUnlinked.Value;
            return;
        }
        if (result < 1)
        {
            txtUnLinkedDeductionGoToPage.Text = selPageIndexUnlinked.Value;
            return;
        }

        int totalRowCount = new Jalsano.TDS.BusinessLayer.Facade.DeductionFacade().GetUnlinkedDedsCount(
           SessionHelper.Current.SelectedBranchID, Convert.ToInt32(_formType)
           , (cmbUnlinkedDeductionQuarter.SelectedItem == null) ? -1 : Convert.ToInt32(cmbUnlinkedDeductionQuarter.SelectedItem.Value)
           , (ddlUnlinkedDeductionSection.SelectedItem == null) ? -1 : Convert.ToInt32(ddlUnlinkedDeductionSection.SelectedItem.Value), txtUnlinkedDeductionName.Text);

        int extraRows = ((totalRowCount % pageSize) > 0) ? 1 : 0;
        int totalPages = ((totalRowCount - totalRowCount % pageSize) / pageSize) + extraRows;
        int pageId;

        if (result > totalPages)
        {
            result = totalPages;
            pageId = totalPages;
        }
        else
            pageId = result;

        selPageIndexUnlinked.Value = pageId.ToString();
        LoadUnlinkedDeductions(pageId, pageSize);
        UpdateSelectUnselectUnlinkedDeductions();
        UpdateStatus(pageId, totalRowCount, pageSize);
    }

    /// <summary>
    /// Deletes the unlinked deductions whose boxes are ticked. It first saves the current page's
    /// ticks, joins the ids in ViewState into a comma list such as "4,9,15", and shows success or
    /// failure from the facade's result. The count is taken after the delete, so the reloaded page
    /// 1 of 10 and its status show the remaining rows; the saved selection is then cleared.
    /// </summary>
    protected void btnDeleteUnLinkedDeduction_Click(object sender, EventArgs e)
    {
        UpdateSessionForUnlinkedDeductions();
        // With nothing stored, the list is empty and the joined string contains no ids.
        List<int> ids = (List<int>)ViewState["SelectedIDs"] ?? new List<int>();
        string strIds = String.Join(",", ids.ConvertAll<string>(delegate(int x) { return x.ToString(); }).ToArray());

        if (new Jalsano.TDS.BusinessLayer.Facade.DeductionFacade().DeleteUnlinkedDeductions(SessionHelper.Current.SelectedBranchID, strIds))
        {
            ShowAlertMessage("Record deleted successfully");
        }
        else
        {
            ShowAlertMessage("Deletion failed.");
        }

        int totalRowCount = new Jalsano.TDS.BusinessLayer.Facade.DeductionFacade().GetUnlinkedDedsCount(
          SessionHelper.Current.SelectedBranchID, Convert.ToInt32(_formType)
          , (cmbUnlinkedDeductionQuarter.SelectedItem == null) ? -1 : Convert.ToInt32(cmbUnlinkedDeductionQuarter.SelectedItem.Value)
          , (ddlUnlinkedDeductionSection.SelectedItem == null) ? -1 : Convert.ToInt32(ddlUnlinkedDeductionSection.SelectedItem.Value), txtUnlinkedDeductionName.Text);

        selPageSizeUnlinked.Value = "10";
        selPageIndexUnlinked.Value = "1";

        LoadUnlinkedDeductions(1, 10);
        UpdateStatus(1, totalRowCount, 10);

        ViewState["SelectedIDs"] = null;
    }

    /// <summary>
    /// Applies the same status and button logic as UpdateStatusOfChallan to the unlinked-deduction
    /// pager. With 7 rows at size 10 the label reads "Showing 1-7 of 7 [Page 1 of 1]" and all four
    /// buttons are off.
    /// </summary>
    private void UpdateStatus(int currentPageIndex, int totalRowCount, int pageSize)
    {
        //"Showing 2 to 5 of 5348 [Page 2 of 535]"
        int firstRow = ((currentPageIndex - 1) * pageSize) + 1;
        int temp = firstRow + pageSize - 1;
        int lastRow = (temp > totalRowCount) ? totalRowCount : temp;

        int extraRows = ((totalRowCount % pageSize) > 0) ? 1 : 0;
        int totalPages = ((totalRowCount - totalRowCount % pageSize) / pageSize) + extraRows;

        if (totalRowCount > 0)
        {
            ddlUnLinkedDeductionGoTo.Enabled = true;
            txtUnLinkedDeductionGoToPage.Enabled = true;
            lblUnLinkedDeductionStatus.Text = string.Format("Showing {0}-{1} of {2} [Page {3} of {4}]", firstRow, lastRow, totalRowCount, currentPageIndex, totalPages);
        }
        else
        {
            lblUnLinkedDeductionStatus.Text = "Showing 0-0 of 0 [Page 0 of 0]";
            btnUnLinkedDeductionFirst.Enabled = false;
            btnUnLinkedDeductionPrevious.Enabled = false;
            btnUnLinkedDeductionNext.Enabled = false;
            btnUnLinkedDeductionLast.Enabled = false;

            ddlUnLinkedDeductionGoTo.Enabled = false;
            txtUnLinkedDeductionGoToPage.Enabled = false;
            txtUnLinkedDeductionGoToPage.Text = "0";
            return;
        }

        if (currentPageIndex == 1)
        {
            btnUnLinkedDeductionFirst.Enabled = false;
            btnUnLinkedDeductionPrevious.Enabled = false;
            if (currentPageIndex == totalPages)
            {
                btnUnLinkedDeductionNext.Enabled = false;
                btnUnLinkedDeductionLast.Enabled = false;
            }
            else
            {
                btnUnLinkedDeductionNext.Enabled = true;
                btnUnLinkedDeductionLast.Enabled = true;
            }
        }
        else
        {
            btnUnLinkedDeductionFirst.Enabled = true;
            btnUnLinkedDeductionPrevious.Enabled = true;
            if (currentPageIndex == totalPages)
            {
                btnUnLinkedDeductionNext.Enabled = false;
                btnUnLinkedDeductionLast.Enabled = false;
            }
            else
            {
                btnUnLinkedDeductionNext.Enabled = true;
                btnUnLinkedDeductionLast.Enabled = true;
            }
        }

        ddlUnLinkedDeductionGoTo.Text = pageSize.ToString();
        txtUnLinkedDeductionGoToPage.Text = currentPageIndex.ToString();

    }

    /// <summary>
    /// Ticks the checkbox of each row on the new page whose DeductionID is in the ViewState list,
    /// so earlier ticks come back when the user returns to a page. It creates the list if it is
    /// missing, and it never unticks a row.
    /// </summary>
    private void UpdateSelectUnselectUnlinkedDeductions()
    {
        if (ViewState["SelectedIDs"] == null)
        {
            ViewState["SelectedIDs"] = new List<int>();
        }
        List<Int32> lstDelSelItems = (List<Int32>)ViewState["SelectedIDs"];
        if (lstDelSelItems.Count > 0 && rptrUnlinkedDed.Items.Count > 0)
        {
            for (int i = 0; i < rptrUnlinkedDed.Items.Count; i++)
            {
                CheckBox chkSelect = (CheckBox)rptrUnlinkedDed.Items[i].FindControl("chkSelect");
                Label lblDeductionID = (Label)rptrUnlinkedDed.Items[i].FindControl("lblDeductionID");
                if (lstDelSelItems.Contains(Convert.ToInt32(lblDeductionID.Text)))
                {
                    chkSelect.Checked = true;
                }
            }
        }
    }

    /// <summary>
    /// Records the current page's ticks in the ViewState list SelectedIDs: a ticked row's
    /// DeductionID is added once, and an unticked row's id is removed. This is the reverse of
    /// UpdateSession, which records cleared rows. The grid is read only when hdnIsUnchecked is
    /// true, and the flag is reset to "False" afterwards.
    /// </summary>
    private void UpdateSessionForUnlinkedDeductions()
    {
        if (Jalsano.Framework.Common.ConvertToBoolean(hdnIsUnchecked.Value))
        {
            List<int> lstSelItems = new List<int>();
            // When no list exists, a new one is stored first; the stored list is then read back
            // and edited.
            if (ViewState["SelectedIDs"] == null)
            {
                ViewState["SelectedIDs"] = lstSelItems;
            }
            lstSelItems = (List<Int32>)ViewState["SelectedIDs"];

            if (rptrUnlinkedDed.Items.Count > 0)
            {
                for (int i = 0; i < rptrUnlinkedDed.Items.Count; i++)
                {
                    CheckBox chkSelect = (CheckBox)rptrUnlinkedDed.Items[i].FindControl("chkSelect");
                    Label lblDeductionID = (Label)rptrUnlinkedDed.Items[i].FindControl("lblDeductionID");
                    if (chkSelect.Checked == true)
                    {
                        if (!lstSelItems.Contains(Jalsano.Framework.Common.ConvertToInt(lblDeductionID.Text)))
                        {
                            lstSelItems.Add(Jalsano.Framework.Common.ConvertToInt(lblDeductionID.Text));
                        }
                    }
                    else
                    {
                        lstSelItems.Remove(Jalsano.Framework.Common.ConvertToInt(lblDeductionID.Text));
                    }
                }
            }
        }
        hdnIsUnchecked.Value = "False";
    }
    #endregion

    #region Deduction Details
    /// <summary>
    /// Applies the name search to the deduction grid of the chosen challan. It loads page 1 of 10
    /// through LoadDedsPaged, counts again for the pager, sets the summary totals for the trimmed
    /// name, and resets the search flag to "0".
    /// </summary>
    protected void btnLoadDeduction_Click(object sender, EventArgs e)
    {
        selPageSizeDeds.Value = "10";
        selPageIndexDeds.Value = "1";
        LoadDedsPaged(1, 10, Jalsano.Framework.Common.ConvertToInt(hdnChallanID.Value));

        int deductionCount = new Jalsano.TDS.BusinessLayer.Facade.ChallanDeductionLinkFacade().GetDedsCount(SessionHelper.Current.SelectedBranchID, (int)_formType,
            Jalsano.Framework.Common.ConvertToInt(hdnChallanID.Value), txtDeductionName.Text);
        UpdateStatusOfDeds(1, deductionCount, 10);
        SetDeductionStatus(txtDeductionName.Text.Trim());
        hdnIsDedSearchParameterChanged.Value = "0";
    }
    /// <summary>
    /// The deduction pager handlers follow the challan pager's pattern with selPageIndexDeds and
    /// selPageSizeDeds. They count with the name in txtDeductionName and load through
    /// LoadDeductions with that name trimmed.
    /// </summary>
    protected void btnDeductionFirst_Click(object sender, EventArgs e)
    {
        int pageSize = Convert.ToInt32(selPageSizeDeds.Value);

        int totalRowCount = new Jalsano.TDS.BusinessLayer.Facade.ChallanDeductionLinkFacade().GetDedsCount(SessionHelper.Current.SelectedBranchID,
            (int)_formType, Jalsano.Framework.Common.ConvertToInt(hdnChallanID.Value), txtDeductionName.Text);
        selPageIndexDeds.Value = "1";
        LoadDeductions(1, pageSize, Jalsano.Framework.Common.ConvertToInt(hdnChallanID.Value), txtDeductionName.Text.Trim());

        UpdateStatusOfDeds(1, totalRowCount, pageSize);
    }
    protected void btnDeductionPrevious_Click(object sender, EventArgs e)
    {
        int pageId;
        int pageSize = Convert.ToInt32(selPageSizeDeds.Value);

        int totalRowCount = new Jalsano.TDS.BusinessLayer.Facade.ChallanDeductionLinkFacade().GetDedsCount(SessionHelper.Current.SelectedBranchID,
            (int)_formType, Jalsano.Framework.Common.ConvertToInt(hdnChallanID.Value), txtDeductionName.Text);

        int extraRows = totalRowCount % pageSize;
        int totalPages = ((totalRowCount - extraRows) / pageSize);
        pageId = Convert.ToInt32(selPageIndexDeds.Value) - 1;
        if (pageId > 0)
        {
            selPageIndexDeds.Value = pageId.ToString();
            LoadDeductions(pageId, pageSize, Jalsano.Framework.Common.ConvertToInt(hdnChallanID.Value), txtDeductionName.Text.Trim());

            UpdateStatusOfDeds(pageId, totalRowCount, pageSize);
        }
    }
    protected void btnDeductionNext_Click(object sender, EventArgs e)
    {
        int pageId;
        int pageSize = Convert.ToInt32(selPageSizeDeds.Value);

        int totalRowCount = new Jalsano.TDS.BusinessLayer.Facade.ChallanDeductionLinkFacade().GetDedsCount(SessionHelper.Current.SelectedBranchID,
            (int)_formType, Jalsano.Framework.Common.ConvertToInt(hdnChallanID.Value), txtDeductionName.Text);

        int extraRows = ((totalRowCount % pageSize) > 0) ? 1 : 0;
        int totalPages = ((totalRowCount - totalRowCount % pageSize) / pageSize) + extraRows;
        // Goes forward only while the next page is no greater than the rounded-up page count.
        pageId = Convert.ToInt32(selPageIndexDeds.Value) + 1;
        if (totalPages >= pageId)
        {
            selPageIndexDeds.Value = pageId.ToString();
            LoadDeductions(pageId, pageSize, Jalsano.Framework.Common.ConvertToInt(hdnChallanID.Value), txtDeductionName.Text.Trim());

            UpdateStatusOfDeds(pageId, totalRowCount, pageSize);
        }
    }
    protected void btnDeductionLast_Click(object sender, EventArgs e)
    {
        int pageId;
        int pageSize = Convert.ToInt32(selPageSizeDeds.Value);

        int totalRowCount = new Jalsano.TDS.BusinessLayer.Facade.ChallanDeductionLinkFacade().GetDedsCount(SessionHelper.Current.SelectedBranchID,
            (int)_formType, Jalsano.Framework.Common.ConvertToInt(hdnChallanID.Value), txtDeductionName.Text);

        int extraRows = ((totalRowCount % pageSize) > 0) ? 1 : 0;
        int totalPages = ((totalRowCount - totalRowCount % pageSize) / pageSize) + extraRows;
        pageId = totalPages; 
        selPageIndexDeds.Value = pageId.ToString();
        LoadDeductions(pageId, pageSize, Jalsano.Framework.Common.ConvertToInt(hdnChallanID.Value), txtDeductionName.Text.Trim());

        UpdateStatusOfDeds(pageId, totalRowCount, pageSize);
    }
    protected void ddlDeductionGoTo_SelectedIndexChanged(object sender, EventArgs e)
    {
        // Runs when the deduction grid's page-size dropdown changes. It keeps the typed page and
        // clamps it to the new last page, as in the challan pager.
        int result;
        if (!(int.TryParse(txtDeductionGoToPage.Text, out result)))
            return;

        selPageSizeDeds.Value = ddlDeductionGoTo.Text;
        int pageSize = Convert.ToInt32(selPageSizeDeds.Value);
        int totalRowCount = new Jalsano.TDS.BusinessLayer.Facade.ChallanDeductionLinkFacade().GetDedsCount(SessionHelper.Current.SelectedBranchID,
            (int)_formType, Jalsano.Framework.Common.ConvertToInt(hdnChallanID.Value), txtDeductionName.Text);

        int extraRows = ((totalRowCount % pageSize) > 0) ? 1 : 0;
        int totalPages = ((totalRowCount - totalRowCount % pageSize) / pageSize) + extraRows;
        int pageId;

        if (result > totalPages)
            result = pageId = totalPages;
        else
            pageId = result;

        selPageIndexDeds.Value = pageId.ToString();
        LoadDeductions(pageId, pageSize, Jalsano.Framework.Common.ConvertToInt(hdnChallanID.Value), txtDeductionName.Text.Trim());
        txtDeductionGoToPage.Text = pageId.ToString();

        UpdateStatusOfDeds(pageId, totalRowCount, pageSize);
    }

    protected void txtDeductionGoToPage_TextChanged(object sender, EventArgs e)
    {
        // A typed page that is not a number, or is below 1, restores the current page number; a
        // page above the last one is clamped to it.
        int pageSize = Convert.ToInt32(selPageSizeDeds.Value);
        int result;

        if (!(int.TryParse(txtDeductionGoToPage.Text, out result)))
        {
            txtDeductionGoToPage.Text = selPageIndexDeds.Value;
            return;
        }
        if (result < 1)
        {
            txtDeductionGoToPage.Text = selPageIndexDeds.Value;
            return;
        }

        int totalRowCount = new Jalsano.TDS.BusinessLayer.Facade.ChallanDeductionLinkFacade().GetDedsCount(SessionHelper.Current.SelectedBranchID,
            (int)_formType, Jalsano.Framework.Common.ConvertToInt(hdnChallanID.Value), txtDeductionName.Text);

        int extraRows = ((totalRowCount % pageSize) > 0) ? 1 : 0;
        int totalPages = ((totalRowCount - totalRowCount % pageSize) / pageSize) + extraRows;
        int pageId;

        if (result > totalPages)
        {
            result = totalPages;
            pageId = totalPages;
        }
        else
            pageId = result;

        selPageIndexDeds.Value = pageId.ToString();
        LoadDeductions(pageId, pageSize, Jalsano.Framework.Common.ConvertToInt(hdnChallanID.Value), txtDeductionName.Text.Trim());

        UpdateStatusOfDeds(pageId, totalRowCount, pageSize);
    }

    /// <summary>
    /// Applies the same paging logic as UpdateStatusOfChallan to the deduction grid. With no rows
    /// it also resets the summary labels: the listed count shows 0 and all four amounts show Nil,
    /// worded for collections on Form27E.
    /// </summary>
    private void UpdateStatusOfDeds(int currentPageIndex, int totalRowCount, int pageSize)
    {
        //"Showing 2 to 5 of 5348 [Page 2 of 535]"
        int firstRow = ((currentPageIndex - 1) * pageSize) + 1;
        int temp = firstRow + pageSize - 1;
        int lastRow = (temp > totalRowCount) ? totalRowCount : temp;

        int extraRows = ((totalRowCount % pageSize) > 0) ? 1 : 0;
        int totalPages = ((totalRowCount - totalRowCount % pageSize) / pageSize) + extraRows;

        if (totalRowCount > 0)
        {
            ddlDeductionGoTo.Enabled = true;
            txtDeductionGoToPage.Enabled = true;
            lblDeductionStatus.Text = string.Format("Showing {0}-{1} of {2} [Page {3} of {4}]", firstRow, lastRow, totalRowCount, currentPageIndex, totalPages);
        }
        else
        {
            lblDeductionStatus.Text = "Showing 0-0 of 0 [Page 0 of 0]";

            btnDeductionFirst.Enabled = false;
            btnDeductionPrevious.Enabled = false;
            btnDeductionNext.Enabled = false;
            btnDeductionLast.Enabled = false;

            ddlDeductionGoTo.Enabled = false;
            txtDeductionGoToPage.Enabled = false;
            txtDeductionGoToPage.Text = "0";

            lblDedListed.Text = (_formType == Jalsano.Framework.FormType.Form27E ? "Coll. Listed: " : "Ded. Listed: ") + totalRowCount;
            lblIncomeTax.Text = string.Format("Income Tax: {0}", "Nil");
            lblSurcharge.Text = string.Format("Surcharge: {0}", "Nil");
            lblCess.Text = string.Format("Cess: {0}", "Nil");
            lblTaxDed.Text = string.Format((_formType == Jalsano.Framework.FormType.Form27E) ? "Tax Coll: {0}" : "Tax Ded: {0}", "Nil");
            return;
        }

        if (currentPageIndex == 1)
        {
            btnDeductionFirst.Enabled = false;
            btnDeductionPrevious.Enabled = false;
            if (currentPageIndex == totalPages)
            {
                btnDeductionNext.Enabled = false;
                btnDeductionLast.Enabled = false;
            }
            else
            {
                btnDeductionNext.Enabled = true;
                btnDeductionLast.Enabled = true;
            }
        }
        else
        {
            btnDeductionFirst.Enabled = true;
            btnDeductionPrevious.Enabled = true;
            if (currentPageIndex == totalPages)
            {
                btnDeductionNext.Enabled = false;
                btnDeductionLast.Enabled = false;
            }
            else
            {
                btnDeductionNext.Enabled = true;
                btnDeductionLast.Enabled = true;
            }

        }
        ddlDeductionGoTo.Text = pageSize.ToString();
        txtDeductionGoToPage.Text = currentPageIndex.ToString();
    }
    #endregion

    #region Unlink Selected
    /// <summary>
    /// Starts unlinking the selected deductions of the chosen challan. When isUBI is set it opens a
    /// new log file, the same way btnUnlinkAllUnlinkAll_Click does. It then turns the quarter text
    /// into a number, stops if an e-return exists for that form and quarter, saves the current
    /// page's checkboxes, and calls UnlinkSelected.
    /// </summary>
    protected void btnUnlinkDeduction_Click(object sender, EventArgs e)
    {
        if (isUBI)
        {
            Jalsano.TDS.BusinessObjects.Company.CompanyBranch objcomp = new Jalsano.TDS.BusinessLayer.Facade.CompanyFacade().GetCompanyBranch(SessionHelper.Current.SelectedBranchID);
            CreateFolder(Server.MapPath("~") + "\\UserFiles\\" + SessionHelper.Current.FinYear + "-" + ((Convert.ToInt32(SessionHelper.Current.FinYear)) + 1).ToString().Substring(2) + "\\Unlinked");
            FilePath = Server.MapPath("~") + "\\UserFiles\\" + SessionHelper.Current.FinYear + "-" + ((Convert.ToInt32(SessionHelper.Current.FinYear)) + 1).ToString().Substring(2) + "\\Unlinked\\"
                                                     + SessionHelper.Current.AuthenticationService.AuthenticatedUser.UserName + "_" + objcomp.Code + "_" + DateTime.Now.ToString("ddMMyyyy_hhmmss") + ".txt";
            WriteStatus("Unlinking Selected Deductions", FilePath);
            WriteStatus("UserName : " + SessionHelper.Current.AuthenticationService.AuthenticatedUser.UserName, FilePath);
            WriteStatus("Branch Code : " + objcomp.Code, FilePath);
            WriteStatus("\nForm Type : " + _formType, FilePath);
            WriteStatus("Quarter : " + hdnChallanQuarter.Value, FilePath);
        }
        // Only "Quarter1" to "Quarter3" map to 1 to 3; any other text becomes 4.
        int selQrtr = hdnChallanQuarter.Value == "Quarter1" ? 1 :
            hdnChallanQuarter.Value == "Quarter2" ? 2 :
            hdnChallanQuarter.Value == "Quarter3" ? 3 : 4;
        if (new Jalsano.TDS.BusinessLayer.CommonFacade().IsEReturnGenerated(SessionHelper.Current.SelectedBranchID, (int)_formType, selQrtr))
        {
            ShowAlertMessage("Since eReturn has been filed,this option will not be available.");
            return;
        }
        // This call resets hdnIsUnchecked, so when UnlinkSelected calls UpdateSession again, the
        // flag is false and the list is left alone.
        UpdateSession();
        UnlinkSelected(false);
    }

    private void UnlinkSelected(bool IsPostBack)
    {
        // The list is read before UpdateSession runs below, and it is null when no list has been
        // stored under SelItems.
        List<Int32> lstSelItems = GetCheckedRowValues();
        if (isUBI)
        {
            WriteStatus("\nChallan Id : " + hdnChallanID.Value, FilePath);
        }
        if (!IsPostBack)
        {
            UpdateSession();
            if (lstSelItems.Count > 0)
            {
                string strUnlinkedDedIds = "";
                // Builds the comma list without a leading comma: the first id is written alone and
                // each later id is prefixed with a comma, so the ids 12, 7 and 30 give "12,7,30".
                for (int idCount = 0; idCount < lstSelItems.Count; idCount++)
                {
                    strUnlinkedDedIds += strUnlinkedDedIds == string.Empty
                        ? lstSelItems[idCount].ToString()
                        : "," + lstSelItems[idCount];
                }
                if (isUBI)
                {
                    WriteStatus("Unlinked Deduction Ids : " + strUnlinkedDedIds, FilePath);
                }
                if (SessionHelper.Current.AuthenticationService.AuthenticatedUser.IsSuperAdmin == false)
                {
                    if (new Jalsano.TDS.BusinessLayer.Facade.ChallanFacade().IsAutoGeneratedDeduction(strUnlinkedDedIds, -1, SessionHelper.Current.SelectedBranchID) == true)
                    {
                        ShowAlertMessage("Selected Deduction(s) \\n are linked with AutoGenerated Challan.\\nSo cannot Unlink");
                        return;
                    }
                }
                else
                {
                    if (new Jalsano.TDS.BusinessLayer.Facade.ChallanFacade().IsAutoGeneratedDeduction(strUnlinkedDedIds, -1, SessionHelper.Current.SelectedBranchID) == true)
                    {
                        ScriptManager.RegisterClientScriptBlock(this, GetType(), "", "ConfirmUnlinkSelected();", true);
                        return;
                    }
                }
            }
        }

        int deductionCount;
        // After a successful unlink, the challan list, the unlink grid and the linked-deduction
        // grid are all reloaded from page 1. Each pager counts with its own grid's name filter.
        if (lstSelItems.Count > 0 && new Jalsano.TDS.BusinessLayer.Facade.ChallanDeductionLinkFacade().UnLinkOnDeductionID(lstSelItems, false))
        {
            selPageSizeChallan.Value = "10";
            selPageIndexChallan.Value = "1";
            LoadChallans(1, 10, Convert.ToInt32(ddlType.SelectedItem.Value));

            int challanCount = GetChallanCount(Convert.ToInt32(ddlType.SelectedItem.Value));
            UpdateStatusOfChallan(1, challanCount, 10);
            deductionCount = new Jalsano.TDS.BusinessLayer.Facade.ChallanDeductionLinkFacade().GetDedsCount(
                    SessionHelper.Current.SelectedBranchID, (int)_formType, Jalsano.Framework.Common.ConvertToInt(hdnChallanID.Value), txtLinkedDeductionName.Text);

            LoadDeductionsToUnlink(1, 10, Jalsano.Framework.Common.ConvertToInt(hdnChallanID.Value));

            UpdateStatusToUnlink(1, deductionCount, 10);

            LoadDedsPaged(1, 10, Jalsano.Framework.Common.ConvertToInt(hdnChallanID.Value));

            UpdateStatusOfDeds(1, new Jalsano.TDS.BusinessLayer.Facade.ChallanDeductionLinkFacade().GetDedsCount(
                    SessionHelper.Current.SelectedBranchID, (int)_formType, Jalsano.Framework.Common.ConvertToInt(hdnChallanID.Value), txtDeductionName.Text), 10);
        }
    }

    /// <summary>
    /// Applies the name search to the unlink grid: it loads page 1 of 10 and counts with the same
    /// name taken from txtLinkedDeductionName.
    /// </summary>
    protected void btnLoadLinkedDeduction_Click(object sender, EventArgs e)
    {
        selPageSizeUnlink.Value = "10";
        selPageIndexUnlink.Value = "1";
        LoadDeductionsToUnlink(1, 10, Jalsano.Framework.Common.ConvertToInt(hdnChallanID.Value));

        int deductionCount = new Jalsano.TDS.BusinessLayer.Facade.ChallanDeductionLinkFacade().GetDedsCount(SessionHelper.Current.SelectedBranchID,
           (int)_formType, Jalsano.Framework.Common.ConvertToInt(hdnChallanID.Value), txtLinkedDeductionName.Text);

        UpdateStatusToUnlink(1, deductionCount, 10);
    }

    /// <summary>
    /// Renames two header captions for Form27E and makes each row's checkbox call the client
    /// function UpdateCheckBoxStatus when clicked.
    /// </summary>
    protected void rptrUnlink_ItemDataBound(object sender, RepeaterItemEventArgs e)
    {
        if (e.Item.ItemType == ListItemType.Header)
        {
            //Header Part & Heading Part
            ((Label)e.Item.FindControl("lblTaxDed")).Text = _formType == Jalsano.Framework.FormType.Form27E ? "Tax Collected" : "Tax Deducted";
            ((Label)e.Item.FindControl("lblAmntPaidDate")).Text = _formType == Jalsano.Framework.FormType.Form27E ? "Amount Received Date" : "Amount Paid Date";

        }

        if ((e.Item.ItemType == ListItemType.Item) || (e.Item.ItemType == ListItemType.AlternatingItem))
        {
            CheckBox chkSelect = (CheckBox)e.Item.FindControl("chkSelect");
            chkSelect.Attributes.Add("onclick", "javascript:UpdateCheckBoxStatus()");
        }
    }


    /// <summary>
    /// The unlink-grid pager handlers call UpdateSession first to save the cleared boxes of the
    /// page being left. They then load the new page from the hidden index and size,
    /// UpdateSelectUnselect clears the boxes of ids saved earlier, and the status is updated.
    /// </summary>
    protected void btnLinkedDeductionFirst_Click(object sender, EventArgs e)
    {
        UpdateSession();
        int pageSize = Convert.ToInt32(selPageSizeUnlink.Value);

        int totalRowCount = new Jalsano.TDS.BusinessLayer.Facade.ChallanDeductionLinkFacade().GetDedsCount(SessionHelper.Current.SelectedBranchID,
            (int)_formType, Jalsano.Framework.Common.ConvertToInt(hdnChallanID.Value), txtLinkedDeductionName.Text);
        selPageIndexUnlink.Value = "1";
        LoadDeductionsToUnlink(1, pageSize, Jalsano.Framework.Common.ConvertToInt(hdnChallanID.Value));
        UpdateSelectUnselect();
        UpdateStatusToUnlink(1, totalRowCount, pageSize);
    }

    protected void btnLinkedDeductionPrevious_Click(object sender, EventArgs e)
    {
        UpdateSession();
        int pageId;
        int pageSize = Convert.ToInt32(selPageSizeUnlink.Value);

        int totalRowCount = new Jalsano.TDS.BusinessLayer.Facade.ChallanDeductionLinkFacade().GetDedsCount(SessionHelper.Current.SelectedBranchID,
            (int)_formType, Jalsano.Framework.Common.ConvertToInt(hdnChallanID.Value), txtLinkedDeductionName.Text);

        int extraRows = totalRowCount % pageSize;
        int totalPages = ((totalRowCount - extraRows) / pageSize);
        pageId = Convert.ToInt32(selPageIndexUnlink.Value) - 1;
        if (pageId > 0)
        {
            selPageIndexUnlink.Value = pageId.ToString();
            LoadDeductionsToUnlink(pageId, pageSize, Jalsano.Framework.Common.ConvertToInt(hdnChallanID.Value));
            UpdateSelectUnselect();
            UpdateStatusToUnlink(pageId, totalRowCount, pageSize);
        }
    }

    protected void btnLinkedDeductionNext_Click(object sender, EventArgs e)
    {
        UpdateSession();
        int pageId;
        int pageSize = Convert.ToInt32(selPageSizeUnlink.Value);

        int totalRowCount = new Jalsano.TDS.BusinessLayer.Facade.ChallanDeductionLinkFacade().GetDedsCount(SessionHelper.Current.SelectedBranchID,
            (int)_formType, Jalsano.Framework.Common.ConvertToInt(hdnChallanID.Value), txtLinkedDeductionName.Text);

        int extraRows = ((totalRowCount % pageSize) > 0) ? 1 : 0;
        int totalPages = ((totalRowCount - totalRowCount % pageSize) / pageSize) + extraRows;
        pageId = Convert.ToInt32(selPageIndexUnlink.Value) + 1;
        // Goes forward only while the next page is no greater than the rounded-up page count, for
        // example up to page 3 for 23 rows at size 10.
        if (totalPages >= pageId)
        {
            selPageIndexUnlink.Value = pageId.ToString();
            LoadDeductionsToUnlink(pageId, pageSize, Jalsano.Framework.Common.ConvertToInt(hdnChallanID.Value));
            UpdateSelectUnselect();
            UpdateStatusToUnlink(pageId, totalRowCount, pageSize);
        }
    }

    protected void btnLinkedDeductionLast_Click(object sender, EventArgs e)
    {
        UpdateSession();
        int pageId;
        int pageSize = Convert.ToInt32(selPageSizeUnlink.Value);

        int totalRowCount = new Jalsano.TDS.BusinessLayer.Facade.ChallanDeductionLinkFacade().GetDedsCount(SessionHelper.Current.SelectedBranchID,
            (int)_formType, Jalsano.Framework.Common.ConvertToInt(hdnChallanID.Value), txtLinkedDeductionName.Text);

        int extraRows = ((totalRowCount % pageSize) > 0) ? 1 : 0;
        int totalPages = ((totalRowCount - totalRowCount % pageSize) / pageSize) + extraRows;
        pageId = totalPages;
        selPageIndexUnlink.Value = pageId.ToString();
        LoadDeductionsToUnlink(pageId, pageSize, Jalsano.Framework.Common.ConvertToInt(hdnChallanID.Value));
        UpdateSelectUnselect();
        UpdateStatusToUnlink(pageId, totalRowCount, pageSize);
    }

    protected void ddlLinkedDeductionGoTo_SelectedIndexChanged(object sender, EventArgs e)
    {
        // Runs when the unlink grid's page-size dropdown changes. It saves the cleared boxes, then
        // clamps the typed page to the new last page before reloading.
        UpdateSession();
        int result;
        if (!(int.TryParse(txtLinkedDeductionGoToPage.Text, out result)))
            return;

        selPageSizeUnlink.Value = ddlLinkedDeductionGoTo.Text;
        int pageSize = Convert.ToInt32(selPageSizeUnlink.Value);
        int totalRowCount = new Jalsano.TDS.BusinessLayer.Facade.ChallanDeductionLinkFacade().GetDedsCount(SessionHelper.Current.SelectedBranchID,
            (int)_formType, Jalsano.Framework.Common.ConvertToInt(hdnChallanID.Value), txtLinkedDeductionName.Text);

        int extraRows = ((totalRowCount % pageSize) > 0) ? 1 : 0;
        int totalPages = ((totalRowCount - totalRowCount % pageSize) / pageSize) + extraRows;
        int pageId;

        if (result > totalPages)
            result = pageId = totalPages;
        else
            pageId = result;

        selPageIndexUnlink.Value = pageId.ToString();
        LoadDeductionsToUnlink(pageId, pageSize, Jalsano.Framework.Common.ConvertToInt(hdnChallanID.Value));
        txtLinkedDeductionGoToPage.Text = pageId.ToString();

        UpdateSelectUnselect();
        UpdateStatusToUnlink(pageId, totalRowCount, pageSize);
    }

    protected void txtLinkedDeductionGoToPage_TextChanged(object sender, EventArgs e)
    {
        // Saves the cleared boxes before checking the typed page. A value that is not a number, or
        // is below 1, restores the current page; a value above the last page is clamped to it.
        UpdateSession();
        int pageSize = Convert.ToInt32(selPageSizeUnlink.Value);
        int result;

        if (!(int.TryParse(txtLinkedDeductionGoToPage.Text, out result)))
        {
            txtLinkedDeductionGoToPage.Text = selPageIndexUnlink.Value;
            return;
        }
        if (result < 1)
        {
            txtLinkedDeductionGoToPage.Text = selPageIndexUnlink.Value;
            return;
        }

        int totalRowCount = new Jalsano.TDS.BusinessLayer.Facade.ChallanDeductionLinkFacade().GetDedsCount(SessionHelper.Current.SelectedBranchID,
            (int)_formType, Jalsano.Framework.Common.ConvertToInt(hdnChallanID.Value), this.txtLinkedDeductionName.Text);

        int extraRows = ((totalRowCount % pageSize) > 0) ? 1 : 0;
        int totalPages = ((totalRowCount - totalRowCount % pageSize) / pageSize) + extraRows;
        int pageId;

        if (result > totalPages)
        {
            result = totalPages;
            pageId = totalPages;
        }
        else
            pageId = result;

        selPageIndexUnlink.Value = pageId.ToString();
        LoadDeductionsToUnlink(pageId, pageSize, Jalsano.Framework.Common.ConvertToInt(hdnChallanID.Value));
        UpdateSelectUnselect();
        UpdateStatusToUnlink(pageId, totalRowCount, pageSize);
    }

    /// <summary>
    /// Applies the same status and button logic as UpdateStatusOfChallan to the unlink grid's
    /// pager, with its own label, buttons and go-to controls.
    /// </summary>
    private void UpdateStatusToUnlink(int currentPageIndex, int totalRowCount, int pageSize)
    {
        //"Showing 2 to 5 of 5348 [Page 2 of 535]"
        int firstRow = ((currentPageIndex - 1) * pageSize) + 1;
        int temp = firstRow + pageSize - 1;
        int lastRow = (temp > totalRowCount) ? totalRowCount : temp;

        int extraRows = ((totalRowCount % pageSize) > 0) ? 1 : 0;
        int totalPages = ((totalRowCount - totalRowCount % pageSize) / pageSize) + extraRows;

        if (totalRowCount > 0)
        {
            ddlLinkedDeductionGoTo.Enabled = true;
            txtLinkedDeductionGoToPage.Enabled = true;
            lblLinkedDeductionStatus.Text = string.Format("Showing {0}-{1} of {2} [Page {3} of {4}]", firstRow, lastRow, totalRowCount, currentPageIndex, totalPages);
        }
        else
        {
            lblLinkedDeductionStatus.Text = "Showing 0-0 of 0 [Page 0 of 0]";
            btnLinkedDeductionFirst.Enabled = false;
            btnLinkedDeductionPrevious.Enabled = false;
            btnLinkedDeductionNext.Enabled = false;
            btnLinkedDeductionLast.Enabled = false;

            ddlLinkedDeductionGoTo.Enabled = false;
            txtLinkedDeductionGoToPage.Enabled = false;
            txtLinkedDeductionGoToPage.Text = "0";
            return;
        }

        if (currentPageIndex == 1)
        {
            btnLinkedDeductionFirst.Enabled = false;
            btnLinkedDeductionPrevious.Enabled = false;
            if (currentPageIndex == totalPages)
            {
                btnLinkedDeductionNext.Enabled = false;
                btnLinkedDeductionLast.Enabled = false;
            }
            else
            {
                btnLinkedDeductionNext.Enabled = true;
                btnLinkedDeductionLast.Enabled = true;
            }
        }
        else
        {
            btnLinkedDeductionFirst.Enabled = true;
            btnLinkedDeductionPrevious.Enabled = true;
            if (currentPageIndex == totalPages)
            {
                btnLinkedDeductionNext.Enabled = false;
                btnLinkedDeductionLast.Enabled = false;
            }
            else
            {
                btnLinkedDeductionNext.Enabled = true;
                btnLinkedDeductionLast.Enabled = true;
            }
        }

        ddlLinkedDeductionGoTo.Text = pageSize.ToString();
        txtLinkedDeductionGoToPage.Text = currentPageIndex.ToString();
    }

    #endregion

    #region Log Functions

    /// <summary>
    /// Only when isUBI is set, appends one line to the file at path: the status text followed by a
    /// dd/MM/yyyy hh:mm:ss stamp. The true argument opens the file for appending, so earlier lines
    /// stay. The writer is closed on every call, so each line is written on its own, and messages
    /// that start with "\n" begin with a line break.
    /// </summary>
    private void WriteStatus(string status, string path)
    {
        if (isUBI)
        {
            StreamWriter sw = new StreamWriter(path, true);
            sw.WriteLine(status + " at " + DateTime.Now.ToString("dd/MM/yyyy hh:mm:ss"));
            sw.Close();
            sw.Dispose();
        }
    }

    /// <summary>
    /// Creates the folder, along with any missing parent folders, when it does not already exist.
    /// </summary>
    private void CreateFolder(string path)
    {
        if (!(Directory.Exists(path)))
        {
            Directory.CreateDirectory(path);
        }
    }

    #endregion
    #region Constructor
    public DisplayLinkedChallans()
    {
    }
    #endregion
}
