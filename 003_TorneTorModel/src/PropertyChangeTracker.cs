using System.Collections.Generic;

namespace TorneTor.Model
{
    /// <summary>
    /// Tracks changes made to properties of an object and records the changed property names.
    /// </summary>
    public class PropertyChangeTracker
    {
        /// <summary>
        /// Contains the names of changed values.
        /// </summary>
        private ISet<string> _changedValues;

        /// <summary>
        /// Indicates if the tracker is currently tracking changes.
        /// </summary>
        public bool IsTrackingChanges { get; set; }

        /// <summary>
        /// Checks if the tracker has noted any changes.
        /// </summary>
        /// <returns>True if property changes are recorded, otherwise false.</returns>
        public bool HasChanges()
        {
            // Both a missing set and an empty one count as no changes.
            return _changedValues is { Count: > 0 };
        }

        /// <summary>
        /// Resets the recorded change information.
        /// </summary>
        /// <remarks>Afterwards <see cref="HasChanges"/> always returns false until more changes are noted.</remarks>
        public void ResetChanges()
        {
            // The set is kept and emptied, so later changes reuse it.
            _changedValues?.Clear();
        }

        /// <summary>
        /// Resets a single change. If the name has no known change, nothing is changed.
        /// </summary>
        /// <param name="attributeName">Indicates which attribute change is removed. The parameter does not need to be a known change.</param>
        public void ResetChange(string attributeName)
        {
            _changedValues?.Remove(attributeName);
        }

        /// <summary>
        /// Determines which properties have changed.
        /// </summary>
        /// <returns>An empty set if no changes were recorded, otherwise the set of recorded changes.</returns>
        public ISet<string> ChangedProperties => _changedValues ?? new HashSet<string>();

        /// <summary>
        /// Checks if the attribute value has changed.
        /// </summary>
        /// <param name="name">Specifies which change is queried. The value does not need to be a recognized name.</param>
        /// <returns>True if the value is known, and has been changed.</returns>
        public bool HasChangedValue(string name)
        {
            // The comparison with true turns the null result of a missing set into false.
            return _changedValues?.Contains(name) == true;
        }

        private void NoteChange(string name)
        {
            // The set is created on the first recorded change, so objects that never change
            // allocate nothing; every other member must allow for it being null.
            _changedValues ??= new HashSet<string>();
            // Since this is a set, recording the same name twice keeps one entry.
            _changedValues.Add(name);
        }

        /// <summary>
        /// Records that a value is being set. If the value did not actually change, the method simply sets the value.
        /// </summary>
        /// <typeparam name="T">Any type that supports value comparison.</typeparam>
        /// <param name="name">The name of the value. This name is later used to check for changes (e.g. through <see cref="HasChangedValue"/> or <see cref="ChangedProperties"/>).</param>
        /// <param name="target">The current value.</param>
        /// <param name="value">The new value.</param>
        /// <remarks>If <see cref="IsTrackingChanges"/> is set to false, this method simply sets the value.</remarks>
        protected void SetValue<T>(string name, ref T target, T value)
        {
            // Only a real change is recorded, compared with EqualityComparer<T>.Default, so
            // setting the value it already holds adds no name. While tracking is off, nothing is
            // recorded, even for real changes.
            if (IsTrackingChanges && !EqualityComparer<T>.Default.Equals(target, value))
            {
                NoteChange(name);
            }
            // The assignment happens in every case, whether or not tracking is on or the value
            // changed.
            target = value;
        }
    }
}
