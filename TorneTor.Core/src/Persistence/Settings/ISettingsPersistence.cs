/*
 * Stores settings under string keys; a value goes in as any IConvertible but always comes back as
 * a string.
 */
using System;
using TorneTor.Persistence.Settings;
using log4net;

namespace TorneTor.Persistence.Settings
{
    public interface ISettingsPersistence : ISQLitePersistence
    {
        void SetValue(string key, IConvertible value);
        string GetValue(string key);
    }
}
