/*
 * Admin app that moves projects from an external Gemini 2 or 4 database into this instance's own
 * database. Configuration shows a version picker. Connect checks the source connection by listing
 * its projects, saves the connection details in the session and returns the project wizard. The
 * backup, ImportBackup and migrate actions reload those details from the session, so Connect has
 * to run first in the same session. backup runs export scripts against the source database,
 * ImportBackup replays rows from its gemini_backup table into the current database, and migrate
 * runs the import scripts there.
 */
using System;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;
using System.Collections.Generic;
using System.Web.Mvc;
using Countersoft.Gemini.Infrastructure.Apps;
using Countersoft.Gemini.Extensibility.Apps;
using Countersoft.Gemini.Commons.Dto;
using Countersoft.Gemini.Commons.Entity;
using Countersoft.Foundation.Commons.Extensions;
using System.IO;
using static System.IO.File;
using System.Reflection;
using Countersoft.Gemini.Infrastructure;

namespace Migration
{
    /// <summary>
    /// Registers the controller as an admin app with its own configuration screen; output caching
    /// is off so that every request reaches the action.
    /// </summary>
    [AppTypeAttribute(AppTypeEnum.Admin)]
    [AppAuthorAttribute("Countersoft")]
    [AppNameAttribute("Data Migration")]
    [AppDescriptionAttribute("Migrate Gemini Projects")]
    [AppControlGuidAttribute("30EFE2E0-59BF-47EB-89DA-D4BE08BD1C54")]
    [AppGuidAttribute("CF5A1575-DBDD-4D3D-BE2A-B5D205B574E8")]
    [AppKeyAttribute("Migration")]
    [AppRequiresConfigScreenAttribute(true)]
    [OutputCache(Duration = 0, NoStore = true, Location = System.Web.UI.OutputCacheLocation.None)]

    public class Migration : BaseAppController
    {
        /// <summary>
        /// Details of the source database; Connect sets them from the request, and every later
        /// action first restores them from the session.
        /// </summary>
        public ConnectionDetails ConnectionDetails { get; set; }
        /// <summary>
        /// Nothing in this class assigns it, so it stays 0 unless a caller sets it; SqlCommand
        /// treats a CommandTimeout of 0 as no time limit.
        /// </summary>
        public int SqlTimeOutInSeconds;

        public override WidgetResult Show(IssueDto issue = null)
        {
            WidgetResult result = new WidgetResult();
            result.Markup.Html = AppDescription;
            result.Success = true;
            return result;
        }

        public override WidgetResult Caption(IssueDto issue = null)
        {
            WidgetResult result = new WidgetResult();

            result.Success = true;
            result.Markup.Html = AppName;
            return result;
        }

        public override WidgetResult Configuration()
        {
            WidgetResult result = new WidgetResult();
            result.Success = true;
            var model = new MigrationSettingsModel();

            List<GeminiVersions> geminiVersions = new List<GeminiVersions>();
            // The blank first entry leaves no version chosen. Every path in this controller tests
            // only for version 2, so a blank, 4 or any other value takes the Gemini 4 scripts and
            // queries.
            geminiVersions.Add(new GeminiVersions() { Id = "", Name = "" });
            geminiVersions.Add(new GeminiVersions() { Id = "2", Name = "Gemini 2" });
            geminiVersions.Add(new GeminiVersions() { Id = "4", Name = "Gemini 4" });

            model.GeminiVersionList = new SelectList(geminiVersions, "Id", "Name", 0);


            result.Markup = new WidgetMarkup("views/settings.cshtml", model);
            return result;
        }

        /// <summary>
        /// Listing the source projects doubles as a connection test; a bad server or login throws,
        /// and the message is returned as a JSON error.
        /// </summary>
        [AppUrl("connect")]
        public ActionResult Connect(ConnectionDetails connectionDetails)
        {
            ConnectionDetails = connectionDetails;

            try
            {
                var ProjectList = GetProjectsToMigrate();
                var model = new MigrationProjectsModel();
                // Templates come from the current instance, and the chosen Id comes back later as
                // data.Template for migrate.
                model.TemplateList = new SelectList(ProjectTemplateManager.GetAll(), "Id", "Name", 0);
                model.ProjectList = new MultiSelectList(ProjectList, "Id", "Name");
                // Saved only after the project query has succeeded, so a failed attempt leaves any
                // earlier session value in place.
                Session.Add("migrationConnectionDetails", connectionDetails.ToJson());


                return JsonSuccess(new
                {
                    result = RenderPartialViewToString(this, AppManager.Instance.GetAppUrl(AppGuid, "views/migrationProjectWizard.cshtml"), model)
                });
            }
            catch (Exception ex)
            {
                LogException(ex);
                return JsonError(ex.Message);
            }
        }


