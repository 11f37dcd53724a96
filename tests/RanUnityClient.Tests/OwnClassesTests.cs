/*
 * Checks that CoverParentImage scales a 1000 x 500 sprite to cover a 1920 x 1080 parent, centred
 * with the sprite's shape kept, and that after the parent is resized the next engine frame sizes
 * it again.
 */
using RanUnityClient.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace RanUnityClient.Tests
{
    public class OwnClassesTests
    {
        [Fact]
        public void ACoverPictureFillsItsParentKeepingTheArtsShapeAndRefitsWhenTheParentChanges()
        {
            var parent = new GameObject("Canvas", typeof(RectTransform));
            var room = (RectTransform)parent.transform;
            room.sizeDelta = new Vector2(1920f, 1080f);
            var art = new GameObject("SplashArt", typeof(RectTransform), typeof(Image));
            art.transform.SetParent(parent.transform, false);
            art.GetComponent<Image>().sprite = Sprite.Create(new Texture2D(1000, 500), new Rect(0f, 0f, 1000f, 500f), new Vector2(0.5f, 0.5f));
            var cover = art.AddComponent<CoverParentImage>();
            cover.Apply();
            var rect = (RectTransform)art.transform;
            // 1920/1000 is below 1080/500, so the height decides: 2160 x 1080, centred.
            Assert.Equal(new Vector2(2160f, 1080f), rect.sizeDelta);
            Assert.Equal(Vector2.zero, rect.anchoredPosition);
            room.sizeDelta = new Vector2(1000f, 1000f);
            // The new parent size only takes effect after a frame has run, so the assertion below
            // would see the old size without this call.
            EngineHost.RunFrame();
            // For a square 1000 parent, 1000/1000 = 1 is below 1000/500 = 2, so the height decides
            // again: 1000 x 2 = 2000 wide and 1000 high.
            Assert.Equal(new Vector2(2000f, 1000f), rect.sizeDelta);
            Object.DestroyImmediate(parent);
        }
    }
}
