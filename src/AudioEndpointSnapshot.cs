/*
 * Id and friendly name of an active endpoint as read once; AudioEndpointRecovery reconnects when
 * the Id differs.
 */
namespace BelsaNor
{
    internal sealed class AudioEndpointSnapshot
    {
        public AudioEndpointSnapshot(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; private set; }
        public string Name { get; private set; }
    }
}
