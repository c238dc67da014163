/*
 * Lists the timeline event ids an endpoint class handles; it is not inherited, so each subclass
 * declares its own ids.
 */
using System;

namespace TorneTor.Service.Timeline.Endpoints
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class TimelineEndpointAttribute : Attribute
    {
        public string[] TimelineEventIds { get; }

        public TimelineEndpointAttribute(params string[] timelineIds)
        {
            TimelineEventIds = timelineIds;
        }
    }
}
