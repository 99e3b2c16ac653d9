/*
 * Checks that SpriteAtlasFrameList.Parse turns an atlas JSON into frames keyed by name, dropping
 * rotated frames and frames of zero size.
 */
using System.Text;
using KantaiCommsRoom.Core.Battle.Presentation;
using KantaiCommsRoom.Windows.Browser;

namespace KantaiCommsRoom.Tests.Browser;

public sealed class SpriteAtlasFrameListTests
{
    [Fact]
    public void FramesAreReadByNameAndRotatedOrEmptyOnesLeftOut()
    {
        // id_31 is plain, id_32 is rotated, and id_33 has zero width and no rotated flag, so only
        // id_31 should be kept.
        var frames = SpriteAtlasFrameList.Parse(Encoding.UTF8.GetBytes("""
            {"frames":{
              "common_itemicons_id_31":{"frame":{"x":75,"y":0,"w":75,"h":75},"rotated":false},
              "common_itemicons_id_32":{"frame":{"x":0,"y":75,"w":75,"h":75},"rotated":true},
              "common_itemicons_id_33":{"frame":{"x":0,"y":150,"w":0,"h":75}}},
             "meta":{"image":"common_itemicons.png"}}
            """));

        var frame = Assert.Single(frames);
        Assert.Equal("common_itemicons_id_31", frame.Key);
        // x, y, w and h are carried over as written in the atlas.
        Assert.Equal(new BattleVisualTextureFrame(75, 0, 75, 75), frame.Value);
    }
}
