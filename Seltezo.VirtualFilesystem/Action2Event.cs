using System;

namespace Seltezo.VirtualFilesystem
{
    /// <summary>
    /// An event with zero arguments and no return type.
    /// </summary>
    public class Action2Event
    {
        /// <summary>
        /// Starts an event handler.
        /// </summary>
        /// <param name="a">The event handler</param>
        public Action2Event(Action a)
        {
            // A null handler leaves Event null, which Invoke tolerates.
            Event += a;
        }
        /// <summary>
        /// Adds an event handler.
        /// </summary>
        /// <param name="a">The event handler.</param>
        public void Add(Action a)
        {
            // Adding the same handler twice makes it run twice.
            Event += a;
        }
        /// <summary>
        /// Invokes the event handlers.
        /// </summary>
        public void Invoke()
        {
            // The null-conditional call skips invocation when no handler is attached, so Invoke on
            // an empty holder does nothing. Handlers run in the order they were added.
            Event?.Invoke();
        }
        /// <summary>
        /// The event handlers.
        /// </summary>
        public event Action Event;

        /// <summary>
        /// Converts <see cref="Action"/> to an event.
        /// </summary>
        /// <param name="a">The action.</param>
        /// <returns>A new event.</returns>
        public static implicit operator Action2Event(Action a) => new Action2Event(a);
    }
}
