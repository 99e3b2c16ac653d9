/*
 * Condenses one Pixi probe result into a flat record of counters and role tallies, plus flags that
 * decide whether the caller keeps it. From parses the result JSON as an array and reads each
 * item's "result" object. It sums the short-keyed counts, takes the highest buffer level, and
 * tallies roles and fallback reasons. It then returns a record that carries the raw JSON
 * unchanged. ShouldConsume and ShouldCaptureRaw are true for any expression other than
 * "binding-push". For that push they follow ShouldWrite, which ignores TargetCount, the scene
 * visual counts, the buffer level and the filtered-drop count.
 */
using System.Text;
using System.Text.Json;
using KantaiCommsRoom.Windows.Browser;

namespace KantaiCommsRoom.Windows.Services;

/// <summary>
/// 一次探针结果里不依赖 WebView2 的纯数据摘录。
/// 直接推送及轮询回退共用此结构；raw JSON 只由上层按预算落盘。
/// </summary>
/// <param name="ObservedAt">主程序收到结果的本机时间戳。</param>
/// <param name="Error">宿主或 C# 解析错误；为 null 即无错。</param>
/// <param name="IsPartialPush">替换式短 virtual expression 的覆盖率标记。</param>
/// <param name="TargetCount">本次扫描到的 DisplayObject/DOM 总数。</param>
/// <param name="CandidateTargetCount">匹配 damage 候选的 DisplayObject/DOM 数。</param>
/// <param name="CandidateCount">去重后明确 damage 候选数。</param>
/// <param name="ActiveBannerCount">确认 floating-number/banner 组件实例数。</param>
/// <param name="TweenSampleCount">同步 tween 样本数，按桶限量保留。</param>
/// <param name="TweenTargetCount">宿主匹配到的有效 tween 目标数；含 overflow 前总数。</param>
/// <param name="TweenSampleOverflowCount">因 payload 大小预算省略的同步 tween 样本数。</param>
/// <param name="SceneVisualCandidateCount">场景视觉候选数。</param>
/// <param name="SceneVisualCandidateOverflowCount">场景视觉候选被省略数。</param>
/// <param name="BannerLookupCount">逐候选 banner 链接查询样本数。</param>
/// <param name="BannerLookupOverflowCount">banner 链接查询预算跳过数。</param>
/// <param name="ProbeErrorCount">宿主每候选异常数（每条 400 字符截断）。</param>
/// <param name="FallbackActiveCount">activeBanners 因逐候选预算回退到单次全局扫描的次数（预期 0）。</param>
/// <param name="TweenEventOverflowCount">tween 事件环形缓冲溢出累计数；仅用于诊断，不作为主程序动作功能开关。</param>
/// <param name="TweenEventBufferCount">当前 tween 事件缓冲水位；0-2 表示正常小批量轮询，3 表示主动 drain 预算。</param>
/// <param name="TweenEventFilteredDropCount">当前扫描缓冲中被假阳性覆盖门丢弃的候选数。</param>
/// <param name="TweenEventDrainDropCount">每周期主动排空预算（最多 3 批、75 秒）满后剩余丢弃的候选数。</param>
/// <param name="ActiveBannerRoles">确认 banner 的 source:role 计数。</param>
/// <param name="TweenSampleRoles">同步 tween 样本的 role 计数。</param>
/// <param name="BannerLookupRoles">banner 链接查询样本的 role 计数。</param>
/// <param name="FallbackReasons">banner 预算回退原因计数。</param>
/// <param name="ResultJson">传输修复后、本地量化诊断写入前的原始 JSON。</param>
internal sealed record PixiDamageNumberProbeObservation(
    DateTimeOffset ObservedAt,
    string? Error,
    bool IsPartialPush,
    int TargetCount,
    int CandidateTargetCount,
    int CandidateCount,
    int ActiveBannerCount,
    int TweenSampleCount,
    int TweenTargetCount,
    int TweenSampleOverflowCount,
    int SceneVisualCandidateCount,
    int SceneVisualCandidateOverflowCount,
    int BannerLookupCount,
    int BannerLookupOverflowCount,
    int ProbeErrorCount,
    int FallbackActiveCount,
    int TweenEventOverflowCount,
    int TweenEventBufferCount,
    int TweenEventFilteredDropCount,
    int TweenEventDrainDropCount,
    IReadOnlyDictionary<string, int> ActiveBannerRoles,
    IReadOnlyDictionary<string, int> TweenSampleRoles,
    IReadOnlyDictionary<string, int> BannerLookupRoles,
    IReadOnlyDictionary<string, int> FallbackReasons,
    string ResultJson)
{
    /// <summary>错误及可观察诊断数均为 0 时无意义，不写 raw 且不消费。</summary>
    public bool ShouldWrite =>
        CandidateCount > 0 ||
        ActiveBannerCount > 0 ||
        TweenSampleCount > 0 ||
        TweenTargetCount > 0 ||
        TweenSampleOverflowCount > 0 ||
        BannerLookupCount > 0 ||
        BannerLookupOverflowCount > 0 ||
        ProbeErrorCount > 0 ||
        FallbackActiveCount > 0 ||
        TweenEventOverflowCount > 0 ||
        TweenEventDrainDropCount > 0 ||
        !string.IsNullOrWhiteSpace(Error);

    /// <summary>
    /// C# hash 替换为结构化契约后，完整扫描的 volatile 水位会每次心跳都变化，
    /// 但它不代表玩家可见 Pixi 新状态。普通正常扫描不再覆盖 latest 或写索引；
    /// 有内容、错误、Pixi live `w:null` 清理或仍有变化的短 expression 会可观察更新。
    /// </summary>
    public bool ShouldConsume => !IsPartialPush || ShouldWrite;

    /// <summary>正常结构心跳即使在诊断上限内也不写 raw；有内容/变化才排队。</summary>
    public bool ShouldCaptureRaw => !IsPartialPush || ShouldWrite;

    /// <summary>
    /// Builds the observation in a single pass over the JSON. The scene visual counts are always
    /// passed as 0, and IsPartialPush is true only when Expression is exactly "binding-push".
    /// </summary>
    public static PixiDamageNumberProbeObservation From(PixiProbeResultEventArgs result)
    {
        var totalResults = 0;
        var resultsWithCandidates = 0;
        var candidateCount = 0;
        var activeBannerCount = 0;
        var tweenSampleCount = 0;
        var tweenTargetCount = 0;
        var tweenSampleOverflowCount = 0;
        var bannerLookupCount = 0;
        var bannerLookupOverflowCount = 0;
        // A non-blank host error counts as one probe error before any JSON is read, so a result
        // with both a host error and a broken document reports 2.
        var probeErrorCount = string.IsNullOrWhiteSpace(result.Error) ? 0 : 1;
        var fallbackActiveCount = 0;
        var tweenEventOverflowCount = 0;
        var maxTweenEventBufferCount = 0;
        var tweenEventFilteredDropCount = 0;
        var tweenEventDrainDropCount = 0;
        // Ordinal sorted dictionaries make role keys case-sensitive and keep them in a stable
        // order. These instances go into the record as they are.
        var activeRoles = new SortedDictionary<string, int>(StringComparer.Ordinal);
        var tweenRoles = new SortedDictionary<string, int>(StringComparer.Ordinal);
        var lookupRoles = new SortedDictionary<string, int>(StringComparer.Ordinal);
        var fallbackReasons = new SortedDictionary<string, int>(StringComparer.Ordinal);

        // With blank JSON every counter stays 0, but the record is still built and carries Error.
        if (!string.IsNullOrWhiteSpace(result.ResultJson))
        {
            try
            {
                // A malformed document fails here, before any item is counted, so only
                // probeErrorCount moves.
                using var document = JsonDocument.Parse(result.ResultJson);
                // A root that is an object or a scalar is skipped without being counted as an
                // error, and TargetCount stays 0.
                if (document.RootElement.ValueKind == JsonValueKind.Array)
                {
                    // TargetCount is the raw item count, which includes items that carry "error"
                    // or lack an object "result".
                    totalResults = document.RootElement.GetArrayLength();
                    foreach (var item in document.RootElement.EnumerateArray())
                    {
                        // An item-level "error" key, whatever its value, adds one error and skips
                        // every other field of that item.
                        if (item.TryGetProperty("error", out _))
                        {
                            probeErrorCount++;
                            continue;
                        }
                        // Items without an object "result" still count toward TargetCount but add
                        // nothing else.
                        if (!item.TryGetProperty("result", out var payload) ||
                            payload.ValueKind != JsonValueKind.Object)
                        {
                            continue;
                        }

                        // A payload "err" adds an error but, unlike an item "error", the rest of
                        // the payload is still read.
                        if (payload.TryGetProperty("err", out _)) probeErrorCount++;

                        // 兼容历史 dn 数组与当前上限计数 dc。
                        var count = 0;
                        // "dc" wins when it is an Int32. For example, dc 3 beside a five-entry
                        // "dn" gives 3. A "dc" such as 2.5 or one beyond Int32 falls back to the
                        // "dn" length.
                        if (payload.TryGetProperty("dc", out var candidateCountElement) &&
                            candidateCountElement.ValueKind == JsonValueKind.Number &&
                            candidateCountElement.TryGetInt32(out var reportedCount))
                        {
                            count = reportedCount;
                        }
                        else if (payload.TryGetProperty("dn", out var candidateElement) &&
                                 candidateElement.ValueKind == JsonValueKind.Array)
                        {
                            count = candidateElement.GetArrayLength();
                        }
                        // Zero or negative counts are ignored. For example, items with dc 2 and dc
                        // 0 give CandidateTargetCount 1 and CandidateCount 2.
                        if (count > 0)
                        {
                            resultsWithCandidates++;
                            candidateCount += count;
                        }

                        if (payload.TryGetProperty("ab", out var bannerElement) &&
                            bannerElement.ValueKind == JsonValueKind.Array)
                        {
                            // Every array entry counts as a banner, including entries that are not
                            // objects.
                            activeBannerCount += bannerElement.GetArrayLength();
                            foreach (var banner in bannerElement.EnumerateArray())
                            {
                                var source = JsonString(banner, "source");
                                var tweenRole = JsonString(banner, "tweenRole");
                                // The key joins source and tweenRole. A missing field becomes
                                // "(none)", so a bare banner is tallied as "(none):(none)".
                                Increment(activeRoles, source + ":" + tweenRole);
                            }
                        }

                        if (payload.TryGetProperty("tw", out var samples) &&
                            samples.ValueKind == JsonValueKind.Array)
                        {
                            // The sample count and the role tally both cover every entry of "tw",
                            // so the tally values sum to the array length.
                            tweenSampleCount += samples.GetArrayLength();
                            foreach (var sample in samples.EnumerateArray())
                            {
                                Increment(tweenRoles, JsonString(sample, "role"));
                            }
                        }
                        // "twc", "twl", "bll" and "fb" are summed across items. Non-integer or
                        // out-of-range numbers are skipped, and negative values are added as
                        // given.
                        if (payload.TryGetProperty("twc", out var twcElement) &&
                            twcElement.ValueKind == JsonValueKind.Number &&
                            twcElement.TryGetInt32(out var tc))
                            tweenTargetCount += tc;
                        if (payload.TryGetProperty("twl", out var twlElement) &&
                            twlElement.ValueKind == JsonValueKind.Number &&
                            twlElement.TryGetInt32(out var tl))
                            tweenSampleOverflowCount += tl;

                        // Lookup entries are counted and tallied by "role" in the same way as
                        // tween samples.
                        if (payload.TryGetProperty("bl", out var lookups) &&
                            lookups.ValueKind == JsonValueKind.Array)
                        {
                            bannerLookupCount += lookups.GetArrayLength();
                            foreach (var lookup in lookups.EnumerateArray())
                            {
                                Increment(lookupRoles, JsonString(lookup, "role"));
                            }
                        }
                        if (payload.TryGetProperty("bll", out var bllElement) &&
                            bllElement.ValueKind == JsonValueKind.Number &&
                            bllElement.TryGetInt32(out var bll))
                            bannerLookupOverflowCount += bll;
                        if (payload.TryGetProperty("fb", out var fbElement) &&
                            fbElement.ValueKind == JsonValueKind.Number &&
                            fbElement.TryGetInt32(out var fb))
                            fallbackActiveCount += fb;
                        // Blank or non-string "fbr" values add nothing to FallbackReasons.
                        if (payload.TryGetProperty("fbr", out var fbrElement) &&
                            fbrElement.ValueKind == JsonValueKind.String &&
                            !string.IsNullOrWhiteSpace(fbrElement.GetString()))
                        {
                            // Reasons are comma-separated, trimmed, and empty pieces are dropped.
                            // For example, "a, b,,a" tallies a:2 and b:1.
                            foreach (var reason in fbrElement.GetString()!.Split(
                                ',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                            {
                                Increment(fallbackReasons, reason);
                            }
                        }
                        if (payload.TryGetProperty("teo", out var teoElement) &&
                            teoElement.ValueKind == JsonValueKind.Number &&
                            teoElement.TryGetInt32(out var slotOverflow))
                        {
                            // Overflow counts reported by separate items accumulate into one
                            // total.
                            tweenEventOverflowCount += slotOverflow;
                        }
                        if (payload.TryGetProperty("teb", out var tebElement) &&
                            tebElement.ValueKind == JsonValueKind.Number &&
                            tebElement.TryGetInt32(out var bufferCount))
                        {
                            // The buffer count is a level, not an amount, so the highest value
                            // across items is kept instead of a sum. Because it starts at 0,
                            // negative reports never lower it.
                            maxTweenEventBufferCount = Math.Max(maxTweenEventBufferCount, bufferCount);
                        }
                        if (payload.TryGetProperty("tfd", out var filteredDropElement) &&
                            filteredDropElement.ValueKind == JsonValueKind.Number &&
                            filteredDropElement.TryGetInt32(out var filteredDropCount))
                        {
                            // Filtered drops are summed, but ShouldWrite does not look at them, so
                            // on their own they never make a push worth keeping.
                            tweenEventFilteredDropCount += filteredDropCount;
                        }
                        if (payload.TryGetProperty("ted", out var dropElement) &&
                            dropElement.ValueKind == JsonValueKind.Number &&
                            dropElement.TryGetInt32(out var drainDropCount))
                        {
                            // Drain drops are summed, and any positive total makes ShouldWrite
                            // true.
                            tweenEventDrainDropCount += drainDropCount;
                        }
                    }
                }
            }
            catch (JsonException)
            {
                // A parse failure adds one error on top of any host error. ResultJson is still
                // passed to the record unchanged.
                probeErrorCount++;
            }
        }

        // The argument order must match the record's positional parameters. TargetCount takes
        // totalResults, CandidateTargetCount takes resultsWithCandidates, and the two literal
        // zeros fill the scene visual counts.
        return new PixiDamageNumberProbeObservation(
            result.ObservedAt,
            result.Error,
            string.Equals(result.Expression, "binding-push", StringComparison.Ordinal),
            totalResults,
            resultsWithCandidates,
            candidateCount,
            activeBannerCount,
            tweenSampleCount,
            tweenTargetCount,
            tweenSampleOverflowCount,
            0,
            0,
            bannerLookupCount,
            bannerLookupOverflowCount,
            probeErrorCount,
            fallbackActiveCount,
            tweenEventOverflowCount,
            maxTweenEventBufferCount,
            tweenEventFilteredDropCount,
            tweenEventDrainDropCount,
            activeRoles,
            tweenRoles,
            lookupRoles,
            fallbackReasons,
            result.ResultJson);
    }

    /// <summary>
    /// Returns "(none)" for a non-object element, a missing or non-string property, or a blank
    /// string, so all such entries share one tally key. Non-blank values are returned untrimmed.
    /// </summary>
    private static string JsonString(JsonElement element, string propertyName)
    {
        if (element.ValueKind != JsonValueKind.Object ||
            !element.TryGetProperty(propertyName, out var value) ||
            value.ValueKind != JsonValueKind.String ||
            string.IsNullOrWhiteSpace(value.GetString()))
        {
            return "(none)";
        }
        return value.GetString()!;
    }

    private static void Increment(IDictionary<string, int> counts, string key)
    {
        // A key that is not yet present starts at 1. Otherwise its count goes up by one.
        counts[key] = counts.TryGetValue(key, out var current) ? current + 1 : 1;
    }
}
