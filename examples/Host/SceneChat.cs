// The game's text chat in a hole: the TextChatUi singleton that LightGreen's notices are posted to,
// and the UI settings (through GameManager) that colour the notice's tag.
using UnityEngine;

namespace LightGreen.Host
{
    internal static class SceneChat
    {
        internal static void Build()
        {
            GameManager.UiSettings ??= new UiSettings();
            // The HUD's canvas may hold the chat already.
            if (TextChatUi.HasInstance) return;
            var chat = new GameObject("Text Chat", typeof(RectTransform)).AddComponent<TextChatUi>();
            // Under the HUD canvas when the scene has one, as the game keeps it.
            if (GameplayScreenspaceUiCanvas.HasInstance)
                chat.transform.SetParent(GameplayScreenspaceUiCanvas.Instance.transform, false);
        }

        /// <summary>One line: whether the chat box is there and shown, at what size.</summary>
        internal static string Describe()
        {
            if (!TextChatUi.HasInstance) return "none in the scene";
            float size = TextChatUi.Instance.transform.localScale.x;
            return $"{(size < 0.01f ? "hidden" : "shown")} (size {size:0.####}), lines fade after {TextChatUi.Instance.messageDuration:0.#} s";
        }
    }
}
