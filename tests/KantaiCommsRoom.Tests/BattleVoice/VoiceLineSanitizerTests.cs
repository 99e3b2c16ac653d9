/*
 * Covers the text and voice side of battle narration. VoiceLineSanitizer.Sanitize is checked on
 * raw model replies, and BattleTtsDirector.ToKatakana on one reading. The async tests start a
 * local voice service and wire a director to a RecordingClient, which records each prompt and can
 * hold its reply on a task. They then reveal timeline items from a parsed segment and read the
 * prompts back in order. BeginBattle sends a prompt of its own, which each test takes with
 * NextAsync before revealing anything.
 */
using System.Threading.Channels;
using KantaiCommsRoom.Core.Narration.Clients;
using KantaiCommsRoom.Tests.LocalServices;
using KantaiCommsRoom.Windows.BattleVoice;
using KantaiCommsRoom.Windows.Services;
using static KantaiCommsRoom.Tests.Battle.BattleFixtures;

namespace KantaiCommsRoom.Tests.BattleVoice;

public sealed class VoiceLineSanitizerTests
{
    /// <summary>
    /// The rows cover stripping a label, quote brackets and a trailing note; a leading bullet;
    /// cutting to the first sentence when multiple sentences are not allowed; and dropping emoji.
    /// </summary>
    [Theory]
    [InlineData("セリフ：「第2艦隊、遠征に出せます！」\n（補足）", false, "第2艦隊、遠征に出せます！")]
    [InlineData("\n- 補給完了です。いつでも出られます。", false, "補給完了です。")]
    [InlineData("補給完了です。いつでも出られます。", true, "補給完了です。いつでも出られます。")]
    [InlineData("提督、お疲れさまです✨😊", false, "提督、お疲れさまです")]
    public void KeepsOnlyTheLineToSpeak(string raw, bool allowMultipleSentences, string expected)
    {
        Assert.Equal(expected, VoiceLineSanitizer.Sanitize(raw, allowMultipleSentences));
    }

    [Fact]
    public void ReadingsBecomeKatakanaForTheVoice()
    {
        // The hiragana part turns into katakana, and the rest of the string is kept as it is.
        Assert.Equal("ナガト改二", BattleTtsDirector.ToKatakana("ながと改二"));
    }

    [Fact]
    public async Task LinesQueuedBeforeTheBattleEndsStillFinish()
    {
        await using var voice = await LocalServicesHost.StartAsync();
        // The model's reply stays pending until release is completed, so the battle can end while
        // a request is still in flight.
        var release = new TaskCompletionSource();
        var llm = new RecordingClient { Hold = release.Task };
        var director = Director(llm, voice.BaseAddress);
        using var pipeline = PipelineWithFleet();
        var segment = pipeline.ProcessObservedResponse(Host + "api_req_sortie/battle", DayBattle, At, null).BattleSegments[0];

        director.BeginBattle(segment);
        // Takes the prompt that BeginBattle sent; the held reply keeps that request open.
        await llm.NextAsync();
        // Reveals the last sinking hit on target slot 1. Its line is expected in the next prompt
        // even though EndBattle runs before the held reply is released.
        director.OnReveal(segment.Timeline.Last(i => i.Event is { Sunk: true, Target.Slot: 1 }));
        director.EndBattle();
        // Releasing only after EndBattle is what makes the queued line the case under test.
        release.SetResult();

        Assert.Contains("敵旗艦を撃沈", await llm.NextAsync());
    }

    [Fact]
    public async Task EveryDamageLineOfABattleIsWritten()
    {
        await using var voice = await LocalServicesHost.StartAsync();
        var llm = new RecordingClient();
        var director = Director(llm, voice.BaseAddress);
        using var pipeline = PipelineWithFleet();
        // Four enemy attacks of 12 damage, each on a different 20-HP friendly ship. Each ship is
        // left at 8, and each reveal's prompt must name that ship together with the expected
        // damage phrase.
        const string body = """
            svdata={"api_result":1,"api_data":{"api_deck_id":1,"api_formation":[1,1,1],
              "api_f_nowhps":[20,20,20,20],"api_f_maxhps":[20,20,20,20],"api_ship_ke":[1501],"api_e_nowhps":[30],"api_e_maxhps":[30],
              "api_hougeki1":{"api_at_eflag":[1,1,1,1],"api_at_list":[0,0,0,0],"api_df_list":[[0],[1],[2],[3]],"api_damage":[[12],[12],[12],[12]]}}}
            """;
        var segment = pipeline.ProcessObservedResponse(Host + "api_req_sortie/battle", body, At, null).BattleSegments[0];

        director.BeginBattle(segment);
        await llm.NextAsync();
        // One reveal at a time, each followed by reading its prompt. If the line for any ship is
        // missing, Contains fails or NextAsync times out after ten seconds.
        foreach (var item in segment.Timeline.Where(i => i.Event.Target is not null))
        {
            director.OnReveal(item);
            Assert.Contains(item.Event.Target!.DisplayName + "が中破", await llm.NextAsync());
        }
    }

    /// <summary>
    /// Battle voice is switched on over the default settings. The voice backend gets the local
    /// host's address and a callback that always returns false.
    /// </summary>
    private static BattleTtsDirector Director(ILlmClient llm, Uri voice) => new(
        () => AppSettings.Default with { EnableBattleVoice = true },
        new OnnxHttpBattleVoiceBackend(new LlmGenerationGateway(() => llm), voice, _ => Task.FromResult(false)),
        new BattleVoicePlayer(),
        () => null);

    private sealed class RecordingClient : ILlmClient
    {
        private readonly Channel<string> prompts = Channel.CreateUnbounded<string>();

        public Task Hold { get; init; } = Task.CompletedTask;

        public async Task<string> CompleteAsync(string prompt, CancellationToken cancellationToken = default, string? systemPrompt = null, double? temperature = null, int? maxTokens = null)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The prompt is recorded before waiting on Hold, so NextAsync sees it while the reply
            // is still held.
            prompts.Writer.TryWrite(prompt);
            await Hold.WaitAsync(cancellationToken);
            return "了解";
        }

        /// <summary>
        /// The ten-second limit turns a missing prompt into a TimeoutException instead of a hang.
        /// </summary>
        public Task<string> NextAsync() => prompts.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10));
    }
}
