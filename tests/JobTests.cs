/*
 * xUnit tests that drive FrmMain through its internal controls. Each test gets a fresh temp
 * directory holding its own database and a copy of posts.json, starts forum.py with python3, and
 * routes all WebRequest traffic through that process as the default proxy. Helpers add a post with
 * the Add button, start it by selecting only its row, and read cells or scalar SQL results;
 * joining the returned thread waits for the download to finish. The tests cover titles, floor
 * lists, word counts, picture files, stop and resume, reopening, failure counts and version
 * checks.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Tianya.Tests
{
    //每个测试：新的程序目录，论坛替身 stubs/forum.py 读数据文件的副本，程序经代理访问它
    public class JobTests : IDisposable
    {
        private String c_sDir = Path.Combine(Path.GetTempPath(), "tianya-" + Guid.NewGuid());
        private String c_sData;
        private Process c_oStub;
        private FrmMain c_oForm;

        public JobTests()
        {
            String sStubs = AppDomain.CurrentDomain.BaseDirectory;
            // The trailing slash is trimmed first, because GetDirectoryName of a path ending in a
            // slash would return the same folder and the walk would never go up.
            while (!File.Exists(Path.Combine(sStubs, "stubs", "forum.py")))
            { sStubs = Path.GetDirectoryName(sStubs.TrimEnd('/')); }
            sStubs = Path.Combine(sStubs, "stubs");
            Directory.CreateDirectory(c_sDir);
            c_sData = Path.Combine(c_sDir, "posts.json");
            // Copied so a test can rewrite its data without changing the shared file.
            File.Copy(Path.Combine(sStubs, "posts.json"), c_sData);
            // Port 0 lets forum.py choose a port, and the first line it prints is read as that
            // port.
            c_oStub = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(sStubs, "forum.py") + "\" --port 0 --data \"" + c_sData + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            // DefaultWebProxy applies to the whole process, so every request the program makes
            // reaches the local process whatever host it names.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + c_oStub.StandardOutput.ReadLine());
            Open();
        }

        public void Dispose()
        {
            c_oForm.Dispose();
            c_oStub.Kill();
        }

        /// <summary>
        /// Also used after disposing the form, to rebuild the grid from the same directory and
        /// database.
        /// </summary>
        private void Open()
        {
            c_oForm = new FrmMain(c_sDir);
            c_oForm.Show();
        }

        private DataGridViewRow Add(String p_sInput)
        {
            c_oForm.c_tbPost.Text = p_sInput;
            c_oForm.c_btnAdd.PerformClick();
            // Rows are appended in insertion order, so the last row is the one just added.
            return c_oForm.c_dgv.Rows[c_oForm.c_dgv.Rows.Count - 1];
        }

        private Thread Start(DataGridViewRow p_oRow)
        {
            // Only this row is selected, because BtnStart_Click walks SelectedRows.
            c_oForm.c_dgv.ClearSelection();
            p_oRow.Selected = true;
            c_oForm.c_btnStart.PerformClick();
            return c_oForm.c_cThread[p_oRow];
        }

        private String Cell(DataGridViewRow p_oRow, String p_sName)
        {
            return p_oRow.Cells[p_sName].Value.ToString();
        }

        private Object Scalar(String p_sSql)
        {
            // SQLite integers come back as long, which is why the expected values below are
            // written 5L and 3L.
            return c_oForm.c_oDao.Query(p_sSql).Rows[0][0];
        }

        //reply表中的楼层，按写入顺序
        private String Floors()
        {
            return String.Join(",", c_oForm.c_oDao.Query("select floor from reply order by reply_id").Rows.Cast<DataRow>().Select(dr => dr[0]));
        }

        [Fact]
        public void AddByAddressDownloadsAuthorFloorsOfEveryPage()
        {
            DataGridViewRow row = Add("http://bbs.tianya.cn/post-free-1001-1.shtml");
            Start(row).Join();
            Assert.Equal(new[] { "老城旧事：我家那条巷子", "江边听雨", "free-1001", "闲聊", "3", "3", "已完成" },
                new[] { "cTitle", "cAuthor", "cCode", "cBoard", "cPage", "cCurrPage", "cState" }.Select(s => Cell(row, s)));
            // Only-author is checked by default, so only the author's floors across all pages are
            // expected.
            Assert.Equal("0,2,4,6", Floors());
            // word_num must equal the total length of the stored reply content.
            Assert.Equal(Scalar("select sum(length(content)) from reply"), Scalar("select word_num from post"));
            Assert.Equal(5L, Scalar("select state from post"));
        }

        [Fact]
        public void AllFloorsKeepsLongRepliesOfOthers()
        {
            c_oForm.c_cbOnlyLz.Checked = false;
            Start(Add("free-1001")).Join();
            // Floor 3 is still absent from the expected list with all floors enabled.
            Assert.Equal("0,1,2,4,5,6", Floors());
        }

        [Fact]
        public void PicturesAreSavedUnderTheTitle()
        {
            c_oForm.c_cbPic.Checked = true;
            DataGridViewRow row = Add("free-1001");
            Start(row).Join();
            String sContent = Scalar("select group_concat(content) from reply").ToString();
            foreach (String s in new[] { "lane1.png", "lane2.png", "lane3.png" })//第4楼有两张图片
            {
                Assert.True(File.Exists(Path.Combine(c_sDir, "老城旧事：我家那条巷子", "image", s)), s);
                // Content refers to each saved picture by the relative path image\name.
                Assert.Contains("image\\" + s, sContent);
            }
            Assert.Equal(3L, Scalar("select count(*) from pic"));
            // cPic reads as downloaded | total, the same shape AddRow builds on load.
            Assert.Equal("3 | 3", Cell(row, "cPic"));
            Assert.Equal("3", Cell(row, "cPicNum"));
            Assert.Equal(3L, Scalar("select curr_pic from post where state=5"));
        }

        [Fact]
        public void StoppedDownloadGoesOnWithoutRepeatingFloors()
        {
            DataGridViewRow row = Add("free-1002");
            Thread t = Start(row);
            // Polls at most 200 times 50 ms, about 10 seconds, until page 2 is the current page.
            for (int i = 0; i < 200 && Cell(row, "cCurrPage") != "2"; i++)
            { Thread.Sleep(50); }//第2页正在下载（替身每页延迟）
            c_oForm.c_btnStop.PerformClick();
            // The thread has to exit on its own after seeing state 4.
            t.Join();
            Assert.Equal("已停止", Cell(row, "cState"));
            Assert.Equal(4L, Scalar("select state from post"));
            Start(row).Join();
            // No repeated floor shows that resuming does not store the floors already written.
            Assert.Equal("0,1,2,3,4,5,6", Floors());
            Assert.Equal("已完成", Cell(row, "cState"));
            //第1页读到之前停止：再开始时仍读取标题和作者
            row = Add("free-1002");
            t = Start(row);
            // The second post of the same code gets post_id 2. Stopping after 200 ms aims for
            // before page 1 is read, so the resumed run must still fill in the title and reach 7
            // replies.
            Thread.Sleep(200);
            c_oForm.c_btnStop.PerformClick();
            t.Join();
            Start(row).Join();
            Assert.Equal("徒步日记 7", Cell(row, "cTitle") + " " + Scalar("select count(*) from reply where post_id=2"));
        }

        [Fact]
        public void UpdateFromReopenedWindowAddsOnlyNewFloors()
        {
            Start(Add("free-1001")).Join();
            // The form is disposed and reopened on the same directory after one reply is appended
            // to the data file, so the grid is rebuilt from the database.
            c_oForm.Dispose();
            File.WriteAllText(c_sData, File.ReadAllText(c_sData).Replace("未完待续。\"}", "未完待续。\"},"
                + "{\"user\": \"江边听雨\", \"time\": \"2012-03-05 20:00:00\", \"text\": \"补记：大槐树其实被移栽到了公园里，今天特意去看过了。\"}"));
            Open();
            DataGridViewRow row = c_oForm.c_dgv.Rows[0];
            Assert.Equal("老城旧事：我家那条巷子 已完成", Cell(row, "cTitle") + " " + Cell(row, "cState"));
            Start(row).Join();
            // Only floor 7 is new, and word_num still equals the total content length.
            Assert.Equal("0,2,4,6,7", Floors());
            Assert.Equal(Scalar("select sum(length(content)) from reply"), Scalar("select word_num from post"));
            //只有首楼的帖子，更新时首楼不再写入
            row = Add("free-1003");
            Start(row).Join();
            // Running a single-floor post twice must leave exactly one reply for post 2.
            Start(row).Join();
            Assert.Equal(1L, Scalar("select count(*) from reply where post_id=2"));
        }

        [Fact]
        public void UnreadablePostFailsAndCountsTries()
        {
            DataGridViewRow row = Add("free-9999");
            Start(row).Join();
            // A failed read writes the try count into cTitle and sets state 6; the second start
            // raises failure.num to 2.
            Assert.Equal("第1次下载帖子失败 下载失败", Cell(row, "cTitle") + " " + Cell(row, "cState"));
            Start(row).Join();
            Assert.Equal("第2次下载帖子失败", Cell(row, "cTitle"));
            Assert.Equal(2L, Scalar("select num from failure"));
            Assert.Equal(6L, Scalar("select state from post"));
        }

        [Fact]
        public void JudgeVersionOffersOnlyANewerVersion()
        {
            // An older version gets a download address at element 0, and a current version gets
            // null.
            Assert.Equal("http://updates.example/download.html", new Web().JudgeVersion("1.0.0")[0]);
            Assert.Null(new Web().JudgeVersion("2.0.0"));
        }
    }
}
