/*
 * Builds a window with a keyword box, a tree of code entries and an embedded browser. The tree is
 * filled once from the code table at construction. A search runs on a BackgroundWorker and the
 * browser then opens the page path it returns. Selecting a node opens the page built for that
 * node's id.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using KnowledgeWin.Lib;

namespace KnowledgeWin
{
    public class MainForm : Form
    {
        private CreateContent content = new CreateContent();
        private TextBox txtKeyword = new TextBox();
        private Button btnSearch = new Button();
        private TreeView treeCode = new TreeView();
        private WebBrowser browser = new WebBrowser();
        private BackgroundWorker worker = new BackgroundWorker();

        public MainForm()
        {
            Text = "Knowledge";
            Size = new Size(900, 600);

            Panel top = new Panel();
            top.Dock = DockStyle.Top;
            top.Height = 26;
            txtKeyword.Dock = DockStyle.Fill;
            btnSearch.Dock = DockStyle.Right;
            btnSearch.Text = "Search";
            top.Controls.Add(txtKeyword);
            top.Controls.Add(btnSearch);
            treeCode.Dock = DockStyle.Left;
            treeCode.Width = 220;
            browser.Dock = DockStyle.Fill;
            // The browser is added first and the top panel last. Docking is laid out from the
            // last-added control back, so the panel and tree claim their edges before the browser
            // fills what is left.
            Controls.Add(browser);
            Controls.Add(treeCode);
            Controls.Add(top);
            AcceptButton = btnSearch;

            btnSearch.Click += btnSearch_Click;
            treeCode.AfterSelect += treeCode_AfterSelect;
            worker.DoWork += worker_DoWork;
            worker.RunWorkerCompleted += worker_RunWorkerCompleted;
            fillTree();
        }

        private void fillTree()
        {
            DataTable code;
            if (kdb.GetCode(out code)) addNodes(treeCode.Nodes, code, 0);
        }
        /// <summary>
        /// Adds the rows whose pid matches, sorted by lvcode, then recurses with each row's cid as
        /// the next pid. Starting at pid 0 builds the roots first.
        /// </summary>
        private static void addNodes(TreeNodeCollection nodes, DataTable code, int pid)
        {
            foreach (DataRow row in code.Select("pid=" + pid, "lvcode"))
            {
                TreeNode node = nodes.Add((string)row["title"]);
                // The tree selection handler reads this tag back with an int cast, so the cid
                // column must hold ints.
                node.Tag = row["cid"];
                addNodes(node.Nodes, code, (int)row["cid"]);
            }
        }

        private void btnSearch_Click(object sender, EventArgs e)
        {
            // Clicks made while a search is still running are ignored, because RunWorkerAsync
            // throws on a busy worker.
            if (!worker.IsBusy) worker.RunWorkerAsync(txtKeyword.Text);
        }
        private void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // This runs off the UI thread, so it gets the keyword as an argument instead of
            // reading the text box.
            e.Result = content.Search((string)e.Argument);
        }
        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The completed handler runs back on the UI thread, where the browser may be used. The
            // result is a file path.
            browser.Navigate((string)e.Result);
        }
        private void treeCode_AfterSelect(object sender, TreeViewEventArgs e)
        {
            browser.Navigate(content.ViewPage((int)e.Node.Tag));
        }
    }
}
