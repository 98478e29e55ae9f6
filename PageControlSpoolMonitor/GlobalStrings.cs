/*
 * Holds marker strings for printer job languages and the keys that pick a spool parser.
 * PsOrPclFileInfo compares a job's language with SPLstrings values and uses SplSyntaxType values
 * as keys of its parser table.
 */
namespace PageControlSpoolMonitor
{
    public static class SPLstrings
    {
        public static string PJL_LANGUAGE_LINE = "@PJL ENTER LANGUAGE";
        public static string PJL_LANGUAGE_POSTSCRIPT = "POSTSCRIPT";
        public static string PJL_LANGUAGE_PCL = "PCL";
        public static string PJL_LANGUAGE_PCLXL = "PCLXL";
        public static string PJL_LANGUAGE_HPGL = "HPGL";

        public static string RAW_POSTSCRIPT = "%!PS-Adobe";
        public static string RAW_PJL_NUMERIC = "%-12345X";

        public static string PJL_LANGUAGE_UNKNOWN = "RAW";
        public static string EJL_LANGUAGE_LINE = "@EJL";
    }
    public static class SplSyntaxType
    {
        public static string Postscript = "PS";
        public static string PJL = "PJL";
        public static string PJL_XCPT = "PJLXCPT";
        public static string EJL = "EJL";
    }
}
