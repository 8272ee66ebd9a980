/*
 * Checks the coverage overlay that bubbles draw on the minimap, a HomeBubbleCoverage child under
 * each map image. Each child holds a RawImage whose texture is drawn and placed from the bubbles.
 * One texture is shared between the small and large maps, and overlapping bubbles merge into one.
 * Only the root of the current map mode is shown. The overlay is redrawn when the tint changes and
 * hidden when coverage is turned off.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace HomeBubble.Tests
{
    /// <summary>J9: the bubbles' coverage on both map images.</summary>
    public class MapTests
    {
        private static Transform Root(bool large) =>
            (large ? Minimap.instance.m_mapImageLarge : Minimap.instance.m_mapImageSmall).transform.Find("HomeBubbleCoverage");

        /// <summary>
        /// One RawImage child per texture, read in child order.
        /// </summary>
        private static Texture2D[] Textures(bool large) => Enumerable.Range(0, Root(large).childCount)
            .Select(i => (Texture2D)Root(large).GetChild(i).GetComponent<RawImage>().texture).ToArray();

        [Fact]
        public void CoverageShowsOnTheMapOfTheCurrentMode()
        {
            using var host = new Host();
            host.Bubble(Vector3.zero);
            Assert.True(Root(false).gameObject.activeSelf);
            Assert.False(Root(true).gameObject.activeSelf);
            Texture2D texture = Assert.Single(Textures(false));
            // The large map's root shows the very same texture object, not a copy.
            Assert.Same(texture, Assert.Single(Textures(true)));

            // Tint inside at fill alpha, an edge at edge alpha, clear outside.
            Color32[] pixels = texture.GetPixels32();
            // The middle row, which runs through the dome's centre.
            Color32[] row = pixels.Skip(texture.height / 2 * texture.width).Take(texture.width).ToArray();
            Assert.Equal(new Color32(0x4D, 0xB8, 0xFF, 60), row[texture.width / 2]);
            // Scanning the row from the left, the first visible pixel is the edge, at alpha 220.
            Assert.Equal(220, row.First(pixel => pixel.a > 0).a);
            Assert.Equal(0, pixels[0].a);

            // 256 px show a tenth of the 16384 m map, centred on the world's centre, as is the dome.
            foreach ((bool large, float size) in new[] { (false, 256f), (true, 1024f) })
            {
                Minimap.instance.SetMapMode(large ? Minimap.MapMode.Large : Minimap.MapMode.Small);
                Host.Frames(0.1f);
                Assert.True(Root(large).gameObject.activeSelf);
                Assert.False(Root(!large).gameObject.activeSelf);
                var image = (RectTransform)Root(large).GetChild(0);
                // The world's centre maps to the middle of the map image, half its size on each
                // axis.
                Assert.Equal(size / 2f, image.anchoredPosition.x, 3);
                Assert.Equal(size / 2f, image.anchoredPosition.y, 3);
                // Width in pixels is the metres the texture covers (half a metre per texel) times
                // pixels per metre, for example 256 / 1638.4 = 0.15625 on the small map.
                Assert.Equal(texture.width * 0.5f * size / 1638.4f, image.sizeDelta.x, 3);
            }

            Minimap.instance.SetMapMode(Minimap.MapMode.None);
            Host.Frames(0.1f);
            // With map mode None, both roots are hidden.
            Assert.False(Root(false).gameObject.activeSelf || Root(true).gameObject.activeSelf);
        }

        [Theory]
        [InlineData(30f, 1)]
        [InlineData(100f, 2)]
        public void OverlappingBubblesShareATextureRebuiltForTheTint(float apart, int textures)
        {
            using var host = new Host();
            host.Bubble(Vector3.zero);
            host.Bubble(new Vector3(apart, 0f, 0f));
            // Domes 30 m apart overlap and merge into one texture, while 100 m apart they stay
            // two.
            Assert.Equal(textures, Textures(false).Length);

            BubbleConfig.Tint.Value = "#FF0000";
            // After 1.1 s every texture is redrawn with the new tint at the 60 fill alpha.
            Host.Frames(1.1f);
            Assert.All(Textures(false), texture => Assert.Contains(new Color32(255, 0, 0, 60), texture.GetPixels32()));

            BubbleConfig.MapCoverage.Value = false;
            Host.Frames(0.1f);
            // Turning coverage off hides the overlay on the next frames.
            Assert.False(Root(false).gameObject.activeSelf);
        }
    }
}
