// Stand-in for the sign-in service, which can't be had here: the one signed-in user of the site has the
// name and super-admin flag of Web.config's appSettings UserName and IsSuperAdmin.
using System.Configuration;

public class AuthenticationService
{
    public static readonly AuthenticationService Current = new AuthenticationService();

    public readonly AuthenticatedUser AuthenticatedUser = new AuthenticatedUser
    {
        UserName = ConfigurationManager.AppSettings["UserName"],
        IsSuperAdmin = bool.Parse(ConfigurationManager.AppSettings["IsSuperAdmin"])
    };
}

public class AuthenticatedUser
{
    public string UserName { get; set; }
    public bool IsSuperAdmin { get; set; }
}
