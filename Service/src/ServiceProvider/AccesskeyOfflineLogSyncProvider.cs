/*
 * Uploads offline log rows from the local database to the server in batches of at most 30 whenever
 * the network is up. OnNetworkStatusChanged records connectivity from NetworkConnectionMonitor and
 * starts Sync if rows exist. Sync runs one batch on a background task under syncLock. After a
 * success it chains another Sync while rows remain; after a failure it retries after 5 s. The
 * server must accept a batch before its rows are deleted, so a failed send leaves every row in
 * place for the next attempt.
 */
using Logger;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Service.ServiceProvider
{
    public class AccesskeyOfflineLogSyncProvider
    {

        private readonly object syncLock = new object();
        /// <summary>
        /// Written only by network events, so it stays false, and Sync does nothing, until the
        /// monitor first reports Connected.
        /// </summary>
        private bool networkAvailable;
        private ServerApi.AccessKey.AccessKeyApi api;

        /// <summary>
        /// Upper bound on the rows sent per attempt; see SyncOfflineLogs.
        /// </summary>
        private int MAX_NUMBER_OF_LOGS_IN_SYNC_ATTEMPT = 30;

        /// <summary>
        /// The monitor raises changes only after its Start has been called, so no sync happens
        /// before that.
        /// </summary>
        public AccesskeyOfflineLogSyncProvider(ServerApi.AccessKey.AccessKeyApi api)
        {
            this.networkAvailable = false;
            this.api = api;
            Utilities.NetworkConnectionMonitor.NetworkStatusChangedEventHandler += OnNetworkStatusChanged;
        }

        ~AccesskeyOfflineLogSyncProvider()
        {
            Utilities.NetworkConnectionMonitor.NetworkStatusChangedEventHandler -= OnNetworkStatusChanged;
        }

        private bool SyncIsRequired()
        {
            if (DB.Model.Model<DB.Model.OfflineLog>.FindAll().Count > 0)
            {
                return true;
            }
            return false;
        }

        private void OnNetworkStatusChanged(object sender, Utilities.NetworkConnectionMonitor.ConnectionState state)
        {
            // Stored before the task runs, so a later Disconnected event also stops pending
            // retries, which check this flag.
            this.networkAvailable = (state == Utilities.NetworkConnectionMonitor.ConnectionState.Conected) ? true : false;

            // Runs on the thread pool so the monitor's timer callback is not held up by the
            // database read and the upload.
            Task.Run(() =>
            {
                if (networkAvailable && SyncIsRequired())
                {
                    Sync();
                }
            });
        }

        /// <summary>
        /// Returns at once when offline; nothing is queued for later, and the next Connected event
        /// restarts the chain.
        /// </summary>
        public void Sync(bool onFailure = false)
        {
            if (!networkAvailable)
            {
                return;
            }

            Task.Run(async () =>
            {
                if (onFailure)
                {
                    // Fixed 5 s wait with no backoff; retries go on as long as rows remain and the
                    // network stays up.
                    await Task.Delay(5000);

                    if (!networkAvailable)
                    {
                        return;
                    }
                }

                // One attempt at a time, so two chains never read and send the same rows.
                lock (syncLock)
                {
                    try
                    {
                        if (SyncOfflineLogs())
                        {
                            OnSuccess();
                        }
                        else
                        {
                            OnFailure();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Database and API exceptions, such as a null column hitting ToString
                        // while the batch is built, count as a failed attempt.
                        Log.Debug(ex.ToString());
                        OnFailure();
                    }
                }
            });
        }

        private void OnSuccess()
        {
            // Called while syncLock is still held, so the chained Sync's task waits on the lock
            // until this attempt returns.
            if (SyncIsRequired())
            {
                Sync();
            }
        }

        private void OnFailure()
        {
            Log.Error("Failed to sync offline logs!");

            if (SyncIsRequired())
            {
                Sync(onFailure: true);
            }
        }

        /// <summary>
        /// Returns true only when the server accepted the batch. Example: with 45 rows stored,
        /// noOfLogsToSend is 30 and GetRange takes rows 0 to 29.
        /// </summary>
        private bool SyncOfflineLogs()
        {
            List<DB.Model.OfflineLog> logsInDatabase = DB.Model.Model<DB.Model.OfflineLog>.FindAll();
            int noOfLogsInDatabase = logsInDatabase.Count;
            int noOfLogsToSend = MAX_NUMBER_OF_LOGS_IN_SYNC_ATTEMPT;

            if (noOfLogsInDatabase < MAX_NUMBER_OF_LOGS_IN_SYNC_ATTEMPT)
            {
                noOfLogsToSend = noOfLogsInDatabase;
            }

            List<Dictionary<string, object>> logList = new List<Dictionary<string, object>>();
            List<DB.Model.OfflineLog> logsToSend = logsInDatabase.GetRange(0, noOfLogsToSend);
            foreach (DB.Model.OfflineLog offlineLog in logsToSend)
            {
                // Each row becomes one JSON object with credentialId, nested rpInfo and userInfo
                // objects, deviceId, createdAt and token, all as strings.
                Dictionary<string, object> log = new Dictionary<string, object>
                {
                    { "credentialId", offlineLog.CredID.ToString() },
                    {
                        "rpInfo", new Dictionary<string, object>
                        {
                            { "id", offlineLog.RPId.ToString() },
                            { "name", offlineLog.RPName.ToString() }
                        }
                    },
                    {
                        "userInfo", new Dictionary<string, object>
                        {
                            { "id", offlineLog.UserId.ToString() },
                            { "name", offlineLog.UserName.ToString() },
                            { "displayName", offlineLog.UserDisplayName.ToString() }
                        }
                    },
                    { "deviceId", offlineLog.DeviceID.ToString() },
                    { "createdAt", offlineLog.Time.ToString() },
                    { "token", offlineLog.Token.ToString() }
                };

                logList.Add(log);
            }

            // The batch is wrapped as {"logs": [...]}; with zero rows an empty array is sent.
            Dictionary<string, object> offlineLogs = new Dictionary<string, object>
            {
                { "logs", logList }
            };

            bool offlineLogsSent = api.SendOfflineLogs(JsonConvert.SerializeObject(offlineLogs));

            if (offlineLogsSent)
            {
                // Rows are removed only after the server accepts them: exactly the rows that were sent.
                RemoveSyncedLogsFromDatabase(logsToSend);
            }

            return offlineLogsSent;
        }

        private void RemoveSyncedLogsFromDatabase(List<DB.Model.OfflineLog> logsToRemove)
        {
            try
            {
                // A failed delete stops the rest and is only logged, so those rows will be sent again.
                foreach (DB.Model.OfflineLog offlineLog in logsToRemove)
                {
                    // Rows are deleted by their ID string one at a time, not in one transaction.
                    DB.Model.Model<DB.Model.OfflineLog>.Delete(offlineLog.ID.ToString());
                }

            } catch (Exception e)
            {
                Log.Error($"Could not delete the synced log(s) from the data base: {e}");
            }
        }
    }
}
