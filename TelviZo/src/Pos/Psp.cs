/*
 * Holds the PSP identifier strings that the API uses, together with an array of all of them.
 */
namespace TelviZo.Pos
{
    /// <summary>PSP identifiers as the API sends them.</summary>
    public static class Psp
    {
        public const string AP = "AP";
        public const string PARSIAN = "PARSIAN";
        public const string NOVIN = "NOVIN";
        public const string IRAN_KISH = "IRAN_KISH";
        public const string BEH_PARDAKHTE_MELLAT = "BEH_PARDAKHTE_MELLAT";
        public const string SEP = "SEP";

        /// <summary>
        /// All lists the six constants in declaration order.
        /// </summary>
        public static readonly string[] All = { AP, PARSIAN, NOVIN, IRAN_KISH, BEH_PARDAKHTE_MELLAT, SEP };
    }
}
