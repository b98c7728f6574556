using Xunit;

namespace QuareTro.Tests
{
    public class ModTests
    {
        // 1. Mod load
        [Fact]
        public void MainMenuOpenCreatesManagerAndShowsItsTextureInTheBackground()
        {
            using var game = new TestGame();
            game.MainMenu.OnOpen();
            Assert.NotNull(VideoBackgroundManager.Instance);
            Assert.Same(VideoBackgroundManager.Instance.RenderTexture, game.Background.Texture);
            Assert.True(VideoBackgroundManager.Instance.RenderTexture.IsCreated());
        }
    }
}
