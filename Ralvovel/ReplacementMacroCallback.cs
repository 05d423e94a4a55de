/*
 * Delegate that produces a replacement macro's text from its arguments.
 */
namespace Ralvovel
{
    public delegate string ReplacementMacroCallback(ReplacementMacroArgs args);
}
