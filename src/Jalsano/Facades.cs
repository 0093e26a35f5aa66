/*
 * Data access for the challan and deduction screens, built as SQL over the tables Deduction,
 * Challan, DedChallanLink, TaxSection, DefaultSettings, CompanyBranch and EReturn. Each list
 * method joins shared SQL fragments with paging, runs the query through Db and maps rows with
 * ToDeduction or ToChallan. Each matching count method reuses the same filter fragment, so grid
 * totals agree with the rows paged. ChallanDeductionLinkFacade borrows DeductionFacade's column
 * list and mapper. A link is a row of DedChallanLink, and unlinking deletes only such rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Jalsano.TDS.BusinessObjects;

namespace Jalsano.TDS.BusinessLayer.Facade
{
    // Filters take -1 for "all"; a quarter of 5 means every quarter. Lists of ids travel as comma lists.
    public class DeductionFacade
    {
        /// <summary>
        /// Left joins keep deductions that have no section or link. A deduction with several links
        /// appears once per link until a filter on l.ChallanID narrows the rows to one challan.
        /// </summary>
        internal const string Columns = "SELECT d.*, s.SectionName, l.DedChallanLinkID, c.ChallanSerialNo AS ChallanSrNo FROM Deduction d "
            + "LEFT JOIN TaxSection s ON s.SectionID = d.SectionID LEFT JOIN DedChallanLink l ON l.DeductionID = d.DeductionID "
            + "LEFT JOIN Challan c ON c.ChallanID = l.ChallanID ";
        private const string Unlinked = "WHERE d.BranchID = @p0 AND d.FormType = @p1 AND l.DedChallanLinkID IS NULL "
            + "AND (@p2 = -1 OR d.Quarter = @p2) AND (@p3 = -1 OR d.SectionID = @p3) AND d.DeducteeName LIKE '%' || @p4 || '%' ";

        internal static Deduction ToDeduction(DataRow row)
        {
            // Null numeric columns, such as DedChallanLinkID on an unlinked row, map to 0 through
            // Db.Int. HasPartPaymentDetail is true for any non-zero number.
            return new Deduction
            {
                DeductionID = Db.Int(row, "DeductionID"), DeductionSerialNo = Db.Int(row, "DeductionSerialNo"),
                Quarter = "Quarter" + row["Quarter"], DeducteeID = Db.Int(row, "DeducteeID"),
                DeducteeName = Convert.ToString(row["DeducteeName"]), DeducteePAN = Convert.ToString(row["DeducteePAN"]),
                SectionID = Db.Int(row, "SectionID"), SectionName = Convert.ToString(row["SectionName"]),
                PaymentMade = Db.Number(row, "PaymentMade"), OriginalPaymentMade = Db.Number(row, "PaymentMade"),
                PaymentDate = Db.Date(row, "PaymentDate"), IncomeTax = Db.Number(row, "IncomeTax"),
                Surcharge = Db.Number(row, "Surcharge"), EducationCess = Db.Number(row, "EducationCess"),
                TaxDeducted = Db.Number(row, "TaxDeducted"), TaxDeductedRate = Db.Number(row, "TaxDeductedRate"),
                DeductedDate = Db.Date(row, "DeductedDate"), NonDeductionReason = Db.Int(row, "NonDeductionReason"),
                HasPartPaymentDetail = Db.Int(row, "HasPartPaymentDetail") != 0,
                DedChallanLinkID = Db.Int(row, "DedChallanLinkID"), ChallanSrNo = Db.Int(row, "ChallanSrNo")
            };
        }

        internal static List<Deduction> ToDeductions(DataTable table)
        {
            List<Deduction> deductions = new List<Deduction>();
            foreach (DataRow row in table.Rows)
            {
                deductions.Add(ToDeduction(row));
            }
            return deductions;
        }

        public List<TaxSections> GetTaxSecs(int formType)
        {
            List<TaxSections> sections = new List<TaxSections>();
            foreach (DataRow row in Db.Query("SELECT SectionID, SectionName FROM TaxSection WHERE FormType = @p0 ORDER BY SectionID", formType).Rows)
            {
                sections.Add(new TaxSections { SectionId = Db.Int(row, "SectionID"), SectionName = Convert.ToString(row["SectionName"]) });
            }
            return sections;
        }

        public List<Deduction> GetUnLinkedDeds(int pageIndex, int pageSize, int branchId, int formType, int quarter, int sectionId, string name)
        {
            // Page 1 of size 10 gives OFFSET 0 and page 3 gives OFFSET 20. LIMIT and OFFSET take
            // @p5 and @p6, after the five filter values.
            return ToDeductions(Db.Query(Columns + Unlinked + "ORDER BY d.Quarter, d.DeductionSerialNo LIMIT @p5 OFFSET @p6",
                branchId, formType, quarter, sectionId, name, pageSize, (pageIndex - 1) * pageSize));
        }

        public int GetUnlinkedDedsCount(int branchId, int formType, int quarter, int sectionId, string name)
        {
            // Joins only the link table, which is all the Unlinked filter needs, so the total
            // matches what GetUnLinkedDeds pages through.
            return Db.Count("SELECT COUNT(*) FROM Deduction d LEFT JOIN DedChallanLink l ON l.DeductionID = d.DeductionID " + Unlinked,
                branchId, formType, quarter, sectionId, name);
        }

        public bool DeleteUnlinkedDeductions(int branchId, string deductionIds)
        {
            // The commas make the match exact: for "3,12" the text ",3,12," holds ",12," but not
            // ",1,". NOT IN keeps every linked deduction, and the result is true when at least one
            // row was deleted.
            return Db.Execute("DELETE FROM Deduction WHERE BranchID = @p0 AND instr(',' || @p1 || ',', ',' || DeductionID || ',') > 0 "
                + "AND DeductionID NOT IN (SELECT DeductionID FROM DedChallanLink)", branchId, deductionIds) > 0;
        }
    }

    public class ChallanFacade
    {
        /// <summary>
        /// Number of link rows for the outer challan c, used both as the Links column and inside
        /// Filter.
        /// </summary>
        private const string Linked = "(SELECT COUNT(*) FROM DedChallanLink l WHERE l.ChallanID = c.ChallanID)";
        /// <summary>
        /// IFNULL gives 0 instead of NULL for a challan with no linked deductions.
        /// </summary>
        private const string DedAmount = "(SELECT IFNULL(SUM(d.TaxDeducted), 0) FROM DedChallanLink l JOIN Deduction d ON d.DeductionID = l.DeductionID WHERE l.ChallanID = c.ChallanID)";
        private const string Columns = "SELECT c.*, s.SectionName, " + Linked + " AS Links, " + DedAmount + " AS TotalDedAmount "
            + "FROM Challan c LEFT JOIN TaxSection s ON s.SectionID = c.SectionID ";
        private const string Filter = "WHERE c.BranchID = @p0 AND c.FormType = @p1 AND (@p2 = -1 OR c.SectionID = @p2) "
            + "AND (@p3 = -1 OR c.Quarter = @p3) AND (@p4 = -1 OR (" + Linked + " > 0) = @p4) ";

        private static Challan ToChallan(DataRow row)
        {
            Challan challan = new Challan
            {
                ChallanID = Db.Int(row, "ChallanID"), ChallanSerialNo = Db.Int(row, "ChallanSerialNo"),
                Quarter = "Quarter" + row["Quarter"], SectionName = Convert.ToString(row["SectionName"]),
                IncomeTax = Db.Number(row, "IncomeTax"), Surcharge = Db.Number(row, "Surcharge"),
                EducationCess = Db.Number(row, "EducationCess"), Interest = Db.Number(row, "Interest"),
                Penalty = Db.Number(row, "Penalty"), Others = Db.Number(row, "Others"),
                BankChallanNumber = Convert.ToString(row["BankChallanNumber"]), ChallanPaidDate = Db.Date(row, "ChallanPaidDate"),
                ChequeNumber = Convert.ToString(row["ChequeNumber"]), ChequeDate = Db.Date(row, "ChequeDate"),
                BankBSRCode = Convert.ToString(row["BankBSRCode"]), TotalDedAmount = Db.Number(row, "TotalDedAmount"),
                IsLinked = Db.Int(row, "Links") > 0, ExcludedAmount = Db.Number(row, "ExcludedAmount")
            };
            // Example: 100 income tax, 10 surcharge, 3 cess and nothing else gives 113.
            challan.TotalChallanAmount = challan.IncomeTax + challan.Surcharge + challan.EducationCess + challan.Interest + challan.Penalty + challan.Others;
            return challan;
        }

        public List<Challan> GetAllChallans(int pageIndex, int pageSize, int branchId, int formType, int sectionId, int quarter, int isLinked)
        {
            List<Challan> challans = new List<Challan>();
            foreach (DataRow row in Db.Query(Columns + Filter + "ORDER BY c.Quarter, c.ChallanSerialNo LIMIT @p5 OFFSET @p6",
                branchId, formType, sectionId, quarter, isLinked, pageSize, (pageIndex - 1) * pageSize).Rows)
            {
                challans.Add(ToChallan(row));
            }
            return challans;
        }

        public int GetAllChallansCount(int branchId, int formType, int quarter, int sectionId, int isLinked)
        {
            // Binds sectionId before quarter to fit Filter, although the method's parameters list
            // quarter first.
            return Db.Count("SELECT COUNT(*) FROM Challan c " + Filter, branchId, formType, sectionId, quarter, isLinked);
        }

        public Challan GetChallanDetail(int challanId)
        {
            DataTable table = Db.Query(Columns + "WHERE c.ChallanID = @p0", challanId);
            // Null when no challan has the id.
            return table.Rows.Count == 0 ? null : ToChallan(table.Rows[0]);
        }

        public Challan GetChallanTotalAvailableAmount(int challanId)
        {
            return GetChallanDetail(challanId);
        }

        /// <summary>By challan ids when given; else by the branch's challans of the quarter (5: any).</summary>
        public bool IsAutoGeneratedChallan(string challanIds, int quarter, int branchId)
        {
            // When ids are given, the branch and quarter are not tested. The same comma-wrapped
            // instr test as DeleteUnlinkedDeductions picks the ids, with @p0 the ids, @p1 the
            // quarter and @p2 the branch.
            return Db.Count("SELECT COUNT(*) FROM Challan WHERE IsAutoGenerated <> 0 AND (CASE WHEN @p0 <> '' "
                + "THEN instr(',' || @p0 || ',', ',' || ChallanID || ',') > 0 ELSE BranchID = @p2 AND (@p1 = 5 OR Quarter = @p1) END)",
                challanIds, quarter, branchId) > 0;
        }

        /// <summary>Whether any of the links (DedChallanLinkIDs) ties a deduction to an auto-generated challan of the branch.</summary>
        public bool IsAutoGeneratedDeduction(string linkIds, int quarter, int branchId)
        {
            // Matches link ids, not challan ids, with the comma-wrapped instr test, so "4,9" hits
            // links 4 and 9 exactly.
            return Db.Count("SELECT COUNT(*) FROM DedChallanLink l JOIN Challan c ON c.ChallanID = l.ChallanID WHERE c.IsAutoGenerated <> 0 "
                + "AND c.BranchID = @p1 AND instr(',' || @p0 || ',', ',' || l.DedChallanLinkID || ',') > 0", linkIds, branchId) > 0;
        }

        /// <summary>How many deductions linked to the challan sit in a quarter that their branch has locked.</summary>
        public int UnlinkBlock(int challanId)
        {
            // SQLite treats a non-zero lock flag as true. A deduction whose branch has no
            // DefaultSettings row drops out of the inner join and is never counted.
            return Db.Count("SELECT COUNT(*) FROM DedChallanLink l JOIN Deduction d ON d.DeductionID = l.DeductionID "
                + "JOIN DefaultSettings s ON s.BranchID = d.BranchID WHERE l.ChallanID = @p0 AND ((d.Quarter = 1 AND s.LockQ1) "
                + "OR (d.Quarter = 2 AND s.LockQ2) OR (d.Quarter = 3 AND s.LockQ3) OR (d.Quarter = 4 AND s.LockQ4))", challanId);
        }

        /// <summary>True when the branch has locked the quarter (5: any quarter).</summary>
        public bool LockUnlock(int branchId, int formType, int quarter)
        {
            // Example: quarter 3 tests only LockQ3, while quarter 5 tests all four flags. A branch
            // with no settings row gives false.
            return Db.Count("SELECT COUNT(*) FROM DefaultSettings WHERE BranchID = @p0 AND ((@p1 IN (1, 5) AND LockQ1) "
                + "OR (@p1 IN (2, 5) AND LockQ2) OR (@p1 IN (3, 5) AND LockQ3) OR (@p1 IN (4, 5) AND LockQ4))", branchId, quarter) > 0;
        }
    }

    public class ChallanDeductionLinkFacade
    {
        private const string Linked = "WHERE l.ChallanID = @p0 AND d.DeducteeName LIKE '%' || @p1 || '%' ";

        public List<Deduction> GetDeds(int pageIndex, int pageSize, int branchId, int formType, int challanId, string name)
        {
            // Restricting Columns' link join to this challan gives one row per linked deduction.
            // Branch, form, limit and offset follow as @p2 to @p5.
            return DeductionFacade.ToDeductions(Db.Query(DeductionFacade.Columns + Linked + "AND d.BranchID = @p2 AND d.FormType = @p3 "
                + "ORDER BY d.Quarter, d.DeductionSerialNo LIMIT @p4 OFFSET @p5", challanId, name, branchId, formType, pageSize, (pageIndex - 1) * pageSize));
        }

        public int GetDedsCount(int branchId, int formType, int challanId, string name)
        {
            return Db.Count("SELECT COUNT(*) FROM DedChallanLink l JOIN Deduction d ON d.DeductionID = l.DeductionID " + Linked
                + "AND d.BranchID = @p2 AND d.FormType = @p3", challanId, name, branchId, formType);
        }

        /// <summary>The count and the totals of the challan's linked deductions of the form whose deductee name holds the text.</summary>
        public Deduction GetDeductionDetailBasedOnChallanID(int formType, int challanId, string name)
        {
            // An aggregate without GROUP BY always yields one row, so Rows[0] exists. With no
            // matches Count is 0, and Db.Number turns the null sums into 0.
            DataRow row = Db.Query("SELECT COUNT(*) AS Count, SUM(d.IncomeTax) AS IncomeTax, SUM(d.Surcharge) AS Surcharge, SUM(d.EducationCess) AS EducationCess, "
                + "SUM(d.TaxDeducted) AS TaxDeducted FROM DedChallanLink l JOIN Deduction d ON d.DeductionID = l.DeductionID " + Linked + "AND d.FormType = @p2",
                challanId, name, formType).Rows[0];
            // Only Count and the four totals are set; every other field keeps its default.
            return new Deduction
            {
                Count = Db.Int(row, "Count"), IncomeTax = Db.Number(row, "IncomeTax"), Surcharge = Db.Number(row, "Surcharge"),
                EducationCess = Db.Number(row, "EducationCess"), TaxDeducted = Db.Number(row, "TaxDeducted")
            };
        }

        public bool UnLinkOnDeductionID(List<int> linkIds, bool isQuarterWise)
        {
            // The ids are joined into a comma list, so [4, 9] becomes "4,9"; an empty list matches
            // no row and returns false. Challans and deductions themselves stay.
            return Db.Execute("DELETE FROM DedChallanLink WHERE instr(',' || @p0 || ',', ',' || DedChallanLinkID || ',') > 0", string.Join(",", linkIds)) > 0;
        }

        /// <summary>Removes every link of the branch's challans of the form in the quarter (5: every quarter).</summary>
        public bool UnLink(int branchId, int formType, int quarter, bool isQuarterWise)
        {
            // Returns true when at least one link was removed.
            return Db.Execute("DELETE FROM DedChallanLink WHERE ChallanID IN (SELECT ChallanID FROM Challan WHERE BranchID = @p0 "
                + "AND FormType = @p1 AND (@p2 = 5 OR Quarter = @p2))", branchId, formType, quarter) > 0;
        }
    }

    public class DefaultSettingsFacade
    {
        /// <summary>The lock settings of the session's branch, or null when it has none.</summary>
        public DefaultSettings GetDefaultSettings()
        {
            // The branch comes from the session, so this needs a live HTTP session; only the first
            // settings row is read.
            DataTable table = Db.Query("SELECT * FROM DefaultSettings WHERE BranchID = @p0", SessionHelper.Current.SelectedBranchID);
            if (table.Rows.Count == 0)
            {
                return null;
            }
            DataRow row = table.Rows[0];
            return new DefaultSettings { LockQ1 = Db.Int(row, "LockQ1") != 0, LockQ2 = Db.Int(row, "LockQ2") != 0, LockQ3 = Db.Int(row, "LockQ3") != 0, LockQ4 = Db.Int(row, "LockQ4") != 0 };
        }
    }

    public class CompanyFacade
    {
        public Company.CompanyBranch GetCompanyBranch(int branchId)
        {
            DataTable table = Db.Query("SELECT Code FROM CompanyBranch WHERE BranchID = @p0", branchId);
            // A branch with no row yields an object whose Code is empty, never a null object.
            return new Company.CompanyBranch { Code = table.Rows.Count == 0 ? string.Empty : Convert.ToString(table.Rows[0]["Code"]) };
        }
    }
}

namespace Jalsano.TDS.BusinessLayer
{
    public class CommonFacade
    {
        public bool IsEReturnGenerated(int branchId, int formType, int quarter)
        {
            // The quarter is matched exactly here, so 5 does not mean every quarter in this query.
            return Db.Count("SELECT COUNT(*) FROM EReturn WHERE BranchID = @p0 AND FormType = @p1 AND Quarter = @p2", branchId, formType, quarter) > 0;
        }
    }
}
