/*
 * Date utilities: fixed marker dates, weekday conversions, a list of days between two dates, and
 * splitting a query range between a production and a backup database. GetSplitQueryTime and
 * GetSplitQueryTimeDic compute the same split from the current local date and a day count. Each
 * part is returned as a DateTimePart keyed by DataBaseSource, in a Hashtable or a typed Dictionary
 * respectively.
 */
using System;
using System.Collections;

namespace com.alrato.zalrilor.FrameWork
{
	/// <summary>
	/// DateTimerHelper 的摘要说明。
	/// </summary>
	public class DateTimerHelper
	{
		public DateTimerHelper()
		{
		}

		/// <summary>
		/// 空日期
		/// </summary>
		/// <returns></returns>
		public static DateTime nullDate()
		{
			return Convert.ToDateTime("1900-01-01");
		}

        /// <summary>
        /// 获取数据库存储大于等于 1753 年 1 月 1 日 12:00:00 AM 的数据和时间
        /// </summary>
        /// <returns>返回可能的最小日期值</returns>
        public static DateTime getDbMinDate() {
            // 1753-01-01 is the lower bound of the SQL Server datetime type.
            return Convert.ToDateTime("1753-01-01 00:00:00");
        }

		/// <summary>
		/// 返回一周内第几天
		/// </summary>
		/// <param name="dayofweek"></param>
		/// <returns></returns>
		public static string ChineseWeek(DayOfWeek dayofweek)
		{
			// Returns a Chinese numeral for Monday to Saturday and 日 for Sunday; the final empty
			// string is returned only for values outside the DayOfWeek members.
			if(dayofweek == DayOfWeek.Friday)
				return "五";
			else if(dayofweek == DayOfWeek.Monday)
				return "一";
			else if(dayofweek == DayOfWeek.Saturday)
				return "六";
			else if(dayofweek == DayOfWeek.Sunday)
				return "日";
			else if(dayofweek == DayOfWeek.Thursday)
				return "四";
			else if(dayofweek == DayOfWeek.Tuesday)
				return "二";
			else if(dayofweek == DayOfWeek.Wednesday)
				return "三";
			else
				return "";
		}

		/// <summary>
		/// 获取第几天是周日
		/// </summary>
		/// <param name="date"></param>
		/// <returns></returns>
		public static int GetWeekHeroDay(DateTime date)
		{
			int tempInt = 0;
			// Numbering runs from Sunday = 0 to Saturday = 6, so a Wednesday gives 3; any other
			// value leaves 0.
			switch(date.DayOfWeek)
			{
				case DayOfWeek.Sunday:
					tempInt = 0;
					break;
				case DayOfWeek.Saturday:
					tempInt = 6;
					break;
				case DayOfWeek.Friday:
					tempInt = 5;
					break;
				case DayOfWeek.Thursday:
					tempInt = 4;
					break;
				case DayOfWeek.Wednesday:
					tempInt = 3;
					break;
				case DayOfWeek.Tuesday:
					tempInt = 2;
					break;
				case DayOfWeek.Monday:
					tempInt = 1;
					break;
			}
			return tempInt;
		}

		/// <summary>
		/// Keys of the split result: Produce holds the recent part and Bak holds the older part.
		/// </summary>
		public enum DataBaseSource
		{
			Produce,
			Bak
		}

		/// <summary>
		/// 数据库时间  使用范围：判断查询的日期范围是在生产库还是备库里，如果跨越了生产库和备库，那么就
		/// 存储为 两条记录。作为标识供查询使用
		/// </summary>
		public struct DateTimePart
		{
			#region he
			private DateTime _startTime;
			private DateTime _endTime;

