using Branetor.Services;
using Branetor.Settings;

namespace Branetor.Tests;

/// <summary>The home page's greeting line.</summary>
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
}
