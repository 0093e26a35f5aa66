// Stand-in for the product licence (Jalsano.ApplicationHelper / Jalsano.WebLicense), which can't be had here.
// It refuses every feature of every financial year. Nothing in the site grants one: only a test's own call
// may, through the AccessControls setter.
using System.Collections.Generic;

namespace Jalsano
{
    public class ApplicationHelper
    {
        public static readonly ApplicationHelper Current = new ApplicationHelper();
        public readonly WebLicense.License License = new WebLicense.License();
    }
}

namespace Jalsano.WebLicense
{
    public enum Access { UBI, IB, TelteviaBank, CB, SBP_BJP, CBI, UCO, KB, JK, DeleteUnlinkedDepositInfo_UBI, Form24, Form26, Form27, Form27E }

    public class License
    {
        public readonly Features Features = new Features();
    }

    public class Features
    {
        private readonly Dictionary<string, Feature> _years = new Dictionary<string, Feature>();

        public Feature this[string financialYear]
        {
            get
            {
                lock (_years)
                {
                    if (!_years.ContainsKey(financialYear))
                    {
                        _years[financialYear] = new Feature();
                    }
                    return _years[financialYear];
                }
            }
        }
    }

    public class Feature
    {
        public readonly AccessControls AccessControls = new AccessControls();
    }

    public class AccessControls
    {
        private readonly HashSet<Access> _granted = new HashSet<Access>();

        /// <summary>False for every feature; the setter is for tests only.</summary>
        public bool this[Access access]
        {
            get { lock (_granted) return _granted.Contains(access); }
            set { lock (_granted) { if (value) _granted.Add(access); else _granted.Remove(access); } }
        }
    }
}
