/*
 * Tests VerifiedFileDownloader against a loopback server that serves its files folder under
 * files/. One test resumes from a partial .download file and checks the result and progress
 * reports. The other gives a wrong hash and checks that no bytes are left behind. Each test works
 * in its own temp subdirectory, deleted in finally.
 */
using System.Security.Cryptography;
using KantaiCommsRoom.Tests.LocalServices;
using KantaiCommsRoom.Windows.Services;

namespace KantaiCommsRoom.Tests.Services;

public sealed class VerifiedFileDownloaderTests
{
    [Fact]
    public async Task ResumesAPartialFileWithARangeRequest()
    {
        await using var server = await LocalServicesHost.StartAsync();
        // Random bytes make sure that resuming at the wrong offset would break the byte-for-byte
        // comparison below.
        var content = RandomNumberGenerator.GetBytes(300_000);
        await File.WriteAllBytesAsync(Path.Combine(server.FilesDirectory, "model.gguf"), content);
        var target = Directory.CreateTempSubdirectory("kcr-download-");
        try
        {
            var destination = Path.Combine(target.FullName, "model.gguf");
            // The first 120,000 of 300,000 bytes are put in the partial file, so the remaining
            // 180,000 have to come from a ranged request.
            await File.WriteAllBytesAsync(destination + ".download", content[..120_000]);
            var reports = new List<VerifiedDownloadProgress>();
            using var httpClient = new HttpClient();

            var result = await new VerifiedFileDownloader(httpClient).DownloadAsync(
                new Uri(server.BaseAddress, "files/model.gguf"),
                destination,
                content.Length,
                Convert.ToHexString(SHA256.HashData(content)),
                new SynchronousProgress(reports));

            // The whole result record is compared with the values expected for a resumed download.
            Assert.Equal(new VerifiedDownloadResult(false, true), result);
            Assert.Equal(content, await File.ReadAllBytesAsync(destination));
            Assert.False(File.Exists(destination + ".download"));
            // The first report starts at the resumed offset of 120,000, and the last reaches the
            // full 300,000.
            Assert.Equal(120_000, reports[0].DownloadedBytes);
            Assert.Equal(content.Length, reports[^1].DownloadedBytes);
        }
        finally
        {
            target.Delete(recursive: true);
        }
    }

    [Fact]
    public async Task RejectsAFileWhoseHashDiffersAndKeepsNoBytes()
    {
        await using var server = await LocalServicesHost.StartAsync();
        var content = RandomNumberGenerator.GetBytes(50_000);
        await File.WriteAllBytesAsync(Path.Combine(server.FilesDirectory, "voice.onnx"), content);
        var target = Directory.CreateTempSubdirectory("kcr-download-");
        try
        {
            var destination = Path.Combine(target.FullName, "voice.onnx");
            // Hashing the reversed bytes gives a different digest for the same length, so the size
            // check passes and the rejection comes from the hash.
            var wrongHash = Convert.ToHexString(SHA256.HashData(content.Reverse().ToArray()));
            using var httpClient = new HttpClient();

            await Assert.ThrowsAsync<InvalidDataException>(() => new VerifiedFileDownloader(httpClient).DownloadAsync(
                new Uri(server.BaseAddress, "files/voice.onnx"), destination, content.Length, wrongHash));

            // Neither the final file nor the partial .download file may remain after the
            // rejection.
            Assert.False(File.Exists(destination));
            Assert.False(File.Exists(destination + ".download"));
        }
        finally
        {
            target.Delete(recursive: true);
        }
    }

    /// <summary>
    /// Adds each report inline, so the list is complete when DownloadAsync returns.
    /// </summary>
    private sealed class SynchronousProgress(List<VerifiedDownloadProgress> reports) : IProgress<VerifiedDownloadProgress>
    {
        public void Report(VerifiedDownloadProgress value) => reports.Add(value);
    }
}
