using Branetor.Services;
using Branetor.Settings;

namespace Branetor.Tests;

/// <summary>The home page's greeting line and its player lookup.</summary>
public class HomeTests
{
    [Fact]
    public void GreetingFollowsTheHourAndFallsBackToTheWindowsName()
    {
        var s = new AppSettings { RobloxDisplayName = "Ada" };
        var day = new DateTime(2025, 3, 1);
        Assert.Equal(("Up late, Ada?", "Good morning, Ada", "Good afternoon, Ada", "Good evening, Ada"),
            (UserIdentity.Greeting(s, day.AddHours(4)), UserIdentity.Greeting(s, day.AddHours(5)),
             UserIdentity.Greeting(s, day.AddHours(12)), UserIdentity.Greeting(s, day.AddHours(18))));
        Assert.Equal($"Good evening, {Environment.UserName}", UserIdentity.Greeting(new AppSettings { RobloxDisplayName = " " }, day.AddHours(23)));
    }

    [Fact]
    public async Task LooksUpAPlayerByNameAndByIdAndRemembersBoth()
    {
        var calls = new System.Collections.Concurrent.ConcurrentQueue<string>();
        var http = RobloxDeployment.Http;
        RobloxDeployment.Http = new HttpClient(new Answer(request =>
        {
            var path = request.RequestUri!.AbsolutePath;
            calls.Enqueue(request.Method + " " + path);
            var body = path switch
            {
                "/v1/usernames/users" => """{"data":[{"id":42,"name":"Builder"}]}""",
                "/v1/users/42" => """{"name":"Builder","displayName":"Bob","created":"2010-05-01T00:00:00Z","hasVerifiedBadge":true}""",
                "/v1/users/7" => """{"name":"Seven","displayName":"Seven"}""",
                _ when path.EndsWith("/friends/count") => """{"count":12}""",
                _ => null,
            };
            return body is null ? new HttpResponseMessage(System.Net.HttpStatusCode.NotFound) : new HttpResponseMessage { Content = new StringContent(body) };
        }));
        try
        {
            Profiles.ClearRecent();
            var byName = await Profiles.LoadAsync("@Builder", CancellationToken.None);
            Assert.Equal((42L, "Builder", "Bob", true, (int?)12), (byName.Id, byName.Username, byName.DisplayName, byName.Verified, byName.Friends));
            Assert.Null(byName.Followers);
            Assert.Contains("POST /v1/usernames/users", calls);

            calls.Clear();
            var byId = await Profiles.LoadAsync("7", CancellationToken.None);
            Assert.Equal(("Seven", DateTime.MinValue), (byId.Username, byId.Created));
            Assert.DoesNotContain(calls, c => c.StartsWith("POST"));
            Assert.Equal(new long[] { 7, 42 }, Profiles.Recent().Select(r => r.Id));
        }
        finally { RobloxDeployment.Http = http; }
    }
}
