using System;

namespace ObdeNix.ALPR.WebServer.Playback.Plugins
{
    /// <summary>
    /// Orders competing plugin implementations: the highest priority wins when
    /// a single instance is resolved. Plugins without the attribute count as 0.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class PluginPriorityAttribute : Attribute
    {
        /// <summary>
        /// Any int; a negative value ranks below plugins that have no attribute.
        /// </summary>
        public int Priority { get; private set; }

        public PluginPriorityAttribute(int priority)
        {
            Priority = priority;
        }
    }
}
