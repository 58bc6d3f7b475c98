/*
 * Config codes under which Execute stores the GLS parcel and freight account numbers.
 */
using Fensanix.Foundation.Diagnostics;

namespace Fensanix.Sbo.Logex.Fenrobex.BusinessObjects.Definitions
{
    public static class PmxConfigCodesFenrobex
    {
        public const string GLS_ACCOUNT_NUMBER_PARCEL = "G_GLS_AP";
        public const string GLS_ACCOUNT_NUMBER_FREIGHT = "G_GLS_AF";
    }
}
