/*
 * Maps timeline event ids to endpoint types and dispatches entries to them. Initialize scans the
 * assembly that holds TimelineEndpointAttribute and registers each id of each attributed class;
 * RegisterEndpoint<T> adds single types. Dispatch looks up the type for the id, resolves an
 * instance through the resolution root, hands it this configuration so it can forward to other
 * ids, and returns its processing task. Ids must be unique, so calling Initialize twice throws on
 * the first repeated id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Rest.Clients.Timeline;
using TorneTor.Service.Timeline.Endpoints;
using TorneTor.Utils;
using Ninject.Syntax;

namespace TorneTor.Service.Sync
{
    public sealed class TimelineDispatcherConfiguration : ITimelineDispatcherConfiguration, IDisposable
    {
        private readonly IResolutionRoot _resolutionRoot;
        private readonly Dictionary<string, Type> _endpoints = new Dictionary<string, Type>();

        public TimelineDispatcherConfiguration(IResolutionRoot resolutionRoot)
        {
            _resolutionRoot = resolutionRoot;
        }

        public void Initialize()
        {
            LoadEndpointsFromAssembly();
        }

        private void LoadEndpointsFromAssembly()
        {
            // Only that one assembly is scanned; endpoints elsewhere must be added with
            // RegisterEndpoint<T>.
            foreach (var type in typeof (TimelineEndpointAttribute).Assembly.GetTypes())
            {
                var endpointAttr = type.GetCustomAttribute<TimelineEndpointAttribute>();
                if (endpointAttr == null)
                {
                    continue;
                }

                foreach (var timelineId in endpointAttr.TimelineEventIds)
                {
                    RegisterEndpoint(timelineId, type);
                }
            }
        }

        public List<string> GetDispatchedTypes()
        {
            return _endpoints.Keys.ToList();
        }

        public Task DispatchAsync(TimelineEntry entry, string userId, CancellationToken cToken)
        {
            return DispatchAsync(entry.Type, entry, userId, cToken);
        }

        public Task DispatchAsync(string timelineId, TimelineEntry entry, string userId, CancellationToken cToken)
        {
            // An unregistered id throws rather than being ignored, so callers must only pass ids
            // listed by GetDispatchedTypes.
            if (!_endpoints.TryGetValue(timelineId, out var endpointType))
            {
                throw new InvalidOperationException($"No endpoint of type '{timelineId}' is registered.");
            }

            var endpoint = _resolutionRoot.SafeGet(endpointType) as TimelineEventEndpoint;
            // Load must run before processing so that ForwardEndpointProcessing inside the
            // endpoint has a dispatcher to call.
            endpoint.Load(this);

            return endpoint.ProcessEventAsync(entry, userId, cToken);
        }

        public void RegisterEndpoint<T>()
            where T : TimelineEventEndpoint
        {
            // The attribute is declared with Inherited = false, so a subclass of an attributed
            // endpoint needs its own attribute or this throws.
            var attribute = typeof(T).GetCustomAttribute<TimelineEndpointAttribute>();
            if (attribute == null)
            {
                throw new ArgumentException("Type " + typeof(T).Name + " is missing TimelineEndpointAttribute");
            }

            foreach (var timelineEvent in attribute.TimelineEventIds)
            {
                RegisterEndpoint(timelineEvent, typeof(T));
            }
        }

        private void RegisterEndpoint(string timelineEvent, Type endpointType)
        {
            // TryAdd fails on a duplicate id, and the first registration is kept.
            if (!_endpoints.TryAdd(timelineEvent, endpointType))
            {
                throw new InvalidOperationException($"An endpoint of type '{timelineEvent}' has already been registered.");
            }
        }

        public void Dispose()
        {
            // After this every dispatch throws, because the map is empty.
            _endpoints.Clear();
        }
    }
}
