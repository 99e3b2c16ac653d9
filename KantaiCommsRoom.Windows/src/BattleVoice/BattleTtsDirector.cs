using System.Text;
using KantaiCommsRoom.Windows.Services;
using Serilog;

namespace KantaiCommsRoom.Windows.BattleVoice;

/// <summary>
/// Speaks battle and port voice lines one at a time: text is synthesized by the voice backend and
/// played at the battle voice volume. Lines queued for a battle still finish after it ends; they are
/// dropped when the next battle starts or the LLM stops.
/// </summary>
internal sealed partial class BattleTtsDirector
{
    private readonly Func<AppSettings> getSettings;
    private readonly OnnxHttpBattleVoiceBackend backend;
    private readonly BattleVoicePlayer player;
    private readonly Func<string?> currentNodeLabel;
    private readonly SemaphoreSlim speechGate = new(1, 1);
    private readonly Lock battleGate = new();
    private CancellationTokenSource? battleCancellation;

    public BattleTtsDirector(
        Func<AppSettings> getSettings,
        OnnxHttpBattleVoiceBackend backend,
        BattleVoicePlayer player,
        Func<string?> currentNodeLabel)
    {
        this.getSettings = getSettings;
        this.backend = backend;
        this.player = player;
        this.currentNodeLabel = currentNodeLabel;
    }

    /// <summary>
    /// Ends the battle for new lines; those already queued finish. With dropQueuedLines they are
    /// dropped and the one playing stops.
    /// </summary>
    public void EndBattle(bool dropQueuedLines = false)
    {
        CancellationTokenSource? ended = null;
        lock (battleGate)
        {
            battleId = null;
            if (dropQueuedLines)
            {
                ended = battleCancellation;
                battleCancellation = null;
            }
        }

        if (ended is null)
        {
            return;
        }

        ended.Cancel();
        ended.Dispose();
        player.Stop();
    }

    /// <summary>
    /// Speaks the text as it is, after any line already speaking.
    /// </summary>
    public async Task SpeakTextAsync(
        string text,
        string tone = "通常",
        string? effect = null,
        CancellationToken cancellationToken = default)
    {
        await speechGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var wav = await backend.SynthesizeAsync(text, tone, effect, cancellationToken).ConfigureAwait(false);
            await player.PlayAsync(wav, getSettings().BattleVoiceVolume, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            speechGate.Release();
        }
    }

    /// <summary>
    /// 意見具申: names the heavily damaged ships (already in reading form) and advises retreat.
    /// </summary>
    public Task SpeakRetreatAdvisoryAsync(
        IReadOnlyList<string> heavilyDamagedShipNames,
        CancellationToken cancellationToken = default) =>
        SpeakTextAsync(
            $"提督、意見具申します。{string.Join("、", heavilyDamagedShipNames)}が大破しています。これ以上の進撃は危険です、撤退を進言します。",
            "大破",
            cancellationToken: cancellationToken);

    /// <summary>
    /// Converts hiragana to katakana so the voice reads a ship's reading as a name; other characters
    /// are kept. Null stays null.
    /// </summary>
    public static string? ToKatakana(string? text)
    {
        if (text is null)
        {
            return null;
        }

        var builder = new StringBuilder(text.Length);
        foreach (var character in text)
        {
            builder.Append(character is >= '\u3041' and <= '\u3096' or '\u309D' or '\u309E'
                ? (char)(character + 0x60)
                : character);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Writes a line with the LLM (or uses the fallback) and speaks it, unless the battle has ended.
    /// </summary>
    private async Task SpeakBattleLineAsync(string situation, string tone, string fallbackLine, CancellationToken battleToken)
    {
        try
        {
            var line = await backend.GenerateLineAsync(situation, tone, battleToken).ConfigureAwait(false) ?? fallbackLine;
            if (!getSettings().EnableBattleVoice)
            {
                return;
            }

            await SpeakTextAsync(line, tone, cancellationToken: battleToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (battleToken.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            Log.Debug(exception, "BattleVoice: 戦闘ボイスの発話に失敗(無視)");
        }
    }
}
