using System;
using System.Configuration;
using System.Web;

namespace ASP
{
    public class global_asax : HttpApplication
    {
        /// <summary>The branch, financial year and theme that a user picks at sign-in come from Web.config.</summary>
        protected void Session_Start(object sender, EventArgs e)
        {
            SessionHelper.Current.SelectedBranchID = Convert.ToInt32(ConfigurationManager.AppSettings["BranchID"]);
            SessionHelper.Current.FinYear = ConfigurationManager.AppSettings["FinYear"];
            SessionHelper.Current.FinancialYear = ConfigurationManager.AppSettings["FinancialYear"];
            Session["SelectTheme"] = ConfigurationManager.AppSettings["Theme"];
        }
    }
}
