using System;
using System.Configuration;
using System.Security.Cryptography;
using System.Text;
using System.Web.UI;
using Jalsano.TDS.BusinessLayer;

/// <summary>Base of the site's pages: query-string decryption, alerts and the signed-in user's rights.</summary>
public class BasePage : Page
{
    /// <summary>
    /// Decrypts a query-string value: Base64 of AES-CBC with the key and IV of Web.config (QueryStringKey,
    /// QueryStringIV, both Base64). Null for a missing or undecodable value.
    /// </summary>
    public static string Decrypt_Query_String_Master(string value)
    {
        if (value == null)
        {
            return null;
        }
        try
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = Convert.FromBase64String(ConfigurationManager.AppSettings["QueryStringKey"]);
                aes.IV = Convert.FromBase64String(ConfigurationManager.AppSettings["QueryStringIV"]);
                byte[] data = Convert.FromBase64String(value);
                return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(data, 0, data.Length));
            }
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Shows the message in a script alert; it may already carry \\n escapes.</summary>
    public void ShowAlertMessage(string message)
    {
        ScriptManager.RegisterClientScriptBlock(this, GetType(), "alert", "alert('" + message + "');", true);
    }

    /// <summary>Whether the signed-in user holds the right to the control of the page (table UserRight).</summary>
    public bool CheckAccessForControl(string pageCode, string controlName)
    {
        return Db.Count("SELECT COUNT(*) FROM UserRight WHERE UserName = @p0 AND PageCode = @p1 AND ControlName = @p2",
            SessionHelper.Current.AuthenticationService.AuthenticatedUser.UserName, pageCode, controlName) > 0;
    }
}
