/*
 * Shared enums and helpers: form type and quarter numbers, per-form reason codes for no or lower
 * deduction, a default date, and lenient converters. An attribute gives each enum member display
 * text. EnumToHumanReadable reads that text, and EnumConvertor turns a whole enum into a
 * Name/Value table for binding lists.
 */
using System;
using System.Data;
using System.Reflection;
using Jalsano.Framework.Utils;

namespace Jalsano.Framework
{
    public enum FormType { Form24 = 1, Form26 = 2, Form27 = 3, Form27E = 4 }

    public enum Quarter
    {
        [HumanReadable("Q1")] Q1 = 1,
        [HumanReadable("Q2")] Q2 = 2,
        [HumanReadable("Q3")] Q3 = 3,
        [HumanReadable("Q4")] Q4 = 4
    }

    public enum NonDeductionReasonForForm24
    {
        [HumanReadable("A - Lower deduction or no deduction on account of certificate u/s 197")] A = 1,
        [HumanReadable("B - No deduction on account of declaration u/s 197A")] B = 2,
        [HumanReadable("C - Deduction at higher rate due to non-availability of PAN")] C = 3
    }

    public enum NonDeductionReasonForForm26
    {
        [HumanReadable("A - Lower deduction or no deduction on account of certificate u/s 197")] A = 1,
        [HumanReadable("B - No deduction on account of declaration u/s 197A")] B = 2,
        [HumanReadable("C - Deduction at higher rate due to non-availability of PAN")] C = 3,
        /// <summary>
        /// Form 26 alone adds three codes, numbered 4 to 6 after the shared A to C.
        /// </summary>
        [HumanReadable("S - Software acquired from a resident, no deduction")] S = 4,
        [HumanReadable("T - Transporter who furnished PAN, no deduction")] T = 5,
        [HumanReadable("Y - Payment below the threshold, no deduction")] Y = 6
    }

    public enum NonDeductionReasonForForm27
    {
        [HumanReadable("A - Lower deduction or no deduction on account of certificate u/s 197")] A = 1,
        [HumanReadable("B - No deduction on account of declaration u/s 197A")] B = 2,
        [HumanReadable("C - Deduction at higher rate due to non-availability of PAN")] C = 3
    }

    public enum NonDeductionReasonForForm27E
    {
        /// <summary>
        /// Form 27E words the same three codes as collection rather than deduction.
        /// </summary>
        [HumanReadable("A - Lower collection or no collection on account of certificate u/s 206C(9)")] A = 1,
        [HumanReadable("B - No collection on account of declaration u/s 206C(1A)")] B = 2,
        [HumanReadable("C - Collection at higher rate due to non-availability of PAN")] C = 3
    }

    public static class Common
    {
        /// <summary>The stored "no date" value; the page shows it blank.</summary>
        public static readonly DateTime DefaultDate = new DateTime(1900, 1, 1);

        public static int ConvertToInt(object value)
        {
            int result;
            // Example: "12" gives 12, while "1.5", "abc" and null give 0, because the empty text
            // from a null value fails to parse.
            return int.TryParse(Convert.ToString(value), out result) ? result : 0;
        }

        public static bool ConvertToBoolean(object value)
        {
            bool result;
            // Only the text "true" or "false", in any letter case, parses, so "1" and "yes" both
            // give false.
            return bool.TryParse(Convert.ToString(value), out result) && result;
        }
    }
}

namespace Jalsano.Framework.Utils
{
    /// <summary>
    /// Enum members are fields, so the attribute is limited to fields.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class HumanReadableAttribute : Attribute
    {
        public string Text { get; private set; }
        public HumanReadableAttribute(string text) { Text = text; }
    }

    public static class EnumToHumanReadable
    {
        public static string StringFor(Enum value)
        {
            // A value with no named member, such as (Quarter)7, has no field of that name, so its
            // number text "7" is returned. A member without the attribute falls back to its name.
            FieldInfo field = value.GetType().GetField(value.ToString());
            HumanReadableAttribute attribute = field == null ? null : (HumanReadableAttribute)Attribute.GetCustomAttribute(field, typeof(HumanReadableAttribute));
            return attribute == null ? value.ToString() : attribute.Text;
        }
    }

    public static class EnumConvertor
    {
        /// <summary>One row an enum member: Name is its human-readable text, Value its number.</summary>
        public static DataTable ToDataTable(Type enumType, Type attributeType)
        {
            DataTable table = new DataTable();
            table.Columns.Add("Name", typeof(string));
            table.Columns.Add("Value", typeof(int));
            // Rows follow Enum.GetValues order, ascending by value; for Quarter they run from
            // ("Q1", 1) to ("Q4", 4).
            foreach (Enum value in Enum.GetValues(enumType))
            {
                table.Rows.Add(EnumToHumanReadable.StringFor(value), Convert.ToInt32(value));
            }
            return table;
        }
    }
}
