/*
 * JSON payload instances exchange through shared memory: sender ID and event kind.
 */
namespace SetupTool.Helpers
{
    class InstanceMessage
    {
        public MessageType MessageType { get; set; }
        public string InstanceId { get; set; }
    }
}
