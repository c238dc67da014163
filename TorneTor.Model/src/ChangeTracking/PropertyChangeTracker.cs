using System.Collections.Generic;

namespace TorneTor.Model.ChangeTracking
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
        /// Contains the new values of changed properties that are not flag enums, by name.
        /// </summary>
        private IDictionary<string, object> _defaultChanges;

        /// <summary>
        /// Contains the bits added and removed on changed flag enum properties, by name.
        /// </summary>
        private IDictionary<string, FlagsChange> _flagsChanges;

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
            _defaultChanges?.Clear();
            _flagsChanges?.Clear();
        }

        /// <summary>
        /// Resets a single change. If the name has no known change, nothing is changed.
        /// </summary>
        /// <param name="attributeName">Indicates which attribute change is removed. The parameter does not need to be a known change.</param>
        public void ResetChange(string attributeName)
        {
            _changedValues?.Remove(attributeName);
            _defaultChanges?.Remove(attributeName);
            _flagsChanges?.Remove(attributeName);
        }

        /// <summary>
        /// Determines which properties have changed.
        /// </summary>
        /// <returns>An empty set if no changes were recorded, otherwise the set of recorded changes.</returns>
        public ISet<string> ChangedProperties => _changedValues ?? new HashSet<string>();

        /// <summary>
        /// The changed properties that are not flag enums, with their new values.
        /// </summary>
        public IDictionary<string, object> DefaultChanges => _defaultChanges ?? new Dictionary<string, object>();

        /// <summary>
        /// The changed flag enum properties, with the bits added and removed since the last reset.
        /// </summary>
        public IDictionary<string, FlagsChange> FlagsChanges => _flagsChanges ?? new Dictionary<string, FlagsChange>();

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

        private void NoteDefaultChange(string name, object value)
        {
            _defaultChanges ??= new Dictionary<string, object>();
            _defaultChanges[name] = value;
        }

        private void NoteFlagsChange(string name, long oldBits, long newBits)
        {
            _flagsChanges ??= new Dictionary<string, FlagsChange>();
            if (!_flagsChanges.TryGetValue(name, out var change))
            {
                change = new FlagsChange();
                _flagsChanges.Add(name, change);
            }

            // The bits are kept relative to the value before the first change: a bit set and
            // cleared again is neither added nor removed.
            long added = newBits & ~oldBits;
            long removed = oldBits & ~newBits;
            change.BitsAdded = (change.BitsAdded & ~removed) | added;
            change.BitsRemoved = (change.BitsRemoved & ~added) | removed;
        }

        private static bool IsFlagsEnum(Type type)
        {
            return type.IsEnum && type.IsDefined(typeof(FlagsAttribute), false);
        }

        private static long ToBits<T>(T value)
        {
            // Enums on ulong keep their upper bit, which becomes the sign bit of the long.
            return Type.GetTypeCode(typeof(T)) == TypeCode.UInt64
                ? unchecked((long)Convert.ToUInt64(value))
                : Convert.ToInt64(value);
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
                // Flag enums record the bits that changed, every other type its new value.
                if (IsFlagsEnum(typeof(T)))
                {
                    NoteFlagsChange(name, ToBits(target), ToBits(value));
                }
                else
                {
                    NoteDefaultChange(name, value);
                }
                NoteChange(name);
            }
            // The assignment happens in every case, whether or not tracking is on or the value
            // changed.
            target = value;
        }
    }
}
