/*
 * Keeps one SQLite connection open on a database file and creates the post, reply, pic, failure
 * and board tables when the file did not exist beforehand. Query and Update both build their
 * command through Command and hold a lock on the instance while it runs, so threads sharing the
 * instance run statements one at a time.
 */
using System;
using System.Data;
using System.IO;
using Mono.Data.Sqlite;

namespace Tianya
{
    //SQLite数据库，各下载线程共用一个实例
    class Dao
    {
        private SqliteConnection c_oConn;
        internal Dao(String p_sFile)
        {
            // Checked before Open because opening creates the file; checked afterwards, the file
            // would always exist and the tables would never be created.
            Boolean bNew = !File.Exists(p_sFile);
            this.c_oConn = new SqliteConnection("Data Source=" + p_sFile);
            this.c_oConn.Open();
            if (bNew)
            {
                //首次启动时建表
                Update("create table post(id INTEGER PRIMARY KEY,title TEXT,author TEXT,board_id INTEGER,page_num INTEGER,curr_page TEXT,word_num INTEGER,curr_pic INTEGER,state INTEGER,last_time TEXT,code TEXT,node_id TEXT);"
                    + "create table reply(reply_id INTEGER,post_id INTEGER,floor INTEGER,page TEXT,time TEXT,author TEXT,content TEXT,is_lz INTEGER);"
                    + "create table pic(reply_id INTEGER,post_id INTEGER,url TEXT);"
                    + "create table failure(id INTEGER,code TEXT,try_time TEXT,num INTEGER);"
                    + "create table board(id INTEGER,name TEXT)");
            }
        }
        //查询，参数依次对应SQL中的?
        internal DataTable Query(String p_sSql, params Object[] p_oParam)
        {
            DataTable dt = new DataTable();
            lock (this)
            {
                // The whole reader is loaded into the table inside the lock, so no other thread
                // uses the connection while rows are still being read.
                using (SqliteDataReader dr = Command(p_sSql, p_oParam).ExecuteReader())
                { dt.Load(dr); }
            }
            return dt;
        }
        //执行语句
        internal int Update(String p_sSql, params Object[] p_oParam)
        {
            lock (this)
            { return Command(p_sSql, p_oParam).ExecuteNonQuery(); }
        }
        private SqliteCommand Command(String p_sSql, Object[] p_oParam)
        {
            SqliteCommand cmd = new SqliteCommand(p_sSql, this.c_oConn);
            // Parameters get no names and are added in argument order, so the n-th argument fills
            // the n-th placeholder.
            foreach (Object o in p_oParam)
            { cmd.Parameters.Add(new SqliteParameter { Value = o }); }
            return cmd;
        }
    }
}
