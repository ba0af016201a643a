/*
 * Keeps a user's login state and reports their public IP address and active network profile to the
 * IxveVo service. Start restores the stored UserInfo, either re-checking it or raising
 * LoginPrompt, then starts a timer whose ticks call RefreshAddress. RefreshAddress runs one call
 * at a time behind a semaphore. It resolves local addresses, compares the external IP with the
 * last known one and reports changes through IxveVoApi.UpdateIp. When doNetworkCheck is set, it
 * also rebuilds the network list and switches the active profile to one matching the new IP.
 * UserInfo is saved as JSON through IxveVoApi.SetProtectedData after login and after each recorded
 * IP change, and the events let a UI follow along.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace IxveVo.Shared
{
    public class BusinessLogic
    {
        private UserInfo uInfo;
        /// <summary>
        /// Static, so every instance shares one gate; with a count of one, RefreshAddress calls run
        /// one at a time even when a timer tick overlaps a manual refresh.
        /// </summary>
        private static SemaphoreSlim semaphoreSlim = new SemaphoreSlim(1, 1);
        private Timer ipUpdateTimer;
        /// <summary>
        /// Holds the latest local and remote addresses; RefreshAddress updates it in place on each
        /// tick.
        /// </summary>
        private AddressInfo curAddrInfo = new AddressInfo();
        /// <summary>
        /// Network profiles from the last UpdateNetworkList call, keyed by profile Id; Login clears
        /// it so the next refresh reports every profile as added.
        /// </summary>
        private Dictionary<int, NetworksAvailable.NetworkData> activeNetworkList = new Dictionary<int, NetworksAvailable.NetworkData>();
        /// <summary>
        /// Starts true so the first logged-in refresh rebuilds the network list; Login and a
        /// detected IP change set it again.
        /// </summary>
        private bool doNetworkCheck = true;
        /// <summary>
        /// Id of the last profile announced through NetworkChanged; -1 means none has been
        /// announced yet.
        /// </summary>
        private int prevNetworkId = -1;

        public event EventHandler<AddressInfo> AddressChanged;

        public event EventHandler<NetworksAvailable.NetworkData> NetworkAdded;

        public event EventHandler<int> NetworkRemoved;

        public event EventHandler<NetworksAvailable.NetworkData> NetworkChanged;

        public event EventHandler<NetworksAvailable.NetworkData> NetworkUpdated;

        public event EventHandler LoginPrompt;

        public event EventHandler<bool> LoginStatusChanged;

        public event EventHandler<string> ErrorOccured;

        /// <summary>
        /// Null until a logged-in refresh has learned the external address.
        /// </summary>
        public IPAddress RemoteIP
        {
            get
            {
                if (curAddrInfo == null || curAddrInfo.Remote == null)
                {
                    return null;
                }
                return curAddrInfo.Remote;
            }
        }


        /// <summary>
        /// Events may be raised before this returns, so handlers attached afterwards miss the
        /// restored login state.
        /// </summary>
        async public Task Start()
        {
            // Create a timer that will update your IP every couple minutes
            // Load config, check for stored passwords
            uInfo = getUserInfo();
            // With no stored data uInfo stays null, and only the prompt below is raised.
            if (uInfo != null)
            {
                if (uInfo.RememberLogin)
                {
                    //Verify username + pass if that's the login type we have stored
                    if (uInfo.LoginType == UserInfo.LoginTypes.Username)
                    {
                        // Only username logins are re-checked against the service; other login
                        // types keep their stored UserId without a check, and the stored UserId is
                        // kept even on success.
                        var loginResult = await IxveVoApi.Login(uInfo.Username, uInfo.Password);
                        if (!loginResult.LoginSucceeded)
                        {
                            // Failed, authentication issue
                            uInfo = null;
                            ErrorOccured?.Invoke(this, "Username or password was incorrect, please try again or the single sign-on options");
                        }
                    }


                    // A failed check above nulls uInfo, so this is skipped and the prompt below
                    // fires instead.
                    if (uInfo != null && uInfo.UserId > 0)
                    {
                        // Automatically log in
                        LoginStatusChanged?.Invoke(this, true);
                    }
                }
                else 
                {
                    // The login is not stored, so treat the user as not logged in
                    uInfo.UserId = -1;
                }
            }

            // Prompt the user to login if config has nothing
            if (uInfo == null || uInfo.UserId <= 0 || !uInfo.RememberLogin)
            {
                // Fires when there is no stored data, when UserId is zero or less (including the
                // -1 set above), or when RememberLogin is false.
                LoginPrompt?.Invoke(this, EventArgs.Empty);
            }


            // Run timer that starts immediately but checks against a service every 10 minutes
            ipUpdateTimer = new Timer(new TimerCallback(funcRefreshIp), this, TimeSpan.FromSeconds(1), TimeSpan.FromMinutes(10));
        }

        /// <summary>
        /// Drops repeats: the event fires only when the profile Id differs from the last announced
        /// one. Example: calls with Ids 4, 4, 7 raise NetworkChanged twice, for 4 and then 7;
        /// because prevNetworkId starts at -1, the first call fires for any other Id.
        /// </summary>
        protected void OnNetworkChanged(NetworksAvailable.NetworkData nwChgTo)
        {
            if (prevNetworkId != nwChgTo.Id)
            {
                prevNetworkId = nwChgTo.Id;
                NetworkChanged?.Invoke(this, nwChgTo);
            }
        }

        /// <summary>
        /// Timer callback: the state argument is ignored and the returned address is discarded, and
        /// ticks that overlap wait on the shared semaphore.
        /// </summary>
        private async void funcRefreshIp(object state)
        {
            await RefreshAddress();
        }

        /// <summary>
        /// Logged in means a UserInfo with a positive UserId; Start sets -1 for logins that were
        /// not remembered, so those count as logged out.
        /// </summary>
        public bool IsLoggedIn
        {
            get
            {
                // FB/Username User has Logged In
                return (uInfo != null && uInfo.UserId > 0);
            }
        }

        /// <summary>
        /// Returns null when the stored text is null, empty or whitespace, which is what Logout
        /// leaves behind.
        /// </summary>
        private UserInfo getUserInfo()
        {
            //Deserialize from local config to object.
            string jsonData = IxveVoApi.GetProtectedData();
            if (!string.IsNullOrWhiteSpace(jsonData))
            {
                return JsonConvert.DeserializeObject<UserInfo>(jsonData);
            }
            return null;
        }

        /// <summary>
        /// Only pauses future ticks; a refresh that is already running still finishes.
        /// </summary>
        public void Stop()
        {
            if (ipUpdateTimer != null)
            {
                // Stops further ticks without disposing the timer.
                ipUpdateTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        // Username Login
        async public Task<bool> Login(string username, string password, bool rememberLogin = true)
        {
            // Called outside the try, so an exception from the service call reaches the caller
            // instead of being logged.
            var loginOk = await IxveVoApi.Login(username, password);

            try
            {
                // Create a new user info object
                if (loginOk.LoginSucceeded)
                {
                    // When rememberLogin is false the credentials are blanked before the object is
                    // saved, and Start later treats that stored entry as logged out.
                    return await Login(new UserInfo()
                    {
                        UserId = loginOk.UserId,
                        LoginType = UserInfo.LoginTypes.Username,
                        Username = rememberLogin ? username : "",
                        Password = rememberLogin ? password : "",
                        RememberLogin = rememberLogin
                    });
                }
            }
            catch (Exception ex)
            {
                // A failure while storing the new login is logged and reported as false.
                IxveVoApi.WriteError(ex.ToString());
            }
            return false;
        }

        async public Task<bool> Login(UserInfo loginInfo)
        {
            // Cleared first, so a rejected loginInfo (UserId of zero or less) leaves the instance
            // logged out and returns false without touching stored data.
            uInfo = null;
            if (loginInfo.UserId > 0)
            {
                uInfo = loginInfo;
                IxveVoApi.WriteDebug("Updating config file");
                // Overwrites the stored JSON, replacing any earlier login and its IP history with
                // loginInfo's.
                IxveVoApi.SetProtectedData(JsonConvert.SerializeObject(uInfo));
                IxveVoApi.WriteLog("Login succesful: " + loginInfo.Username);

                //Trigger a call on the next tick to do a network check
                doNetworkCheck = true;

                // Reset network info
                activeNetworkList.Clear();

                //Update to say we are logged in
                LoginStatusChanged?.Invoke(this, true);

                // Logged in Successful
                return true;
            }
            return false;
        }

        /// <summary>
        /// Stored data becomes an empty string, so the next Start finds nothing and prompts; the
        /// timer keeps running, but while uInfo is null later refreshes only resolve local
        /// addresses.
        /// </summary>
        public void Logout()
        {
            uInfo = null;
            IxveVoApi.SetProtectedData("");
            LoginStatusChanged?.Invoke(this, false);
        }

        /// <summary>
        /// Returns the live object, so changes made through it are also saved by the next
        /// SetProtectedData call.
        /// </summary>
        public UserInfo UserDetails
        {
            get
            {
                return uInfo;
            }
        }

        // Get IP
        async public Task<AddressInfo> RefreshAddress()
        {
            // Awaited before the try, so the Release in finally only runs after the wait has
            // succeeded.
            await semaphoreSlim.WaitAsync();
            try
            {
                // Attempt to discover local IP
                try
                {
                    // Resolved on every tick, logged in or not; on failure the previous Local
                    // value is kept.
                    curAddrInfo.Local = await Dns.GetHostAddressesAsync(Dns.GetHostName());
                }
                catch (Exception ex)
                {
                    IxveVoApi.WriteError(ex.ToString());
                }

                //Only update information if logged in
                if (uInfo != null && uInfo.UserId > 0)
                {
                    // Get External IP
                    IPAddress newRemoteIp = await IxveVoApi.GetExternalIP();

                    //Check against historical IP log
                    var lastKnownRemoteIp = curAddrInfo.Remote;
                    if (lastKnownRemoteIp == null)
                    {
                        // List last known IP address
                        if (uInfo.IPHistory != null && uInfo.IPHistory.Count > 0)
                        {
                            //Use last known address
                            var lastAddr = uInfo.IPHistory[uInfo.IPHistory.Count - 1];
                            IxveVoApi.WriteLog("Using last stored online IP for UpdateIP(lastIP): " + lastAddr.IP + ", Recorded: " + lastAddr.Timestamp.ToString());
                            lastKnownRemoteIp = IPAddress.Parse(lastAddr.IP);
                        }
                        else
                        {
                            IxveVoApi.WriteLog("Could not find a previous IP address, using current online IP for UpdateIP(lastIP): " + newRemoteIp.ToString());
                            // Use the current online IP
                            lastKnownRemoteIp = newRemoteIp;
                        }
                    }

                    //Update IxveVo to know we are no longer using this IP
                    if (lastKnownRemoteIp != null && !newRemoteIp.Equals(lastKnownRemoteIp))
                    {
                        // The history entry is appended and saved only after this report returns;
                        // if it throws, the outer catch logs it and history stays unchanged.
                        await IxveVoApi.UpdateIp(uInfo.UserId, lastKnownRemoteIp, newRemoteIp);

                        // Update IP History
                        if (uInfo.IPHistory == null)
                        {
                            uInfo.IPHistory = new List<UserInfo.IPHistoryEntry>();
                        }
                        // The timestamp is local time, and the whole UserInfo, history included,
                        // is saved right after.
                        uInfo.IPHistory.Add(new UserInfo.IPHistoryEntry() { IP = newRemoteIp.ToString(), Timestamp = DateTime.Now });
                        IxveVoApi.SetProtectedData(JsonConvert.SerializeObject(uInfo));

                        //IP changed means we need to recheck network list, will occur on the next tick
                        doNetworkCheck = true;
                    }

                    // The flag is cleared before the work runs, so if the refresh throws, the next
                    // tick takes the plain list refresh in the else branch and does not retry this
                    // one.
                    if (doNetworkCheck)
                    {
                        //Only does a networkCheck if this is flagged, this is set when changes are made to the existing network profiles
                        doNetworkCheck = false;

                        // !!!MISC: Network list refresh should only be called when changes have occured/on init.
                        await UpdateNetworkList().ContinueWith(async (newNwList) =>
                        {
                            // Rethrows a failed list refresh, so it reaches the catch below
                            await newNwList;
                            // The async continuation yields a nested task; the Unwrap at its end
                            // makes the outer await wait for this whole body and see its
                            // exceptions. A null current network skips all switching.
                            NetworkInfo newCurNw = await IxveVoApi.GetCurrentNetwork(uInfo.UserId);
                            if (newCurNw != null)
                            {
                                // Compares the IP the service holds for the current profile with
                                // the freshly fetched external IP; when they match, the current
                                // profile is only announced (else branch below).
                                IPAddress dbNwCurremoteIp = IPAddress.Parse(newCurNw.Data.IP);
                                if (!dbNwCurremoteIp.Equals(newRemoteIp))
                                {
                                    // If off from the known last reported remote IP, verify which profile we should switch to
                                    NetworksAvailable.NetworkData nwChgTo = activeNetworkList.Values.Where(anw => IPAddress.Parse(anw.IP).Equals(newRemoteIp)).FirstOrDefault();
                                    // With no profile whose IP equals the new address, the profile
                                    // named "Home Network" (matched case-insensitively) is chosen,
                                    // and the service is told that the current profile's IP moved
                                    // to the new address.
                                    if (nwChgTo == null)
                                    {
                                        nwChgTo = activeNetworkList.Values.Where(anw => anw.NetworkName.Equals("Home Network", StringComparison.CurrentCultureIgnoreCase)).FirstOrDefault();

                                        IxveVoApi.WriteLog("Updating ip to: " + newRemoteIp.ToString());
                                        await IxveVoApi.UpdateIp(uInfo.UserId, dbNwCurremoteIp, newRemoteIp);

                                        // DHCP is off, or dynamic IPs covered by multiple modems/ISPs
                                        IxveVoApi.WriteLog("Couldn't find a Network Profile matching your current IP, switching to default: " + nwChgTo?.NetworkName);
                                    }
                                    else
                                    {
                                        IxveVoApi.WriteLog("Selected Network IP differs, changing network to: " + nwChgTo.NetworkName);
                                    }

                                    // Changing Network
                                    if (nwChgTo != null)
                                    {
                                        // Waits for the switch; NetworkChanged is raised only when
                                        // the service reports success, and then only if the Id
                                        // differs from the last one announced.
                                        await IxveVoApi.SetActiveNetwork(nwChgTo.UserId, nwChgTo.Id).ContinueWith((a) =>
                                        {
                                            //Fire OnNetworkChanged internally
                                            if (a.Result)
                                            {
                                                OnNetworkChanged(nwChgTo);
                                            }
                                        });
                                    }
                                    else
                                    {
                                        //Switch to home profile
                                        var nwHomeDefault = activeNetworkList.Values.Where(anw => anw.NetworkName.Equals("Home Network", StringComparison.CurrentCultureIgnoreCase)).FirstOrDefault();
                                        if (nwHomeDefault != null)
                                        {
                                            IxveVoApi.WriteLog("Selected Network IP differs, changing network to default: " + nwHomeDefault.NetworkName);
                                            await IxveVoApi.SetActiveNetwork(nwHomeDefault.UserId, nwHomeDefault.Id).ContinueWith((a) =>
                                            {
                                                //Fire OnNetworkChanged internally
                                                if (a.Result)
                                                {
                                                    OnNetworkChanged(nwHomeDefault);
                                                }
                                            });

                                            IxveVoApi.WriteLog("Sending IP update for default home network");
                                            await IxveVoApi.UpdateIp(uInfo.UserId, dbNwCurremoteIp, newRemoteIp).ContinueWith(async a => await UpdateNetworkList()).Unwrap();
                                        }
                                    }
                                }
                                else
                                {
                                    //Fire OnNetworkChanged internally
                                    OnNetworkChanged(new NetworksAvailable.NetworkData()
                                    {
                                        Id = newCurNw.Data.Id,
                                        IP = newCurNw.Data.IP,
                                        NetworkName = newCurNw.Data.NetworkName,
                                        UserId = uInfo.UserId
                                    });
                                }
                            }
                        }).Unwrap();
                    }
                    else
                    {
                        //Update Network List
                        await UpdateNetworkList();

                        // Sync network and send out an event
                        await IxveVoApi.GetCurrentNetwork(uInfo.UserId).ContinueWith((a) => 
                        {
                            // Runs on every tick without a pending check, but OnNetworkChanged
                            // drops it unless the current profile Id changed; a failed fetch
                            // surfaces through a.Result and is logged by the outer catch.
                            OnNetworkChanged(new NetworksAvailable.NetworkData()
                            {
                                Id = a.Result.Data.Id,
                                IP = a.Result.Data.IP,
                                NetworkName = a.Result.Data.NetworkName,
                                UserId = uInfo.UserId
                            });
                        });
                    }

                    // Check if the IP differs
                    if (curAddrInfo.Remote == null || !curAddrInfo.Remote.Equals(newRemoteIp))
                    {
                        curAddrInfo.RemoteChanged = (curAddrInfo.Remote != null && !curAddrInfo.Remote.Equals(newRemoteIp));
                        curAddrInfo.Remote = newRemoteIp;
                        AddressChanged?.Invoke(this, curAddrInfo);
                    }
                    else
                    {
                        // Update without firing events
                        curAddrInfo.Remote = newRemoteIp;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in the refresh is only logged, and the current address info is still
                // returned.
                IxveVoApi.WriteError(ex.ToString());
            }
            finally
            {
                // Released in every case so the next tick is not blocked.
                semaphoreSlim.Release();
            }

            //Return the new address
            return curAddrInfo;
        }


        /// <summary>
        /// Merges the service's profile list into activeNetworkList and raises one event per entry;
        /// it needs a logged-in uInfo because it reads uInfo.UserId. Example: known Ids {1, 2} and
        /// fetched {2, 3} raise NetworkAdded for 3, NetworkUpdated for 2 and NetworkRemoved for 1.
        /// </summary>
        async public Task<NetworksAvailable> UpdateNetworkList()
        {
            var availableNetworks = await IxveVoApi.GetAvailableNetworks(uInfo.UserId);
            
            foreach (var an in availableNetworks.Networks)
            {
                if (!activeNetworkList.ContainsKey(an.Id))
                {
                    // Add the item
                    activeNetworkList.Add(an.Id, an);
                    NetworkAdded?.Invoke(this, an);
                }
                else
                {
                    // Update the key with the existing data
                    activeNetworkList[an.Id] = an;
                    // Raised for every existing Id, even when its data is unchanged.
                    NetworkUpdated?.Invoke(this, an);
                }
            }

            // Loop over list to enable/remove networks that are no longer active
            foreach (int nwId in activeNetworkList.Keys.ToList())
            {
                var activeNw = availableNetworks.Networks.Where(n => n.Id == nwId).FirstOrDefault();
                if (activeNw == null)
                {
                    // The keys were copied with ToList, so removing entries here does not break
                    // the loop over them.
                    activeNetworkList.Remove(nwId);
                    NetworkRemoved?.Invoke(this, nwId);
                }
            }

            return availableNetworks;
        }
    }
}
