/*
 * Searches an in-memory copy of content and code tables for keywords and writes static HTML result
 * pages, with their images, into a temp "knowledge" folder, returning the main page's path. The
 * constructor loads both tables through kdb and prepares an empty result table. Search splits the
 * keywords, empties the folder, and fills tblResult and rootList with highlighted snippets grouped
 * by root category. It then builds the main page and one page per root on thread pool threads, and
 * waits on two events before clearing the shared lists. ViewPage instead writes a single content
 * page under the main page's file name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Windows.Forms;

namespace KnowledgeWin.Lib
{
    internal class CreateContent
    {
        #region 공통
        /// <summary>
        /// Category page file names are this prefix, then the root's lvcode, then ".htm".
        /// </summary>
        private const string TabPrefix = "T_";

        private const string Strong = "<strong>{0}</strong>";
        /// <summary>
        /// Slot {0} receives the keywords joined with " or ", already HTML-encoded by matchKeyword.
        /// </summary>
        private const string noResult = "Your search \"<span class=\"strong\">{0}</span>\" did not match any documents.<br/><br/>Suggestions:<ul><li>Make sure all words are spelled correctly.</li><li>Try different keywords.</li><li>Try more general keywords.</li></ul>";
        private const string copyright = "<div class=\"copy\">Intelligent Guidance. CalnoMex Technology Co., Ltd. Software Inst. in BRIRONIX.</div>";

        private const string HtmlX = "</body></html>";
        private const string Link = "<a href=\"{0}\" target=\"_self\" title=\"{1}\">{2}</a>";
        /// <summary>
        /// The class goes in slot {3}, so both LINK overloads pass href, title and text in the same
        /// order.
        /// </summary>
        private const string LinkClass = "<a class=\"{3}\" href=\"{0}\" target=\"_self\" title=\"{1}\">{2}</a>";
        private const string Table = "<table><tr>";
        private const string TableX = "</tr></table>";
        private const string Td = "<td>";
        private const string TdX = "</td>";
        private const string DivClass = "<div class=\"{0}\">";
        private const string Div = "<div>";
        private const string DivX = "</div>";
        private const string Br = "<br/>";
        private const string Hr = "<hr/>";
        private const string Ul = "<ul>";
        private const string UlX = "</ul>";
        private const string LiClass = "<li class=\"{0}\">";
        private const string Li = "<li>";
        private const string LiX = "</li>";

        /// <summary>
        /// CSS class names written into the generated markup; "tree" also gets a depth number
        /// appended in WriteContentNimg.
        /// </summary>
        private const string cssFRAME = "frame";
        private const string cssTREE = "tree";
        private const string cssFINDROOT = "findRoot";
        private const string cssFINDLINK = "findLink";
        private const string cssFINDSUMMARY = "findSummary";
        private const string cssSPACE = "space";
        private const string cssNORESULT = "noresult";
        private const string cssNAVI = "navi";
        private const string cssNAVISEL = "navisel";
        private const string cssCLEAR = "clear";

        /// <summary>
        /// Index 0 is the main page's file name, and index 1 is its navigation label and link
        /// title.
        /// </summary>
        private static string[] mainPage = { "T__main.htm", "Search Result" };
        /// <summary>
        /// Every generated page and image is written into this folder, which ClearTempDir empties
        /// before each search or view.
        /// </summary>
        private static readonly string tempPath = Path.Combine(Path.GetTempPath(), "knowledge");
        private static readonly string resultPath = Path.GetFullPath(Path.Combine(tempPath, mainPage[0]));
        /// <summary>
        /// Page header shared by all pages; its stylesheet link points at css.css next to the
        /// executable.
        /// </summary>
        private static readonly string Form = "<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Transitional//EN\" \"http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd\"><html xmlns=\"http://www.w3.org/1999/xhtml\"><head><title></title><link href=\"" + Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "css.css") + @""" rel=""stylesheet"" type=""text/css"" /></head><body>";

        /// <summary>
        /// Static and so shared by all instances: set by splitKeyword, HTML-encoded in place by
        /// matchKeyword, then reused by makeEmptyPage.
        /// </summary>
        private static string[] keywordList;

        /// <summary>
        /// Distinct root cids of the matched content, sorted ascending; it sets the navigation
        /// order and the number of category pages.
        /// </summary>
        private List<int> rootList = new List<int>(32);

        private DataTable tblContent;
        private DataTable tblCode;
        /// <summary>
        /// One row per matched content: root cid, content cid and the snippet HTML.
        /// </summary>
        private DataTable tblResult;
        private DataSet dsResult = new DataSet();

        /// <summary>
        /// Slot 0 is set by makeMainPage; slot 1 is set by whichever category page finishes last.
        /// </summary>
        private ManualResetEvent[] mreHtml = { new ManualResetEvent(false), new ManualResetEvent(false) };
        /// <summary>
        /// Number of category pages still running; a reference object so it can also serve as the
        /// lock.
        /// </summary>
        private tCount categorycount = new tCount();

        /// <summary>
        /// tblResult and the data set are only built when both kdb loads succeed.
        /// </summary>
        public CreateContent()
        {
            if (kdb.GetContent(out tblContent))
            {
                tblContent.TableName = "tblcontent";
                if (kdb.GetCode(out tblCode))
                {
                    tblCode.TableName = "tblcode";
                    tblResult = new DataTable("tblresult");
                    tblResult.TableName = "tblresult";
                    tblResult.Columns.AddRange(new DataColumn[] {
                    new DataColumn("root", typeof(int)),
                    new DataColumn("cid", typeof(int)),
                    new DataColumn("match", typeof(string))
                });

                    dsResult.Tables.Add(tblResult);
                    dsResult.Locale = CultureInfo.CurrentCulture;
                }
            }
        }

        /// <summary>
        /// Deletes every file and subfolder but keeps the folder itself, creating it when absent,
        /// so no page from an earlier call survives.
        /// </summary>
        public static void ClearTempDir()
        {
            if (Directory.Exists(tempPath))
            {
                foreach (string path in Directory.GetFiles(tempPath)) File.Delete(path);
                foreach (string path in Directory.GetDirectories(tempPath)) Directory.Delete(path, true);
            }
            else Directory.CreateDirectory(tempPath);
        }
        #endregion


        /// <summary>
        /// Keywords are split before matching because matchKeyword reads keywordList. The same
        /// resultPath is returned whether matches were found or not.
        /// </summary>
        public string Search(string keyword)
        {
            splitKeyword(keyword);
            ClearTempDir();
            matchKeyword();

            if (tblResult.Rows.Count > 0)
            {
                // Both events are reset so that WaitAll waits for this run's pages, not an earlier
                // run's.
                mreHtml[0].Reset();
                mreHtml[1].Reset();
                ThreadPool.QueueUserWorkItem(makeMainPage);
                ThreadPool.QueueUserWorkItem(o =>
                {
                    // The count is set before any category page is queued, so no decrement can
                    // reach zero early; rootList is non-empty here because rows exist.
                    categorycount.count = rootList.Count;
                    foreach (int rootID in rootList) ThreadPool.QueueUserWorkItem(makeCategoryPage, rootID);
                });
                // The lists are cleared only after both events fire, because the worker threads
                // read tblResult and rootList until then.
                WaitHandle.WaitAll(mreHtml);

                tblResult.Rows.Clear();
                rootList.Clear();
            }
            else makeEmptyPage();

            return resultPath;
        }
        /// <summary>
        /// Writes the chosen content under the main page's file name so the caller always opens the
        /// same path.
        /// </summary>
        public string ViewPage(int cid)
        {
            ClearTempDir();
            WriteContentNimg(cid, mainPage[0]);
            return resultPath;
        }

        /// <summary>
        /// Builds a regex alternation and a DataTable filter from the keywords. For example, "net"
        /// and "a*b" give "((?:net)|(?:a\*b))" and "contents like '*net*' or contents like
        /// '*a[*]b*'". Keywords are HTML-encoded first so they compare against encoded text, with
        /// &amp; becoming &amp;amp;.
        /// </summary>
        private void matchKeyword()
        {
            string regKeyword = string.Empty;
            string selKeyword = string.Empty;

            for (int i = 0; i < keywordList.Length; i++)
            {
                keywordList[i] = HttpUtility.HtmlEncode(keywordList[i]);
                regKeyword += "(?:" + Regex.Escape(keywordList[i]) + ")";
                selKeyword += "contents like '*" + escapeLike(keywordList[i]) + "*'";
                if (keywordList.Length - 1 != i)
                {
                    regKeyword += "|";
                    selKeyword += " or ";
                }
            }
            regKeyword = "(" + regKeyword + ")";
            DataRow[] tListresult = tblContent.Select(selKeyword);
            List<string> contentMatch;
            int conCid;
            int rootCid;
            int count;
            string conContent;

            foreach (DataRow tblrow in tListresult)
            {
                count = 0;
                contentMatch = new List<string>();
                conCid = (int)tblrow["cid"];
                conContent = (string)tblrow["contents"];

                // Tags become spaces and whitespace runs collapse to one space. Each match then
                // takes up to ten words before and after a keyword hit, including any word
                // fragment joined to it.
                MatchCollection mcContent = Regex.Matches(Regex.Replace(Regex.Replace(conContent, @"\<.+?\>", " "), @"\s+", " "), @"(?:(?:\S+\s){0,10}(\S+)?" + regKeyword + @"(\S+)?(?:\s\S+){0,10})", RegexOptions.IgnoreCase);
                foreach (Match mRegSearch in mcContent)
                {
                    // $& puts back the whole matched keyword, wrapped in the strong tag.
                    contentMatch.Add(Regex.Replace(mRegSearch.Value, regKeyword, string.Format(Strong, @"$&"), RegexOptions.IgnoreCase));
                    // At most three snippets per content row are kept; they are joined with " ...
                    // " below.
                    if (++count >= 3) break;
                }

                // A row can pass the LIKE filter yet give no snippet when the keyword appears only
                // inside tag markup; such rows are dropped.
                if (contentMatch.Count > 0)
                {
                    rootCid = GetRootcID(conCid);
                    if (!rootList.Contains(rootCid)) rootList.Add(rootCid);
                    tblResult.Rows.Add(rootCid, conCid, string.Join(" ... ", contentMatch));
                }
            }
            tblResult.AcceptChanges();
            // Sorting fixes the order of navigation items and sections as ascending root cid.
            rootList.Sort();
        }
        /// <summary>
        /// In a DataColumn LIKE expression, *, %, [ and ] are wrapped in brackets to make them
        /// literal, and a quote is doubled to stay inside the string literal. For example, "50%"
        /// becomes "50[%]".
        /// </summary>
        private static string escapeLike(string s)
        {
            StringBuilder escaped = new StringBuilder(s.Length);
            foreach (char ch in s)
            {
                if (ch == '*' || ch == '%' || ch == '[' || ch == ']') escaped.Append('[').Append(ch).Append(']');
                else if (ch == '\'') escaped.Append("''");
                else escaped.Append(ch);
            }
            return escaped.ToString();
        }
        /// <summary>
        /// Follows pid links upward until a row with pid 0 and returns that row's cid. For example,
        /// cid 12 with pid 5, and 5 with pid 0, returns 5. Each cid on the path must exist in
        /// tblCode, or indexing the empty result throws.
        /// </summary>
        private int GetRootcID(int cid)
        {
            DataRow[] resultrow = null;
            int nextCid = cid;
            int pid;

            do
            {
                resultrow = tblCode.Select(string.Format("{0}={1}", "cid", nextCid));
                pid = (int)resultrow[0]["pid"];
                nextCid = pid;
            } while (pid != 0);
            return (int)resultrow[0]["cid"];
        }

        /// <summary>
        /// Runs on a pool thread for one root. The navigation matches the main page except that
        /// this root is highlighted. It also writes each matched content page and its images, which
        /// are the files the main page links to.
        /// </summary>
        private void makeCategoryPage(object o)
        {
            int rootID = (int)o;
            string catFileName = TabPrefix + filteredVal(tblCode, "cid", rootID, "lvcode") + ".htm";
            // The capacity guess is 1 KB for each result row under this root, plus one more.
            StringBuilder htmlCat = new StringBuilder(1024 * (tblResult.Select(string.Format("{0}={1}", "root", rootID)).Length + 1));
            htmlCat.Append(Form);
            htmlCat.Append(DIV(cssNAVI));
            htmlCat.Append(Ul);
            htmlCat.Append(LI(cssNAVI));
            htmlCat.Append(LINK(mainPage[0], mainPage[1], trimStr(mainPage[1]), cssNAVI));
            htmlCat.Append(LiX);
            foreach (int navicid in rootList)
            {
                string htext = (string)filteredVal(tblCode, "cid", navicid, "title");
                string href = TabPrefix + filteredVal(tblCode, "cid", navicid, "lvcode") + ".htm";
                if (navicid == rootID)
                {
                    htmlCat.Append(LI(cssNAVISEL));
                    htmlCat.Append(LINK(href, htext, trimStr(htext), cssNAVISEL));
                }
                else
                {
                    htmlCat.Append(LI(cssNAVI));
                    htmlCat.Append(LINK(href, htext, trimStr(htext), cssNAVI));
                }
                htmlCat.Append(LiX);
            }
            htmlCat.Append(UlX);
            htmlCat.Append(Br);
            htmlCat.Append(DivX);
            htmlCat.Append(DIV(cssCLEAR));
            htmlCat.Append(DivX);
            htmlCat.Append(DIV(cssFRAME));

            foreach (DataRow rRow in tblResult.Select(string.Format("{0}={1}", "root", rootID)))
            {
                int rCid = (int)rRow["cid"];
                // The file name joins the lvcode of each ancestor from root down; for example,
                // root "A" with child "B" gives "AB.htm".
                string linkFile = getLvCode(rCid) + ".htm";
                string ht = (string)filteredVal(tblCode, "cid", rCid, "title");
                htmlCat.Append(DIV(cssFINDLINK));
                htmlCat.Append(LINK(linkFile, string.Empty, ht));
                htmlCat.Append(DivX);

                htmlCat.Append(DIV(cssFINDSUMMARY));
                // filteredVal returns the match text from the first result row with this cid.
                htmlCat.Append(filteredVal(tblResult, "cid", rCid, "match"));
                htmlCat.Append(DivX);

                htmlCat.Append(DIV(cssSPACE));
                htmlCat.Append(DivX);

                WriteContentNimg(rCid, linkFile);
            }

            htmlCat.Append(Hr);
            htmlCat.Append(copyright);
            htmlCat.Append(DivX);
            htmlCat.Append(HtmlX);
            WriteHtml(catFileName, htmlCat.ToString());
            // The lock serializes decrements across concurrent pages; the page that reaches zero
            // signals Search.
            lock (categorycount) if (--categorycount.count == 0) mreHtml[1].Set();
        }
        /// <summary>
        /// Lists every root as a titled section with its matches. Its links use getLvCode names,
        /// whose files are written by the category pages.
        /// </summary>
        private void makeMainPage(object o)
        {
            StringBuilder htmlMain = new StringBuilder(1024 * tblResult.Rows.Count + 1);
            htmlMain.Append(Form);
            htmlMain.Append(DIV(cssNAVI));
            htmlMain.Append(Ul);
            htmlMain.Append(LI(cssNAVISEL));
            htmlMain.Append(LINK(mainPage[0], mainPage[1], trimStr(mainPage[1]), cssNAVISEL));
            htmlMain.Append(LiX);
            foreach (int rootID in rootList)
            {
                string htext = (string)filteredVal(tblCode, "cid", rootID, "title");
                string href = TabPrefix + filteredVal(tblCode, "cid", rootID, "lvcode") + ".htm";

                htmlMain.Append(LI(cssNAVI));
                htmlMain.Append(LINK(href, htext, trimStr(htext), cssNAVI));
                htmlMain.Append(LiX);
            }
            htmlMain.Append(UlX);
            htmlMain.Append(Br);
            htmlMain.Append(DivX);
            htmlMain.Append(DIV(cssCLEAR));
            htmlMain.Append(DivX);
            htmlMain.Append(DIV(cssFRAME));

            foreach (int cat in rootList)
            {
                string rootTitle = (string)filteredVal(tblCode, "cid", cat, "title");
                htmlMain.Append(DIV(cssFINDROOT));
                htmlMain.Append("■ ");
                htmlMain.Append(rootTitle);
                htmlMain.Append(DivX);
                foreach (DataRow rRow in tblResult.Select(string.Format("{0}={1}", "root", cat)))
                {
                    int rCid = (int)rRow["cid"];
                    string linkFile = getLvCode(rCid) + ".htm";
                    string ht = (string)filteredVal(tblCode, "cid", rCid, "title");
                    htmlMain.Append(DIV(cssFINDLINK));
                    htmlMain.Append(LINK(linkFile, string.Empty, ht));
                    htmlMain.Append(DivX);

                    htmlMain.Append(DIV(cssFINDSUMMARY));
                    htmlMain.Append(filteredVal(tblResult, "cid", rCid, "match"));
                    htmlMain.Append(DivX);

                    htmlMain.Append(DIV(cssSPACE));
                    htmlMain.Append(DivX);
                }
                htmlMain.Append(Hr);
            }
            htmlMain.Append(copyright);
            htmlMain.Append(DivX);
            htmlMain.Append(HtmlX);
            WriteHtml(mainPage[0], htmlMain.ToString());
            mreHtml[0].Set();
        }

        /// <summary>
        /// Prepends each ancestor's lvcode while climbing, so the result reads from the root down,
        /// like the path GetRootcID walks.
        /// </summary>
        private string getLvCode(int cid)
        {
            DataRow[] resultrow = null;
            string result = string.Empty;
            int nextCid = cid;
            int pid;

            do
            {
                resultrow = tblCode.Select(string.Format("{0}={1}", "cid", nextCid));
                result = resultrow[0]["lvcode"] + result;
                pid = (int)resultrow[0]["pid"];
                nextCid = pid;
            } while (pid != 0);
            return result;
        }
        /// <summary>
        /// Called synchronously when nothing matched, so no event is involved.
        /// </summary>
        private void makeEmptyPage()
        {
            StringBuilder htmlMain = new StringBuilder(1024 * tblResult.Rows.Count + 1);
            //no result
            htmlMain.Append(Form);
            htmlMain.Append(string.Format(DivClass, cssFRAME));
            htmlMain.Append(string.Format(DivClass, cssSPACE));
            htmlMain.Append(DivX);
            htmlMain.Append(string.Format(DivClass, cssNORESULT));
            // keywordList is already HTML-encoded by matchKeyword at this point.
            htmlMain.Append(string.Format(noResult, string.Join(" or ", keywordList)));
            htmlMain.Append(DivX);
            htmlMain.Append(Hr);
            htmlMain.Append(copyright);
            htmlMain.Append(DivX);
            htmlMain.Append(HtmlX);
            WriteHtml(mainPage[0], htmlMain.ToString());
        }
        /// <summary>
        /// If cid has no content row, the page holds only the header and closing tags. Otherwise it
        /// writes the content's images and a breadcrumb of titles from root to cid, then the stored
        /// contents as raw HTML.
        /// </summary>
        private void WriteContentNimg(int cid, string fname)
        {
            StringBuilder html = new StringBuilder();
            Stack<string> titleStack = new Stack<string>();
            DataRow[] lvTitle, result;
            int nextCid = cid;

            html.Append(Form);
            result = tblContent.Select("cid=" + cid);
            if (result.Length > 0)
            {
                WriteAllImgOnePage((int)result[0]["fid"]);
                while (true)
                {
                    lvTitle = tblCode.Select(string.Format("{0}={1}", "cid", nextCid));
                    // The root row (pid 0) is pushed before breaking, so the stack always holds
                    // the full path, and its top is the root.
                    if ((nextCid = (int)lvTitle[0]["pid"]) == 0)
                    {
                        titleStack.Push((string)lvTitle[0]["title"]);
                        break;
                    }
                    titleStack.Push((string)lvTitle[0]["title"]);
                }

                html.Append(DIV(cssTREE));
                int stkcount = titleStack.Count;
                html.Append(DIV("tree0"));
                html.Append(titleStack.Pop());
                html.Append(DivX);
                for (int i = 1; i < stkcount; i++)
                {
                    // Breadcrumb levels use classes tree0, tree1 and so on by depth; for example,
                    // three titles give tree0, tree1 and tree2.
                    html.Append(DIV(cssTREE + i.ToString()));
                    html.Append(HttpUtility.HtmlEncode("> "));
                    html.Append(titleStack.Pop());
                    html.Append(DivX);
                }
                html.Append(DivX);

                html.Append(DIV(cssFRAME));
                html.Append(result[0]["contents"]);
                html.Append(Hr);
                html.Append(copyright);
                html.Append(DivX);
            }
            html.Append(HtmlX);
            WriteHtml(fname, html.ToString());
        }

        private string DIV()
        {
            return Div;
        }
        private string DIV(string className)
        {
            return string.Format(DivClass, className);
        }
        private string LI()
        {
            return Li;
        }
        private string LI(string className)
        {
            return string.Format(LiClass, className);
        }
        private string LINK(string href, string title, string text)
        {
            return string.Format(Link, href, title, text);
        }
        private string LINK(string href, string title, string text, string className)
        {
            return string.Format(LinkClass, href, title, text, className);
        }
        /// <summary>
        /// Writes every image row for this fid into the temp folder under its stored file name;
        /// nothing is written when GetImg returns false.
        /// </summary>
        private static void WriteAllImgOnePage(int fid)
        {
            DataTable image;
            if (kdb.GetImg(fid, out image))
                foreach (DataRow img in image.Rows)
                    WriteImg((string)img["fname"], (byte[])img["img"]);
        }
        private static void WriteImg(string imgName, byte[] bytes)
        {
            File.WriteAllBytes(Path.Combine(tempPath, imgName), bytes);
        }
        private static void WriteHtml(string fileName, string htmlText)
        {
            File.WriteAllText(Path.Combine(tempPath, fileName), htmlText, Encoding.UTF8);
        }
        /// <summary>
        /// Returns resultCol of the first matching row; an empty selection throws. val is formatted
        /// into the expression unquoted, which suits the integer cids used here.
        /// </summary>
        private static object filteredVal(DataTable table, string whereCol, object val, string resultCol)
        {
            return table.Select(string.Format("{0}={1}", whereCol, val))[0][resultCol];
        }
        /// <summary>
        /// Trims and lower-cases the input, splits it on spaces, drops empty entries and keeps the
        /// first of each duplicate in order. For example, "Net  net Web" gives ["net", "web"].
        /// </summary>
        private static void splitKeyword(string keyword)
        {
            List<string> temp = new List<string>();
            bool check;
            foreach (string word in keyword.Trim().ToLower().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                check = false;
                foreach (string tword in temp) if (tword.Equals(word)) check = true;
                if (!check) temp.Add(word);
            }
            keywordList = temp.ToArray();
        }
        private static string trimStr(string s)
        {
            // Strings over 20 characters become the first 19 plus "...", for 22 characters in all.
            if (s.Length > 20) return s.Substring(0, 19) + "...";
            return s;
        }
    }

    /// <summary>
    /// Mutable holder so the outstanding page count can be shared across threads and locked on.
    /// </summary>
    internal class tCount
    {
        internal int count;
    }
}
