using KantaiCommsRoom.Windows.BattleVoice;

namespace KantaiCommsRoom.Tests.BattleVoice;

public sealed class VoiceLineSanitizerTests
{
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
        Assert.Equal("ナガト改二", BattleTtsDirector.ToKatakana("ながと改二"));
    }
}