        /// <summary>
        /// Exports the selected projects by running the two helper-procedure scripts and the
        /// version's export script against the source database, all inside one transaction.
        /// </summary>
        [AppUrl("backup")]
        public ActionResult backup(MigrationProjectsModel data)
        {
            SetConnectionDetails();
            bool failed = false;
            string libraryFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            FileInfo tableProcedureFile = new FileInfo(libraryFolder + "/sql/createTableProcedure.sql");
            FileInfo insertProcedureFile = new FileInfo(libraryFolder + "/sql/createInsertProcedure.sql");
            var selectedVersionPath = (ConnectionDetails.version == 2) ? new FileInfo(libraryFolder + "/sql/exportDataGemini2.sql") : new FileInfo(libraryFolder + "/sql/exportDataGemini4.sql");
            // Member access binds tighter than +, so the Replace calls touch only the export
            // script text. For example, Projects [3, 7] become "3,7" in place of the project list
            // placeholder.
            var str = ReadAllText(tableProcedureFile.FullName) + " "
                + ReadAllText(insertProcedureFile.FullName) + " "
                + ReadAllText(selectedVersionPath.FullName)
                .Replace("@@@projectList@@@", string.Join(",", data.Projects))
                .Replace("@@@databaseName@@@", ConnectionDetails.databaseName);


            // SqlCommand cannot run the GO batch separator, so the text is cut on it; a GO line is
            // recognised only when an Environment.NewLine sits on both sides of it.
            string[] arrayOfSqlQuerys = str.Split(new string[] { $"{Environment.NewLine}GO{Environment.NewLine}" }, StringSplitOptions.RemoveEmptyEntries);

            using (SqlConnection con = new SqlConnection(getConnectionString()))
            {
                con.Open();
                // create a transaction          
                SqlTransaction transaction = con.BeginTransaction();

                try
                {
                    SqlCommand sqlCommand = null;
                    for (int i = 0; i < arrayOfSqlQuerys.Length; i++)
                    {

                        // Batches that hold only whitespace or line breaks are skipped.
                        if (!string.IsNullOrWhiteSpace(arrayOfSqlQuerys[i].Replace("\r\n", string.Empty)))
                        {
                            // One command is reused for every batch. It must carry the
                            // transaction, because SqlClient rejects commands on a connection that
                            // has a pending transaction unless they are enlisted in it.
                            if (sqlCommand == null)
                            {
                                sqlCommand = new SqlCommand(arrayOfSqlQuerys[i], con);
                                sqlCommand.CommandTimeout = SqlTimeOutInSeconds;
                                sqlCommand.Transaction = transaction;
                            }
                            else
                            {
                                sqlCommand.CommandText = arrayOfSqlQuerys[i];
                            }

                            sqlCommand.ExecuteNonQuery();
                        }
                    }
                    // commit
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    // rollback transaction 
                    transaction.Rollback();
                    // Any failing batch undoes all earlier batches, and the caller gets only a
                    // generic message; the details go to the log.
                    failed = true;
                    LogException(ex);
                }
            }


            if (!failed)
            {
                return JsonSuccess();

            }
            else
            {
                return JsonError("Migration Failed. Please check Gemini System logs");
            }


        }

