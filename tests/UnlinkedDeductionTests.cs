/*
 * Tests the unlinked-deductions view of the linked challans page: listing, paging, filtering,
 * deleting chosen rows, who may delete, and the Form27E wording. Each test starts a fresh site
 * with Site.Start, seeds rows through the Site helpers, opens the form and clicks btnUnlinked,
 * then checks the HTML and sometimes the database.
 */
using System.Linq;
using Jalsano.WebLicense;
using Xunit;

public class UnlinkedDeductionTests
{
    /// <summary>Form26: 14 unlinked deductions of section 1 (Q3 then Q1), one of section 2, and one linked deduction.</summary>
    private static Browser Opened(bool superAdmin, params Access[] grants)
    {
        // Form26 is always granted on top of the given grants.
        Browser browser = Site.Start(superAdmin, grants.Concat(new[] { Access.Form26 }).ToArray());
        Site.Runner.Sql("INSERT INTO TaxSection VALUES (1, 2, '194C'), (2, 2, '194J')");
        // Deductions 1-7 are in quarter 3 and 8-14 in quarter 1, all section 1 with tax 10; 14 is
        // named Ravi and 8 has reason 6.
        for (int i = 1; i <= 14; i++)
            Site.Deduction(i, 2, i <= 7 ? 3 : 1, i == 14 ? "Ravi" : "Asha", 10, 0, 1, i == 8 ? 6 : 0);
        Site.Deduction(15, 2, 2, "Mina", 10, 0, 2);
        Site.Challan(1, 2, 1, 1, 100);
        // Deduction 16 is linked to challan 1, so 15 deductions remain unlinked.
        Site.Deduction(16, 2, 1, "Kumar", 10, 1, 1);
        return browser.Open("Form26").Click("btnUnlinked");
    }

    [Fact]
    public void UnlinkedViewListsTheDeductionsThatNoChallanLinks()
    {
        Browser browser = Opened(false);
        // 15 unlinked rows with 10 a page give two pages.
        Assert.Equal("Showing 1-10 of 15 [Page 1 of 2]", browser.Text("lblUnLinkedDeductionStatus"));
        Assert.StartsWith("<td>8</td><td>Quarter1</td><td>Asha</td>", browser.Html.Substring(browser.Html.IndexOf("<td>8</td>")));
        Assert.Contains("<td>Y - Payment below the threshold, no deduction</td>", browser.Html);
        Assert.Equal("Non Deduction Reason", browser.Text("lblNonDedReason"));
        // Kumar's deduction is linked, so it is not listed.
        Assert.DoesNotContain("Kumar", browser.Html);
        // Closing returns to the challan list, which has its own next button.
        Assert.Contains("btnChallanNext", browser.Click("btnCloseUnLinkedDeduction").Html);
    }

    [Fact]
    public void FilterAndPageTheUnlinkedDeductions()
    {
        Browser browser = Opened(false).Click("btnUnLinkedDeductionNext");
        Assert.Equal("Showing 11-15 of 15 [Page 2 of 2]", browser.Text("lblUnLinkedDeductionStatus"));
        // Quarter 1 and section 1 keep deductions 8-14, which is 7 rows.
        browser.Click("btnShowUnLinkedDeduction", "cmbUnlinkedDeductionQuarter", "1", "ddlUnlinkedDeductionSection", "1");
        Assert.Equal("Showing 1-7 of 7 [Page 1 of 1]", browser.Text("lblUnLinkedDeductionStatus"));
        // The earlier filters are still posted with the form, and Ravi's row is among them.
        browser.Click("btnShowUnLinkedDeduction", "txtUnlinkedDeductionName", "Ravi");
        Assert.Equal("Showing 1-1 of 1 [Page 1 of 1]", browser.Text("lblUnLinkedDeductionStatus"));
        browser.Click("btnShowUnLinkedDeduction", "cmbUnlinkedDeductionQuarter", "-1", "ddlUnlinkedDeductionSection", "-1", "txtUnlinkedDeductionName", "");
        // The go-to list posts back as its own target; with 20 chosen all 15 rows fit one page.
        browser.Post(browser.Name("ddlUnLinkedDeductionGoTo"), "", "ddlUnLinkedDeductionGoTo", "20");
        Assert.Equal("Showing 1-15 of 15 [Page 1 of 1]", browser.Text("lblUnLinkedDeductionStatus"));
    }

    [Fact]
    public void ChosenDeductionsAreDeletedAcrossPages()
    {
        Browser browser = Opened(true, Access.DeleteUnlinkedDepositInfo_UBI);
        // One row is chosen on page 1 before moving on, and another on page 2 before deleting, so
        // both choices are carried across pages.
        browser.Click("btnUnLinkedDeductionNext", "hdnIsUnchecked", "True", "rptrUnlinkedDed$ctl01$chkSelect", "on");
        browser.Click("btnDeleteUnLinkedDeduction", "hdnIsUnchecked", "True", "rptrUnlinkedDed$ctl02$chkSelect", "on");
        Assert.Contains("alert('Record deleted successfully')", browser.Html);
        // Two of the 15 rows are gone, leaving 13.
        Assert.Equal("Showing 1-10 of 13 [Page 1 of 2]", browser.Text("lblUnLinkedDeductionStatus"));
        Assert.Equal(0, Site.Runner.Count("SELECT COUNT(*) FROM Deduction WHERE DeductionID IN (8, 4)"));
        // A delete with nothing chosen reports failure.
        Assert.Contains("alert('Deletion failed.')", browser.Click("btnDeleteUnLinkedDeduction").Html);
    }

    [Fact]
    public void DeletingNeedsTheLicenceFeatureAndASuperAdmin()
    {
        // The feature alone is not enough without super admin: no delete button and no select
        // column.
        Browser browser = Opened(false, Access.DeleteUnlinkedDepositInfo_UBI);
        Assert.DoesNotContain("btnDeleteUnLinkedDeduction", browser.Html);
        Assert.DoesNotContain("thSelect", browser.Html);
        Assert.Contains("align=\"right\"", browser.Html);
        browser = Opened(true);
        Assert.DoesNotContain("btnDeleteUnLinkedDeduction", browser.Html);
        browser = Opened(true, Access.DeleteUnlinkedDepositInfo_UBI);
        Assert.Contains("btnDeleteUnLinkedDeduction", browser.Html);
        Assert.Contains("thSelect", browser.Html);
    }

    [Fact]
    public void Form27EIsWordedAsCollections()
    {
        Browser browser = Site.Start(false, Access.Form27E);
        // Form type 4 is Form27E here; reason 2 is shown with the collection wording.
        Site.Deduction(1, 4, 1, "Asha", 10, 0, 0, 2);
        browser.Open("Form27E").Click("btnUnlinked");
        Assert.Equal("Collection Remarks", browser.Text("lblNonDedReason"));
        Assert.Equal("Tax Collected", browser.Text("lblTaxDeducted"));
        Assert.Contains("<td>B - No collection on account of declaration u/s 206C(1A)</td>", browser.Html);
    }
}
