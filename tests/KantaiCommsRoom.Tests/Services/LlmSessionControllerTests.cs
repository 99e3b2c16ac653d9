using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using KantaiCommsRoom.Tests.LocalServices;
using KantaiCommsRoom.Windows.Services;

namespace KantaiCommsRoom.Tests.Services;

public sealed class LlmSessionControllerTests
{
    [Fact]
    public async Task ConnectsTheConfiguredServerGreetsAndPassesTheConnectionTest()
    {
        await using var server = await LocalServicesHost.StartAsync();
        var ui = new RecordedUi();
        // The greeting may come after StartAsync returns, so it is awaited with its own timeout.
        var greeted = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        await using var controller = ui.CreateController(
            AppSettings.Default with { LlmServerUrl = server.BaseAddress.ToString() },
            () =>
            {
                greeted.TrySetResult();
                return Task.CompletedTask;
            });

        var started = await controller.StartAsync();
        var test = await controller.RunConnectionTestAsync();
        await greeted.Task.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.True(started);
        Assert.True(controller.IsActive);
        // Active but not owning a server: it connected to the existing one instead of starting its
        // own.
        Assert.Equal((true, false), ui.LastButtonState);
        Assert.True(test.Success, test.Message);
        Assert.Contains("通信良好", test.Content);
        Assert.Contains(test.Content!, test.Message);
    }

    [Fact]
    public async Task FailsCleanlyWhenNothingListens()
    {
        var ui = new RecordedUi();
        await using var controller = ui.CreateController(
            AppSettings.Default with { LlmServerUrl = $"http://127.0.0.1:{UnusedLoopbackPort()}/" },
            () => throw new InvalidOperationException("no greeting without a server"));

        var started = await controller.StartAsync();
        var test = await controller.RunConnectionTestAsync();

        Assert.False(started);
        Assert.Null(controller.Current);
        Assert.Equal((false, false), ui.LastButtonState);
        Assert.Equal("LLM 起動失敗", ui.HeaderStatus);
        Assert.Contains(ui.FleetCommunication, line => line.Contains("接続できません", StringComparison.Ordinal));
        // After the failure the button must be usable again.
        Assert.True(ui.ButtonEnabled);
        Assert.False(test.Success);
    }

    [Fact]
    public async Task StartsLlamaServerWithTheDraftModelTheSetupInstalled()
    {
        await using var server = await LocalServicesHost.StartAsync();
        var root = Directory.CreateTempSubdirectory("kcr-install-");
        // Redirects the install root, including LlamaRuntimeDirectory, into a temp folder; the
        // finally block clears it so later tests use the default.
        Environment.SetEnvironmentVariable("KCR_INSTALL_ROOT", root.FullName);
        try
        {
            using (var zip = ZipFile.Open(Path.Combine(server.FilesDirectory, "llama.zip"), ZipArchiveMode.Create))
            {
                var entry = zip.CreateEntry("llama-server");
                // A zip keeps Unix mode bits in the high 16 bits of the external attributes; 0755
                // makes the extracted script executable.
                entry.ExternalAttributes = Convert.ToInt32("755", 8) << 16;
                using var script = new StreamWriter(entry.Open());
                // The script only writes its arguments to llama-server.args next to itself and
                // exits, so no server ever answers.
                script.Write("#!/bin/sh\necho \"$@\" > \"$0.args\"\n");
            }

            File.WriteAllText(Path.Combine(server.FilesDirectory, "main.gguf"), "main");
            File.WriteAllText(Path.Combine(server.FilesDirectory, "small.gguf"), "small");
            // Each file's size and hash are taken from the served bytes, so the setup's list
            // matches what it downloads.
            var files = new[] { ("model", "main.gguf"), ("draft", "small.gguf"), ("runtime", "llama.zip") }.Select(file => new
            {
                role = file.Item1, path = file.Item2, url = file.Item2,
                size = new FileInfo(Path.Combine(server.FilesDirectory, file.Item2)).Length,
                sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(server.FilesDirectory, file.Item2)))),
            });
            File.WriteAllText(Path.Combine(server.FilesDirectory, "llama-setup.json"), JsonSerializer.Serialize(new { version = "b1", files }));
            var installed = await new LlamaSetupService(new Uri(server.BaseAddress, "files/llama-setup.json")).SetupAsync(null, CancellationToken.None);
            await using var controller = new RecordedUi().CreateController(AppSettings.Default with { LlamaModelPath = installed.ModelPath }, () => Task.CompletedTask);

            // Start fails because the script serves nothing, but the arguments file still shows
            // the command line it was given.
            Assert.False(await controller.StartAsync());
            var arguments = File.ReadAllText(Path.Combine(AppRuntimePaths.LlamaRuntimeDirectory, "llama-server.args"));
            Assert.Contains($"--model-draft {installed.DraftModelPath}", arguments);
        }
        finally
        {
            Environment.SetEnvironmentVariable("KCR_INSTALL_ROOT", null);
            root.Delete(recursive: true);
        }
    }

    private static int UnusedLoopbackPort()
    {
        // Port 0 lets the OS pick a free port; disposing the listener frees it again on return.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private sealed class RecordedUi
    {
        public List<string> FleetCommunication { get; } = [];
        public (bool Active, bool OwnsServer) LastButtonState { get; private set; }
        public bool ButtonEnabled { get; private set; } = true;
        public string HeaderStatus { get; private set; } = string.Empty;

        public LlmSessionController CreateController(AppSettings settings, Func<Task> greeting) => new(
            () => settings,
            FleetCommunication.Add,
            () => HeaderStatus = "LLM 起動中",
            enabled => ButtonEnabled = enabled,
            (active, owns) => LastButtonState = (active, owns),
            status => HeaderStatus = status,
            () => false,
            action =>
            {
                action();
                return Task.CompletedTask;
            },
            greeting);
    }
}
