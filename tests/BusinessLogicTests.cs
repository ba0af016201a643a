/*
 * Runs BusinessLogic against the local Service. The fixture starts one Service on a loopback port
 * and sets IXVEVO_HOST. Each test's constructor gives that service fresh data: one client with two
 * network profiles. Service.Data holds the very client object the tests keep, so a test changes
 * what the service answers by editing that object between calls. Tests also preset IxveVoApi's
 * protected data to steer what Start finds as the stored login, and read it back to see what was
 * saved.
 */
using IxveVoService;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Xunit;

// The tests share the stored login and the static refresh gate, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxveVo.Shared.Tests
{
    /// <summary>
    /// Points IxveVoApi at the service's stand-in, started here on a loopback port of its own,
    /// before IxveVoApi is first touched.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        /// <summary>
        /// Created with no data; BusinessLogicTests assigns Data in its constructor before any
        /// request is sent.
        /// </summary>
        public Service Service { get; } = new Service("http://127.0.0.1:8089/", null);

        public ServiceFixture()
        {
            // The host has no trailing slash while the listener prefix has one; both name port
            // 8089, so requests reach this Service.
            Environment.SetEnvironmentVariable("IXVEVO_HOST", "http://127.0.0.1:8089");
            Service.Start();
        }

        public void Dispose()
        {
            // Once the listener stops, GetContextAsync throws inside Start's loop, and the loop
            // returns.
            Service.Stop();
        }
    }

    public class BusinessLogicTests : IClassFixture<ServiceFixture>
    {
        /// <summary>
        /// Kept so a test can edit the service's view in place; the next request sees the change
        /// without Data being reassigned.
        /// </summary>
        private ServiceData.Client client;
        private ServiceFixture fixture;

        public BusinessLogicTests(ServiceFixture fixture)
        {
            this.fixture = fixture;
            client = new ServiceData.Client
            {
                Id = 1,
                Email = "user@example.com",
                Password = "secret",
                IP = "203.0.113.10",
                ActiveNetwork = 11,
                Networks = new List<ServiceData.Network>
                {
                    new ServiceData.Network { Id = 11, NetworkName = "Home Network", IP = "203.0.113.10" },
                    new ServiceData.Network { Id = 12, NetworkName = "Office", IP = "198.51.100.20" }
                }
            };
            // xUnit builds a new instance for each test, so every test starts from this data. The
            // API credentials must equal what IxveVoApi sends, or Answer rejects each request with
            // "Authentication failed".
            fixture.Service.Data = new ServiceData { ApiUsername = "API_USERNAME", ApiPassword = "API_PASSWORD", Clients = new List<ServiceData.Client> { client } };
        }

        /// <summary>
        /// Reads back the login BusinessLogic persisted, to check what Login or RefreshAddress
        /// wrote.
        /// </summary>
        private static UserInfo StoredLogin()
        {
            return JsonConvert.DeserializeObject<UserInfo>(IxveVoApi.GetProtectedData());
        }

        [Fact]
        async public Task LogoutForgetsTheLoginAndTheNextStartPrompts()
        {
            // Presets a remembered login so that Logout has something to clear.
            IxveVoApi.SetProtectedData("{\"userId\":7,\"rememberlogin\":true,\"logintype\":2}");
            var logic = new BusinessLogic();
            bool? status = null;
            logic.LoginStatusChanged += (s, loggedIn) => status = loggedIn;

            // Logout raises LoginStatusChanged(false) before it returns, which is why status can
            // be asserted right after.
            logic.Logout();

            Assert.False(status);
            Assert.False(logic.IsLoggedIn);
            // Logout stores an empty string, which getUserInfo reads as no login.
            Assert.Equal("", IxveVoApi.GetProtectedData());

            var next = new BusinessLogic();
            bool prompted = false;
            next.LoginPrompt += (s, e) => prompted = true;
            // Nothing is stored, so Start finds no login and raises LoginPrompt.
            await next.Start();
            next.Stop();
            Assert.True(prompted);
        }

        [Fact]
        async public Task UsernameLoginSignsInOnlyWithTheRightPassword()
        {
            var logic = new BusinessLogic();
            bool? status = null;
            logic.LoginStatusChanged += (s, loggedIn) => status = loggedIn;

            // A rejected password returns false without raising LoginStatusChanged, so status
            // stays null rather than becoming false.
            Assert.False(await logic.Login("user@example.com", "wrong"));
            Assert.False(logic.IsLoggedIn);
            Assert.Null(status);

            Assert.True(await logic.Login("user@example.com", "secret"));
            Assert.True(logic.IsLoggedIn);
            Assert.True(status);
            // The stored user id is the one authenticate_user returned, 1 for this client.
            Assert.Equal(1, StoredLogin().UserId);
        }

        [Fact]
        async public Task SingleSignOnUsesTheClientIdFoundByEmail()
        {
            var logic = new BusinessLogic();
            // The service answers getClientIDByEmail with the id as the string "1";
            // GetClientIdByEmail yields the integer 1.
            int id = await IxveVoApi.GetClientIdByEmail("user@example.com");
            Assert.Equal(1, id);
            Assert.True(await logic.Login(new UserInfo { UserId = id, LoginType = UserInfo.LoginTypes.Google, RememberLogin = true }));
            Assert.True(logic.IsLoggedIn);

            int unknown = await IxveVoApi.GetClientIdByEmail("nobody@example.com");
            // The service answers "Client not found" for an unknown email, which
            // GetClientIdByEmail turns into -1.
            Assert.Equal(-1, unknown);
            // No client has id -1 in the service data, so this login must fail and leave
            // IsLoggedIn false.
            Assert.False(await logic.Login(new UserInfo { UserId = unknown, LoginType = UserInfo.LoginTypes.Google, RememberLogin = true }));
            Assert.False(logic.IsLoggedIn);
        }

        /// <summary>
        /// Stores a username login for client 1 and starts a fresh BusinessLogic. It then reports
        /// what Start raised: the last LoginStatusChanged value, whether LoginPrompt fired, and the
        /// last error message.
        /// </summary>
        private static async Task<(bool? status, bool prompted, string error)> StartWith(bool rememberLogin)
        {
            IxveVoApi.SetProtectedData(JsonConvert.SerializeObject(new UserInfo
            {
                UserId = 1,
                LoginType = UserInfo.LoginTypes.Username,
                Username = "user@example.com",
                Password = "secret",
                RememberLogin = rememberLogin
            }));
            var logic = new BusinessLogic();
            bool? status = null;
            bool prompted = false;
            string error = null;
            logic.LoginStatusChanged += (s, loggedIn) => status = loggedIn;
            logic.LoginPrompt += (s, e) => prompted = true;
            logic.ErrorOccured += (s, message) => error = message;
            await logic.Start();
            logic.Stop();
            return (status, prompted, error);
        }

        [Fact]
        async public Task StartChecksTheStoredLogin()
        {
            var valid = await StartWith(rememberLogin: true);
            Assert.True(valid.status);
            Assert.False(valid.prompted);
            Assert.Null(valid.error);

            // With RememberLogin false, Start ignores the stored login and prompts, and raises no
            // status change.
            var notRemembered = await StartWith(rememberLogin: false);
            Assert.Null(notRemembered.status);
            Assert.True(notRemembered.prompted);

            // Changing the password on the service side makes the stored credentials stale. Start
            // then prompts and reports an error, and status stays null.
            client.Password = "changed";
            var stale = await StartWith(rememberLogin: true);
            Assert.Null(stale.status);
            Assert.True(stale.prompted);
            Assert.NotNull(stale.error);
        }

        [Fact]
        async public Task RefreshAddressReportsAChangedIp()
        {
            // The active profile already holds the new IP, so only the IP change itself reports it.
            client.Networks[0].IP = "127.0.0.1";
            IxveVoApi.SetProtectedData(JsonConvert.SerializeObject(new UserInfo
            {
                UserId = 1,
                LoginType = UserInfo.LoginTypes.Google,
                RememberLogin = true,
                IPHistory = new List<UserInfo.IPHistoryEntry> { new UserInfo.IPHistoryEntry { IP = "198.51.100.1", Timestamp = DateTime.Now } }
            }));
            var logic = new BusinessLogic();
            AddressInfo changed = null;
            logic.AddressChanged += (s, info) => changed = info;
            await logic.Start();
            logic.Stop();

            var addr = await logic.RefreshAddress();

            // reflect.php answers with the caller's address, and the test connects over loopback,
            // so the address is 127.0.0.1.
            Assert.Equal(IPAddress.Loopback, addr.Remote);
            // The refresh also pushed the new IP with dns_update_ip, so dns_get_ip now returns it.
            Assert.Equal(IPAddress.Loopback, await IxveVoApi.GetCurrentIp(1));
            // The new address is appended to the stored IP history.
            Assert.Equal("127.0.0.1", StoredLogin().IPHistory.Last().IP);
            Assert.Equal(IPAddress.Loopback, changed.Remote);
        }

        /// <summary>
        /// Signs in as client 1, runs one RefreshAddress and collects every NetworkChanged. The
        /// optional networkAdded handler lets a caller act while the network list is being
        /// announced.
        /// </summary>
        private async Task<List<NetworksAvailable.NetworkData>> RefreshSwitches(EventHandler<NetworksAvailable.NetworkData> networkAdded = null)
        {
            var logic = new BusinessLogic();
            var changes = new List<NetworksAvailable.NetworkData>();
            logic.NetworkChanged += (s, nw) => changes.Add(nw);
            // Adding a null handler with += leaves the event unchanged, so the default argument is
            // harmless.
            logic.NetworkAdded += networkAdded;
            await logic.Login("user@example.com", "secret");
            await logic.RefreshAddress();
            return changes;
        }

        [Fact]
        async public Task RefreshAddressSwitchesToTheProfileOfTheCurrentIp()
        {
            client.Networks[1].IP = "127.0.0.1";
            var changes = await RefreshSwitches();
            Assert.Equal(12, client.ActiveNetwork);
            Assert.Equal(12, Assert.Single(changes).Id);

            // No profile holds the IP: back to "Home Network", which is given the IP.
            client.Networks[1].IP = "198.51.100.20";
            changes = await RefreshSwitches();
            Assert.Equal(11, client.ActiveNetwork);
            Assert.Equal("Home Network", Assert.Single(changes).NetworkName);
            // The fallback also sent the IP to the service with dns_update_ip, so the client's IP
            // is now loopback.
            Assert.Equal("127.0.0.1", client.IP);

            // The service drops the profile between the list and the switch: the switch fails, so
            // no change is announced.
            client.Networks[1].IP = "127.0.0.1";
            // The handler removes Office from the service data as networks are announced, so
            // set_active_network then answers "Network not found".
            changes = await RefreshSwitches((s, nw) => client.Networks.RemoveAll(n => n.Id == 12));
            // The service changes ActiveNetwork only when set_active_network finds the profile, so
            // it stays at 11.
            Assert.Equal(11, client.ActiveNetwork);
            Assert.Empty(changes);
        }

        [Fact]
        async public Task UpdateNetworkListFollowsTheServiceProfiles()
        {
            var logic = new BusinessLogic();
            var added = new List<int>();
            var removed = new List<int>();
            var updated = new List<string>();
            logic.NetworkAdded += (s, nw) => added.Add(nw.Id);
            logic.NetworkRemoved += (s, id) => removed.Add(id);
            logic.NetworkUpdated += (s, nw) => updated.Add(nw.NetworkName);
            await logic.Login("user@example.com", "secret");

            // On a fresh instance both profiles are new; they are announced in the service's
            // order, 11 then 12.
            await logic.UpdateNetworkList();
            Assert.Equal(new[] { 11, 12 }, added);

            // Drops Office and renames Home, so the next update must report 12 as removed and 11
            // as updated under its new name.
            client.Networks.RemoveAt(1);
            client.Networks[0].NetworkName = "Home Network 2";
            await logic.UpdateNetworkList();
            Assert.Equal(new[] { 12 }, removed);
            Assert.Equal(new[] { "Home Network 2" }, updated);
        }
    }
}
