/*
 * Internal two-value marker distinguishing start messages from exit messages.
 */
namespace SetupTool.Helpers
{
    internal enum MessageType
    {
        Start,
        Exit
    }
}
