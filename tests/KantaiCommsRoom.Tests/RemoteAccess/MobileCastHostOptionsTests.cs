using KantaiCommsRoom.Windows.RemoteAccess;

namespace KantaiCommsRoom.Tests.RemoteAccess;

public sealed class MobileCastHostOptionsTests
{
    [Fact]
    public void HostReadsTheArgumentsTheControllerStartsItWith()
    {
        var authDirectory = Path.Combine(Path.GetTempPath(), "kcr-auth");
        var arguments = MobileCastController.BuildHostArguments(
            4321, "https://kcr-host.tail0000.ts.net", "KantaiCommsRoom.RemotePointer.4321.ab", 45678, authDirectory);

        // App.Main takes the first argument as the mode switch and hands the rest to the host.
        Assert.Equal("--mobile-cast-host", arguments[0]);
        var hostArguments = arguments[1..];
        var options = MobileCastHostOptions.Parse(hostArguments);

        Assert.False(options.ShowHelp);
        Assert.Equal(4321, options.ProcessId);
        Assert.Equal("https://kcr-host.tail0000.ts.net", options.PublicOrigin);
        Assert.Equal("KantaiCommsRoom.RemotePointer.4321.ab", options.InputPipeName);
        Assert.True(options.AllowInput);
        Assert.True(options.IncludeOverlays);
        Assert.Equal("127.0.0.1", options.ListenAddress);
        Assert.Equal(45678, options.Port);
        Assert.Equal(authDirectory, options.AuthDirectory);
    }

    [Theory]
    [InlineData("--port")]
    [InlineData("--port", "http")]
    [InlineData("--pid", "0")]
    [InlineData("--unknown")]
    public void MissingUnreadableOrUnknownArgumentsAreRefused(params string[] arguments)
    {
        Assert.Throws<ArgumentException>(() => MobileCastHostOptions.Parse(arguments));
    }
}
