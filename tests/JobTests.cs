/*
 * Drives the application's jobs end to end: each fact builds the real forms, connects a MainForm
 * to the directory server on localhost:10389, and checks the tree, list, status bar and session
 * log together. Helpers find controls by type through nested containers, expand tree nodes by
 * relative name, read list columns, and raise the list's column click as a header click would.
 * Logged opens the session log around one action and reads the file back afterwards. Parallel runs
 * are off because the session log is process-wide state.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ADBrowser.Tests
{
    /* One test a job, through the classes as Program joins them. The directory tests need the
       stand-in in stubs/directory on localhost:10389 (the README's test command starts it). */
    public class JobTests
    {
        /// <summary>
        /// Has no Port, so the port written in Server decides, the same way "dc1:3268" keeps 3268
        /// in the Host rules.
        /// </summary>
        static readonly Conn StandIn = new Conn { Server = "localhost:10389" };

        /// <summary>
        /// Depth-first: each child is tested, then searched inside, before the next sibling, so the
        /// first match in that order wins. It returns null when nothing matches, and callers
        /// dereference it directly, so a missing control fails with an exception.
        /// </summary>
        static T Find<T>(Control c, Func<T, bool> match) where T : Control
        {
            foreach (Control k in c.Controls)
            {
                T hit = k as T;
                if (hit != null && match(hit)) return hit;
                hit = Find(k, match);
                if (hit != null) return hit;
            }
            return null;
        }

        /* runs a job with the session log open and gives back what it wrote */
        static string Logged(Action job)
        {
            // Start must come before the job so its writes reach the file, and Close sits in
            // finally so the file is closed even if the job throws.
            SessionLog.Start("AD Browser", "test");
            try { job(); } finally { SessionLog.Close(); }
            // Opened with FileShare.ReadWrite so the read still succeeds if another handle on the
            // file is open.
            using (StreamReader r = new StreamReader(new FileStream(SessionLog.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return r.ReadToEnd();
        }

        static MainForm Connected()
        {
            MainForm f = new MainForm();
            // The tree and list raise selection and sorting once they have windows, as when shown.
            GC.KeepAlive(f.tree.Handle);
            GC.KeepAlive(f.list.Handle);
            f.Connect(StandIn);
            return f;
        }

        /// <summary>
        /// Expand fills the children before the search, and Single throws if the name is missing or
        /// matches twice, ignoring case.
        /// </summary>
        static TreeNode Child(TreeNode t, string rdn)
        {
            t.Expand();
            return t.Nodes.Cast<TreeNode>().Single(n => n.Text.Equals(rdn, StringComparison.OrdinalIgnoreCase));
        }

        static string[] Column(ListView l, int col)
        {
            // Reads one column in current display order, which is what the sort checks compare.
            return l.Items.Cast<ListViewItem>().Select(i => i.SubItems[col].Text).ToArray();
        }

        static void ClickHeader(ListView l, int col)
        {
            // OnColumnClick is protected, so reflection calls it to raise ColumnClick and reach
            // whatever handler MainForm attached.
            typeof(ListView).GetMethod("OnColumnClick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(l, new object[] { new ColumnClickEventArgs(col) });
        }

        [Fact]
        public void AgreementShowsTermsAndAcceptWaitsForTheBox()
        {
            using (EulaForm f = new EulaForm())
            {
                // The first text box found is taken as the terms text.
                Assert.Contains("NorleNor™ AD Browser - License Agreement", Find<TextBox>(f, t => true).Text);
                Button accept = Find<Button>(f, b => b.Text == "I Accept");
                Assert.False(accept.Enabled);
                // Setting Checked in code raises CheckedChanged just as a click does, which is
                // what enables Accept.
                Find<CheckBox>(f, c => true).Checked = true;
                Assert.True(accept.Enabled);
            }
        }

        [Fact]
        public void SessionLogHasBannerEntriesAndStopsWhenClosed()
        {
            string log = Logged(() => SessionLog.Write("INFO", "License agreement accepted."));
            // Written after Close, so it must not reach the file; the equality check compares the
            // returned text with the file as it is now.
            SessionLog.Write("INFO", "after close");
            // The level is padded so messages line up: "INFO" with three spaces here, "ERROR" with
            // two below.
            Assert.Contains("INFO   AD Browser vtest on " + Environment.MachineName + " by ", log);
            Assert.Contains("INFO   License agreement accepted.", log);
            Assert.Equal(log, File.ReadAllText(SessionLog.FilePath));
        }

        [Fact]
        public void ConnectShowsTheNamingContextAsRoot()
        {
            MainForm f = Connected();
            TreeNode root = Assert.Single(f.tree.Nodes.Cast<TreeNode>());
            NodeInfo n = (NodeInfo)root.Tag;
            // The root is the naming context itself, so its text and Dn are both the full DN.
            Assert.Equal("DC=example,DC=test", root.Text);
            Assert.Equal("DC=example,DC=test", n.Dn);
            Assert.Equal("domain", n.Cls);
            Assert.Equal("Connected to " + StandIn.Describe(), f.status.Text);
            f.Connect(new Conn { Server = "localhost:10390", Port = 10389 });   // the Port typed wins
            // The status ends in " as " and the user because Describe always names who connects.
            Assert.StartsWith("Connected to localhost:10389 as ", f.status.Text);
        }

        [Fact]
        public void ConnectDialogBuildsTheConnectionAsTyped()
        {
            using (ConnectForm d = new ConnectForm(1F))
            {
                // Relies on the dialog's first child holding the four boxes in this order.
                TextBox[] box = d.Controls[0].Controls.OfType<TextBox>().ToArray();   // server, port, user, password
                box[0].Text = "dc1";
                // The only check box is SSL; with no port typed, SSL picks 636.
                Find<CheckBox>(d, x => true).Checked = true;
                box[2].Text = " admin ";
                box[3].Text = "pw ";
                // The user is trimmed for Describe, while the password keeps its trailing space
                // exactly.
                Conn c = d.Result();
                Assert.Equal("dc1:636 (SSL) as admin", c.Describe());
                Assert.Equal("pw ", c.Pass);
                // A typed port replaces the SSL default, and SSL still shows in the description.
                box[1].Text = "10389";
                Assert.Equal("dc1:10389 (SSL) as admin", d.Result().Describe());
            }
        }

        [Fact]
        public void FailedConnectShowsWhyAndTheWindowStaysUsable()
        {
            MainForm f = Connected();
            // The test expects nothing to answer on 10390, so the tree from the earlier connection
            // is cleared rather than kept.
            string log = Logged(() => f.Connect(new Conn { Server = "localhost", Port = 10390 }));
            Assert.Empty(f.tree.Nodes);
            Assert.StartsWith("Connect to localhost:10390 as ", f.status.Text);
            Assert.Contains(" failed: ", f.status.Text);
            Assert.Contains("ERROR  Connect to localhost:10390", log);
            // Reconnecting afterwards shows the failure left the form usable.
            f.Connect(StandIn);
            Assert.Single(f.tree.Nodes.Cast<TreeNode>());
        }

        [Fact]
        public void ExpandListsChildrenOneLevelAtATime()
        {
            MainForm f = Connected();
            TreeNode root = f.tree.Nodes[0];
            // Before any read, a node that may have children holds one "..." child so it can be
            // expanded.
            Assert.Equal("...", root.Nodes[0].Text);   // expander before any read
            root.Expand();
            // Lowercased and sorted because the server's casing and order are not fixed here.
            Assert.Equal(new[] { "ou=staff", "ou=workstations" }, root.Nodes.Cast<TreeNode>().Select(n => n.Text.ToLowerInvariant()).OrderBy(s => s));
            TreeNode staff = Child(root, "OU=Staff");
            NodeInfo ada = (NodeInfo)Child(staff, "CN=Ada Lovelace").Tag;
            Assert.Equal("cn=ada lovelace,ou=staff,dc=example,dc=test", ada.Dn.ToLowerInvariant());
            Assert.Equal("user", ada.Cls);
            Assert.Equal("group", ((NodeInfo)Child(staff, "CN=Staff Admins").Tag).Cls);
            TreeNode leaf = Child(staff, "CN=Bob Stale");
            leaf.Expand();
            // A node known to have no children gets no "..." placeholder, so expanding it adds
            // nothing.
            Assert.Empty(leaf.Nodes);   // known to have none: no expander
        }

        [Fact]
        public void SelectingAnObjectListsItsAttributesOneRowAValue()
        {
            MainForm f = Connected();
            // Setting SelectedNode raises the selection event, since the handles exist, and that
            // loads the attributes.
            f.tree.SelectedNode = Child(Child(f.tree.Nodes[0], "OU=Staff"), "CN=Ada Lovelace");
            ListViewItem sam = f.list.Items.Cast<ListViewItem>().Single(i => i.Text.Equals("sAMAccountName", StringComparison.OrdinalIgnoreCase));
            Assert.Equal("ada", sam.SubItems[1].Text);
            Assert.Equal("String", sam.SubItems[2].Text);   // Mono gives every value as a string
            // One row per value, so a five-valued objectClass yields five rows with the same name.
            Assert.Equal(5, Column(f.list, 0).Count(a => a.Equals("objectClass", StringComparison.OrdinalIgnoreCase)));
            // Rows alternate in colour, so the second row carries Th.Stripe.
            Assert.Equal(Th.Stripe, f.list.Items[1].BackColor);
        }

        [Fact]
        public void HeaderClickSortsAndASecondClickReverses()
        {
            MainForm f = Connected();
            f.tree.SelectedNode = Child(Child(f.tree.Nodes[0], "OU=Staff"), "CN=Ada Lovelace");
            ClickHeader(f.list, 0);
            string[] up = Column(f.list, 0);
            Assert.Equal(up.OrderBy(a => a, StringComparer.OrdinalIgnoreCase), up);
            ClickHeader(f.list, 0);
            Assert.Equal(up.Reverse(), Column(f.list, 0));
            ClickHeader(f.list, 2);
            // Clicking 2 and then 1 changes column, and a changed column resets to ascending.
            ClickHeader(f.list, 1);
            string[] values = Column(f.list, 1);   // a new column starts ascending
            Assert.True(Array.IndexOf(values, "Lovelace") < Array.IndexOf(values, "top"));
            // Striping is reapplied after sorting, not left on the rows' old positions.
            Assert.Equal(Th.Stripe, f.list.Items[1].BackColor);
        }

        [Fact]
        public void FailedReadShowsWhyAndTheWindowStaysUsable()
        {
            MainForm f = Connected();
            // Built by hand with a DN the server does not hold, so reading it must fail.
            TreeNode gone = new TreeNode("CN=Gone") { Tag = new NodeInfo { Dn = "CN=Gone,DC=example,DC=test", Rdn = "CN=Gone" } };
            f.tree.Nodes.Add(gone);
            string log = Logged(() => f.tree.SelectedNode = gone);
            Assert.Empty(f.list.Items);
            Assert.StartsWith("Reading CN=Gone,DC=example,DC=test failed: ", f.status.Text);
            Assert.Contains("ERROR  Reading CN=Gone", log);
            // Selecting the real root afterwards shows the list recovers.
            f.tree.SelectedNode = f.tree.Nodes[0];
            Assert.NotEmpty(f.list.Items);
        }
    }
}
