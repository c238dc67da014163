using TorneTor.Persistence.Db;
using System.Data.Common;

namespace TorneTor.Resource.Settings;

/// <summary>
/// <para>This Interface defines the way how every single Setting is accessed, independent of its hard type.
/// It contains a name, as well as the fundamental getters and setters.</para>
/// </summary>
public interface ISetting
{

    /// <summary>
    /// The name of the setting, represents also how the settings file contains this particular setting.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// The type of the setting
    /// </summary>
    public string TypeName { get; }

    /// <summary>
    /// returns true if the setting still has its default value
    /// </summary>
    public bool IsDefault { get; }

    /// <summary>
    /// Returns true if the setting is set via windows Registry (or similar mechanisms)
    /// </summary>
    public bool IsSetInRegistry { get; }

    /// <summary>
    /// This function returns the value of the setting.
    /// </summary>
    /// <typeparam name="TValue">The type of the setting value. Must correspond to the creation of the setting.</typeparam>
    /// <returns>The setting value</returns>
    public TValue GetValue<TValue>() where TValue : IConvertible;

    /// <summary>
    /// This function sets the value of the setting.
    /// </summary>
    /// <typeparam name="TValue">The type of the setting value.</typeparam>
    /// <param name="value">The new value.</param>
    public void SetValue<TValue>(TValue value) where TValue : IConvertible;

    /// <summary>
    /// Tries to load the settingValue from the settings-table in the db
    /// </summary>
    public void TryLoadValueFromDatabase();

    /// <summary>
    /// Only affects this interface: Sets the databaseExcutor of this setting
    /// </summary>
    /// <param name="dbExecutor">the getter</param>
    internal void SetDbExecutor(IDbExecutor dbExecutor);

    internal void Refresh();

}
