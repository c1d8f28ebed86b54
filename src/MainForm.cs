using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Drawing;
using System.Windows.Forms;

namespace ADBrowser
{
    /// <summary>
    /// The browser window: the domain's objects as a tree on the left, the selected object's
    /// attributes on the right. Connects to this domain when shown; File > Connect... picks
    /// another server, port or user. Children and attributes are read on demand, one level at a
    /// time, so a large domain opens as fast as a small one.
    /// </summary>
    internal class MainForm : Form
    {
        internal readonly TreeView tree;
        internal readonly ListView list;
        internal readonly ToolStripStatusLabel status;
        private readonly ColumnSorter sorter = new ColumnSorter();
        private readonly float dpi;
        private Conn conn = new Conn();

        public MainForm()
        {
            using (Graphics g = this.CreateGraphics()) { dpi = g.DpiX / 96f; }
            Func<int, int> s = v => (int)(v * dpi);

            Text = "NorleNor™ AD Browser";
            Font = new Font("Segoe UI", 9F);
            BackColor = Th.Bg;
            ForeColor = Th.Text;
            try { this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            Size = new Size(s(1000), s(680));
            MinimumSize = new Size(s(640), s(420));
            StartPosition = FormStartPosition.CenterScreen;

            /* header: wordmark, then the product name right of its drawn width */
            Panel header = new Panel();
            header.Dock = DockStyle.Top;
            header.Height = s(52);
            header.BackColor = Th.Panel;
            header.Paint += (x, e) =>
            {
                Th.Wordmark(e.Graphics, s(14), header.Height / 2f, dpi, 15F);
                float w = Th.WordmarkWidth(e.Graphics, 15F);
                using (Font f = new Font("Segoe UI", 12F))
                using (SolidBrush b = new SolidBrush(Th.Muted))
                    e.Graphics.DrawString("AD Browser", f, b, s(14) + w + s(8), header.Height / 2f - f.GetHeight(e.Graphics) / 2f);
            };

            MenuStrip menu = new MenuStrip();
            menu.Renderer = new DarkRenderer();
            ToolStripMenuItem file = new ToolStripMenuItem("&File");
            file.DropDownItems.Add("&Connect...", null, (x, y) =>
            {
                // Cancel keeps the current connection and tree.
                using (ConnectForm dlg = new ConnectForm(dpi))
                    if (dlg.ShowDialog(this) == DialogResult.OK) Connect(dlg.Result());
            });
            file.DropDownItems.Add(new ToolStripSeparator());
            file.DropDownItems.Add("E&xit", null, (x, y) => Close());
            menu.Items.Add(file);
            MainMenuStrip = menu;

            StatusStrip bar = new StatusStrip();
            bar.Renderer = new DarkRenderer();
            bar.SizingGrip = false;
            status = new ToolStripStatusLabel();
            status.Spring = true;
            status.TextAlign = ContentAlignment.MiddleLeft;
            bar.Items.Add(status);

            tree = new TreeView();
            tree.Dock = DockStyle.Fill;
            tree.BorderStyle = BorderStyle.None;
            tree.BackColor = Th.Panel;
            tree.ForeColor = Th.Text;
            tree.HideSelection = false;
            tree.BeforeExpand += (x, e) => Expand(e.Node);
            tree.AfterSelect += (x, e) => ShowAttributes((NodeInfo)e.Node.Tag);

            list = new ListView();
            list.Dock = DockStyle.Fill;
            list.View = View.Details;
            list.FullRowSelect = true;
            list.BorderStyle = BorderStyle.None;
            list.BackColor = Th.Panel;
            list.ForeColor = Th.Text;
            list.Columns.Add("Attribute", s(200));
            list.Columns.Add("Value", s(380));
            list.Columns.Add("Type", s(90));
            list.ColumnClick += (x, e) => Sort(e.Column);

            SplitContainer split = new SplitContainer();
            split.Dock = DockStyle.Fill;
            split.BackColor = Th.Border;
            split.Panel1.BackColor = Th.Panel;
            split.Panel2.BackColor = Th.Panel;
            split.FixedPanel = FixedPanel.Panel1;
            split.Panel1.Controls.Add(tree);
            split.Panel2.Controls.Add(list);

            Controls.Add(split);
            Controls.Add(header);
            Controls.Add(menu);
            Controls.Add(bar);
            split.SplitterDistance = s(300);   // once docked, so the split has its width

            // Same-domain default first; outside a domain this fails and says so in the status.
            Shown += (x, y) => Connect(new Conn());
        }

        /* binds to the server's root DSE and shows its default naming context as the one root */
        internal void Connect(Conn c)
        {
            tree.Nodes.Clear();
            list.Items.Clear();
            status.Text = "Connecting to " + c.Describe() + "...";
            Update();
            try
            {
                string nc, cls;
                using (DirectoryEntry root = c.Entry("RootDSE"))
                {
                    // Reading Name binds the entry, so the root DSE's attributes are loaded
                    // before Properties is read.
                    _ = root.Name;
                    nc = (string)root.Properties["defaultNamingContext"].Value;
                }
                using (DirectoryEntry e = c.Entry(nc)) cls = e.SchemaClassName;
                conn = c;
                tree.Nodes.Add(Node(new NodeInfo { Dn = nc, Rdn = nc, Cls = cls }));
                status.Text = "Connected to " + c.Describe();
                SessionLog.Write("INFO", "Connected to " + c.Describe() + ", naming context " + nc);
            }
            catch (Exception ex)
            {
                Fail("Connect to " + c.Describe(), ex);
            }
        }

        /* a tree node with a placeholder child, so it shows an expander until it is read */
        private static TreeNode Node(NodeInfo n)
        {
            TreeNode t = new TreeNode(n.Rdn);
            t.Tag = n;
            t.Nodes.Add(new TreeNode("..."));
            return t;
        }

        /* reads a node's children once, on first expand; the placeholder has no Tag */
        private void Expand(TreeNode t)
        {
            if (t.Nodes.Count != 1 || t.Nodes[0].Tag != null) return;
            t.Nodes.Clear();
            NodeInfo n = (NodeInfo)t.Tag;
            try
            {
                // The children share the parent's connection, so they are left to it: Mono closes
                // the connection when a child is disposed.
                using (DirectoryEntry e = conn.Entry(n.Dn))
                    foreach (DirectoryEntry c in e.Children)
                        t.Nodes.Add(Node(new NodeInfo { Dn = c.Name + "," + n.Dn, Rdn = c.Name, Cls = c.SchemaClassName }));
            }
            catch (Exception ex)
            {
                Fail("Reading the children of " + n.Dn, ex);
            }
        }

        /* lists every value of every attribute of the selected object, one row a value */
        private void ShowAttributes(NodeInfo n)
        {
            list.BeginUpdate();
            list.Items.Clear();
            try
            {
                List<AttrRow> rows = new List<AttrRow>();
                using (DirectoryEntry e = conn.Entry(n.Dn))
                using (DirectorySearcher ds = new DirectorySearcher(e, "(objectClass=*)", new string[0], SearchScope.Base))
                {
                    // A base search, unlike DirectoryEntry.Properties, gives Integer8 as long and
                    // the binary attributes as byte[], which is what Fmt formats.
                    SearchResult r = ds.FindOne();
                    foreach (string name in r.Properties.PropertyNames)
                        foreach (object v in r.Properties[name])
                            rows.Add(new AttrRow { Name = name, Value = Fmt.Value(name, v), Type = v.GetType().Name });
                }
                foreach (AttrRow a in rows) list.Items.Add(new ListViewItem(new string[] { a.Name, a.Value, a.Type }));
                Stripe();
                status.Text = n.Dn + "  (" + n.Cls + ", " + rows.Count + " values)";
            }
            catch (Exception ex)
            {
                Fail("Reading " + n.Dn, ex);
            }
            finally
            {
                list.EndUpdate();
            }
        }

        /* first click on a column sorts by it ascending, a second click on it reverses */
        private void Sort(int col)
        {
            sorter.Desc = list.ListViewItemSorter == sorter && sorter.Col == col && !sorter.Desc;
            sorter.Col = col;
            list.ListViewItemSorter = sorter;
            list.Sort();
            Stripe();
        }

        /* alternate rows in the order they now stand */
        private void Stripe()
        {
            for (int i = 0; i < list.Items.Count; i++) list.Items[i].BackColor = i % 2 == 1 ? Th.Stripe : Th.Panel;
        }

        /* a failed read leaves the window usable: reason in the status, details in the log */
        private void Fail(string what, Exception ex)
        {
            status.Text = what + " failed: " + ex.Message.Trim();
            SessionLog.Write("ERROR", what + " failed: " + ex);
        }
    }

