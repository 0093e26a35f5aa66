/*
 * End-to-end checks of the Display Linked Challans page for each form. They cover what a licensed
 * form shows on first load, the wording that differs between forms, and the redirect home when the
 * form is unlicensed or its value is missing or bad. They also check how user rights and bank
 * features set the unlink buttons. Each test starts the site with the listed licence features,
 * seeds rows through Site and reads the page through Browser.
 */
using Jalsano.WebLicense;
using Xunit;

public class OpenPageTests
{
    [Fact]
    public void LicensedFormShowsItsChallansAndAnEmptyDeductionGrid()
    {
        Browser browser = Site.Start(true, Access.Form26);
        Site.Runner.Sql("INSERT INTO TaxSection VALUES (1, 2, '194C'), (23, 2, '194X'), (24, 2, '194Y'), (25, 2, '194Z'), (2, 1, '192')");
        // The loop's third argument cycles 4, 3, 2, 1 and its fourth runs from 12 down to 1. So i
        // = 12 gives 1 and 1, which is the first row expected under the quarter-then-serial order.
        for (int i = 1; i <= 12; i++)
            Site.Challan(i, 2, 5 - (i % 4 == 0 ? 4 : i % 4), 13 - i, 100, 1);
        // This challan is not among the 12 counted below, so it falls outside the page's filter.
        Site.Challan(20, 1, 1, 1);
        browser.Open("Form26");
        Assert.Equal(200, browser.Status);
        Assert.Contains("Form26Q -> Display Linked Challans", browser.Html);
        Assert.Equal("Ded. Listed: 0", browser.Text("lblDedListed"));
        Assert.Equal("Tax Ded: Nil", browser.Text("lblTaxDed"));
        Assert.Equal("Deduction Details", browser.Text("lblDeductionDetail"));
        Assert.Equal(new[] { "All", "194C", "194Z" }, browser.Options("ddlChallanSection"));
        Assert.True(browser.Enabled("ddlChallanSection"));
        Assert.Equal(new[] { "All", "Q1", "Q2", "Q3", "Q4" }, browser.Options("ddlChallanQuarter"));
        // Twelve matching challans at ten a page give two pages, and the first shows rows 1 to 10.
        Assert.Equal("Showing 1-10 of 12 [Page 1 of 2]", browser.Text("lblChallanGridStatus"));
        Assert.Equal("Quarter1", browser.Text("lblChallanQuarter"));
        Assert.Equal("1", browser.Text("lblChalSerNo"));
        // The first challan's paid date comes out blank, the way the page shows the stored
        // 1900-01-01 default.
        Assert.Equal("", browser.Text("lblChallanPaidDate"));
        Assert.Equal("Showing 0-0 of 0 [Page 0 of 0]", browser.Text("lblDeductionStatus"));
        Assert.False(browser.Enabled("btnDeductionNext"));
    }

    [Fact]
    public void Form27EUsesCollectionWordingAndForm24FixesTheSections()
    {
        Browser browser = Site.Start(true, Access.Form24, Access.Form27E).Open("Form27E");
        Assert.Equal("Coll. Listed: 0", browser.Text("lblDedListed"));
        Assert.Equal("Tax Coll: Nil", browser.Text("lblTaxDed"));
        Assert.Equal("Collection Details", browser.Text("lblDeductionDetail"));
        browser.Open("Form24");
        Assert.Equal("Deduction Details", browser.Text("lblDeductionDetail"));
        Assert.False(browser.Enabled("ddlChallanSection"));
    }

    [Fact]
    public void UnlicensedFormAndMissingOrBadFormValueGoHome()
    {
        Browser browser = Site.Start(true, Access.Form26).Open("Form24");
        Assert.Equal(302, browser.Status);
        Assert.Equal("/Shared/Home.aspx", browser.Location);
        Assert.Equal("/Shared/Home.aspx", browser.Get("displaylinkedchallans.aspx").Location);
        Assert.Equal("/Shared/Home.aspx", browser.Get("displaylinkedchallans.aspx", "Form=AAAA").Location);
        Assert.Equal(200, browser.Get("Shared/Home.aspx").Status);
    }

    [Fact]
    public void ButtonsFollowTheUserRightsAndBankFeaturesHideUnlinking()
    {
        Browser browser = Site.Start(false, Access.Form27);
        // Rights are per page code: the UnlinkAll right is granted under the Form26 code, so the
        // Form27 page leaves btnUnlinkAll disabled.
        Site.Rights("F27QDisLinkCha", "Unlink", "Unlinked");
        Site.Rights("F26QDisLinkCha", "UnlinkAll");
        browser.Open("Form27");
        Assert.True(browser.Enabled("btnUnlink"));
        Assert.False(browser.Enabled("btnUnlinkAll"));
        Assert.True(browser.Enabled("btnUnlinked"));
        // With the KB feature the two unlink buttons are not rendered at all, so their ids are
        // absent from the HTML.
        browser = Site.Start(false, Access.Form27, Access.KB).Open("Form27");
        Assert.DoesNotContain("btnUnlink\"", browser.Html);
        Assert.DoesNotContain("btnUnlinkAll\"", browser.Html);
        Assert.False(browser.Enabled("btnUnlinked"));
    }
}
