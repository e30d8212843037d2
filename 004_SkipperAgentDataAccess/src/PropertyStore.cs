/*
 * Stores named settings as text rows in a SQLite Properties table keyed by Name. The public
 * overloads each open a connection through DatabaseBootstrapper for one call and dispose it
 * afterwards, while the internal overloads reuse a connection the caller already holds. Every
 * typed getter reads through GetString, which passes a row's value through
 * DataProtectionService.Unprotect when that row's IsEncrypted flag is set. Every setter turns its
 * value into invariant-culture text and writes it through Upsert, which passes the value through
 * Protect when the caller asks for encryption.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Globalization;





namespace Skipper.Agent.DataAccess;

public static class PropertyStore
{
    public static string? GetString(string databasePath, string name)
    {
        using var connection = DatabaseBootstrapper.OpenConnection(databasePath);
        return GetString(connection, name);
    }

    public static bool? GetBoolean(string databasePath, string name)
    {
        using var connection = DatabaseBootstrapper.OpenConnection(databasePath);
        return GetBoolean(connection, name);
    }

    public static int? GetInt32(string databasePath, string name)
    {
        using var connection = DatabaseBootstrapper.OpenConnection(databasePath);
        return GetInt32(connection, name);
    }

    public static void SetString(string databasePath, string name, string? value, bool isEncrypted = false)
    {
        using var connection = DatabaseBootstrapper.OpenConnection(databasePath);
        SetString(connection, name, value, isEncrypted);
    }

    public static void SetBoolean(string databasePath, string name, bool value)
    {
        using var connection = DatabaseBootstrapper.OpenConnection(databasePath);
        SetBoolean(connection, name, value);
    }

    public static void SetInt32(string databasePath, string name, int value, bool isEncrypted = false)
    {
        using var connection = DatabaseBootstrapper.OpenConnection(databasePath);
        SetInt32(connection, name, value, isEncrypted);
    }

    internal static string? GetString(SQLiteConnection connection, string name)
    {
        var row = TryReadProperty(connection, name);
        if (row is null)
        {
            return null;
        }

        // The flag stored on the row decides whether Unprotect runs, so a reader needs no
        // knowledge of how the value was written.
        return row.IsEncrypted
            ? DataProtectionService.Unprotect(row.Value)
            : row.Value;
    }

    internal static bool? GetBoolean(SQLiteConnection connection, string name)
    {
        var value = GetString(connection, name);
        if (value is null)
        {
            return null;
        }

        // Only "1" (exact) or "true" (any case) count as true, so "0", "yes", "" or "TRUE " all
        // read as false, while a missing row reads as null.
        return string.Equals(value, "1", StringComparison.Ordinal) ||
               string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
    }

    internal static int? GetInt32(SQLiteConnection connection, string name)
    {
        var value = GetString(connection, name);
        // int.Parse throws on text that is not an invariant integer or is out of Int32 range, for
        // example "abc" or "3000000000"; a missing row returns null instead.
        return value is null ? null : int.Parse(value, CultureInfo.InvariantCulture);
    }

    internal static void SetString(SQLiteConnection connection, string name, string? value, bool isEncrypted = false)
    {
        Upsert(connection, name, value, PropertyDataType.String, isEncrypted);
    }

    internal static void SetBoolean(SQLiteConnection connection, string name, bool value)
    {
        // Booleans are always stored unencrypted, as "1" or "0", which GetBoolean reads back.
        Upsert(connection, name, value ? "1" : "0", PropertyDataType.Boolean, false);
    }

    internal static void SetInt32(SQLiteConnection connection, string name, int value, bool isEncrypted = false)
    {
        // The invariant format keeps text such as "-5" independent of the machine's locale,
        // matching the invariant parse in GetInt32.
        Upsert(connection, name, value.ToString(CultureInfo.InvariantCulture), PropertyDataType.Int32, isEncrypted);
    }

    private static void Upsert(
        SQLiteConnection connection,
        string name,
        string? value,
        PropertyDataType dataType,
        bool isEncrypted)
    {
        var storedValue = isEncrypted
            ? DataProtectionService.Protect(value)
            : value;
        // The round-trip "O" format gives an ISO 8601 UTC text, which sorts in time order as a
        // string.
        var timestamp = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);

        using var command = connection.CreateCommand();
        // SQLite accepts ON CONFLICT(Name) only if Name has a unique constraint. On update
        // CreatedAtUtc is left unchanged, so it keeps the first insert's time while UpdatedAtUtc
        // moves on.
        command.CommandText = """
                              INSERT INTO Properties (Name, Value, DataType, IsEncrypted, CreatedAtUtc, UpdatedAtUtc)
                              VALUES (@Name, @Value, @DataType, @IsEncrypted, @CreatedAtUtc, @UpdatedAtUtc)
                              ON CONFLICT(Name) DO UPDATE SET
                                Value = excluded.Value,
                                DataType = excluded.DataType,
                                IsEncrypted = excluded.IsEncrypted,
                                UpdatedAtUtc = excluded.UpdatedAtUtc;
                              """;
        command.Parameters.AddWithValue("@Name", name);
        // A null value is written as SQL NULL, which TryReadProperty maps back to a null Value.
        command.Parameters.AddWithValue("@Value", storedValue ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@DataType", (int)dataType);
        command.Parameters.AddWithValue("@IsEncrypted", isEncrypted ? 1 : 0);
        command.Parameters.AddWithValue("@CreatedAtUtc", timestamp);
        command.Parameters.AddWithValue("@UpdatedAtUtc", timestamp);
        command.ExecuteNonQuery();
    }

    private static PropertyRow? TryReadProperty(SQLiteConnection connection, string name)
    {
        using var command = connection.CreateCommand();
        command.CommandText = """
                              SELECT Value, DataType, IsEncrypted
                              FROM Properties
                              WHERE Name = @Name;
                              """;
        command.Parameters.AddWithValue("@Name", name);

        // SingleRow fits the one-row-per-Name rule; a name with no row yields null rather than an
        // error.
        using var reader = command.ExecuteReader(CommandBehavior.SingleRow);
        if (!reader.Read())
        {
            return null;
        }

        // Column indexes follow the SELECT order; only a stored 1 counts as encrypted.
        return new PropertyRow(
            reader.IsDBNull(0) ? null : reader.GetString(0),
            (PropertyDataType)reader.GetInt32(1),
            reader.GetInt32(2) == 1);
    }

    private sealed class PropertyRow
    {
        public PropertyRow(string? value, PropertyDataType dataType, bool isEncrypted)
        {
            Value = value;
            DataType = dataType;
            IsEncrypted = isEncrypted;
        }

        public string? Value { get; }

        public PropertyDataType DataType { get; }

        public bool IsEncrypted { get; }
    }
}
