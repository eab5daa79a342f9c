/*
 * Keeps the local credential and security-key records in step with the server. SyncDatabase copies
 * every credential ID with its sign count, and every device ID, into two pending lists. Sync then
 * sends them in chunks on background tasks: first all credential chunks, then all security-key
 * chunks, as tracked by syncState. Each response updates the local rows, and IDs the server left
 * out of its reply are deleted. isSyncing keeps one chunk in flight and needToSync blocks a new
 * pass while one runs. Failures retry after Fibonacci delays, and network events start or pause a
 * pass.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Logger;

using DB.Model;
using ServerApi.AccessKey;
using Service.Utilities;

namespace Service.ServiceProvider
{
    public class CredentialsSyncProvider
    {

        /// <summary>
        /// Which list Sync works on. A pass goes Credentials, then SecurityKeys, and ResetVariables
        /// sets it back to Credentials.
        /// </summary>
        private enum SyncState
        {
            Credentials,
            SecurityKeys
        }

        /// <summary>
        /// Guards the snapshot in SyncDatabase and the check-and-set of isSyncing in Sync.
        /// </summary>
        private readonly object syncLock = new object();
        /// <summary>
        /// True from the moment Sync accepts a chunk until OnSuccess, OnFailure or an offline abort
        /// clears it.
        /// </summary>
        private bool isSyncing;
        /// <summary>
        /// Set when a snapshot pass begins. It is cleared when the pass ends, the network drops or
        /// retries run out, and it makes SyncDatabase return early while set.
        /// </summary>
        private bool needToSync;
        private bool networkAvailable;

        // fibonacci numbers used as the delay between sync attempts upon failure
        private int fibo0;
        private int fibo1;

        /// <summary>
        /// Seconds to wait before a retry; fibo0 and fibo1 hold the two previous values of the
        /// sequence.
        /// </summary>
        private int requestDelay;

        private SyncState syncState;
        private AccessKeyApi api;

        /// <summary>
        /// Items per request, chosen by SetChunkSize from the list length: 10, 20 or 50.
        /// </summary>
        private int credentialsChunkSize;
        private int securityKeysChunkSize;
        /// <summary>
        /// The chunk now being sent. Null means the next attempt fills a new one from the head of
        /// the list. After a failed attempt it stays set, so the retry resends the same items.
        /// </summary>
        private CredentialSyncRequest[] currentCredentialsChunk;
        private SecurityKeySyncRequest[] currentSecurityKeysChunk;
        /// <summary>
        /// Pending items in send order; after each accepted chunk, that many are removed from the
        /// front.
        /// </summary>
        private List<CredentialSyncRequest> credentialSyncList;
        private List<SecurityKeySyncRequest> securityKeySyncList;

        public CredentialsSyncProvider(AccessKeyApi api)
        {
            // Credentials without linked security keys are purged before any sync can send them.
            RemoveOldCredentials();
            this.networkAvailable = false;
            this.needToSync = false;
            requestDelay = fibo0 = fibo1 = 1;
            syncState = SyncState.Credentials;
            this.api = api;
            NetworkConnectionMonitor.NetworkStatusChangedEventHandler += OnNetworkStatusChanged;
        }

        ~CredentialsSyncProvider()
        {
            NetworkConnectionMonitor.NetworkStatusChangedEventHandler -= OnNetworkStatusChanged;
        }

        // Called in case a request is successfully handled by the security key
        public void SyncDatabase()
        {
            lock (syncLock)
            {
                // Either a pass is already running or there is no network to send on.
                if(needToSync || !networkAvailable)
                { 
                    return;
                }

                // Lists left over from a pass cut short by network loss or exhausted retries are
                // resumed as they are, without a new snapshot.
                if ((credentialSyncList != null && credentialSyncList.Count > 0) ||
                    (securityKeySyncList != null && securityKeySyncList.Count > 0))
                {
                    Sync();
                    return;
                }

                List<Credential> credentialsToSync = Model<Credential>.FindAll();
                List<SecurityKey> devicesToSync = Model<SecurityKey>.FindAll();


                credentialSyncList = new List<CredentialSyncRequest>();
                securityKeySyncList = new List<SecurityKeySyncRequest>();

                foreach (Credential cred in credentialsToSync)
                {
                    credentialSyncList.Add(
                        new CredentialSyncRequest() { 
                            CredentialID = cred.Id, 
                            SignCount = Convert.ToInt32(cred.SignCount) 
                        }
                    );
                }

                foreach (SecurityKey dev in devicesToSync)
                {
                    securityKeySyncList.Add(
                        new SecurityKeySyncRequest() { 
                            ID = dev.DeviceId 
                        }
                    );
                }

                // Without credentials nothing is sent and needToSync stays false.
                if(credentialSyncList.Count == 0)
                {
                    return;
                }

                this.needToSync = true;
                // SetChunkSize must follow the filling of both lists because it reads their
                // counts.
                SetChunkSize();
                ResetRequestDelay();
                Sync();
            }
        }

        private void OnNetworkStatusChanged(object sender, NetworkConnectionMonitor.ConnectionState state)
        {
            this.networkAvailable = (state == NetworkConnectionMonitor.ConnectionState.Conected) ? true : false;
            Task.Run(() =>
            {
                if (networkAvailable)
                {
                    Log.Info("Network status changed: Connected");
                    SyncDatabase();
                }
                else
                {
                    Log.Info("Network status changed: Disconnected");
                    // Clearing needToSync and the delay lets the next Connected event call
                    // SyncDatabase, which then resumes the kept lists.
                    this.needToSync = false;
                    ResetRequestDelay();
                }
            });
        }

        // Determines what function to forward the call to depending on the current SyncState
        private void Sync(bool onFailure = false)
        {
            // The check and the set of isSyncing happen under one lock, so two callers can't both
            // start a chunk.
            lock (syncLock)
            {
                if (isSyncing || !networkAvailable)
                {
                    return;
                }
                isSyncing = true;
            }
            Task.Run(async () =>
            {
                // add delay if this is a retry to sync
                if (onFailure)
                {
                    await Task.Delay(requestDelay * 1000);

                    // Going offline during the wait abandons the retry; the next Connected event
                    // resumes through SyncDatabase.
                    if (!networkAvailable)
                    {
                        isSyncing = false;
                        return;
                    }
                }

                try
                {
                    switch (syncState)
                    {
                        case SyncState.Credentials:
                            if (Model<Credential>.FindAll().Count >= 0)
                            {
                                Log.Info("Syncing offline credentials");
                                SyncCredentials();
                            }

                            break;
                        case SyncState.SecurityKeys:
                            if (Model<SecurityKey>.FindAll().Count >= 0)
                            {
                                Log.Info("Syncing offline devices");
                                SyncSecurityKeys();
                            }

                            break;
                    }
                    // Reached only when the API call and all database updates for the chunk
                    // finished without an exception; any throw goes to OnFailure instead.
                    OnSuccess();
                } catch (Exception e)
                {
                    Log.Error(e.ToString());
                    OnFailure();
                }
            });
        }

        private void OnSuccess()
        {
            // Cleared first, or the Sync calls below would be refused as already running.
            isSyncing = false;

            switch (syncState)
            {
                case SyncState.Credentials:
                    // Once the last credential chunk is done, the state moves on; Sync is called
                    // in both cases to send the next chunk.
                    if (credentialSyncList.Count == 0)
                    {
                        this.syncState = SyncState.SecurityKeys;
                    }
                    Sync();
                    break;
                case SyncState.SecurityKeys:
                    // we still have devices to sync
                    
                    if (securityKeySyncList.Count > 0)
                    {
                        Sync();
                    }
                    else  // done with sync
                    {
                        // All security-key chunks are done, so the pass ends and the next
                        // SyncDatabase takes a fresh snapshot.
                        ResetVariables();
                    }
                 break;
            }
        }

        private void OnFailure()
        {
            Log.Error("Failed to sync offline credentials!");
            // Cleared before Sync(true), which would otherwise be refused.
            isSyncing = false;
            IncreaseRequestDelay();
            // Retries follow the delays 2, 3, 5 ... 377 s; once the next delay would be 610 or
            // more, the sequence resets and no retry is scheduled: the next SyncDatabase call
            // resumes the lists.
            if (requestDelay < 610)
            {
                Sync(true);
            }
            else
            {
                Log.Info("Reset fibo Sequence");
                ResetRequestDelay();
                // Lets a later SyncDatabase call in, which then resumes the kept lists.
                needToSync = false;
            }

        }

        private void SyncCredentials()
        {
            this.syncState = SyncState.Credentials;

            // A non-null chunk here is the one from a failed attempt and is sent again unchanged.
            if (currentCredentialsChunk == null)
            {
                FillCredentialsChunk();
            }

            List<CredentialSyncResponse> responseCredentials = this.api.SyncCredentials(currentCredentialsChunk);
            // The order matters: local rows are updated and removed before the chunk is dropped
            // from the list, so an exception in any step leaves the chunk in place for a retry.
            UpdateCredentials(responseCredentials);
            CompareAndRemoveExtraCredentials(responseCredentials);
            RemoveSyncedCredentialsFromList();
        }

        private void SyncSecurityKeys()
        {
            this.syncState = SyncState.SecurityKeys;
            if (currentSecurityKeysChunk == null)
            {
                FillSecurityKeysChunk();
            }

            List<SecurityKeySyncResponse> responseDevices = this.api.SyncSecurityKeys(currentSecurityKeysChunk);
            UpdateSecurityKeys(responseDevices);
            CompareAndRemoveExtraDevices(responseDevices);
            RemoveSyncedSecurityKeysFromList();
        }

        private void UpdateCredentials(List<CredentialSyncResponse> credentials)
        {
            Log.Info("Updating synced credentials");
            foreach (CredentialSyncResponse cred in credentials){
                Credential credential = Model<Credential>.FindById(cred.ID);
                credential.SignCount = cred.SignCount.ToString();
                credential.Save();
            }
        }

        private void UpdateSecurityKeys(List<SecurityKeySyncResponse> securityKeys)
        {
            Log.Info("Updating synced devices");
            foreach (SecurityKeySyncResponse sk in securityKeys)
            {
                SecurityKey securityKey = SecurityKey.FindByDeviceID(sk.ID);
                var retries = Convert.ToInt32(securityKey.Retries);

                // If the PIN changed on the server, the server's retry count is taken. If not, the
                // lower count wins. Example: local 2 and server 3 give 2; local 2 and server 1
                // give 1.
                if(securityKey.Pin != sk.Pin)
                {
                    securityKey.Retries = sk.Retries.ToString();
                } else
                {
                    securityKey.Retries = (sk.Retries < retries) ? sk.Retries.ToString() : retries.ToString();
                }

                securityKey.Pin = sk.Pin;
                
                securityKey.MaxAttempts = sk.MaxAttempts.ToString();
                // The server sends ExpireTime as milliseconds since the Unix epoch; it is stored
                // as the string of the converted DateTime.
                securityKey.ExpireTime = Utils.MillisecondsToDateTime(sk.ExpireTime.ToString()).ToString();
                securityKey.CredentialId = sk.CredentialID;
                securityKey.PinStatus = sk.PinStatus;
                securityKey.Save();
                
            }
        }

        private void RemoveSyncedCredentialsFromList()
        {
            Log.Info("Removing synced credentials from list");
            this.currentCredentialsChunk = null;
            // A chunk size of 0 would remove nothing and the list would never empty, so it is set
            // here if still unset.
            if (this.credentialsChunkSize == 0)
            {
                SetChunkSize();
            }

            // Removes as many items as FillCredentialsChunk copied. Example: 25 items with size 10
            // go 25, 15, 5, then 0 through the else branch.
            if (credentialSyncList.Count >= credentialsChunkSize)
            {
                credentialSyncList.RemoveRange(0, credentialsChunkSize);
            }
            else  //removes all remaining items
            {
                credentialSyncList.RemoveRange(0, credentialSyncList.Count);
            }
        }

        private void RemoveSyncedSecurityKeysFromList()
        {
            Log.Info("Removing synced devices from list");

            this.currentSecurityKeysChunk = null;
            if (this.securityKeysChunkSize == 0)
            {
                SetChunkSize();
            }

            if (this.securityKeySyncList.Count >= securityKeysChunkSize)
            {
                this.securityKeySyncList.RemoveRange(0, securityKeysChunkSize);
            }
            else  //removes all remaining items
            {
                this.securityKeySyncList.RemoveRange(0, this.securityKeySyncList.Count);
            }
        }

        /// <summary>
        /// Copies the first min(list count, chunk size) items; the list itself is not changed until
        /// the chunk is accepted.
        /// </summary>
        private void FillCredentialsChunk()
        {
            Log.Info($"Filling credentials chunk. size: {this.credentialsChunkSize} ");
            if (this.credentialSyncList.Count >= this.credentialsChunkSize)
            {
                this.currentCredentialsChunk = new CredentialSyncRequest[this.credentialsChunkSize];
                this.credentialSyncList.CopyTo(0,this.currentCredentialsChunk, 0, this.credentialsChunkSize);
            }
            else  //copies all remaining items
            {
                this.currentCredentialsChunk = new CredentialSyncRequest[this.credentialSyncList.Count];
                this.credentialSyncList.CopyTo(0, this.currentCredentialsChunk, 0, credentialSyncList.Count);
            }
        }

        private void FillSecurityKeysChunk()
        {
            Log.Info($"Filling devices chunk. size: {this.securityKeysChunkSize} ");
            if (this.securityKeySyncList.Count >= this.securityKeysChunkSize)
            {
                this.currentSecurityKeysChunk = new SecurityKeySyncRequest[this.securityKeysChunkSize];
                this.securityKeySyncList.CopyTo(0, this.currentSecurityKeysChunk, 0, this.securityKeysChunkSize);
            } else  //copies all remaining items
            {
                this.currentSecurityKeysChunk = new SecurityKeySyncRequest[this.securityKeySyncList.Count];
                this.securityKeySyncList.CopyTo(0, this.currentSecurityKeysChunk, 0, this.securityKeySyncList.Count);
            }
        }

        /// <summary>
        /// Any credential ID sent in this chunk but absent from the server's response is deleted
        /// locally; IDs are collected first and deleted afterwards.
        /// </summary>
        private void CompareAndRemoveExtraCredentials(List<CredentialSyncResponse> credentials)
        {
            List<string> remainingCredentials = new List<string>();

            foreach(CredentialSyncRequest cred in currentCredentialsChunk)
            {
                if(credentials.Find(c => c.ID == cred.CredentialID).ID == null)
                {
                    remainingCredentials.Add(cred.CredentialID);
                }
            }
            
            foreach(string cred in remainingCredentials)
            {
                Model<Credential>.Delete(cred);
            }
        }

        /// <summary>
        /// Same rule as for credentials, deleting the missing security keys by device ID.
        /// </summary>
        private void CompareAndRemoveExtraDevices(List<SecurityKeySyncResponse> devices)
        {
            List<string> remainingDevices = new List<string>();

            foreach (SecurityKeySyncRequest dev in currentSecurityKeysChunk)
            {
                if (devices.Find(c => c.ID == dev.ID).ID == null)
                {
                    remainingDevices.Add(dev.ID);
                }
            }

            foreach (string dev in remainingDevices)
            {
                SecurityKey.DeleteByDeviceId(dev);
            }
        }

        private void SetChunkSize()
        {
            Log.Info("Setting chunk size");

            // Each list is sized on its own: 500 or more items give 50, 100 to 499 give 20, fewer
            // give 10. Example: 250 credentials make 13 requests of 20.
            if (credentialSyncList.Count >= 500)
            {
                this.credentialsChunkSize = 50;
            }
            else
            {
                if (credentialSyncList.Count >= 100)
                {
                    this.credentialsChunkSize = 20;
                }
                else
                {
                    this.credentialsChunkSize = 10;
                }
            }

            if(securityKeySyncList.Count >= 500)
            {
                this.securityKeysChunkSize = 50;
            } else
            {
                if(securityKeySyncList.Count >= 100)
                {
                    this.securityKeysChunkSize = 20;
                }
                else
                {
                    this.securityKeysChunkSize = 10;
                }
            }
        }

        private void RemoveOldCredentials()
        {
            List<Credential> credentials = Model<Credential>.FindAll();
            bool removedOldCredentials = false;

            foreach(Credential credential in credentials)
            {
                // Runs only from the constructor, so credentials that lose their keys later are
                // not purged until the provider is created again.
                if (credential.SecurityKeys.Count == 0) 
                {
                    removedOldCredentials = true;
                    Model<Credential>.Delete(credential.Id);
                }
            }

            if(removedOldCredentials) Log.Warn("Removed Old Credentials");
        }

        private void ResetVariables()
        {
            Log.Info("Resetting variables");
            ResetRequestDelay();
            // Nulling the lists makes the next SyncDatabase take a fresh snapshot instead of
            // resuming.
            currentCredentialsChunk = null;
            currentSecurityKeysChunk = null;
            credentialSyncList = null;
            securityKeySyncList = null;
            syncState = SyncState.Credentials;
            needToSync = false;
        }

        private void IncreaseRequestDelay()
        {
            // Next Fibonacci value: from 1 and 1 it gives 2, then 3, 5, 8 and so on.
            requestDelay = fibo0 + fibo1;
            fibo0 = fibo1;
            fibo1 = requestDelay;
        }

        private void ResetRequestDelay()
        {
            fibo0 = fibo1 = 1;
            requestDelay = 1;
        }
    }
}