    /* ---- Connect... dialog: another server, port, SSL or user; all empty = this domain ---- */
    internal class ConnectForm : Form
    {
        private readonly TextBox server = Th.Box(), port = Th.Box(), user = Th.Box(), pass = Th.Box();
        private readonly CheckBox ssl = new CheckBox();

        public ConnectForm(float dpi)
        {
            Func<int, int> s = v => (int)(v * dpi);

            Text = "Connect";
            Font = new Font("Segoe UI", 9F);
            BackColor = Th.Bg;
            ForeColor = Th.Text;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            pass.UseSystemPasswordChar = true;
            ssl.Text = "Use SSL";
            ssl.AutoSize = true;

            TableLayoutPanel grid = new TableLayoutPanel();
            grid.AutoSize = true;
            grid.ColumnCount = 2;
            grid.Padding = new Padding(s(14), s(12), s(14), s(12));
            string[] labels = { "Server (host or host:port)", "Port", "", "User", "Password" };
            Control[] fields = { server, port, ssl, user, pass };
            for (int i = 0; i < fields.Length; i++)
            {
                Label l = new Label();
                l.Text = labels[i];
                l.AutoSize = true;
                l.Anchor = AnchorStyles.Left;
                fields[i].Width = s(220);
                grid.Controls.Add(l, 0, i);
                grid.Controls.Add(fields[i], 1, i);
            }

            Button ok = Th.Btn("Connect", true, dpi);
            ok.DialogResult = DialogResult.OK;
            Button cancel = Th.Btn("Cancel", false, dpi);
            cancel.DialogResult = DialogResult.Cancel;
            AcceptButton = ok;
            CancelButton = cancel;
            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.AutoSize = true;
            buttons.FlowDirection = FlowDirection.RightToLeft;
            buttons.Dock = DockStyle.Fill;
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            grid.Controls.Add(buttons, 1, fields.Length);

            Controls.Add(grid);
        }

        /* the connection as typed; an empty port is 0, the protocol's default */
        public Conn Result()
        {
            int p;
            int.TryParse(port.Text.Trim(), out p);
            return new Conn { Server = server.Text, Port = p, Ssl = ssl.Checked, User = user.Text, Pass = pass.Text };
        }
    }
}
