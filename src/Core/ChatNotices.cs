using System;
using System.Runtime.CompilerServices;

namespace LightGreen.Core
{
    /// <summary>
    /// Posts LightGreen's player-facing notices to the game's chat. The
    /// calls that touch the game's types sit in their own non-inlined
    /// methods, so under a game build that lacks them the failure surfaces
    /// inside TryPost, which returns false and leaves the caller to show the
    /// notice in the top-left corner instead.
    /// </summary>
    internal static class ChatNotices
    {
        internal const string Name = "LightGreen";

        private static bool _broken;

        internal static bool TryPost(string text)
        {
            // Once the chat has failed to load, every later call goes straight to the corner.
            if (_broken) return false;
            try { return Post(text ?? ""); }
            catch (Exception e) when (e is MissingMemberException or TypeLoadException)
            {
                // Fires once if the game no longer has what this was built
                // against; the corner takes over for the session.
                _broken = true;
                CoreLog.Source?.LogWarning("Couldn't post to the game's chat (" +
                    e.GetType().Name + ": " + e.Message +
                    "); LightGreen's messages show in the top-left corner instead.");
                return false;
            }
            catch (Exception) { return false; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool Post(string text)
        {
            // With no chat UI yet, false sends this notice to the corner.
            if (!SingletonBehaviour<TextChatUi>.HasInstance) return false;
            TextChatUi.ShowMessage(Line(text));
            return true;
        }

        // The tag wearing the Info slot's chat colour through UiSettings,
        // then the message with rich text left unparsed.
        // NoInlining keeps every game type out of the caller's frame.
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string Line(string text)
        {
            var settings = GameManager.UiSettings;
            // With no UiSettings the tag is plain, uncoloured text.
            return (settings != null
                    ? settings.ApplyColorTag(Name, TextHighlight.Info)
                    : Name)
                + ": "
                + GameManager.RichTextNoParse(text);
        }

        // How long, in seconds, the chat keeps a posted line before it has
        // faded: the chat UI's own message duration. Asked only after a line
        // was posted, so the chat is there.
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static float FadeDuration()
        {
            return TextChatUi.Instance.messageDuration;
        }
    }
}
