// Stand-in for the outside message bus client (Convey.MessageBrokers): a publisher that keeps each message
// in an in-process queue.

using System.Threading.Channels;

namespace Convey.MessageBrokers
{
    public interface IBusPublisher
    {
        Task PublishAsync<T>(T message) where T : class;
    }

    public class InProcessBusPublisher : IBusPublisher
    {
        private readonly Channel<object> _queue = Channel.CreateUnbounded<object>();

        /// <summary>The published messages, in order; a subscriber reads them from here.</summary>
        public ChannelReader<object> Messages => _queue.Reader;

        public Task PublishAsync<T>(T message) where T : class => _queue.Writer.WriteAsync(message).AsTask();
    }
}