        /// <summary>
        /// Replays the statement text stored in the source gemini_backup table against the current
        /// database in one transaction. Two connections are needed, because the reader keeps the
        /// source connection busy while the statements run on the destination.
        /// </summary>
        [AppUrl("importbackup")]
        public ActionResult ImportBackup(MigrationProjectsModel data)
        {
            SetConnectionDetails();
            bool failed = false;
            List<string> queryList = new List<string>();

            using (SqlConnection sourceConnection = new SqlConnection(getConnectionString()))
            {
                sourceConnection.Open();

                using (SqlConnection destinationConnection = new SqlConnection(GetCurrentConnectionString()))
                {
                    destinationConnection.Open();

                    // create a transaction          
                    SqlTransaction transaction = destinationConnection.BeginTransaction();

                    try
                    {
                        // Ordering by id makes the statements run in the order their rows were
                        // stored.
                        SqlCommand sourceCommand = new SqlCommand("SELECT data from gemini_backup order by id asc", sourceConnection);
                        sourceCommand.CommandTimeout = SqlTimeOutInSeconds;

                        SqlCommand sqlCommand = null;

                        using (SqlDataReader sqlDataReader = sourceCommand.ExecuteReader())
                        {
                            var firstQuery = true;
                            while (sqlDataReader.Read())
                            {
                                queryList.Add(sqlDataReader["data"].ToString());

                                // The first row runs on its own, which also creates sqlCommand;
                                // after that, rows are buffered and run in groups of 31. With 70
                                // rows: row 1 alone, rows 2–32, rows 33–63, and then rows 64–70 in
                                // the final flush.
                                if (queryList.Count > 30 || firstQuery)
                                {
                                    try
                                    {
                                        foreach (var query in queryList)
                                        {
                                            if (sqlCommand == null)
                                            {
                                                sqlCommand = new SqlCommand(query, destinationConnection);
                                                sqlCommand.CommandTimeout = SqlTimeOutInSeconds;
                                                sqlCommand.Transaction = transaction;
                                            }
                                            else
                                            {
                                                sqlCommand.CommandText = query;
                                            }

                                            sqlCommand.ExecuteNonQuery();
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // rollback transaction 
                                        transaction.Rollback();
                                        // A failing statement undoes everything executed so far
                                        // and stops reading further rows.
                                        failed = true;
                                        LogException(ex);
                                        break;
                                    }

                                    queryList.Clear();
                                    firstQuery = false;
                                }
                            }

                            // Runs the rows left after the last full group. sqlCommand is already
                            // set here, because the first row always passes through the loop's
                            // block.
                            if (queryList.Count > 0)
                            {
                                foreach (var query in queryList)
                                {
                                    sqlCommand.CommandText = query;
                                    sqlCommand.ExecuteNonQuery();
                                }
                            }

                            sqlDataReader.Close();
                        }

                        // commit
                        transaction.Commit();
                    }
                    catch (Exception ex)
                    {
                        // Errors from the reader, the leftover flush or Commit land here and turn
                        // the result into an error response.
                        failed = true;
                        LogException(ex);
                    }
                }
            }


            if (!failed)
            {
                return JsonSuccess();
            }
            else
            {
                return JsonError("Migration Failed. Please check Gemini system logs");
            }


        }


        /// <summary>
        /// Runs nine helper scripts and then the version's import script against the current
        /// database in one transaction, and afterwards renders the selected projects as the success
        /// page.
        /// </summary>
        [AppUrl("migrate")]
        public ActionResult migrate(MigrationProjectsModel data)
        {
            SetConnectionDetails();
            bool failed = false;
            string libraryFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            FileInfo tableProcedureFile = new FileInfo(libraryFolder + "/sql/createTableProcedure.sql");
            FileInfo insertProcedureFile = new FileInfo(libraryFolder + "/sql/createInsertProcedure.sql");
            FileInfo dropTmpExportTablesFile = new FileInfo(libraryFolder + "/sql/dropTmpExportTablesProcedure.sql");
            FileInfo runStatementsFromGeminiBackupFile = new FileInfo(libraryFolder + "/sql/runStatementsFromGeminiBackup.sql");
            FileInfo createIdMappingTableFile = new FileInfo(libraryFolder + "/sql/createIdMappingTableProcedure.sql");
            FileInfo mapForeignKeysFromSameTableFile = new FileInfo(libraryFolder + "/sql/mapForeignKeysFromSameTable.sql");
            FileInfo mapIssueHistoryFile = new FileInfo(libraryFolder + "/sql/mapIssueHistoryTableProcedure.sql");
            FileInfo mapTestingCasesFile = new FileInfo(libraryFolder + "/sql/mapTestingCasesTableProcedure.sql");
            FileInfo mapTestingPlansFile = new FileInfo(libraryFolder + "/sql/mapTestingPlansTableProcedure.sql");

            var selectedVersionPath = (ConnectionDetails.version == 2) ? new FileInfo(libraryFolder + "/sql/importDataGemini2.sql") : new FileInfo(libraryFolder + "/sql/importDataGemini4.sql");

            // As in backup, the two Replace calls apply only to the version script text. A
            // Template of 5 puts "5" in place of the template placeholder, and the source database
            // name fills the other placeholder.
            var str = ReadAllText(tableProcedureFile.FullName) + " "
                + ReadAllText(insertProcedureFile.FullName) + " "
                + ReadAllText(dropTmpExportTablesFile.FullName) + " "
                + ReadAllText(runStatementsFromGeminiBackupFile.FullName) + " "
                + ReadAllText(createIdMappingTableFile.FullName) + " "
                + ReadAllText(mapForeignKeysFromSameTableFile.FullName) + " "
                + ReadAllText(mapIssueHistoryFile.FullName) + " "
                + ReadAllText(mapTestingCasesFile.FullName) + " "
                + ReadAllText(mapTestingPlansFile.FullName) + " "
                + ReadAllText(selectedVersionPath.FullName)
                .Replace("@@@templateId@@@", data.Template.ToString())
                .Replace("@@@sourceDatabase@@@", ConnectionDetails.databaseName);

            string[] arrayOfSqlQuerys = str.Split(new string[] { $"{Environment.NewLine}GO{Environment.NewLine}" }, StringSplitOptions.RemoveEmptyEntries);

            // Unlike backup, this connection targets the current instance's database, not the
            // source.
            using (SqlConnection con = new SqlConnection(GetCurrentConnectionString()))
            {
                con.Open();
                SqlCommand sqlCommand = null;
                SqlTransaction transaction = con.BeginTransaction();

                try
                {
                    foreach (var sqlQuery in arrayOfSqlQuerys)
                    {
                        if (!string.IsNullOrWhiteSpace(sqlQuery.Replace("\r\n", string.Empty)))
                        {
                            if (sqlCommand == null)
                            {
                                sqlCommand = new SqlCommand(sqlQuery, con);
                                sqlCommand.CommandTimeout = SqlTimeOutInSeconds;
                                sqlCommand.Transaction = transaction;
                            }
                            else
                            {
                                sqlCommand.CommandText = sqlQuery;
                            }

                            sqlCommand.ExecuteNonQuery();
                        }
                    }

                    // commit
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    // rollback transaction 
                    transaction.Rollback();
                    failed = true;
                    LogException(ex);
                }
            }
            // The source database is queried again, after the connection above has closed, to get
            // the names of the selected projects for the success view.
            var projectsToMigrate = GetProjectsToMigrate(data.Projects);

            if (!failed)
            {
                return JsonSuccess(new
                {
                    result = RenderPartialViewToString(this, AppManager.Instance.GetAppUrl(AppGuid, "views/migrationSuccessful.cshtml"), projectsToMigrate)
                });
            }
            else
            {
                return JsonError("Export failed. Check Gemini System logs");
            }
        }

        /// <summary>
        /// Builds a SQL login connection string for the source database, restoring the details from
        /// the session if none are loaded. Null fields become empty strings, because the builder's
        /// setters throw on null.
        /// </summary>
        public string getConnectionString()
        {
            if (ConnectionDetails == null)
            {
                SetConnectionDetails();
            }

            var builder = new SqlConnectionStringBuilder();
            builder.DataSource = ConnectionDetails.serverName ?? string.Empty;
            builder.InitialCatalog = ConnectionDetails.databaseName ?? string.Empty;
            builder.UserID = ConnectionDetails.username ?? string.Empty;
            builder.Password = ConnectionDetails.password ?? string.Empty;
            return builder.ConnectionString;
        }

        /// <summary>
        /// The session indexer returns null when Connect has not stored the key, and the ToString
        /// call then throws.
        /// </summary>
        public void SetConnectionDetails()
        {
            ConnectionDetails = Session["migrationConnectionDetails"].ToString().FromJson<ConnectionDetails>();
        }

        /// <summary>
        /// Finds the current instance's database: NHibernate's connection.connection_string_name
        /// property names the connectionStrings entry to read.
        /// </summary>
        public string GetCurrentConnectionString()
        {
            var configuration = ((NHibernate.Cfg.ConfigurationSchema.HibernateConfiguration)System.Configuration.ConfigurationManager.GetSection("hibernate-configuration"));
            return System.Configuration.ConfigurationManager.ConnectionStrings[configuration.SessionFactory.Properties["connection.connection_string_name"]].ConnectionString;
        }

        /// <summary>
        /// With null ids, every source project is listed; otherwise only the given ids are. Gemini
        /// 2 keeps projects in gemini.projects with projid/projname, and Gemini 4 keeps them in
        /// gemini_projects with projectid/projectname.
        /// </summary>
        public List<Project> GetProjectsToMigrate(List<int> projectsIds = null)
        {
            var projectList = new List<Project>();

            using (SqlConnection con = new SqlConnection(getConnectionString()))
            {
                con.Open();
                var projectListQueryString = "";
                if (ConnectionDetails.version == 2)
                {
                    // Ids [3, 7] produce "where projid in (3,7)".
                    projectListQueryString = projectsIds == null ? "SELECT projid, projname FROM gemini.projects" : $"SELECT projid, projname FROM gemini.projects where projid in ({string.Join(",", projectsIds)})";
                }
                else
                {
                    projectListQueryString = projectsIds == null ? "SELECT projectid, projectname FROM gemini_projects" : $"SELECT projectid, projectname FROM gemini_projects where projectid in ({string.Join(",", projectsIds)})";
                }

                using (SqlCommand cmd = new SqlCommand(projectListQueryString, con))
                {
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // GetDecimal requires the id column to be a decimal or numeric SQL
                            // type; the value is then converted to int.
                            projectList.Add(new Project()
                            {
                                Id = Convert.ToInt32(reader.GetDecimal(0)),
                                Name = reader.GetString(1)

                            });
                        }
                    }
                }
            }


            return projectList;
        }
    }
}
