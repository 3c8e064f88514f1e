/*
 * Downloads one forum thread into a database page by page, taking its inputs from a grid row and
 * writing progress back to it. GetContent reads the thread code, page counts and picture tally
 * from the row's cells. It resumes after the highest stored reply id and floor, then fetches each
 * page and parses its posts with regular expressions. Replies and picture URLs are inserted, and
 * the next-page link is followed until none remains. Between posts and images the loop checks
 * c_bState for 4 and stops there; after the last page it downloads the stored pictures into a
 * folder named after the title.
 */
using System.IO;
using System.Data;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Collections.Generic;
using System;

namespace Tianya
{
    /// <summary>
    /// Holds one download task: its options, its target post id, the grid row it reports to and the
    /// database and web helpers it uses.
    /// </summary>
    class Ninmu
    {
        /// <summary>
        /// Set to true by the constructor; while true, posts whose user name differs from the
        /// thread author are skipped.
        /// </summary>
        internal bool c_bOnlyLz;//是否仅下载楼主帖
        internal bool c_bPic;//是否下载图片
        /// <summary>
        /// GetContent moves state 1 to 2 after saving thread details, sets 3 while downloading
        /// images, 5 at the end and 6 on a failed fetch; state 4 makes it save progress and return.
        /// </summary>
        internal int c_bState;//帖子下载状态
        /// <summary>
        /// Sums the lengths of stored reply texts after quote doubling; it is divided by 1000 for
        /// the word-count cell.
        /// </summary>
        internal int c_iWordNum;//正文字总数
        /// <summary>
        /// Value 2 makes GetContent re-read the page count, seed the image tally from cPic and skip
        /// already stored floors; it is reset to 1 after the first page.
        /// </summary>
        internal int c_bType;//静态加载，1单帖，2收藏
        //Post表
        internal string c_sNodeId;//论坛代码
        /// <summary>
        /// An empty value skips the resume queries; the value is put into SQL without quotes, so it
        /// must be numeric.
        /// </summary>
        internal string c_sPostId;//帖子编号
        internal string c_sPath;//下载文件储存地址
        /// <summary>
        /// Cells of the grid row are read and written by column name, such as cCode, cPage,
        /// cCurrPage, cPic and cState.
        /// </summary>
        internal DataGridViewCellCollection c_oDgvr;
        /// <summary>
        /// Every state number assigned in GetContent is looked up here for its label, so each must
        /// be a key.
        /// </summary>
        internal Dictionary<int, string> c_cState;
        private Web w;
        private Dao d;
        /// <summary>
        /// c_sPostId, c_oDgvr, c_bType and c_bPic are not set here and must be assigned before
        /// GetContent runs.
        /// </summary>
        internal Ninmu(string p_sPath, Dictionary<int, string> p_cState, Dao d)
        {
            this.c_bOnlyLz = true;
            this.d = d;
            this.c_cState = p_cState;
            this.c_sPath = p_sPath;
            this.c_iWordNum = 0;
            this.w = new Web();
            this.c_bState = 0;
        }
        internal void GetContent()
        {
            Boolean bAuthor;
            String sPicNum = this.c_oDgvr["cPic"].Value.ToString();
            // With type 2 and cPic not "-", the image count is the part before '|': "12 | 30"
            // gives "12 ", which int.Parse accepts as 12. An iFloor of -1 means no floor filter.
            int iKiloWord, iReplyOffset = 0, iImgOffset = 0, iFloor = -1, iAppendPost = 1, iImgDl = (this.c_bType == 2 && sPicNum != "-") ? int.Parse(sPicNum.Substring(0, sPicNum.IndexOf('|'))) : 0, iAppendImg = 0;
            Int64 iReplyFloor;
            String currPage = null;
            String board;
            String sNum;
            String curr_page = null;
            String posttitle;
            String aLiurl;
            String atext = null;
            String sTmp;
            String username;
            String author = null;
            String apage = this.c_oDgvr["cPage"].Value.ToString();
            //编号
            String sId = this.c_oDgvr["cCode"].Value.ToString();
            //开始
            currPage = this.c_oDgvr["cCurrPage"].Value.ToString();//取得当前页数
            // Resume data comes from replies already stored for this post.
            if (this.c_sPostId != "")
            {
                //找未使用的ReplyId（目的：断点续传）
                //目的：检测已出现的最后一个楼层（即要重锁定页数时可排除已出现的最早楼层之上的跳楼）
                sTmp = d.Query("select max(reply_id)+1 from reply where post_id=" + this.c_sPostId).Rows[0][0].ToString();
                // Stored ids up to 41 give 42; with no rows max() is null, the cell reads "", and
                // numbering starts at 1.
                iAppendPost = sTmp == "" ? 1 : int.Parse(sTmp);
                if (this.c_bType == 2)
                {
                    // Only type 2 loads the last stored floor, so only it filters out older floors
                    // below.
                    sTmp = d.Query("select max(floor) from reply where post_id=" + this.c_sPostId).Rows[0][0].ToString();
                    if (sTmp != "")
                    { iFloor = int.Parse(sTmp); }
                }
                Console.WriteLine("\t" + iAppendPost + "\t" + iFloor);
            }
            //已有图片数
            if (this.c_bPic)
            {
                // Image numbering in cPicNum continues after the distinct URLs already stored.
                iAppendImg = int.Parse(d.Query("select count(distinct url) from pic where post_id=" + this.c_sPostId).Rows[0][0].ToString());
            }
            // currPage is replaced by the next-page number each pass, and the loop ends when a
            // page has no next link.
            do
            {
                if (this.c_bState <= 2)
                {
                    //读取正文段落
                    if (currPage == "")
                    { currPage = "1"; }
                    // In state 2 the page about to be fetched is shown before the request.
                    if (this.c_bState == 2)
                    { this.c_oDgvr["cCurrPage"].Value = currPage; }
                    // A null or empty result goes to the failure branch.
                    atext = w.getCode("http://bbs.tianya.cn/post-" + sId + "-" + currPage + ".shtml", "id=\"bd\"","id=\"foot\"");
                    if (atext != null && atext != "")
                    {
                        curr_page = currPage;
                        this.c_oDgvr["cCurrPage"].Value = curr_page;
                        // Takes the page number from the next-page link; on the last page this is
                        // "" and ends the loop.
                        currPage = StrOper.Find(atext, "(?<=\\-)\\d{1,4}(?=\\.shtml\" class=\"js-keyboard-next\")");
                        // The total page count is read when unknown or for type 2; resetting the
                        // type makes this happen only once.
                        if (apage == "" || this.c_bType == 2)
                        {
                            apage = StrOper.Find(atext, "(?<=goPage\\(this,'\\w+',\\d+,)\\d{1,4}(?=\\);\")");
                            if (apage == "")
                            { apage = "1"; }
                            this.c_oDgvr["cPage"].Value = apage;
                            if (this.c_bType == 2)
                            { this.c_bType = 1; }
                        }
                        // In state 1 the board, author and cleaned title are saved to the post,
                        // and the state moves to 2 so this runs once.
                        if (this.c_sPostId != "" && this.c_bState == 1)
                        {
                            //取得信息
                            board = StrOper.Find(atext, "(?<==\"/list-\\w+-1.shtml\">)[^<>]+(?=</a>)");
                            this.c_oDgvr["cBoard"].Value = board;
                            author = StrOper.Find(atext, "(?<=uname=\")[^<>]+(?=\">)");
                            this.c_oDgvr["cAuthor"].Value = author;
                            posttitle = Regex.Replace(StrOper.Find(atext, "(?<=class=\"s_title\">).+?(?=</span>)"), "<[^<>]+>", "");
                            // Removes a four-character bracketed tag and turns slashes into
                            // full-width forms so the title can serve as a folder name.
                            posttitle = Regex.Replace(posttitle, "〖.{4}〗", "");
                            posttitle = Regex.Replace(posttitle, "/", "／");
                            posttitle = Regex.Replace(posttitle, "\\\\", "＼");
                            posttitle = Regex.Replace(posttitle, "^\\[.{4}\\]", "");
                            this.c_oDgvr["cTitle"].Value = posttitle;
                            d.Update("update post set title='" + posttitle.Replace("'", "''") + "',author='" + author.Replace("'", "''") + "',board_id=(select id from board where name='" + board.Replace("'", "''") + "'),page_num=" + apage + ",last_time=datetime('now', 'localtime'),state=2 where id=" + this.c_sPostId);
                            this.c_bState = 2;
                            this.c_oDgvr["cState"].Value = this.c_cState[this.c_bState];
                            this.c_oDgvr["cState"].ToolTipText = this.c_bState + "";
                        }
                        else if (Regex.IsMatch(c_oDgvr["cTitle"].Value.ToString(), "第\\d+次下载帖子失败"))
                        {
                            posttitle = Regex.Replace(StrOper.Find(atext, "(?<=class=\"s_title\">).+?(?=</span>)"), "<[^<>]+>", "");
                            this.c_oDgvr["cTitle"].Value = posttitle;
                            author = StrOper.Find(atext, "(?<=uname=\")[^<>]+(?=\">)");
                            this.c_oDgvr["cAuthor"].Value = author;
                        }
                        else { author = c_oDgvr["cAuthor"].Value.ToString(); }

                        // Each match is one post block, from its info header to its footer.
                        List<String> mch = StrOper.FindAll(atext, "class=\"atl-info\".+?class=\"atl-con-ft ");

                        for (int i = 0; i < mch.Count; i++)
                        {
                            //楼主回复的楼中楼
                            int iOffset = mch[i].IndexOf("class=\"atl-main\"");
                            // On pages after the first, a block holding a nested reply is cut to
                            // start at its main part.
                            if (curr_page != "1" && iOffset > 0)
                            { mch[i] = mch[i].Substring(iOffset); }
                            if (this.c_bState == 4)
                            { break; }
                            username = StrOper.Find(mch[i], "(?<=uname=\")[^<>]+(?=\">)");
                            // A block with no user name is credited to the author.
                            if (username == "")
                            { username = author; }
                            else if (c_bOnlyLz && username != author)
                            { continue; }

                            sNum = StrOper.Find(mch[i], "(?<=<span>)\\d{1,7}(?=楼</span>)");
                            iReplyFloor = -1;
                            // When resuming with a known floor, posts without a floor number are
                            // skipped.
                            if (iFloor >= 0 && sNum == "")
                            { continue; }
                            // An unnumbered author post on page 1 is the opening post and gets
                            // floor 0; other unnumbered posts keep -1.
                            if (sNum == "" && curr_page == "1" && username == author) { iReplyFloor = 0; }
                            else if (sNum != "") { iReplyFloor = int.Parse(sNum); }
                            // With iFloor 120, floor 118 is skipped, while 121, 0 and -1 are
                            // stored.
                            if (iReplyFloor <= 0 || iReplyFloor > iFloor)
                           { 
                            aLiurl = StrOper.Find(mch[i], "(?<=<div class=\"bbs-content( clearfix)?\">).+?(?=</div>)");
                            bAuthor = mch[i].Contains("<span>楼主：<") || mch[i].Contains("<strong class=\"host\">楼主</strong>");

                            // Author-marked posts are always kept; other posts need at least 30
                            // characters of raw HTML.
                            if (bAuthor || aLiurl.Length >= 30)
                            {
                                aLiurl = Regex.Replace(aLiurl, "<br>", "\n");
                                if (this.c_bPic)//是否下载图片
                                {
                                    // Each image URL is stored under the reply id this post will
                                    // receive, because iReplyOffset is only incremented in the
                                    // reply insert below.
                                    foreach (String s in StrOper.FindAll(aLiurl, "(?<=<img [^<>]+? original=\")[^\"]+?(?=\")"))
                                    {
                                        d.Update("insert into pic values ( " + iAppendPost + "+" + iReplyOffset + "," + this.c_sPostId + ",'" + s.Substring(s.IndexOf("://") + 3).Replace("'", "''") + "')");
                                        this.c_oDgvr["cPicNum"].Value = iAppendImg + ++iImgOffset;
                                        // The image tag is rewritten to a local image path made
                                        // from the URL's file name.
                                        aLiurl = Regex.Replace(aLiurl, "<img src=\\\"[^<>]+? original=\\\"" + Regex.Escape(s) + "\\\"[^<>]*?/>", "<div><img src=\"image\\" + s.Substring(s.LastIndexOf("/") + 1) + "\"/></div>");
                                    }
                                }
                                else
                                { aLiurl = Regex.Replace(aLiurl, "<[^<>]+>", " "); }
                                aLiurl = Regex.Replace(aLiurl, "<center>.+?</center>", "");
                                // Quotes are doubled before trimming, so the word count includes
                                // the doubled quotes.
                                aLiurl = Regex.Replace(aLiurl, "'", "''");
                                aLiurl = Regex.Replace(aLiurl, "^[ 　\\n\\t]+", "");
                                aLiurl = Regex.Replace(aLiurl, "[ 　\\n\\t]+$", "");
                                //写入
                                Console.WriteLine("插入\t" + iAppendPost);
                                // The reply id is base plus offset, and the post-increment keeps
                                // later replies and pictures numbered in sequence; the time stays
                                // empty if no timestamp matches.
                                d.Update("insert into reply values (" + iAppendPost + "+" + (iReplyOffset++) + "," + this.c_sPostId + "," + iReplyFloor + ",'" + curr_page + "','" + StrOper.Find(mch[i], "(?<=>时间：)20\\d{2}\\-[01]\\d\\-[0123]\\d [012]\\d:[0-5]\\d:[0-5]\\d") + "','" + username.Replace("'", "''") + "','" + aLiurl + "'," + (bAuthor ? 1 : 0) + ")");
                                //更新
                                c_iWordNum += aLiurl.Length;
                            }
                            }
                        }
                    }
                    else
                    {
                        sNum = "0";
                        // The failure table is only touched when page 1 fails; a later page
                        // failure still marks the post 6 and shows "第1次".
                        if (currPage == "1")
                        {
                            DataTable drdFail = d.Query("select num from failure where id='" + this.c_sPostId + "'");
                            if (drdFail.Rows.Count > 0)
                            { sNum = drdFail.Rows[0][0].ToString(); }
                            if (drdFail.Rows.Count == 0)
                            {
                                d.Update("insert into failure values(" + this.c_sPostId + ",'" + sId + "',datetime('now', 'localtime'),1)");//首次出错
                            }
                            else
                            {
                                d.Update("update failure set try_time=datetime('now', 'localtime'),num=" + drdFail.Rows[0][0].ToString() + "+1 where id=" + this.c_sPostId);
                            }
                        }
                        this.c_bState = 6;
                        // A stored num of 2 shows "第3次".
                        this.c_oDgvr["cTitle"].Value = "第" + (int.Parse(sNum) + 1) + "次下载帖子失败";
                        this.c_oDgvr["cAuthor"].Value = " - ";
                        this.c_oDgvr["cState"].Value = this.c_cState[this.c_bState];
                        this.c_oDgvr["cState"].ToolTipText = this.c_bState + "";
                        this.c_oDgvr["cLastTime"].Value = "0天前";
                        d.Update("update post set state=6 where id=" + this.c_sPostId);
                        return;
                    }
                }
                else if (c_bState == 4)
                {
                    this.c_oDgvr["cState"].Value = this.c_cState[this.c_bState];
                    this.c_oDgvr["cState"].ToolTipText = this.c_bState + "";
                    d.Update("update post set state=4,page_num=" + apage + ",word_num=" + c_iWordNum + ",curr_page='" + curr_page + "' where id=" + this.c_sPostId);
                    this.c_oDgvr["cLastTime"].Value = "0天前";
                    // Integer division: 850 characters give 0 and a tooltip of "不足1千字".
                    iKiloWord = c_iWordNum / 1000;
                    this.c_oDgvr["cWordNum"].Value = iKiloWord;
                    this.c_oDgvr["cWordNum"].ToolTipText = (iKiloWord == 0 ? "不足1" : iKiloWord + "") + "千字";
                    return;
                }
            } while (currPage != "");
            //完成
            d.Update("update post set page_num=" + apage + ",word_num=" + c_iWordNum + ",curr_page=" + curr_page + (this.c_bPic ? ",state=3" : "") + " where id=" + this.c_sPostId);
            this.c_oDgvr["cLastTime"].Value = "0天前";
            iKiloWord = c_iWordNum / 1000;
            this.c_oDgvr["cWordNum"].Value = iKiloWord;
            this.c_oDgvr["cWordNum"].ToolTipText = (iKiloWord == 0 ? "不足1" : iKiloWord + "") + "千字";
            if (this.c_bPic)
            {
                // Distinct URLs ordered by reply id give download order.
                DataTable drdPic = d.Query("select distinct url from pic where post_id=" + this.c_sPostId + " order by reply_id");
                if (drdPic.Rows.Count > 0)
                {
                    //遍历所有图片链接
                    this.c_bState = 3;
                    this.c_oDgvr["cState"].Value = this.c_cState[this.c_bState];
                    this.c_oDgvr["cState"].ToolTipText = this.c_bState + "";
                    // Characters that file names reject are shifted to full width by adding
                    // 0xFEE0, so ':' (0x3A) becomes '：' (0xFF1A).
                    String sPicPath = Path.Combine(c_sPath, Regex.Replace(this.c_oDgvr["cTitle"].Value.ToString(), "[\\\\/:*?\"<>|]", m => ((char)(m.Value[0] + 0xFEE0)).ToString()), "image");
                    if (!Directory.Exists(sPicPath))
                    {
                        Directory.CreateDirectory(sPicPath);
                    }
                    for (int i = 0; i < drdPic.Rows.Count; i++)
                    {
                        // The stop state is checked before each image.
                        if (this.c_bState == 4)
                        {
                            this.c_oDgvr["cState"].Value = this.c_cState[this.c_bState];
                            this.c_oDgvr["cState"].ToolTipText = this.c_bState + "";
                            d.Update("update post set state=4 where id=" + c_sPostId);
                            this.c_oDgvr["cLastTime"].Value = "0天前";
                            return;
                        }
                        // iImgDl counts successes on top of any seeded tally, and the cell shows
                        // successes | attempts.
                        if (w.Download(drdPic.Rows[i][0].ToString(), sPicPath)) { iImgDl++; }
                        this.c_oDgvr["cPic"].Value = iImgDl + " | " + (i + 1);
                    }
                }
            }
            // The post is marked finished, and the image count is saved when pictures are on.
            this.c_bState = 5;
            this.c_oDgvr["cState"].Value = this.c_cState[this.c_bState];
            this.c_oDgvr["cState"].ToolTipText = this.c_bState + "";
            d.Update("update post set state=5 " + (this.c_bPic ? ",curr_pic=" + iImgDl : "") + " where id=" + this.c_sPostId);
        }
    }
}
