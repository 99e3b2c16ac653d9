/*
 * Holds an LLM test outcome as an immutable record compared by value.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace KantaiCommsRoom.Windows.Services;

/// <summary>
/// Content stays null unless a caller supplies it.
/// </summary>
public sealed record LlmTestResult(bool Success, string Message, string? Content = null);
