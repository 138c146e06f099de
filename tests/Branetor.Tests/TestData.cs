using System.Runtime.CompilerServices;

namespace Branetor.Tests;

/// <summary>
/// Points AppSettings.DataFolder (LocalApplicationData/Branetor, which follows XDG_DATA_HOME here)
/// at a fresh temporary folder before any test reads it, so no run touches a real user's data.
/// </summary>
internal static class TestData
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "branetor-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        Environment.SetEnvironmentVariable("HOME", Root);
    }

    /// <summary>A new empty folder under the test root.</summary>
    public static string NewFolder()
    {
        var path = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}

/// <summary>Answers RobloxDeployment.Http's requests on this machine, as the test says.</summary>
internal sealed class Answer(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
        Task.FromResult(answer(request));
}
