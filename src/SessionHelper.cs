using System;
using System.Web;
using System.Web.SessionState;

/// <summary>The signed-in user's choices, kept in the ASP.NET session.</summary>
public class SessionHelper
{
    public static SessionHelper Current
    {
        get { return new SessionHelper(); }
    }

    private HttpSessionState Session
    {
        get { return HttpContext.Current.Session; }
    }

    /// <summary>The financial year's first calendar year as text, for example "2023".</summary>
    public string FinYear
    {
        get { return (string)Session["FinYear"]; }
        set { Session["FinYear"] = value; }
    }

    /// <summary>The financial year as the licence names it, for example "2023-24".</summary>
    public string FinancialYear
    {
        get { return (string)Session["FinancialYear"]; }
        set { Session["FinancialYear"] = value; }
    }

    public int SelectedBranchID
    {
        get { return Convert.ToInt32(Session["SelectedBranchID"]); }
        set { Session["SelectedBranchID"] = value; }
    }

    public AuthenticationService AuthenticationService
    {
        get { return AuthenticationService.Current; }
    }
}
