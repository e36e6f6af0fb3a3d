/*
 * A single shared queue of CodeAssistEvent items. Add enqueues an event and then raises
 * OnEventAdded so that listeners can pull items with Retrieve, which returns null once the queue
 * is empty. Clear only detaches the handlers; events already queued stay.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Garberia.UnityCodeAssist.Synchronizer.Model;

namespace Garberia.UnityCodeAssist.ProjectData
{
    public class EventQuery
    {
        public event Func<Task> OnEventAdded;

        public static EventQuery Instance => _instance.Value;
        readonly ConcurrentQueue<CodeAssistEvent> events = new ConcurrentQueue<CodeAssistEvent>();
        private static readonly Lazy<EventQuery> _instance = new Lazy<EventQuery>(() =>
        {
            return new EventQuery();
        });
        public bool DoesEventHasListeners()
        {
            return OnEventAdded != null;
        }
        public void Clear()
        {
            OnEventAdded = null;
        }
        public void Add(CodeAssistEvent.Type type, IMessage message = null)
        {
            var e = new CodeAssistEvent { type = type, Message = message };
            events.Enqueue(e);
            // The event is enqueued before the handlers run, so a handler that calls Retrieve can
            // already see it.
            OnEventAdded?.Invoke();
        }

        public CodeAssistEvent Retrieve()
        {
            if (events.TryDequeue(out CodeAssistEvent result))
            {
                return result;
            }
            else
            {
                return null;
            }
        }
    }
}
