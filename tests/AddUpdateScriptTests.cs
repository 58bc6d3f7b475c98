/*
 * Runs the install program against a test database and checks what it writes: user-field metadata
 * in CUFD, the table columns those fields add, the user-defined object and its field, the
 * extension and one of its parameters, and the views. A second run must keep a config value
 * someone changed while restoring the config name, and must not add metadata rows. A second test
 * points the program at a port where nothing listens and expects an error line in the output
 * without the final "Done ..." line.
 */
using Xunit;

namespace Fenrobex.Tests
{
    /// <summary>
    /// The install program, run as built on a fresh stand-in database.
    /// </summary>
    public class AddUpdateScriptTests
    {
        [Fact]
        public void InstallsTheExtensionAndKeepsAChangedConfigValueOnARerun()
        {
            using (var db = new TestDatabase(nameof(AddUpdateScriptTests)))
            {
                string output = db.Install();
                // The output is trimmed and split on '\n', so each expected entry is one whole
                // output line, in this order.
                Assert.Equal(new[] { "Connection is open to database", "Client Parameters", "Views", "Done ..." }, output.Trim().Split('\n'));

                // AliasID is the column name with its first two characters cut off (U_PMX_G_TRUCK
                // becomes PMX_G_TRUCK). TypeID is the field type's character code: A for
                // alphanumeric, N for integer, B for float.
                Assert.Equal(new[] { new object[] { "@PMX_PLTY", "PMX_G_TRUCK", "A", 1 }, new object[] { "ODLN", "PMX_G_COLLI", "N", 0 }, new object[] { "ODLN", "PMX_G_WEIGHT", "B", 0 } },
                    db.Rows("SELECT TableID, AliasID, TypeID, EditSize FROM CUFD ORDER BY TableID, AliasID"));
                Assert.Equal("M", db.Rows("SELECT EditType FROM CUFD WHERE AliasID = 'PMX_G_WEIGHT'")[0][0]);
                // The underscores in LIKE are escaped so that each one matches only a literal '_'.
                // The data types follow the field types: alphanumeric becomes varchar, integer
                // becomes int and float becomes double.
                Assert.Equal(new[] { new object[] { "U_PMX_G_COLLI", "int" }, new object[] { "U_PMX_G_TRUCK", "varchar" }, new object[] { "U_PMX_G_WEIGHT", "double" } },
                    db.Rows("SELECT COLUMN_NAME, DATA_TYPE FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND COLUMN_NAME LIKE 'U\\_PMX\\_G\\_%' ORDER BY 1"));
                Assert.Equal(new object[] { "PMX_PLTY", "Y", "Y", "U_PMX_G_TRUCK" }, db.Rows("SELECT O.Code, O.CanDefForm, O.CanFind, F.ColAlias FROM OUDO O JOIN UDO1 F ON F.Code = O.Code")[0]);
                Assert.Equal(new object[] { "Fensanix.Sbo.Logex.Fenrobex.Generators.PickListRobot.PickListRobot, Fensanix.Sbo.Logex.Fenrobex", "PLRBT" }, db.Rows("SELECT TypeName, ShortCode FROM PMX_EXTE WHERE Code = 'G_PLRB'")[0]);
                Assert.Equal(new object[] { "GLS-OD", @"C:\Fensanix\Interface\Out\GLS" }, db.Rows("SELECT ShortCode, DefaultValue FROM PMX_EXPA WHERE Code = 'G/GLS-OD'")[0]);
                Assert.Equal(3, db.Rows("SELECT * FROM information_schema.VIEWS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME LIKE 'PMX\\_G\\_%'").Length);

                // Both columns are changed before the rerun; the expected rows show that Name is
                // written again while ConfigValue keeps the edited value.
                db.Rows("UPDATE PMX_CONF SET ConfigValue = 'ACCOUNT-1', Name = 'Old name' WHERE Code = 'G_GLS_AP'");
                db.Install();
                Assert.Equal(new[] { new object[] { "G_GLS_AF", "FENROBEX - GLS Account code freight", "<GLS_FREIGHT_ACCOUNT_NUMBER>" }, new object[] { "G_GLS_AP", "FENROBEX - GLS Account code parcels", "ACCOUNT-1" } },
                    db.Rows("SELECT Code, Name, ConfigValue FROM PMX_CONF ORDER BY Code"));
                // Still three rows: the rerun updates the existing CUFD entries and adds no
                // duplicates.
                Assert.Equal(3, db.Rows("SELECT * FROM CUFD").Length);
            }
        }

        [Fact]
        public void AnUnreachableServerIsLoggedAndTheProgramEndsNormally()
        {
            string output = TestDatabase.Run("AddUpdateScript", "Server=127.0.0.1;Port=1;CompanyDB=none;DbUserName=none;DbPassword=none");
            Assert.Contains("ERROR Program", output);
            Assert.DoesNotContain("Done ...", output);
        }
    }
}
