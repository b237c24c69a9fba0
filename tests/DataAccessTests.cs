/*
 * Exercises DataAccess, the SqlClient counterpart of the MySQL class, on the same cases plus a
 * datetime column, a lookup inside a transaction and an error path. xUnit builds a new instance
 * for every test, and the constructor drops and recreates the notes table first. The tests check
 * results and, for most calls, that the connection ends closed.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using Xunit;
using com.alrato.zalrilor.FrameWork;

namespace com.alrato.zalrilor.FrameWork.Tests
{
    /// <summary>
    /// Runs against the TDS stand-in (stubs/tds_server.py) that test.sh starts, through "ConnectString"
    /// in App.config.
    /// </summary>
    public class DataAccessTests
    {
        private readonly DataAccess _db = new DataAccess();

        public DataAccessTests()
        {
            _db.ExecuteNonQuery("DROP TABLE IF EXISTS notes");
            _db.ExecuteNonQuery("CREATE TABLE notes (id int PRIMARY KEY, title nvarchar(50), created datetime)");
        }

        private int Count()
        {
            // SQL Server returns COUNT(*) as a 32-bit int, so a plain unboxing cast works here.
            return (int)_db.ExecuteScalar("SELECT COUNT(*) FROM notes");
        }

        [Fact]
        public void ParameterizedInsertReadsBackThroughReaderScalarAndFill()
        {
            // The time has no fractional seconds, so the datetime type's rounding to about three
            // milliseconds leaves it unchanged and it compares equal on read.
            DateTime created = new DateTime(2026, 3, 1, 8, 30, 0);
            Assert.Equal(1, _db.ExecuteNonQuery("INSERT INTO notes (id, title, created) VALUES (@id, @title, @created)",
                new SqlParameter("@id", 1), new SqlParameter("@title", "危险 'quoted'"), new SqlParameter("@created", created)));

            using (SqlDataReader reader = _db.ExecuteReader("SELECT title, created FROM notes WHERE id = @id", new SqlParameter("@id", 1)))
            {
                Assert.True(reader.Read());
                Assert.Equal("危险 'quoted'", reader.GetString(0));
                Assert.Equal(created, reader.GetDateTime(1));
            }
            // After the reader is disposed, DisConnect closes the connection before the scalar and
            // fill calls run.
            _db.DisConnect();

            Assert.Equal("危险 'quoted'", _db.ExecuteScalar("SELECT title FROM notes WHERE id = @id", new SqlParameter("@id", 1)));

            DataSet dataset = new DataSet();
            _db.FillDataSet(new SqlCommand("SELECT id, title FROM notes"), dataset);
            Assert.Equal(1, dataset.Tables[0].Rows.Count);
            Assert.Equal("危险 'quoted'", dataset.Tables[0].Rows[0]["title"]);
            // Scalar and fill outside a transaction are expected to close the connection they
            // opened.
            Assert.Equal(ConnectionState.Closed, _db.Connection.State);
        }

        [Fact]
        public void RollbackLeavesNothingAndCommitKeepsTheRows()
        {
            _db.BeginTransaction();
            _db.ExecuteNonQuery("INSERT INTO notes (id, title) VALUES (1, 'gone')");
            // Inside the transaction, Count already sees the uncommitted row.
            Assert.Equal(1, Count());
            _db.Rollback();
            Assert.Equal(0, Count());

            _db.BeginTransaction();
            _db.ExecuteNonQuery("INSERT INTO notes (id, title) VALUES (2, 'kept')");
            _db.Commit();
            Assert.Equal(1, Count());
            // Commit also leaves the connection closed.
            Assert.Equal(ConnectionState.Closed, _db.Connection.State);

            // An instance left with its transaction open must not throw when it is finalized.
            DataAccess abandoned = new DataAccess();
            abandoned.BeginTransaction();
            // Finalize is protected, so reflection calls it directly. The Rollback afterwards ends
            // the transaction that is still open.
            typeof(DataAccess).GetMethod("Finalize", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(abandoned, null);
            abandoned.Rollback();
        }

        [Fact]
        public void GetColumnLengthGivesBytesAndMinusOneForAMissingColumn()
        {
            // nvarchar stores two bytes per character, so nvarchar(50) reports 100, and a missing
            // column gives -1.
            Assert.Equal(100, _db.GetColumnLength("notes", "title"));
            Assert.Equal(-1, _db.GetColumnLength("notes", "missing"));

            // Inside a transaction its reader is closed before the next command.
            _db.BeginTransaction();
            // Inside a transaction the lookup and the insert share one connection, and SqlClient
            // allows only one open reader per connection without MARS, so the insert proves the
            // lookup's reader was released.
            Assert.Equal(100, _db.GetColumnLength("notes", "title"));
            Assert.Equal(1, _db.ExecuteNonQuery("INSERT INTO notes (id, title) VALUES (1, 'x')"));
            _db.Commit();
        }

        [Fact]
        public void GetDateGivesTheServerClock()
        {
            Assert.InRange(_db.GetDate(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void ASqlErrorComesBackAsSqlException()
        {
            // The insert targets a table that does not exist. The server error comes back as
            // SqlException, and the next assertion checks that the connection was still closed.
            Assert.Throws<SqlException>(() => _db.ExecuteNonQuery("INSERT INTO missing_table VALUES (1)"));
            Assert.Equal(ConnectionState.Closed, _db.Connection.State);
        }
    }
}