			public DateTime StartTime
			{
				get
				{
					return _startTime;
				}
				set
				{
					_startTime=value;
				}
			}
			public DateTime EndTime
			{
				get
				{
					return _endTime;
				}
				set
				{
					_endTime=value;
				}
			}
			public DateTimePart(DateTime startTime,DateTime endTime)
			{
				this._startTime=startTime;
				this._endTime=endTime;
			}
			#endregion
		}
		/// <summary>
		/// 分割查询的时间区段
		/// </summary>
		/// <param name="startTime"></param>
		/// <param name="endTime"></param>
		/// <param name="days"></param>
		/// <returns></returns>
		public static Hashtable GetSplitQueryTime(DateTime startTime,DateTime endTime,int days)
		{
			// Equal start and end times are allowed and give a single part.
			if(startTime>endTime)
				throw new ArgumentException(string.Format("查询时间[{0}]不能大于结束时间[{1}]",startTime,endTime));
			//一项工作，查询一个表里面的数据，无论传入的表是生产数据库还是备份数据库
			//得到的目标数据只能从某个数据库里面读取，不能从两个库里读取，因为有很多参数不一致的地方

			Hashtable returnTable = new Hashtable();
            DateTime splitTime;
            DateTime zero = DateTime.Now;
            zero = zero.Date;//查询橙色警报的时候会有所不便，因为今天0点之前产生的警报也算在备用库里面
            // splitTime is midnight (days - 1) days before today. For example, days = 1 gives
            // today's midnight, days = 3 gives the midnight two days ago, and days = 0 gives
            // tomorrow's midnight.
            splitTime = zero.AddDays(1 - days);
            if (startTime >= splitTime)
            {  //在生产库里面                
                returnTable.Add(DataBaseSource.Produce, new DateTimePart(startTime, endTime ));
            }
            else
            {
                // A range that starts before splitTime is split only if it ends strictly after it;
                // a range ending exactly at splitTime goes wholly to Bak.
                if (endTime > splitTime)
                {
                    returnTable.Add(DataBaseSource.Produce, new DateTimePart(splitTime, endTime));
                    // The backup part ends one second before splitTime so the two parts do not
                    // overlap. For example, with days = 3, a range from five days ago until now
                    // gives Produce from the midnight two days ago until now, and Bak until
                    // 23:59:59 just before that midnight.
                    returnTable.Add(DataBaseSource.Bak, new DateTimePart(startTime, splitTime.AddSeconds(-1)));
                }
                else  //都在备份库里面
                {
                    returnTable.Add(DataBaseSource.Bak, new DateTimePart(startTime, endTime));
                }
            }
					
			// Holds one entry when the range falls on one side of splitTime, and two when it spans
			// it.
			return returnTable;
		}

        /// <summary>
        /// 分割查询的时间区段,与GetSplitQueryTime相同，返回类型不同
        /// </summary>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <param name="days"></param>
        /// <returns></returns>
        public static System.Collections.Generic.Dictionary<DataBaseSource, DateTimePart> GetSplitQueryTimeDic(DateTime startTime, DateTime endTime, int days)
        {
            if (startTime > endTime)
                throw new ArgumentException(string.Format("查询时间[{0}]不能大于结束时间[{1}]", startTime, endTime));
            //一项工作，查询一个表里面的数据，无论传入的表是生产数据库还是备份数据库
            //得到的目标数据只能从某个数据库里面读取，不能从两个库里读取，因为有很多参数不一致的地方

            System.Collections.Generic.Dictionary<DataBaseSource, DateTimePart> returnTable = new System.Collections.Generic.Dictionary<DataBaseSource, DateTimePart>();
            DateTime splitTime;
            DateTime zero = DateTime.Now;
            zero = zero.Date;//查询橙色警报的时候会有所不便，因为今天0点之前产生的警报也算在备用库里面
            splitTime = zero.AddDays(1 - days);
            if (startTime >= splitTime)
            {  //在生产库里面                
                returnTable.Add(DataBaseSource.Produce, new DateTimePart(startTime, endTime));
            }
            else
            {
                if (endTime > splitTime)
                {
                    returnTable.Add(DataBaseSource.Produce, new DateTimePart(splitTime, endTime));
                    returnTable.Add(DataBaseSource.Bak, new DateTimePart(startTime, splitTime.AddSeconds(-1)));
                }
                else  //都在备份库里面
                {
                    returnTable.Add(DataBaseSource.Bak, new DateTimePart(startTime, endTime));
                }
            }

            return returnTable;
        }

		/// <summary>
		/// 按照日期生成时间列表
		/// </summary>
		/// <param name="beginDate">开始时间</param>
		/// <param name="endDate">结束时间</param>
		/// <returns>按开始时间到结束时间生成的日期列表</returns>
		public static System.Collections.Generic.List<DateTime> GetDateTimes(DateTime beginDate, DateTime endDate)
		{
			double d =(endDate-beginDate).TotalDays;
			System.Collections.Generic.List<DateTime> ContainerList = new System.Collections.Generic.List<DateTime>();
			// The loop runs while i is at most the fractional day count. So 2.5 days gives three
			// dates (offsets 0, 1 and 2), and an end before the start gives an empty list; each
			// date keeps beginDate's time of day.
			for (int i = 0; i <= d; i++)
			{
				ContainerList.Add(beginDate.AddDays(i));//按天增加
			}
			return ContainerList;
		}
	}
}
