/*
 * Main window: builds a toolbar and a read-only grid, fills the grid from the post table joined
 * with board, and lets the user add posts, start and stop downloads, and check for a newer
 * version. Each grid row stands for one post id. Starting a row creates a Ninmu with the row's
 * cells, the shared Dao and the state-name table, and runs its GetContent on a background thread
 * kept in c_cThread. Stop does not end that thread; it only sets c_bState to 4 on the row's Ninmu.
 * Cells are written from download threads, which the constructor permits by turning off
 * cross-thread checks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace Tianya
{
    //主窗口：收藏的帖子列表
    class FrmMain : Form
    {
        internal TextBox c_tbPost = new TextBox();
        internal CheckBox c_cbOnlyLz = new CheckBox();
        internal CheckBox c_cbPic = new CheckBox();
        internal Button c_btnAdd = new Button(), c_btnStart = new Button(), c_btnStop = new Button(), c_btnVersion = new Button();
        internal DataGridView c_dgv = new DataGridView();
        /// <summary>
        /// Entries are never removed; a finished thread's entry is overwritten on the next start.
        /// </summary>
        internal Dictionary<DataGridViewRow, Thread> c_cThread = new Dictionary<DataGridViewRow, Thread>();//各帖子的下载线程
        internal Dao c_oDao;
        private String c_sPath;//数据库和下载文件所在目录
        /// <summary>
        /// Maps post.state codes 0 to 6 to display text; AddRow indexes it directly, so any other
        /// code throws KeyNotFoundException.
        /// </summary>
        private Dictionary<int, string> c_cState = new Dictionary<int, string> { { 0, "未开始" }, { 1, "读取帖子信息" }, { 2, "下载正文" }, { 3, "下载图片" }, { 4, "已停止" }, { 5, "已完成" }, { 6, "下载失败" } };

        internal FrmMain(String p_sPath)
        {
            this.c_sPath = p_sPath;
            this.c_oDao = new Dao(Path.Combine(p_sPath, "tianya.db"));
            Control.CheckForIllegalCrossThreadCalls = false;//下载线程直接更新表格
            this.Text = "天涯帖子下载";
            this.Width = 1100;
            this.Height = 600;
            c_tbPost.Width = 360;
            c_cbOnlyLz.Text = "只看楼主";
            c_cbOnlyLz.Checked = true;
            c_cbPic.Text = "下载图片";
            c_btnAdd.Text = "添加";
            c_btnAdd.Click += BtnAdd_Click;
            c_btnStart.Text = "开始";
            c_btnStart.Click += BtnStart_Click;
            c_btnStop.Text = "停止";
            c_btnStop.Click += BtnStop_Click;
            c_btnVersion.Text = "检查更新";
            c_btnVersion.Click += BtnVersion_Click;
            foreach (Button btn in new Button[] { c_btnAdd, c_btnStart, c_btnStop, c_btnVersion })
            { btn.AutoSize = true; }//按钮高度随字体，否则中文显示不出
            FlowLayoutPanel pnlTool = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 32 };
            pnlTool.Controls.AddRange(new Control[] { c_tbPost, c_btnAdd, c_cbOnlyLz, c_cbPic, c_btnStart, c_btnStop, c_btnVersion });
            // Each entry is name|header; code addresses cells by name. The column order must match
            // the argument order of AddRow and the column order of the load query.
            foreach (String s in "cId|序号,cTitle|标题,cAuthor|作者,cCode|编号,cBoard|版块,cPage|页数,cCurrPage|当前页,cWordNum|千字,cPic|图片,cPicNum|图片数,cState|状态,cLastTime|更新".Split(','))
            { c_dgv.Columns.Add(s.Split('|')[0], s.Split('|')[1]); }
            c_dgv.Dock = DockStyle.Fill;
            c_dgv.AllowUserToAddRows = false;
            c_dgv.ReadOnly = true;
            c_dgv.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            this.Controls.Add(c_dgv);
            // Adding the Fill grid before the Top panel keeps the grid from extending under the
            // toolbar.
            this.Controls.Add(pnlTool);
            //载入收藏
            foreach (DataRow dr in c_oDao.Query("select p.id,ifnull(p.title,''),ifnull(p.author,''),p.code,ifnull(b.name,''),ifnull(p.page_num||'',''),ifnull(p.curr_page,''),ifnull(p.word_num,0),ifnull(p.curr_pic,0),"
                + "(select count(distinct url) from pic where post_id=p.id),p.state,ifnull(cast(julianday('now','localtime')-julianday(p.last_time) as integer)||'天前','') from post p left join board b on b.id=p.board_id order by p.id").Rows)
            {
                // Column 7 is the raw character count, which AddRow turns into thousands. Column 9
                // counts distinct picture URLs; when it is above zero, cPic shows curr_pic | count
                // (for example 3 | 3), otherwise -. Column 11 gives whole days since last_time (2
                // days becomes 2天前) and is empty when last_time is null.
                AddRow(dr[0], dr[1], dr[2], dr[3], dr[4], dr[5], dr[6], Convert.ToInt32(dr[7]), Convert.ToInt64(dr[9]) > 0 ? dr[8] + " | " + dr[9] : "-", dr[9], Convert.ToInt32(dr[10]), dr[11]);
            }
        }

        /// <summary>
        /// Cells arrive in grid column order. Index 7 must be a boxed int of characters and index
        /// 10 a state code, since both are cast directly. Example: 2500 characters gives 2 with
        /// tooltip 2千字, and 800 gives 0 with tooltip 不足1千字. The state cell shows the text and keeps
        /// the numeric code as its tooltip.
        /// </summary>
        private void AddRow(params Object[] p_oCell)
        {
            DataGridViewRow row = c_dgv.Rows[c_dgv.Rows.Add(p_oCell)];
            int iWordNum = (int)p_oCell[7] / 1000, iState = (int)p_oCell[10];
            row.Cells["cWordNum"].Value = iWordNum;
            row.Cells["cWordNum"].ToolTipText = (iWordNum == 0 ? "不足1" : iWordNum + "") + "千字";
            row.Cells["cState"].Value = c_cState[iState];
            row.Cells["cState"].ToolTipText = iState + "";
        }

        private void BtnAdd_Click(object sender, EventArgs e)
        {
            //帖子地址或编号，如 http://bbs.tianya.cn/post-free-1001-1.shtml 或 free-1001
            Match m = Regex.Match(c_tbPost.Text.Trim(), "^(?:http://bbs\\.tianya\\.cn/post-)?((\\w+)-\\d+)(?:-\\d+\\.shtml)?$");
            // Group 1 is the code, such as free-1001, and group 2 the part before its hyphen,
            // which is stored as node_id. The address prefix and page suffix are optional, so a
            // full address and a bare code both match.
            if (!m.Success)
            {
                MessageBox.Show("请输入帖子地址（如 http://bbs.tianya.cn/post-free-1001-1.shtml）或编号（如 free-1001）", this.Text);
                return;
            }
            // The insert and last_insert_rowid run as one command inside Query's lock, so the id
            // is this insert's even while downloads write. Adding the same code twice creates a
            // second post.
            Object oId = c_oDao.Query("insert into post(code,node_id,state) values(?,?,0);select last_insert_rowid()", m.Groups[1].Value, m.Groups[2].Value).Rows[0][0];
            AddRow(oId, "", "", m.Groups[1].Value, "", "", "", 0, "-", 0, 0, "");
            c_tbPost.Text = "";
        }

        private void BtnStart_Click(object sender, EventArgs e)
        {
            foreach (DataGridViewRow row in c_dgv.SelectedRows)
            {
                Thread t;
                // Rows with a live thread are skipped, so a post never has two downloads at once.
                if (c_cThread.TryGetValue(row, out t) && t.IsAlive)
                { continue; }//正在下载
                // State, word count and title come from the database, not the grid.
                DataRow dr = c_oDao.Query("select state,ifnull(word_num,0),node_id,title from post where id=?", row.Cells["cId"].Value).Rows[0];
                int iState = Convert.ToInt32(dr[0]);
                Ninmu n = new Ninmu(c_sPath, c_cState, c_oDao);
                n.c_sPostId = row.Cells["cId"].Value.ToString();
                n.c_sNodeId = dr[2].ToString();
                n.c_oDgvr = row.Cells;
                n.c_bOnlyLz = c_cbOnlyLz.Checked;
                n.c_bPic = c_cbPic.Checked;
                //未下载过（或停止时尚未读到标题）的帖子从头读取信息，收藏的帖子从上次的页数继续
                n.c_bType = n.c_bState = (iState <= 1 || iState == 6 || dr[3] is DBNull) ? 1 : 2;
                // Type 1 is chosen for states 0, 1 and 6, or while the title is still null (a post
                // stopped before its first page was read). A stopped or completed post with a
                // title gets type 2 and resumes with its stored word_num.
                if (n.c_bType == 2)
                { n.c_iWordNum = Convert.ToInt32(dr[1]); }
                // Tag holds the Ninmu so that Stop can reach it.
                row.Tag = n;
                // A background thread does not keep the process alive after the window closes.
                c_cThread[row] = t = new Thread(n.GetContent) { IsBackground = true };
                t.Start();
            }
        }

        private void BtnStop_Click(object sender, EventArgs e)
        {
            foreach (DataGridViewRow row in c_dgv.SelectedRows)
            {
                Thread t;
                // Only a live thread's Ninmu is flagged; this handler changes no cell itself.
                if (c_cThread.TryGetValue(row, out t) && t.IsAlive)
                { ((Ninmu)row.Tag).c_bState = 4; }
            }
        }

        private void BtnVersion_Click(object sender, EventArgs e)
        {
            // Null means nothing newer. Otherwise element 1 is the message shown, and element 0 is
            // passed to Process.Start when the user answers Yes.
            String[] sVersion = new Web().JudgeVersion(Application.ProductVersion);
            if (sVersion == null)
            { MessageBox.Show("当前已是最新版本", this.Text); }
            else if (MessageBox.Show(sVersion[1], this.Text, MessageBoxButtons.YesNo) == DialogResult.Yes)
            { Process.Start(sVersion[0]); }
        }
    }
}
