/*
 * Where a notice goes: to chat, to the screen, or nowhere when it is Off.
 */
namespace LightGreen;

internal enum NoticeTarget {
    Chat = 0,
    Screen = 1,
    Off = 2,
}
