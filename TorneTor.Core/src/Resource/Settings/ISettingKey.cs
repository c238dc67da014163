namespace TorneTor.Resource.Settings;
/// <summary>
/// This interface is implemented by all setting names. The name is used to recognize settings in settings file and other settings methods.
/// </summary>
public interface ISettingKey
{
    string Name { get; }
}
