/*
 * Exercises DataAccess_MySql against a live database. xUnit builds a new class instance for every
 * test, and the constructor drops and recreates the notes table, so each test starts with an empty
 * table. The tests cover parameterized commands through the reader, scalar and DataSet paths,
 * rollback and commit, column length lookup and the server clock, and check that the connection
 * ends closed.
 */
using System;
using System.Data;
using System.Reflection;
using MySql.Data.MySqlClient;
using Xunit;
using com.alrato.zalrilor.FrameWork;

namespace com.alrato.zalrilor.FrameWork.Tests
{
    /// <summary>
    /// Runs against the MariaDB that test.sh starts, through "ConnectString_API" in App.config.
    /// </summary>
    public class DataAccessMySqlTests
    {
        private readonly DataAccess_MySql _db = new DataAccess_MySql();

        public DataAccessMySqlTests()
        {
            _db.ExecuteNonQuery("DROP TABLE IF EXISTS notes");
            _db.ExecuteNonQuery("CREATE TABLE notes (id INT PRIMARY KEY, title NVARCHAR(50)) CHARACTER SET utf8mb4");
        }

        private int Count()
        {
            // MySQL returns COUNT(*) as a 64-bit integer, so Convert.ToInt32 is used where a
            // direct cast to int would fail.
            return Convert.ToInt32(_db.ExecuteScalar("SELECT COUNT(*) FROM notes"));
        }

        [Fact]
        public void ParameterizedInsertReadsBackThroughReaderScalarAndFill()
        {
            // The title mixes Chinese text and a single quote, so it shows that parameters carry
            // both into the utf8mb4 column unchanged.
            Assert.Equal(1, _db.ExecuteNonQuery("INSERT INTO notes (id, title) VALUES (@id, @title)",
                new MySqlParameter("@id", 1), new MySqlParameter("@title", "危险 'quoted'")));

            using (MySqlDataReader reader = _db.ExecuteReader("SELECT title FROM notes WHERE id = @id", new MySqlParameter("@id", 1)))
            {
                Assert.True(reader.Read());
                Assert.Equal("危险 'quoted'", reader.GetString(0));
            }
            // Only the reader path is followed by an explicit DisConnect. The final assertion
            // expects the scalar and fill calls to leave the connection closed on their own.
            _db.DisConnect();

            Assert.Equal("危险 'quoted'", _db.ExecuteScalar("SELECT title FROM notes WHERE id = @id", new MySqlParameter("@id", 1)));

            DataSet dataset = new DataSet();
            _db.FillDataSet(new MySqlCommand("SELECT id, title FROM notes"), dataset);
            Assert.Equal(1, dataset.Tables[0].Rows.Count);
            Assert.Equal("危险 'quoted'", dataset.Tables[0].Rows[0]["title"]);
            Assert.Equal(ConnectionState.Closed, _db.Connection.State);
        }

        [Fact]
        public void RollbackLeavesNothingAndCommitKeepsTheRows()
        {
            _db.BeginTransaction();
            _db.ExecuteNonQuery("INSERT INTO notes (id, title) VALUES (1, 'gone')");
            // Count runs inside the open transaction and already sees the uncommitted row.
            Assert.Equal(1, Count());
            _db.Rollback();
            Assert.Equal(0, Count());

            _db.BeginTransaction();
            _db.ExecuteNonQuery("INSERT INTO notes (id, title) VALUES (2, 'kept')");
            _db.Commit();
            Assert.Equal(1, Count());
            Assert.Equal(ConnectionState.Closed, _db.Connection.State);

            // An instance left with its transaction open must not throw when it is finalized.
            DataAccess_MySql abandoned = new DataAccess_MySql();
            abandoned.BeginTransaction();
            // Finalize is protected, so reflection calls it directly. The later Rollback then ends
            // the transaction the abandoned instance opened.
            typeof(DataAccess_MySql).GetMethod("Finalize", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(abandoned, null);
            abandoned.Rollback();
        }

        [Fact]
        public void GetColumnLengthGivesCharactersAndMinusOneForAMissingColumn()
        {
            // NVARCHAR(50) reports 50 here, counted in characters, while the SqlClient tests
            // expect 100 for the same column.
            Assert.Equal(50, _db.GetColumnLength("notes", "title"));
            Assert.Equal(-1, _db.GetColumnLength("notes", "missing"));
        }

        [Fact]
        public void GetDateGivesTheServerClock()
        {
            // A window of one minute either way allows for clock skew between the test host and
            // the database, and for the call's latency.
            Assert.InRange(_db.GetDate(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }
    }
}
