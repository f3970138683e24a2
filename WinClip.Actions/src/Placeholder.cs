/*
 * Declares an empty internal class with no members.
 */
namespace WinClip.Actions;

internal class Placeholder
{
}
