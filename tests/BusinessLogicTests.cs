using System;
using System.Threading.Tasks;
using Xunit;

// The tests share the stored login and the static refresh gate, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxveVo.Shared.Tests
{
    public class BusinessLogicTests
    {
        [Fact]
        async public Task LogoutForgetsTheLoginAndTheNextStartPrompts()
        {
            IxveVoApi.SetProtectedData("{\"userId\":7,\"rememberlogin\":true,\"logintype\":2}");
            var logic = new BusinessLogic();
            bool? status = null;
            logic.LoginStatusChanged += (s, loggedIn) => status = loggedIn;

            logic.Logout();

            Assert.False(status);
            Assert.False(logic.IsLoggedIn);
            // Logout stores an empty string, which getUserInfo reads as no login.
            Assert.Equal("", IxveVoApi.GetProtectedData());

            var next = new BusinessLogic();
            bool prompted = false;
            next.LoginPrompt += (s, e) => prompted = true;
            await next.Start();
            next.Stop();
            Assert.True(prompted);
        }
    }
}
