/*
 * Plain data holders that the facades fill from SQLite rows and hand to the pages: tax sections,
 * challans, deductions, a branch's quarter locks and a branch code. They carry no logic of their
 * own. The facades' row mappers set every value, turning null columns into 0, false or 1900-01-01.
 */
using System;

namespace Jalsano.TDS.BusinessObjects
{
    public class TaxSections
    {
        public int SectionId { get; set; }
        public string SectionName { get; set; }
    }

    public class Challan
    {
        public int ChallanID { get; set; }
        public int ChallanSerialNo { get; set; }
        /// <summary>
        /// Holds "Quarter" followed by the stored number, for example "Quarter3", not the bare
        /// number.
        /// </summary>
        public string Quarter { get; set; }
        public string SectionName { get; set; }
        public double IncomeTax { get; set; }
        public double Surcharge { get; set; }
        public double EducationCess { get; set; }
        public double Interest { get; set; }
        public double Penalty { get; set; }
        public double Others { get; set; }
        /// <summary>
        /// Not a stored column: ToChallan fills it with the sum of income tax, surcharge, cess,
        /// interest, penalty and others.
        /// </summary>
        public double TotalChallanAmount { get; set; }
        public string BankChallanNumber { get; set; }
        public DateTime ChallanPaidDate { get; set; }
        public string ChequeNumber { get; set; }
        public DateTime ChequeDate { get; set; }
        public string BankBSRCode { get; set; }
        /// <summary>
        /// Sum of TaxDeducted over the deductions linked to this challan, or 0 when none are
        /// linked.
        /// </summary>
        public double TotalDedAmount { get; set; }
        public bool IsLinked { get; set; }
        public double ExcludedAmount { get; set; }
    }

    public class Deduction
    {
        public int DeductionID { get; set; }
        public int DeductionSerialNo { get; set; }
        public string Quarter { get; set; }
        public int DeducteeID { get; set; }
        public string DeducteeName { get; set; }
        public string DeducteePAN { get; set; }
        public int SectionID { get; set; }
        public string SectionName { get; set; }
        public double PaymentMade { get; set; }
        /// <summary>
        /// Read from the same PaymentMade column, so it equals PaymentMade when the object is
        /// built.
        /// </summary>
        public double OriginalPaymentMade { get; set; }
        public DateTime PaymentDate { get; set; }
        public double IncomeTax { get; set; }
        public double Surcharge { get; set; }
        public double EducationCess { get; set; }
        public double TaxDeducted { get; set; }
        public double TaxDeductedRate { get; set; }
        public DateTime DeductedDate { get; set; }
        public int NonDeductionReason { get; set; }
        public bool HasPartPaymentDetail { get; set; }
        /// <summary>
        /// 0 when the deduction has no link to a challan, because the null link column maps to 0.
        /// </summary>
        public int DedChallanLinkID { get; set; }
        public int ChallanSrNo { get; set; }
        /// <summary>
        /// Only GetDeductionDetailBasedOnChallanID fills it, with the number of matching linked
        /// deductions.
        /// </summary>
        public int Count { get; set; }
    }

    public class DefaultSettings
    {
        public bool LockQ1 { get; set; }
        public bool LockQ2 { get; set; }
        public bool LockQ3 { get; set; }
        public bool LockQ4 { get; set; }
    }

    public class Company
    {
        public class CompanyBranch
        {
            public string Code { get; set; }
        }
    }
}
