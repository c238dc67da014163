/*
 * Holds one typed setting value in memory and keeps it in step with two sources: a registry value
 * reached through callbacks, which wins whenever it is set, and a settings store reached through
 * an IDbExecutor. Refresh reads the registry state and then loads from the database. SetValue
 * writes the database first and only then updates the cached value, restoring both if conversion
 * or the change callback fails. SetDbExecutor must be called before any database read or write, or
 * those methods throw. Registry-only settings never load from the database and reject SetValue.
 */
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Settings;
using log4net;
using System;

namespace TorneTor.Resource.Settings;

public partial class Setting<T> : ISetting where T : IConvertible
{
    private readonly ILog _logger = LogManager.GetLogger(typeof(Setting<T>));

    private readonly SettingKey<T> _key;
    /// <summary>
    /// Updated only by RefreshRegistryState; while true, SetValue is ignored and database loads are
    /// skipped.
    /// </summary>
    private bool _isSetInRegistry;
    private readonly bool _registryOnly;
    private readonly Action<T>? _onValueChanged;
    private readonly bool _isConfidential;
    /// <summary>
    /// The cached value every read returns; it starts at the default and is replaced from the
    /// registry, the database or SetValue.
    /// </summary>
    private T _value;
    private readonly T _defaultValue;
    private IDbExecutor? _dbExecutor;
    private readonly Func<bool>? _isSetInRegistryCallback;
    private readonly Func<T>? _valueFromRegistryCallback;

    public string Name => _key.ToString();
    public string TypeName => typeof(T).Name;
    /// <summary>
    /// Uses object.Equals, so for a string setting whose default is null, a null value counts as
    /// default.
    /// </summary>
    public bool IsDefault => Equals(_value, _defaultValue);
    public bool IsSetInRegistry => _isSetInRegistry;

    public Setting(SettingKey<T> name, Func<bool>? isSetInRegistry = null, Func<T>? valueFromRegistry = null,
        T defaultValue = default, bool isConfidential = false, bool registryOnly = false, Action<T>? onValueChanged = null)
    {
        _key = name;
        _registryOnly = registryOnly;
        _isSetInRegistryCallback = isSetInRegistry;
        // A registry-only setting has no other source for its value, so both callbacks are
        // required up front.
        if (_registryOnly && _isSetInRegistryCallback == null)
        {
            throw new ArgumentException("isSetInRegistry needs to be set if registryOnly is set.", nameof(isSetInRegistry));
        }
        _valueFromRegistryCallback = valueFromRegistry;
        if (_registryOnly && _valueFromRegistryCallback == null)
        {
            throw new ArgumentException("valueFromRegistry needs to be set if registryOnly is set.", nameof(valueFromRegistry));
        }
        _value = _defaultValue = defaultValue;
        _isConfidential = isConfidential;
        _onValueChanged = onValueChanged;
    }

    public void Refresh()
    {
        // Registry state must be read first, since TryLoadValueFromDatabase skips the database
        // when the registry has a value.
        RefreshRegistryState();
        TryLoadValueFromDatabase();
    }

    public TValue GetValue<TValue>() where TValue : IConvertible
    {
        return ConvertValue<TValue>(_value);
    }

    public void SetValue<TValue>(TValue value) where TValue : IConvertible
    {
        if (_registryOnly)
        {
            throw new InvalidOperationException("This is a registry-only setting. Calling SetValue is not allowed.");
        }
        // A registry value overrides user changes, so the call returns silently without touching
        // the database.
        if (_isSetInRegistry)
        {
            return;
        }
        // Equal values, including both null, skip the database write and the change callback.
        if (_value == null && value == null || _value != null && value != null && _value.Equals(value))
        {
            return; // nothing to do
        }

        if (_dbExecutor == null)
        {
            throw new InvalidOperationException($"Call {nameof(SetDbExecutor)} before storing to database.");
        }

        // Kept so a failed conversion or callback can restore both the cache and the database.
        var preChangeValue = _value;

        // first try to set value in DB until we update the memory cache
        // this ensures both are consistent wrt. to failures 
        _dbExecutor.Execute<ISettingsPersistence>(p => p.SetValue(Name, value));

        try
        {
            _value = ConvertValue<TValue>(value);
            // The callback runs after the cache update; if it throws, the catch below restores the
            // old value, so a listener may have seen a value that is then rolled back.
            _onValueChanged?.Invoke(_value);
        }
        catch (Exception e)
        {
            // Try to restore DB value registered before. This is not guaranteed to succeed.
            _logger.Warn($"Failed to set settings value \"{Name}\"", e);
            _value = preChangeValue;
            try
            {
                _dbExecutor.Execute<ISettingsPersistence>(p => p.SetValue(Name, preChangeValue));
            }
            catch (Exception e1)
            {
                _logger.Warn($"Failed to roll back settings value \"{Name}\". Cache and DB have inconsistent values!", e1);
            }

            // The original exception is rethrown even when the rollback succeeded.
            throw;
        }
    }

    public void TryLoadValueFromDatabase()
    {
        if (_isSetInRegistry || _registryOnly)
        {
            // if we have set the value in the registry, we don't bother trying to get it from DB
            return;
        }
        // This check sits outside the try, so a missing executor throws, while read or conversion
        // failures below are only logged.
        if (_dbExecutor == null)
        {
            throw new InvalidOperationException($"Call {nameof(SetDbExecutor)} before loading from database.");
        }

        try
        {
            var value = _dbExecutor.Invoke<ISettingsPersistence, string?>(p => p.GetValue(Name));

            // No stored entry leaves the current value in place, such as the default.
            if (value == null)
            {
                return;
            }

            // The stored text is converted to T, for example "42" becomes 42 for an int setting; a
            // failure is logged and the cached value kept.
            _value = (T)Convert.ChangeType(value, typeof(T));
        }
        catch (Exception e)
        {
            _logger.Warn($"Failed to load settings value \"{Name}\" from database", e);
        }
    }

    public void SetDbExecutor(IDbExecutor dbExecutor)
    {
        _dbExecutor = dbExecutor;
    }

    public void RefreshRegistryState()
    {
        // Without a callback the setting is never treated as set in the registry.
        _isSetInRegistry = _isSetInRegistryCallback?.Invoke() ?? false;
        if (!_isSetInRegistry)
        {
            return;
        }
        if (_valueFromRegistryCallback == null)
        {
            throw new InvalidOperationException($"Is set in registry, but value callback is null on \"{Name}\"");
        }
        _value = _valueFromRegistryCallback.Invoke();
    }

    /// <summary>
    /// From the stored type to the type a caller reads; a null string stays null.
    /// </summary>
    private static TValue ConvertValue<TValue>(T value) where TValue : IConvertible
    {
        return (TValue)Convert.ChangeType(value, typeof(TValue));
    }

    /// <summary>
    /// From the type a caller writes to the stored type; a null string stays null.
    /// </summary>
    private static T ConvertValue<TValue>(TValue value) where TValue : IConvertible
    {
        return (T)Convert.ChangeType(value, typeof(T));
    }

    public override string ToString()
    {
        // Example: autoUploadChanges holding True from the registry, with a default of false,
        // prints "autoUploadChanges: True (R)"; a blank value prints <No value> even when
        // confidential, and a non-blank confidential value prints ***.
        var stringValue = _value?.ToString();
        return $"{Name}: {(string.IsNullOrWhiteSpace(stringValue) ? "<No value>" : _isConfidential ? "***" : stringValue)}{(_isSetInRegistry ? " (R)" : "")}{(_registryOnly ? " (RO)" : "")}{(IsDefault ? " (D)" : "")}";
    }
}
