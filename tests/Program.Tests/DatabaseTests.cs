/*
 * Runs the views' connection string and query texts against the shipped SQLite database, checking
 * the Maps table and the item tables. Fill runs a query through a data adapter into a DataTable,
 * wrapping an optional search text in % wildcards for the @searchQuery parameter. AssertPng
 * requires a cell to hold a byte array whose first eight bytes equal PngSignature. Each test opens
 * its own connection, disposed when the method ends.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using Xunit;

namespace RedDead2UnofficialGuide.Tests
{
    /// <summary>
    /// Runs the views' own connection string and query texts against the shipped database file.
    /// </summary>
    public class DatabaseTests
    {
        private const string ConnectionString = "Data Source=|DataDirectory|/Database/ProjectRedDeadImages.db;Version=3;";

        private static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        private static DataTable Fill(SQLiteConnection connection, string query, string searchQuery = null)
        {
            SQLiteCommand command = new SQLiteCommand(query, connection);
            if (searchQuery != null)
            {
                // The wildcards make LIKE match the text anywhere in a name, e.g. "PIE" is sent as
                // "%PIE%".
                command.Parameters.AddWithValue("@searchQuery", "%" + searchQuery + "%");
            }
            DataTable dataTable = new DataTable();
            new SQLiteDataAdapter(command).Fill(dataTable);
            return dataTable;
        }

        private static void AssertPng(object data)
        {
            byte[] imageData = Assert.IsType<byte[]>(data);
            // Only the first eight bytes are compared; a shorter array yields fewer elements and
            // fails the equality.
            Assert.Equal(PngSignature, imageData.Take(8));
        }

        [Fact]
        public void MapsListNamesAndGiveAPngPerNameAndNullForAnUnknownName()
        {
            using SQLiteConnection connection = new SQLiteConnection(ConnectionString);
            connection.Open();

            List<string> names = Fill(connection, "SELECT Name FROM Maps").Rows.Cast<DataRow>().Select(row => row["Name"].ToString()).ToList();
            Assert.True(names.Count >= 2);

            // One command serves every lookup, so its parameters are cleared each time to keep a
            // single @Name.
            SQLiteCommand command = new SQLiteCommand("SELECT Data FROM Maps WHERE Name = @Name", connection);
            foreach (string name in names)
            {
                command.Parameters.Clear();
                command.Parameters.AddWithValue("@Name", name);
                AssertPng(command.ExecuteScalar());
            }

            command.Parameters.Clear();
            command.Parameters.AddWithValue("@Name", "No Such Map");
            // A name with no matching row gives null from ExecuteScalar rather than throwing.
            Assert.Null(command.ExecuteScalar());
        }

        [Theory]
        [InlineData("Provisions")]
        [InlineData("Tonics")]
        public void ItemsOfACategoryComeInNameOrderWithAPngEach(string selectedItem)
        {
            using SQLiteConnection connection = new SQLiteConnection(ConnectionString);
            connection.Open();

            // The table name is built from the theory data, e.g. "Tonics" gives ItemsTonics, since
            // a table name can't be a parameter.
            DataRow[] rows = Fill(connection, $"SELECT Name, Data FROM Items{selectedItem} ORDER BY Name").Rows.Cast<DataRow>().ToArray();

            Assert.True(rows.Length >= 2);
            List<string> names = rows.Select(row => row["Name"].ToString()).ToList();
            // The returned names must already equal their ordinal sort, so uppercase letters sort
            // before lowercase ones.
            Assert.Equal(names.OrderBy(name => name, System.StringComparer.Ordinal), names);
            foreach (DataRow row in rows)
            {
                AssertPng(row["Data"]);
            }
        }

        [Fact]
        public void SearchIgnoresCaseAndFindsOnlyNamesHoldingTheText()
        {
            using SQLiteConnection connection = new SQLiteConnection(ConnectionString);
            connection.Open();

            DataTable dataTable = Fill(connection, "SELECT Name, Data FROM ItemsProvisions WHERE LOWER(Name) LIKE LOWER(@searchQuery) ORDER BY Name", "PIE");
            // Both tables share the Name and Data columns, so Merge appends the tonic rows to the
            // provision rows.
            dataTable.Merge(Fill(connection, "SELECT Name, Data FROM ItemsTonics WHERE LOWER(Name) LIKE LOWER(@searchQuery) ORDER BY Name", "PIE"));

            List<string> names = dataTable.Rows.Cast<DataRow>().Select(row => row["Name"].ToString()).ToList();
            Assert.Contains("Apple Pie", names);
            // Both sides are lowered in SQL, so "PIE" finds "Apple Pie", and every hit must
            // contain "pie".
            Assert.All(names, name => Assert.Contains("pie", name.ToLowerInvariant()));
        }
    }
}
