using Fensanix.Foundation.Data.Sbo.BusinessObjects.Definitions;
using Fensanix.Sbo.Logex.Data.BusinessObjects.Definitions;
using Fensanix.Sbo.Logex.Fenrobex.BusinessObjects.Definitions.Tables;

namespace Fensanix.Sbo.Logex.Fenrobex.BusinessObjects.Definitions
{
    /// <summary>
    /// This class contains the codes of the extension parameters.
    /// </summary>
    public class PmxExtensionParameterCodesG
    {
        /// <summary>
        /// Code of the GLS output folder parameter. Execute passes the part after the first two
        /// characters, "GLS-OD", as its short code, so the prefix length matters.
        /// </summary>
        public const string GLS_OUT_DIR = "G/GLS-OD";
    }
}
