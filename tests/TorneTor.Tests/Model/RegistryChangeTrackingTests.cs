/*
 * Checks that a PropertyChangeTracker subclass writes only its changed fields into an SQL UPDATE,
 * and that a flags property changes only the bits that really changed. An in-memory SQLite table
 * stands in for the Registry.
 */
using Microsoft.Data.Sqlite;
using TorneTor.Model.ChangeTracking;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Extensions;

namespace TorneTor.Tests.Model;

public class RegistryChangeTrackingTests
{
    /// <summary>
    /// Tracks properties the way the registry entry does.
    /// </summary>
    private class TrackedEntry : PropertyChangeTracker
    {
        private string _fileName;
        private RegistryStatus _status;

        public string FileName
        {
            get => _fileName;
            set => SetValue(nameof(FileName), ref _fileName, value);
        }

        public RegistryStatus Status
        {
            get => _status;
            set => SetValue(nameof(Status), ref _status, value);
        }
    }

    [Fact]
    public void UpdateWritesOnlyTheStatusBitsThatChanged()
    {
        var entry = new TrackedEntry { FileName = "a.txt", Status = RegistryStatus.Synced | RegistryStatus.Pinned };
        // Tracking starts after the initial values, so they are not counted as changes.
        entry.IsTrackingChanges = true;

        entry.FileName = "b.txt";
        // Net result: Pinned cleared and Incomplete set, while NEEDS_ICON_UPDATE is set and
        // cleared again, so it must not reach the row.
        entry.Status = (entry.Status & ~RegistryStatus.Pinned) | RegistryStatus.NEEDS_ICON_UPDATE;
        entry.Status |= RegistryStatus.Incomplete;
        entry.Status &= ~RegistryStatus.NEEDS_ICON_UPDATE;

        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        using var command = connection.CreateCommand();
        // The stored row got Conflict from elsewhere in the meantime; the update must keep it.
        long stored = (long)(RegistryStatus.Synced | RegistryStatus.Pinned | RegistryStatus.Conflict);
        command.CommandText = $"CREATE TABLE Registry (FileName TEXT, Status INTEGER); INSERT INTO Registry VALUES ('a.txt', {stored});";
        command.ExecuteNonQuery();

        // The table holds one row, so the UPDATE needs no WHERE.
        command.CommandText = $"UPDATE Registry SET {entry.CreateSqlUpdateFields()}";
        // The generated fields use @FileName, and only that parameter is supplied, so the Status
        // part needs none.
        command.Parameters.AddWithValue("@FileName", entry.FileName);
        command.ExecuteNonQuery();

        command.CommandText = "SELECT FileName, Status FROM Registry";
        using var reader = command.ExecuteReader();
        Assert.True(reader.Read());
        Assert.Equal("b.txt", reader.GetString(0));
        // Conflict, set only in the stored row, survives, which shows the update touches only the
        // changed bits.
        Assert.Equal(RegistryStatus.Synced | RegistryStatus.Conflict | RegistryStatus.Incomplete, (RegistryStatus)reader.GetInt64(1));
    }
}
