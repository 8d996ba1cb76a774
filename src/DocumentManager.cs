/*
 * Once per calendar day, in the window up to 08:00, shrinks the SQL Server database, backs it up
 * to a new file, and rotates that file into place while keeping the previous copy. OnStartup loads
 * the server config and starts a background loop that tries the backup every six minutes. Stop
 * clears the flag that ends the loop, and IncomingMsg replaces the stored config when a config
 * message arrives. The date of the last backup is kept only in memory.
 */
using Common.Enum;
using Common.GlobalProperties;
using Common.Helper;
using Common.Model;
using DbManager;
using DbManager.Interfaces;
using DbManager.Model;
using DbManager.DbOperatons;
using System;
using System.Data.SqlClient;
using System.IO;
using System.Threading.Tasks;

namespace Server.SF_DocumentManager
{
    public class DocumentManager : ServerFunction
    {
        /// <summary>
        /// Volatile so that the background loop sees the write made by Stop on another thread.
        /// </summary>
        private volatile bool _continue;
        private ServerConfigModel _serverConfig;
        /// <summary>
        /// Stays null until the first successful backup, so the first pass inside the time window
        /// runs a backup.
        /// </summary>
        private DateTime? _lastBackup;

        public DocumentManager() : base(Functions.File, MsgType.ServerAll)
        {
            _continue = true;
        }

        protected override void OnStartup()
        {
            DbManager.DbManager.Instance<IDbServerConfig>(out IDbServerConfig dbServerConfig);
            _serverConfig = dbServerConfig.GetServerConfig();

            Task.Run(() =>
            {
                while (_continue)
                {
                    try
                    {
                        // backup db each day
                        backupDb();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex);
                    }
                    finally
                    {
                        // Sleeping in finally spaces out the checks even after an error, so a
                        // failing backup cannot spin the loop.
                        System.Threading.Thread.Sleep(360000); //6 minutes
                    }
                }
            });
        }

        protected override void IncomingMsg(MsgModels msg)
        {
            if (msg.CheckTypes(MsgSubType.ServerConfigModel) && msg.TryGetModel<ServerConfigModel>(out var serverConfig) == true)
            {
                _serverConfig = serverConfig;
            }
        }

        public override void Stop()
        {
            _continue = false;
        }

        protected override void dispose()
        {
        }

        private void backupDb()
        { 
            try
            {
                // True when no backup has run yet, or when the last one was on an earlier day; a
                // backup that ran yesterday allows one today.
                if (_lastBackup is not null && _lastBackup?.Date < DateTime.Now.Date
                    || _lastBackup is null)
                {
                    // Includes 08:00 exactly; a check at 07:55 runs the backup, while one at 08:03
                    // waits for the next day.
                    if (DateTime.Now.TimeOfDay <= new TimeSpan(8, 0, 0))
                    {
                        using var dbContext = new DatabaseEntities(true, 500);
                        string dbNewPath = GlobalServerProperty.Instance().ServerBasePath + "\\NERP_new.bak";
                        string dbOldPath = GlobalServerProperty.Instance().ServerBasePath + "\\NERP_old.bak";
                        string dbPath = GlobalServerProperty.Instance().ServerBasePath + "\\NERP.bak";

                        // A leftover file is removed, because BACKUP TO DISK appends to an
                        // existing file rather than replacing it.
                        if (File.Exists(dbNewPath))
                            File.Delete(dbNewPath);



                        var serverAddress = GlobalServerProperty.Instance().ServerAddress;
                        // For "host:a:1450" there are three parts, giving host\SQLEXPRESS,1450;
                        // for "host" the result is host\SQLEXPRESS,1433.
                        var dataSource = serverAddress.Split(':').Length > 2 ? serverAddress.Split(':')[0] + @"\SQLEXPRESS," + (serverAddress.Split(':')?[2] ?? "1433") : serverAddress + @"\SQLEXPRESS,1433";

                        // Doubling "]" escapes the name for use inside the [ ] brackets below.
                        var dbName = dbContext.Database.Connection.Database.Replace("]", "]]");

                        var dbshrink = $"DBCC SHRINKDATABASE([{dbName}])";
                        var connectionString = $@"Data Source = {dataSource};Initial Catalog = ERP;User ID = sa;Password = <password>;";

                        using (var connection = new SqlConnection(connectionString))
                        {
                            connection.Open();
                            using (var command = new SqlCommand(dbshrink, connection))
                            {
                                command.CommandTimeout = 500;
                                command.ExecuteNonQuery();
                            }
                        }

                        // Single quotes in the path are doubled to fit inside the T-SQL string
                        // literal.
                        var dbBackup = $"BACKUP DATABASE [{dbName}] TO DISK = '{dbNewPath.Replace("'", "''")}'"; 
                
                        using (var connection = new SqlConnection(connectionString))
                        {
                            connection.Open();
                            using (var command = new SqlCommand(dbBackup, connection))
                            {
                                command.CommandTimeout = 500;
                                command.ExecuteNonQuery();
                            }
                        }

                        // The old copy is replaced by the current one, and then the current one is
                        // replaced by the new file.
                        if (File.Exists(dbOldPath))
                            File.Delete(dbOldPath);

                        if (File.Exists(dbPath))
                            File.Copy(dbPath, dbOldPath);

                        if (File.Exists(dbPath))
                            File.Delete(dbPath);



                        File.Copy(dbNewPath, dbPath);
                        File.Delete(dbNewPath);

                        // Set only after every step succeeds, so a failure leaves it unchanged and
                        // the next pass tries again.
                        _lastBackup = DateTime.Now.Date;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged here, so the loop keeps running.
                Logger.Error(ex);
            }
        }
    }
}
