/*
 * A plain data record for one diagnostic result row, which the presenters fill from a
 * DialogHelper.
 */
namespace Fenvovan.LORRERIX.Diagnostics.WPF.DTO
{
    public class DiagnosticsItemDto
    {
        public string ItemTitle { get; set; }
        public string ErrorLevel { get; set; }
        public string DetailedDescription { get; set; }
        public string ShortDescription { get; set; }

        public string Group{ get; set; }
        /// <summary>
        /// The comparison is case-sensitive, and it throws if ErrorLevel is null.
        /// </summary>
        public bool ExpandedByDefault => ErrorLevel.Equals("WARNING") || ErrorLevel.Equals("ERROR");
    }
}
