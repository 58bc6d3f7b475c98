/*
 * Installs or refreshes the database objects this add-on needs. Main takes an optional connection
 * string, sets up console logging, calls Execute and logs any exception instead of letting it
 * escape. Execute works in two transaction scopes that share CONNECTION_STRING. The first uses an
 * SboConnection to add or update user fields, a user-defined table and object, an extension with
 * one parameter, and two config records. The second opens a SQL connection and runs view scripts
 * read from embedded resources.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Transactions;
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Foundation.Data.Sbo.Attributes;
using Fensanix.Foundation.Data.Sbo.BusinessObjects.Convertors;
using Fensanix.Foundation.Data.Sbo.BusinessObjects.Definitions;
using Fensanix.Foundation.Data.Sbo.BusinessObjects.Definitions.Tables;
using Fensanix.Foundation.Data.Sbo.Providers;
using Fensanix.Foundation.Data.Sbo.Utilities;
using Fensanix.Foundation.DataAccess.Providers;
using Fensanix.Foundation.Diagnostics;
using Fensanix.Foundation.Resources;
using Fensanix.Sbo.Logex.Data.BusinessObjects;
using Fensanix.Sbo.Logex.Data.Providers;
using Fensanix.Sbo.Logex.Fenrobex;
using Fensanix.Sbo.Logex.Fenrobex.BusinessObjects;
using Fensanix.Sbo.Logex.Fenrobex.BusinessObjects.Definitions;
using Fensanix.Sbo.Logex.Fenrobex.BusinessObjects.Definitions.Tables;
using Fensanix.Sbo.Logex.Fenrobex.Generators.PickListRobot;


namespace AddUpdateScript
{
    class Program
    {
        /// <summary>
        /// The connection string names the server, the company database, the extra database and the
        /// credentials; both transaction blocks in Execute open connections with it. The program's
        /// first argument, when given, replaces it.
        /// </summary>
        private static string CONNECTION_STRING = "Server=dev-server.example;CompanyDB=SBODemo_US_52;ExtraDb=SBODemo_US_52_PMX_EX;UseTrusted=False;DbUserName=sa;DbPassword=<DB_PASSWORD>;UserName=manager;Password=<PASSWORD>;Pooling=True;MinPoolSize=2;MaxPoolSize=10;ServerType=MSSQL2008;DBCultureInfo=en-US;LicenseServer=localhost:30000";

        /// <summary>
        /// Logger named after Program, found through reflection on the running method. Main logs
        /// failures with it, and the script helpers pass it to RunSqlScript.
        /// </summary>
        private static readonly ILog s_log = LogProvider.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        static void Main(string[] args)
        {
            try
            {
                // With no arguments the built-in connection string is kept. When arguments are
                // given, only the first one is used.
                if (args.Length > 0)
                {
                    CONNECTION_STRING = args[0];
                }

                LogProvider.SetConsoleAppender("WARN");
                Execute();
            }
            catch (Exception ex)
            {
                // A failure from Execute is logged here with an empty message. Main then returns
                // normally, and the debugger pause below still runs.
                s_log.Error("", ex);
            }

            // Keeps the console open under a debugger so the output can be read; a normal run
            // exits at once.
            if (Debugger.IsAttached)
            {
                Console.WriteLine("Press <Enter>");
                Console.ReadLine();
            }
        }

        private static void Execute()
        {
            // Each step in this block commits together. If any step throws, Complete is never
            // reached, the scope's transaction is not committed, and the view block below is
            // skipped.
            using (TransactionScope ts = PmxDbConnection.GetNewTransactionScope())
            {
                using (SboConnection conn = new SboConnection(CONNECTION_STRING))
                {
                    conn.Open();
                    Console.WriteLine("Connection is open to database");

                    SboUserFieldMDProvider userFieldProvider = new SboUserFieldMDProvider(conn);
                    // Weight is a FLOAT field with the MEASUREMENT subtype and size 0. Colli below
                    // is an INTEGER field with size 0.
                    var weightField = new SboColumnDefinitionAttribute(PmxSalesDeliveryNoteGTable.Columns.TotalWeight.NAME, PmxSalesDeliveryNoteGTable.Columns.TotalWeight.DESCR, PmxSalesDeliveryNoteGTable.Columns.TotalWeight.TYPE, PmxSalesDeliveryNoteGTable.Columns.TotalWeight.SIZE, PmxSalesDeliveryNoteGTable.Columns.TotalWeight.SUB_TYPE);
                    userFieldProvider.AddUpdateUserfield("ODLN", weightField);
                    var colliField = new SboColumnDefinitionAttribute(PmxSalesDeliveryNoteGTable.Columns.NumberOfColli.NAME, PmxSalesDeliveryNoteGTable.Columns.NumberOfColli.DESCR, PmxSalesDeliveryNoteGTable.Columns.NumberOfColli.TYPE, PmxSalesDeliveryNoteGTable.Columns.NumberOfColli.SIZE, PmxSalesDeliveryNoteGTable.Columns.NumberOfColli.SUB_TYPE);
                    userFieldProvider.AddUpdateUserfield("ODLN", colliField);

                    var p = new PmxDbVersionUpdaterProvider(conn);
                    // The table for PmxPickListTypeG is handled before its object; the attributes
                    // of that type declare both on '@PMX_PLTY'.
                    p.AddUpdateUserDefinedTable(typeof(PmxPickListTypeG));
                    p.AddUpdateUserDefinedObject(typeof(PmxPickListTypeG));

                    // Registers extension code "G_PLRB" with this description, bound to the
                    // PickListRobot type and "PLRBT".
                    p.AddUpdateExtension(PmxExtensionCodesG.PICKLIST_ROBOT, "Fenrobex Pick List robot", typeof(PickListRobot), "PLRBT");

                    #region CLIENT PARAMETERS

                    Console.WriteLine("Client Parameters");
                    // The last argument drops the first two characters of the code, so "G/GLS-OD"
                    // becomes "GLS-OD".
                    new PmxDbVersionUpdaterProvider(conn).AddUpdateExtensionParameter(PmxExtensionParameterCodesG.GLS_OUT_DIR, "G - GLS output directory", "PACKTCPS", "CONVSTR", @"C:\Fensanix\Interface\Out\GLS", PmxExtensionParameterCodesG.GLS_OUT_DIR.Substring(2));

                    #endregion

                    #region CONFIGURATION VALUES

                    // Each value is written only when the record is new. On a rerun the stored
                    // value is kept, and only the name, convertor and system flag are refreshed.
                    AddUpdatePmxConfig(PmxConfigCodesFenrobex.GLS_ACCOUNT_NUMBER_PARCEL, "FENROBEX - GLS Account code parcels", "CONVSTR", "<GLS_PARCEL_ACCOUNT_NUMBER>", conn);
                    AddUpdatePmxConfig(PmxConfigCodesFenrobex.GLS_ACCOUNT_NUMBER_FREIGHT, "FENROBEX - GLS Account code freight", "CONVSTR", "<GLS_FREIGHT_ACCOUNT_NUMBER>", conn);

                    #endregion


                }

                // Runs after the SboConnection is disposed, so the view block starts only once
                // this block has committed.
                ts.Complete();
            }

            // Second scope opens a SQL connection and installs the project's views.
            using (TransactionScope ts = PmxDbConnection.GetNewTransactionScope())
            using (PmxDbConnectionSql sqlConn = new PmxDbConnectionSql(CONNECTION_STRING))
            {
                sqlConn.Open();

                Console.WriteLine("Views");
                // The three scripts run in this order on one connection. A failing script leaves
                // the scope without Complete.
                RunViewSqlScript("PMX_G_OPEN_SALES_ORDER_LINES.sql", sqlConn);
                RunViewSqlScript("PMX_G_OPEN_WHS_TRANSFER_LINES.sql", sqlConn);
                RunViewSqlScript("PMX_G_PROPOSALS_TO_PICK_LIST.sql", sqlConn);

                ts.Complete();
            }

            Console.WriteLine("Done ...");
        }

        /// <summary>
        /// Adds or updates one config record keyed by code. A missing record is created with that
        /// code and marked for insert. Name, convertor and IsSystemConfig=false are set in both
        /// cases, but configValue is set only on insert.
        /// </summary>
        private static void AddUpdatePmxConfig(string code, string name, string convertorCode, string configValue, SboConnection conn)
        {
            PmxConfigProvider p = new PmxConfigProvider(conn);
            PmxConfig conf = null;

            try
            {
                bool AddRecord = false;
                conf = p.GetBO(code);

                if (conf == null)
                {
                    AddRecord = true;
                    conf = p.GetNewBO();
                    conf.Code = code;
                }

                conf.Name = name;
                conf.ConvertorCode = convertorCode;
                conf.IsSystemConfig = false;

                if (AddRecord)
                {
                    conf.ConfigValue = configValue;
                    p.AddBO(conf);
                }
                else
                {
                    p.UpdateBO(conf, false, false);
                }
            }
            finally
            {
                // Runs whether the lookup, insert or update succeeded or threw, so any business
                // object that was obtained is disposed.
                if (conf != null)
                {
                    conf.Dispose();
                }
            }
        }

        /// <summary>
        /// If no workflow has this name, a new script is added. If the workflow found has ObjType
        /// "PMX_WFSC", its script is loaded by InternalKey. Any other type leaves workflowScript
        /// null, so nothing more happens. Otherwise the script gets the execution type and is
        /// recompiled from the file.
        /// </summary>
        private static void AddUpdateWorkflowScript(string executionType, string name, string sourceFilePath, PmxDbConnectionSql sqlConn)
        {
            PmxWorkflow workflow = new PmxWorkflowProvider(sqlConn).GetWorkflowByName(name);
            PmxWorkflowScriptProvider wfScriptProvider = new PmxWorkflowScriptProvider(sqlConn);
            PmxWorkflowScript workflowScript = null;

            if (workflow == null)
            {
                workflowScript = wfScriptProvider.GetNewBO();
                workflowScript.Name = name;
                wfScriptProvider.AddBO(workflowScript);
            }
            else if (workflow.ObjType == "PMX_WFSC")
            {
                workflowScript = wfScriptProvider.GetBO(workflow.InternalKey);
            }

            if (workflowScript != null)
            {
                workflowScript.ExecutionType = executionType;
                wfScriptProvider.UpdateSourceFromFileAndCompile(workflowScript, sourceFilePath, sqlConn);
            }
        }

        /// <summary>
        /// Reads an embedded resource from the assembly holding SboCommands, named by the
        /// Scripts.Tables prefix plus the file name, and runs it on conn.
        /// </summary>
        private static void RunTableSqlScript(string tableScript, PmxDbConnection conn)
        {
            var sqlSchema = ResourceHelper.ReadResourceContentAsString(Assembly.GetAssembly(typeof(SboCommands)), "Fensanix.Sbo.Logex.Fenrobex.Scripts.Tables." + tableScript);
            SboRecordsetHelper.RunSqlScript(s_log, sqlSchema, conn);
        }

        private static void RunViewSqlScript(string viewScript, PmxDbConnection conn)
        {
            // Same lookup as for tables, but under Scripts.Views.
            var sqlSchema = ResourceHelper.ReadResourceContentAsString(Assembly.GetAssembly(typeof(SboCommands)), "Fensanix.Sbo.Logex.Fenrobex.Scripts.Views." + viewScript);
            // For example, "PMX_G_PROPOSALS_TO_PICK_LIST.sql" resolves to
            // "Fensanix.Sbo.Logex.Fenrobex.Scripts.Views.PMX_G_PROPOSALS_TO_PICK_LIST.sql".
            SboRecordsetHelper.RunSqlScript(s_log, sqlSchema, conn);
        }

        /// <summary>
        /// Hands any number of types to AddUpdateUserFields on a new provider for conn.
        /// </summary>
        private static void AddUpdateUserFieldsNotInTransaction(SboConnection conn, params Type[] types)
        {
            SboUserFieldMDProvider p = new SboUserFieldMDProvider(conn);
            try
            {
                p.AddUpdateUserFields(types);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Same resource lookup, under the Scripts.StoredProcedures prefix.
        /// </summary>
        private static void RunStoredProcedureSqlScript(string spScript, PmxDbConnection conn)
        {
            var sqlSchema = ResourceHelper.ReadResourceContentAsString(Assembly.GetAssembly(typeof(SboCommands)), "Fensanix.Sbo.Logex.Fenrobex.Scripts.StoredProcedures." + spScript);
            SboRecordsetHelper.RunSqlScript(s_log, sqlSchema, conn);
        }


    }
}
