/*
 * Checks that Redactor.Redact replaces only token values with *** and keeps every other character:
 * plain query strings, percent-encoded keys such as api%5Ftoken, JSON values and URLs nested
 * inside JSON strings.
 */
using KantaiCommsRoom.Core.Security.Redaction;

namespace KantaiCommsRoom.Tests.Core;

public sealed class RedactorTests
{
    /// <summary>
    /// The number 42 under access_token comes back as the quoted string "***". The last case has no
    /// token, so the expected text equals the input.
    /// </summary>
    [Theory]
    [InlineData(
        "https://w01a.kancolle-server.com/kcsapi/api_port/port?api_token=0123abcd&api_verno=1",
        "https://w01a.kancolle-server.com/kcsapi/api_port/port?api_token=***&api_verno=1")]
    [InlineData(
        "api%5Ftoken=0123abcd&api%5Fdeck%5Fid=2",
        "api%5Ftoken=***&api%5Fdeck%5Fid=2")]
    [InlineData(
        "svdata={\"api_result\":1,\"api_token\":\"0123abcd\",\"api_data\":{\"access_token\":42}}",
        "svdata={\"api_result\":1,\"api_token\":\"***\",\"api_data\":{\"access_token\":\"***\"}}")]
    [InlineData(
        "{\"url\":\"https://example.com/game?api_starttime=1&api_token=0123abcd\"}",
        "{\"url\":\"https://example.com/game?api_starttime=1&api_token=***\"}")]
    [InlineData(
        "https://w01a.kancolle-server.com/kcsapi/api_port/port",
        "https://w01a.kancolle-server.com/kcsapi/api_port/port")]
    public void TokenValuesAreMaskedAndTheRestKept(string text, string expected)
    {
        Assert.Equal(expected, new Redactor().Redact(text));
    }
}
