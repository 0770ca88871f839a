/*
 * xUnit tests run CreateContent against the shipped knowledge.xml and inspect the HTML pages it
 * writes into a temp folder. They also check the dated log file Logger appends to, including the
 * entry logged when the knowledge base is missing.
 */
using System;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;
using KnowledgeWin.Lib;
using Xunit;

namespace Knowledge.Tests
{
    // One class: CreateContent keeps static state and writes one temp folder, so these run one after another.
    public class KnowledgeTests
    {
        /// <summary>
        /// CreateContent writes its pages and copied images into this folder.
        /// </summary>
        private static readonly string temp = Path.Combine(Path.GetTempPath(), "knowledge");
        /// <summary>
        /// The log file name carries today's date, so the test matches the file Logger writes on
        /// the same day.
        /// </summary>
        private static readonly string log = Path.Combine(@"c:\log", "Exception." + DateTime.Today.ToString("yyyy.MM.dd") + ".txt");

        private static string page(string name)
        {
            return File.ReadAllText(Path.Combine(temp, name));
        }
        // Runs act with the shipped knowledge.xml moved to <db>.away, then puts it back.
        private static void withoutDb(Action<string> act)
        {
            string db = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "knowledge.xml");
            File.Move(db, db + ".away");
            try
            {
                act(db);
            }
            finally
            {
                // Removes any replacement file written by act, because File.Move fails when the
                // target already exists.
                File.Delete(db);
                File.Move(db + ".away", db);
            }
        }

        [Fact]
        public void SearchListsHitsUnderEachRootAndWritesTheirPages()
        {
            string result = new CreateContent().Search("memory printer");

            // Search returns the path of its main results page.
            Assert.Equal(Path.Combine(temp, "T__main.htm"), result);
            string main = page("T__main.htm");
            Assert.Contains("href=\"T_01.htm\" target=\"_self\" title=\"Getting Started\"", main);
            Assert.Contains("href=\"T_02.htm\" target=\"_self\" title=\"Troubleshooting\"", main);
            // Each hit on the main page links to its own page, grouped under the tab of its root
            // entry.
            Assert.Contains("<a href=\"010101.htm\" target=\"_self\" title=\"\">System Requirements</a>", main);
            Assert.Contains("<a href=\"0201.htm\" target=\"_self\" title=\"\">Printer Problems</a>", main);
            Assert.Contains("<a href=\"0202.htm\" target=\"_self\" title=\"\">Disk Space</a>", main);
            // The keyword is wrapped in strong tags inside the snippet.
            Assert.Contains("of <strong>memory</strong> and", main);
            // Each root's page marks its own tab as selected.
            Assert.Contains("<li class=\"navisel\"><a class=\"navisel\" href=\"T_01.htm\"", page("T_01.htm"));
            Assert.Contains("<li class=\"navisel\"><a class=\"navisel\" href=\"T_02.htm\"", page("T_02.htm"));
            Assert.Contains("Printer Problems", page("0201.htm"));
            Assert.Contains("Disk Space", page("0202.htm"));
            Assert.Contains("System Requirements", page("010101.htm"));
            Assert.True(File.Exists(Path.Combine(temp, "req.png")));
        }

        [Fact]
        public void SearchWithoutMatchSaysSoAndWritesNoOtherPage()
        {
            string result = new CreateContent().Search("zebra");

            Assert.Contains("\"<span class=\"strong\">zebra</span>\" did not match any documents", File.ReadAllText(result));
            // Other tests leave pages in this folder, so this also shows a search with no match
            // leaves only its own page there.
            Assert.Equal(new[] { result }, Directory.GetFiles(temp));
        }

        [Fact]
        public void SearchTakesLikeSpecialCharactersLiterally()
        {
            string main = File.ReadAllText(new CreateContent().Search("[ok]"));

            // In a LIKE filter "[ok]" would act as a character class. Exactly one link shows it is
            // matched literally, and the match ignores case.
            Assert.Single(Regex.Matches(main, "class=\"findLink\""));
            Assert.Contains("press <strong>[OK]</strong> on", main);
        }

        [Fact]
        public void ViewPageWritesBreadcrumbContentsAndImage()
        {
            string html = File.ReadAllText(new CreateContent().ViewPage(3));

            // Entry 3 shows its ancestors, one div per depth, before its own title.
            Assert.Contains("<div class=\"tree0\">Getting Started</div><div class=\"tree1\">&gt; Installation</div><div class=\"tree2\">&gt; System Requirements</div>", html);
            Assert.Contains("64 MB of memory", html);
            Assert.True(File.Exists(Path.Combine(temp, "req.png")));

            // With the image table removed, loading images fails, yet the page must still be
            // written with its text.
            withoutDb(db =>
            {
                DataSet ds = new DataSet();
                ds.ReadXml(db + ".away");
                ds.Tables.Remove("image");
                ds.WriteXml(db, XmlWriteMode.WriteSchema);
                Assert.Contains("64 MB of memory", File.ReadAllText(new CreateContent().ViewPage(3)));
            });
        }

        [Fact]
        public void LoggerAppendsMessageBehindTimestampToDatedFile()
        {
            string message = "logged " + Guid.NewGuid();
            Logger.Log(message);

            // Each entry is a CRLF, a bracketed timestamp down to milliseconds, then the message
            // and a closing CRLF.
            Assert.Matches(@"\r\n\[ \d{4}-\d{2}-\d{2} .*\d{2}:\d{2}:\d{2}\.\d{3} \]\r\n" + message + "\r\n$", File.ReadAllText(log));
        }

        [Fact]
        public void MissingKnowledgeBaseIsLogged()
        {
            // Only text appended after this length is checked, so earlier entries cannot satisfy
            // the assertion.
            int logged = File.Exists(log) ? File.ReadAllText(log).Length : 0;
            // Constructing CreateContent alone is expected to read the missing file and log the
            // exception.
            withoutDb(db => new CreateContent());
            Assert.Contains("FileNotFoundException", File.ReadAllText(log).Substring(logged));
        }
    }
}
