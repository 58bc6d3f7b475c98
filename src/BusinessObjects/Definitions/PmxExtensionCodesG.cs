/*
 * Extension code under which Execute registers the pick list robot.
 */
namespace Fensanix.Sbo.Logex.Fenrobex.BusinessObjects.Definitions
{
    public static class PmxExtensionCodesG
    {
        public const string PICKLIST_ROBOT = "G_PLRB";
    }
}
