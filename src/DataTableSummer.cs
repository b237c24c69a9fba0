/*
 * Merges one or more DataTables into the first and collapses its rows into one row per group, then
 * optionally fills chosen columns with per-group sums. Group(string) and Sum(string, ...) group by
 * the value of one column. Group() and Sum(columns) instead use the GroupBy delegate, which turns
 * a row into a DataTable filter expression selecting that row's group. Both Group methods merge
 * the other tables into _tables[0] and remove them from the list, and both Sum methods total over
 * that merged table.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace com.alrato.zalrilor.FrameWork {
    /// <summary>
    /// 汇总DataTable方法
    /// 用两个表的源数据是否相同来判断字段是否可以相加
    /// 可以用Group方法来分组生成分类标题list
    /// 用分组生成的list可以得到单个单位分类标题下的详细列表
    /// </summary>
    public class DataTableSummer
    {
        /* 判断是否相同方法 */
        public delegate Boolean ConditionDelegate(DataRow soureRow, DataRow targetRow);
        /* 默认取两行相同字段值的方法 */
        public delegate string SumDelegate(DataRow row);

        private SumDelegate _groupBy;
        /// <summary>
        /// The first table receives every merge and is the source for grouping and sums; if no
        /// table was added, indexing _tables[0] throws.
        /// </summary>
        private List<DataTable> _tables = new List<DataTable>();

        /* 构造用一个表的方法 */
        public DataTableSummer(DataTable table1)
        {
            _tables.Add(table1);
        }

        /* 构造用两个表的方法 */
        public DataTableSummer(DataTable table1, DataTable table2)  
        {
            _tables.Add(table1);
            _tables.Add(table2);
        }
    
        /* 构造用表和判断合并条件的方法 */
        public DataTableSummer(DataTable table1, SumDelegate groupby)
        {
            _tables.Add(table1);
            _groupBy = groupby;
        }

        public DataTableSummer()
        { //empty

        }

        /* 返回表的数量 */
        public int TableCount  
        {
            get { return _tables.Count; }
        }

        /* 给数据表的集合加一个表 */
        public void Add(DataTable table) 
        {
            _tables.Add(table);
        }

        /* 先分组再汇总，sumColumns为可以汇总的字段集合 */
        public DataTable Sum(string groupBy, params string[] sumColumns)
        {
            DataTable results = Group(groupBy);
            // Each result row holds only the group column at this point, and each named column is
            // then set from Compute. For example, rows (A,2), (A,3) and (B,5) give A=5 and B=5.
            foreach (DataRow dr in results.Rows)
            {
                foreach (string colName in sumColumns)
                {
                    // The group value is put into the filter inside single quotes, with its own quotes
                    // doubled. SUM over no rows gives DBNull.
                    dr[colName] = _tables[0].Compute(String.Format("SUM({0})", colName), String.Format("{0}='{1}'", groupBy, dr[groupBy].ToString().Replace("'", "''")));
                }
            }
            return results;
        }

        /* 合并集合里面的数据表，按groupBy字段分组 */
        public DataTable Group(string groupBy) 
        {
            // Merge changes the first table in place; the merged tables then leave the list, so a
            // second Group or Sum does not merge them again.
            DataTable results = _tables[0].Clone();
            for (int i = 1; i < _tables.Count; i++) {  //合并集合里面的数据表的数据
                _tables[0].Merge(_tables[i]);
            }
            _tables.RemoveRange(1, _tables.Count - 1);

            foreach (DataRow sourceRow in _tables[0].Rows) {
                // A row starts a new group only when no result row has its value yet. Groups
                // therefore keep first-seen order, and only the group column is filled while the
                // others stay DBNull.
                bool found = results.Select(String.Format("{0}='{1}'", groupBy, sourceRow[groupBy].ToString().Replace("'", "''"))).Length != 0;
                if (found) {
                    continue;
                }
                DataRow newRow = results.NewRow();
                newRow[groupBy] = sourceRow[groupBy];
                results.Rows.Add(newRow);
                results.AcceptChanges();
            }
            return results;
        }

        /* 将第一个table的参数相同的行的列相加 */
        public DataTable Sum(params string[] sumColumns) 
        {
            // Requires GroupBy to be set. Its filter string both finds existing groups in results
            // and picks the rows to sum from the merged table, so it must name only columns the
            // tables share.
            DataTable results = Group();
            foreach (DataRow dr in results.Rows) {
                foreach (string colName in sumColumns) {
                    dr[colName] = _tables[0].Compute(String.Format("SUM({0})", colName), GroupBy(dr));
                }
            }
            return results;
        }


        public DataTable Group() {
            DataTable results = _tables[0].Clone();
            for (int i = 1; i < _tables.Count; i++) {
                _tables[0].Merge(_tables[i]);
            }
            _tables.RemoveRange(1, _tables.Count - 1);
            foreach (DataRow sourceRow in _tables[0].Rows) {
                bool found = results.Select(GroupBy(sourceRow)).Length != 0;
                if (found) {
                    continue;
                }
                DataRow newRow = results.NewRow();
                // Unlike Group(string), this copies the whole first row of each group, so columns
                // that are not summed keep that row's values.
                CopyRow(sourceRow, newRow);
                results.Rows.Add(newRow);
                results.AcceptChanges();
            }
            return results;
        }


        private static void CopyRow(DataRow sourceRow, DataRow targetRow) 
        {
            foreach (DataColumn column in targetRow.Table.Columns) 
            {
                targetRow[column.ColumnName] = sourceRow[column.ColumnName];

            }
        }

        /* 给出判断重复行的条件 */
        public SumDelegate GroupBy 
        {
            get { return _groupBy; }
            set { _groupBy = value; }
        }
     }
}
