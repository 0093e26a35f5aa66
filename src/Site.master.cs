using System.Web.UI;
using System.Web.UI.WebControls;

/// <summary>The site's master page: a header line above the page's content.</summary>
public class SaralTDS : MasterPage
{
    protected Label lblPanelHeader;

    public string PanelHeader
    {
        get { return lblPanelHeader.Text; }
        set { lblPanelHeader.Text = value; }
    }
}
