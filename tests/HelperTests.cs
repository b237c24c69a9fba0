/*
 * Tests the data-table and date helpers on small in-memory tables built by Sales, and on dates
 * either relative to today or fixed. The cases cover XML export of a table, summing amounts per
 * unit across two tables or by a delegate that maps rows to filters, and splitting a date range
 * between a live source and an archive source. They also cover listing the days in a range,
 * weekday names and numbers, and the database minimum date.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Xunit;
using com.alrato.zalrilor.FrameWork;

namespace com.alrato.zalrilor.FrameWork.Tests
{
    public class HelperTests
    {
        private static DataTable Sales(params object[] rows)
        {
            DataTable table = new DataTable("Sales");
            table.Columns.Add("Unit", typeof(string));
            table.Columns.Add("Amount", typeof(int));
            // The rows argument is read as Unit, Amount pairs, so Sales("A", 1, "B", 2) gives two
            // rows.
            for (int i = 0; i < rows.Length; i += 2)
            {
                table.Rows.Add(rows[i], rows[i + 1]);
            }
            return table;
        }

        [Fact]
        public void CDataToXmlWritesTheRowsAndNullGivesEmpty()
        {
            string xml = DataTableHelper.CDataToXml(Sales("东区", 3));
            Assert.StartsWith("<DocumentElement>", xml);
            Assert.Contains("<Unit>东区</Unit>", xml);
            Assert.Contains("<Amount>3</Amount>", xml);
            // A null table gives an empty string, not an exception.
            Assert.Equal("", DataTableHelper.CDataToXml(null));
        }

        [Fact]
        public void SumByColumnAddsUpBothTablesPerGroup()
        {
            // Per Unit, A sums to 1+10=11, B appears only in the first table and stays 2, and
            // O'Hara sums to 5+1=6, which gives three result rows.
            DataTableSummer summer = new DataTableSummer(Sales("A", 1, "B", 2, "O'Hara", 5), Sales("A", 10, "O'Hara", 1));
            DataTable result = summer.Sum("Unit", "Amount");
            Assert.Equal(3, result.Rows.Count);
            Assert.Equal(11, result.Select("Unit='A'")[0]["Amount"]);
            Assert.Equal(2, result.Select("Unit='B'")[0]["Amount"]);
            // The quote in O'Hara is doubled inside the Select filter, and the test shows the
            // summer groups a value that contains a quote.
            Assert.Equal(6, result.Select("Unit='O''Hara'")[0]["Amount"]);
        }

        [Fact]
        public void SumByDelegateGroupsTheRowsItMatches()
        {
            // The delegate turns each row into a filter expression, and rows with the same filter
            // form one group: A gets 1+4=5 and B gets 2.
            DataTableSummer summer = new DataTableSummer(Sales("A", 1, "B", 2, "A", 4),
                row => string.Format("Unit='{0}'", row["Unit"]));
            // A lone string would bind to Sum(groupBy, ...): the columns go in as an array.
            DataTable result = summer.Sum(new[] { "Amount" });
            Assert.Equal(2, result.Rows.Count);
            Assert.Equal(5, result.Select("Unit='A'")[0]["Amount"]);
        }

        [Fact]
        public void SplitQueryTimeSendsRecentDaysToLiveAndOlderToArchive()
        {
            DateTime split = DateTime.Today.AddDays(-2); // days = 3: today and the two days before
            Dictionary<DateTimerHelper.DataBaseSource, DateTimerHelper.DateTimePart> live =
                DateTimerHelper.GetSplitQueryTimeDic(split, DateTime.Today, 3);
            // The range from the split day to today lies within the three recent days, so only
            // Produce is returned.
            Assert.Equal(DateTimerHelper.DataBaseSource.Produce, Assert.Single(live.Keys));

            Dictionary<DateTimerHelper.DataBaseSource, DateTimerHelper.DateTimePart> archive =
                DateTimerHelper.GetSplitQueryTimeDic(split.AddDays(-5), split, 3);
            // A range that ends exactly at the split day's midnight falls wholly to Bak.
            Assert.Equal(DateTimerHelper.DataBaseSource.Bak, Assert.Single(archive.Keys));

            System.Collections.Hashtable across = DateTimerHelper.GetSplitQueryTime(split.AddDays(-5), DateTime.Today, 3);
            DateTimerHelper.DateTimePart produce = (DateTimerHelper.DateTimePart)across[DateTimerHelper.DataBaseSource.Produce];
            DateTimerHelper.DateTimePart bak = (DateTimerHelper.DateTimePart)across[DateTimerHelper.DataBaseSource.Bak];
            // Across the boundary the range is cut at the split. Produce runs from the split day's
            // midnight to today, and Bak runs from the start to one second before the split, so
            // the two parts don't overlap.
            Assert.Equal(split, produce.StartTime);
            Assert.Equal(DateTime.Today, produce.EndTime);
            Assert.Equal(split.AddDays(-5), bak.StartTime);
            Assert.Equal(split.AddSeconds(-1), bak.EndTime);

            // In both forms, a start later than the end throws ArgumentException.
            Assert.Throws<ArgumentException>(() => DateTimerHelper.GetSplitQueryTime(DateTime.Today, split, 3));
            Assert.Throws<ArgumentException>(() => DateTimerHelper.GetSplitQueryTimeDic(DateTime.Today, split, 3));
        }

        [Fact]
        public void GetDateTimesListsEveryDayWithBothEnds()
        {
            DateTime first = new DateTime(2026, 3, 1);
            // Days are listed at midnight from the start day through the end day, so an end two
            // days and 23 hours later gives three dates.
            Assert.Equal(new[] { first, first.AddDays(1), first.AddDays(2) },
                DateTimerHelper.GetDateTimes(first, first.AddDays(2).AddHours(23)));
            // An end before the start gives an empty list.
            Assert.Empty(DateTimerHelper.GetDateTimes(first, first.AddDays(-1)));
        }

        [Fact]
        public void WeekDaysAndDbMinDate()
        {
            // The loop starts on a Sunday, so index i matches DayOfWeek, where Sunday is 0.
            DateTime sunday = new DateTime(2026, 12, 13);
            string[] chinese = { "日", "一", "二", "三", "四", "五", "六" };
            for (int i = 0; i < 7; i++)
            {
                Assert.Equal(chinese[i], DateTimerHelper.ChineseWeek(sunday.AddDays(i).DayOfWeek));
                // GetWeekHeroDay numbers Sunday 0 through Saturday 6, the same as DayOfWeek.
                Assert.Equal(i, DateTimerHelper.GetWeekHeroDay(sunday.AddDays(i)));
            }
            // This is the earliest value that SQL Server's datetime type can store.
            Assert.Equal(new DateTime(1753, 1, 1, 0, 0, 0), DateTimerHelper.getDbMinDate());
        }
    }
}
