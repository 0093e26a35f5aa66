/*
 * Hosts the web site in its own ASP.NET application domain and drives it in-process, so tests can
 * reset its state and request pages without a web server. Site copies the source tree to a
 * temporary folder once per process and creates a Runner there. Runner resets the database,
 * licence and user, and turns each request into a Worker handed to HttpRuntime. It returns status,
 * redirect, cookie and body as strings across the domain boundary. Browser keeps the session
 * cookie and last page, scrapes the returned HTML with regular expressions to rebuild the form,
 * and posts it back as a WebForms postback. Test parallelization is off because the host, database
 * and licence are shared by every test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using Jalsano.WebLicense;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Runs in the site's AppDomain: requests, the database, the licence and the signed-in user.</summary>
public class Runner : MarshalByRefObject
{
    /// <summary>
    /// Returning null gives the remoting proxy an unlimited lease, so the Runner is not collected
    /// between tests while the host lives.
    /// </summary>
    public override object InitializeLifetimeService() { return null; }

    /// <summary>A fresh database, the licence granting only the given features for the configured year, and the user.</summary>
    public void Reset(bool superAdmin, Access[] grants)
    {
        string db = Path.Combine(HttpRuntime.AppDomainAppPath, "App_Data", "tds.db");
        // The file is deleted before the schema script runs, so every table starts empty;
        // File.Delete does nothing when the file is not there yet.
        File.Delete(db);
        Jalsano.TDS.BusinessLayer.Db.Execute(File.ReadAllText(Path.Combine(HttpRuntime.AppDomainAppPath, "App_Data", "schema.sql")));
        // The licence features are looked up by the FinancialYear app setting, and every Access
        // value is then set explicitly, so a grant left by an earlier test is switched off unless
        // it is passed again.
        var controls = Jalsano.ApplicationHelper.Current.License.Features[System.Configuration.ConfigurationManager.AppSettings["FinancialYear"]].AccessControls;
        foreach (Access access in Enum.GetValues(typeof(Access)))
            controls[access] = grants.Contains(access);
        AuthenticationService.Current.AuthenticatedUser.IsSuperAdmin = superAdmin;
    }

    /// <summary>
    /// Runs inside the site's domain, so it works on the same database file the pages read.
    /// </summary>
    public void Sql(string sql) { Jalsano.TDS.BusinessLayer.Db.Execute(sql); }

    public int Count(string sql) { return Jalsano.TDS.BusinessLayer.Db.Count(sql); }

    /// <summary>Status, Location, Set-Cookie and body of one request.</summary>
    public string[] Send(string verb, string page, string query, string body, string cookie)
    {
        // The worker writes the response body into this writer, which is read back after the
        // request ends.
        StringWriter output = new StringWriter();
        // A null body becomes zero bytes, which is what GET requests send.
        Worker worker = new Worker(page, query, output, verb, Encoding.UTF8.GetBytes(body ?? ""), cookie);
        HttpRuntime.ProcessRequest(worker);
        // The request may finish on another thread, so this waits for EndOfRequest; after two
        // minutes it returns whatever has been captured so far.
        worker.Done.WaitOne(TimeSpan.FromMinutes(2));
        // Location and Set-Cookie are null when the response did not send them; Browser relies on
        // that to keep its old cookie.
        return new[] { worker.Status.ToString(), worker.Location, worker.SetCookie, output.ToString() };
    }

    /// <summary>
    /// A SimpleWorkerRequest that adds a verb, a preloaded body and a cookie, and records the
    /// status and two response headers.
    /// </summary>
    private class Worker : SimpleWorkerRequest
    {
        private readonly string _page, _verb, _cookie;
        private readonly byte[] _body;
        public readonly ManualResetEvent Done = new ManualResetEvent(false);
        public int Status;
        public string Location, SetCookie;

        public Worker(string page, string query, TextWriter output, string verb, byte[] body, string cookie) : base(page, query, output)
        {
            _page = page; _verb = verb; _body = body; _cookie = cookie;
        }

        /// <summary>
        /// The page is taken relative to the application root "/", with no extra path info.
        /// </summary>
        public override string GetFilePath() { return "/" + _page; }
        public override string GetUriPath() { return "/" + _page; }
        public override string GetPathInfo() { return ""; }

        public override string GetHttpVerbName() { return _verb; }
        public override byte[] GetPreloadedEntityBody() { return _body; }
        /// <summary>
        /// The whole body is preloaded, so the runtime reads form data only from
        /// GetPreloadedEntityBody.
        /// </summary>
        public override bool IsEntireEntityBodyIsPreloaded() { return true; }

        public override string GetKnownRequestHeader(int index)
        {
            // POSTs are declared URL-encoded so ASP.NET parses the body into the posted form; the
            // length is 0 for GET.
            if (index == HeaderContentType && _verb == "POST") return "application/x-www-form-urlencoded";
            if (index == HeaderContentLength) return _body.Length.ToString();
            // Browser sends only the name=value part of the last cookie, or an empty string before
            // the first response.
            if (index == HeaderCookie) return _cookie;
            return base.GetKnownRequestHeader(index);
        }

        /// <summary>
        /// Only the code is kept; the description is dropped.
        /// </summary>
        public override void SendStatus(int statusCode, string statusDescription) { Status = statusCode; }

        /// <summary>
        /// All other known headers are discarded; if several Set-Cookie headers arrive, the last
        /// one wins.
        /// </summary>
        public override void SendKnownResponseHeader(int index, string value)
        {
            if (index == HeaderLocation) Location = value;
            if (index == HeaderSetCookie) SetCookie = value;
        }

        public override void SendUnknownResponseHeader(string name, string value)
        {
            if (name == "Set-Cookie") SetCookie = value;
        }

        /// <summary>
        /// Releases the wait in Runner.Send.
        /// </summary>
        public override void EndOfRequest() { Done.Set(); }
    }
}

/// <summary>One host for the run, on a copy of src/ with this assembly in its bin.</summary>
public static class Site
{
    /// <summary>
    /// Form name to the value Browser.Open puts after "Form=" in the query; the values are already
    /// URL-encoded and are used as they stand.
    /// </summary>
    public static readonly Dictionary<string, string> Forms = new Dictionary<string, string>
    {
        { "Form24", "M%2FL%2BDhNgeT6UPiUVZ%2F8tnw%3D%3D" }, { "Form26", "Iiv36fSE0NZoZp4fsu66hQ%3D%3D" },
        { "Form27", "tTXivK75HyyI4MOtPyxyVw%3D%3D" }, { "Form27E", "bkS0xzQSg88eyHaCzDw5xA%3D%3D" }
    };

    /// <summary>
    /// Built on first use of Runner, so the copy and the host are made once and shared by all
    /// tests.
    /// </summary>
    private static readonly Lazy<Runner> _runner = new Lazy<Runner>(() =>
    {
        // CodeBase gives the assembly's original location, which is then used to find src and to
        // copy the assembly itself.
        string tests = new Uri(typeof(Site).Assembly.CodeBase).LocalPath;
        // src is four folders above the assembly's folder.
        string src = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(tests), "..", "..", "..", "..", "src"));
        // A new folder each run, so runs never share files.
        string dir = Path.Combine(Path.GetTempPath(), "tds-site-" + Guid.NewGuid().ToString("N"));
        foreach (string file in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
        {
            // Any relative path starting with "obj" and any .db file is skipped, so the copy
            // carries no stale database.
            string relative = file.Substring(src.Length + 1);
            if (relative.StartsWith("obj") || relative.EndsWith(".db")) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, relative)));
            File.Copy(file, Path.Combine(dir, relative));
        }
        // The test assembly goes into the copy's bin so the new domain can load the Runner type;
        // it overwrites any copy there.
        File.Copy(tests, Path.Combine(dir, "bin", Path.GetFileName(tests)), true);
        // Creates the application domain at virtual path "/" rooted at the copy and returns a
        // proxy to the Runner in it.
        return (Runner)ApplicationHost.CreateApplicationHost(typeof(Runner), "/", dir);
    });

    public static Runner Runner { get { return _runner.Value; } }

    /// <summary>A fresh database and a new browser, signed in as a super admin or an ordinary user.</summary>
    public static Browser Start(bool superAdmin, params Access[] grants)
    {
        // The reset comes first; the new Browser has no cookie, so it starts a new session.
        Runner.Reset(superAdmin, grants);
        return new Browser();
    }

    /// <summary>One challan of branch 1 (the configured branch).</summary>
    public static void Challan(int id, int form, int quarter, int serial, double tax = 0, int section = 0, int autoGenerated = 0)
    {
        // The placeholders are not in column order: Challan(1, 2, 1, 1, 100) inserts challan 1
        // with form type 2, serial 1, quarter 1, section 0 and tax 100.
        Runner.Sql(string.Format("INSERT INTO Challan (ChallanID, BranchID, FormType, ChallanSerialNo, Quarter, SectionID, IncomeTax, IsAutoGenerated) VALUES ({0}, 1, {1}, {2}, {3}, {4}, {5}, {6})",
            id, form, serial, quarter, section, tax, autoGenerated));
    }

    /// <summary>One deduction of branch 1, linked to the challan when one is given (the link id is the deduction id + 100).</summary>
    public static void Deduction(int id, int form, int quarter, string name, double tax = 0, int challan = 0, int section = 0, int reason = 0)
    {
        // The serial number reuses the id ({0}), and the name is quoted as text.
        Runner.Sql(string.Format("INSERT INTO Deduction (DeductionID, BranchID, FormType, DeductionSerialNo, Quarter, SectionID, DeducteeName, TaxDeducted, NonDeductionReason) VALUES ({0}, 1, {1}, {0}, {2}, {5}, '{3}', {4}, {6})",
            id, form, quarter, name, tax, section, reason));
        if (challan > 0)
            Runner.Sql(string.Format("INSERT INTO DedChallanLink VALUES ({0}, {1}, {2})", id + 100, id, challan));
    }

    /// <summary>
    /// One UserRight row for user admin per control of the page; no controls inserts nothing.
    /// </summary>
    public static void Rights(string pageCode, params string[] controls)
    {
        foreach (string control in controls)
            Runner.Sql(string.Format("INSERT INTO UserRight VALUES ('admin', '{0}', '{1}')", pageCode, control));
    }
}

/// <summary>A browser of the site: keeps the session cookie and posts the page's form back as a user would.</summary>
public class Browser
{
    private string _cookie = "";
    public string Html = "", Location, Page;
    public int Status;

    public Browser Get(string page, string query = "")
    {
        return Send("GET", page, query, null);
    }

    public Browser Open(string form)
    {
        return Get("displaylinkedchallans.aspx", "Form=" + Site.Forms[form]);
    }

    private Browser Send(string verb, string page, string query, string body)
    {
        string[] response = Site.Runner.Send(verb, page, query, body, _cookie);
        Status = int.Parse(response[0]);
        Location = response[1];
        // Only the name=value part before the first ';' is kept, and only one cookie.
        if (response[2] != null) _cookie = response[2].Split(';')[0];
        Html = response[3];
        // Kept so Post can post back to the same page with the same query; the "?" is always
        // present, so Split always gives two parts.
        Page = page + "?" + query;
        return this;
    }

    /// <summary>The full name of the control whose id ends the name.</summary>
    public string Name(string id)
    {
        // A WebForms name ends with "$" and the id after its naming containers; the first such
        // name in the page wins.
        Match match = Regex.Match(Html, "name=\"([^\"]*\\$" + Regex.Escape(id) + ")\"");
        Assert.True(match.Success, "no control " + id);
        return match.Groups[1].Value;
    }

    /// <summary>The form's fields as the browser would post them: hidden and text inputs, checked boxes, selected options.</summary>
    public Dictionary<string, string> Fields()
    {
        Dictionary<string, string> fields = new Dictionary<string, string>();
        foreach (Match input in Regex.Matches(Html, "<input[^>]*>"))
        {
            Dictionary<string, string> a = Attributes(input.Value);
            string type = a.ContainsKey("type") ? a["type"] : "text";
            // As a browser would, unnamed, disabled and submit inputs and unchecked boxes are left
            // out.
            if (!a.ContainsKey("name") || a.ContainsKey("disabled") || type == "submit" || (type == "checkbox" && !a.ContainsKey("checked"))) continue;
            // A checked box posts "on" whatever its value attribute says; a later input with the
            // same name overwrites an earlier one.
            fields[a["name"]] = type == "checkbox" ? "on" : (a.ContainsKey("value") ? a["value"] : "");
        }
        foreach (Match select in Regex.Matches(Html, "<select([^>]*)>(.*?)</select>", RegexOptions.Singleline))
        {
            Dictionary<string, string> a = Attributes(select.Groups[1].Value);
            if (a.ContainsKey("disabled")) continue;
            MatchCollection options = Regex.Matches(select.Groups[2].Value, "<option([^>]*)>");
            // The first option whose tag contains "selected", else the first option, as a browser
            // defaults; an empty list posts nothing.
            Match chosen = options.Cast<Match>().FirstOrDefault(o => o.Value.Contains("selected")) ?? options.Cast<Match>().FirstOrDefault();
            if (chosen != null) fields[a["name"]] = Attributes(chosen.Value)["value"];
        }
        return fields;
    }

    private static Dictionary<string, string> Attributes(string tag)
    {
        // Matches each word with an optional quoted value; when the text starts with "<" the first
        // match is the element name and is skipped. A bare attribute such as checked is present
        // with an empty value, and a repeated attribute keeps its first value.
        return Regex.Matches(tag, "([\\w-]+)(?:=\"([^\"]*)\")?").Cast<Match>().Skip(tag.StartsWith("<") ? 1 : 0)
            .GroupBy(m => m.Groups[1].Value).ToDictionary(g => g.Key, g => WebUtility.HtmlDecode(g.First().Groups[2].Value));
    }

    /// <summary>Posts the form back, with the changes (by control id; null unchecks) and the event target and argument.</summary>
    public Browser Post(string target, string argument, params string[] changes)
    {
        Dictionary<string, string> fields = Fields();
        // Set as __doPostBack would set them, so the page raises the event of the target control.
        fields["__EVENTTARGET"] = target;
        fields["__EVENTARGUMENT"] = argument;
        // Changes come in pairs of id and value: ids starting with "__" are used as names
        // directly, others are looked up with Name.
        for (int i = 0; i < changes.Length; i += 2)
        {
            string name = changes[i].StartsWith("__") ? changes[i] : Name(changes[i]);
            // A null value removes the field, which is how a box is unchecked.
            if (changes[i + 1] == null) fields.Remove(name); else fields[name] = changes[i + 1];
        }
        string[] parts = Page.Split('?');
        // Posted to the same page and query, so the Form parameter survives every postback.
        return Send("POST", parts[0], parts[1], string.Join("&", fields.Select(f => HttpUtility.UrlEncode(f.Key) + "=" + HttpUtility.UrlEncode(f.Value))));
    }

    /// <summary>Clicks a button, with the changes of Post.</summary>
    public Browser Click(string id, params string[] changes)
    {
        // The button's own name and value go first, as a browser posts the clicked submit; an
        // empty target makes the page raise the button's click. The value is found only when it
        // follows the name within the tag.
        return Post("", "", new[] { id, Regex.Match(Html, "name=\"" + Regex.Escape(Name(id)) + "\"[^>]*value=\"([^\"]*)\"").Groups[1].Value }.Concat(changes).ToArray());
    }

    /// <summary>A control's text: an input's value, else its inner text.</summary>
    public string Text(string id)
    {
        // The id may be followed by "_" and digits, as repeater rows render it; the first match is
        // used.
        Match match = Regex.Match(Html, "<(\\w+)[^>]*id=\"[^\"]*_" + Regex.Escape(id) + "(?:_\\d+)?\"[^>]*>([^<]*)");
        Assert.True(match.Success, "no control " + id);
        // Other elements give their text up to the next tag, HTML-decoded.
        return match.Groups[1].Value == "input" ? Attributes(match.Value)["value"] : WebUtility.HtmlDecode(match.Groups[2].Value);
    }

    /// <summary>Clicks the link of a repeater row (0 the first), as its href does.</summary>
    public Browser Link(string id, int row, params string[] changes)
    {
        // The link's href calls __doPostBack with its name quoted as &#39;; row picks the match in
        // page order. The id is used as a pattern, not escaped.
        string target = Regex.Matches(Html, "__doPostBack\\(&#39;([^&]*\\$" + id + ")&#39;").Cast<Match>().ElementAt(row).Groups[1].Value;
        return Post(target, "", changes);
    }

    /// <summary>The texts of a repeater's labels of that id, row by row.</summary>
    public string[] Column(string id)
    {
        // Unlike Text, these texts are not HTML-decoded.
        return Regex.Matches(Html, "id=\"[^\"]*_" + id + "(?:_\\d+)?\"[^>]*>([^<]*)<").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
    }

    public bool Enabled(string id)
    {
        // With no matching element the match is empty, so the control counts as enabled.
        return !Regex.Match(Html, "<[^>]*id=\"[^\"]*_" + Regex.Escape(id) + "\"[^>]*>").Value.Contains("disabled");
    }

    /// <summary>The texts of the options of a list.</summary>
    public string[] Options(string id)
    {
        Match select = Regex.Match(Html, "<select[^>]*id=\"[^\"]*_" + Regex.Escape(id) + "\"[^>]*>(.*?)</select>", RegexOptions.Singleline);
        // The option texts, not their values; no matching list gives an empty array.
        return Regex.Matches(select.Groups[1].Value, ">([^<]*)</option>").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
    }
}
