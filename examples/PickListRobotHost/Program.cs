// The warehouse host's part for the pick list robot: it opens a connection to the company
// database, creates the extension that AddUpdateScript registered under G_PLRB from the type name
// stored with it, and runs it.
// Arguments: connection string, then optionally the warehouse code and the card code (none: all
// customers).
using System;
using System.Data.Common;
using Fensanix.Foundation.Collections;
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Foundation.Data.Sbo.BusinessObjects;
using Fensanix.Foundation.Diagnostics;
using Fensanix.Sbo.Logex.Data.Generators.PickListRobot;
using Fensanix.Sbo.Logex.Fenrobex.BusinessObjects.Definitions;

LogProvider.SetConsoleAppender("INFO");
using (var conn = new PmxDbConnection(args[0]))
{
    conn.Open();
    DbCommand command = conn.CreateCommand();
    command.CommandText = "SELECT TypeName FROM PMX_EXTE WHERE Code = @code";
    DbParameter code = command.CreateParameter();
    code.ParameterName = "@code";
    code.Value = PmxExtensionCodesG.PICKLIST_ROBOT;
    command.Parameters.Add(code);
    Type robotType = Type.GetType((string)command.ExecuteScalar(), throwOnError: true);

    var robot = (IPickListRobot)Activator.CreateInstance(robotType, conn);
    robot.PerformPickListRobot(args.Length > 1 ? args[1] : null, args.Length > 2 ? args[2] : null, new PmxDictionary<string, PmxParameterValue>());
}
