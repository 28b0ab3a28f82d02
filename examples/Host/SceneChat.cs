// The game's text chat in a hole: the UI settings (through GameManager) that colour the notice's tag,
// and a look at the TextChatUi that LightGreen's notices are posted to.

namespace LightGreen.Host
{
    internal static class SceneChat
    {
        // The chat itself stands on the HUD's canvas, which SceneHud builds.
        internal static void Build() => GameManager.UiSettings ??= new UiSettings();

        /// <summary>One line: whether the chat box is there and shown, at what size.</summary>
        internal static string Describe()
        {
            if (!TextChatUi.HasInstance) return "none in the scene";
            float size = TextChatUi.Instance.transform.localScale.x;
            return $"{(size < 0.01f ? "hidden" : "shown")} (size {size:0.####}), lines fade after {TextChatUi.Instance.messageDuration:0.#} s";
        }
    }
}
