/*
 * Shared helpers for an Active Directory browser UI. A light palette with factory methods styles
 * the text boxes and buttons, draws a scaled wordmark, and feeds a tool strip color table and
 * renderer. Two small payload classes hold tree-node and attribute-row data. Conn turns server,
 * port, SSL and credential settings into a host string: Host feeds Path, Path feeds Entry, and
 * Describe reuses Host for a readable summary. Fmt.Value turns raw attribute values into display
 * text, choosing first by the value's runtime type and then by the attribute name. ColumnSorter
 * orders ListView rows by one column.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.DirectoryServices;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;

namespace ADBrowser
{
    /* admin tools palette */
    internal static class Th
    {
        /// <summary>
        /// Each palette field below is parsed from its HTML-style string once, when the static
        /// fields are initialised.
        /// </summary>
        private static Color C(string h) { return ColorTranslator.FromHtml(h); }
        public static readonly Color
            Bg = C("#F5F7FA"), Panel = C("#FFFFFF"), Field = C("#FFFFFF"),
            Raised = C("#EEF2F6"), Hover = C("#E3E9F0"), Border = C("#D8DEE6"),
            Text = C("#1F2933"), Text2 = C("#323F4B"), Muted = C("#616E7C"), Dim = C("#9AA5B1"),
            Accent = C("#0078C8"), AccentHover = C("#1A8AD6"), AccentText = C("#FFFFFF"),
            Amber = C("#B7791F"), AmberBorder = C("#F0D9A8"), Stripe = C("#F7F9FB");

        public static TextBox Box()
        {
            // A flat single border plus the palette colors makes the box match the rest of the
            // form.
            return new TextBox { BackColor = Field, ForeColor = Text, BorderStyle = BorderStyle.FixedSingle };
        }

        /// <summary>
        /// s is a scale factor for the horizontal padding. primary chooses the Accent fill,
        /// AccentText and a bold font; otherwise the button gets the Raised style.
        /// </summary>
        public static Button Btn(string text, bool primary, float s)
        {
            Button b = new Button();
            b.Text = text; b.AutoSize = true; b.FlatStyle = FlatStyle.Flat; b.UseVisualStyleBackColor = false;
            b.Cursor = Cursors.Hand;
            b.BackColor = primary ? Accent : Raised;
            b.ForeColor = primary ? AccentText : Text;
            b.FlatAppearance.BorderColor = primary ? Accent : Border;
            b.FlatAppearance.MouseOverBackColor = primary ? AccentHover : Hover;
            b.FlatAppearance.MouseDownBackColor = primary ? AccentHover : Border;
            if (primary) b.Font = new Font("Segoe UI", 9, FontStyle.Bold);
            // Only the left and right padding scale with s, and the cast truncates: s = 1.5 gives
            // 15 per side, s = 1.25 gives 12.
            b.Padding = new Padding((int)(10 * s), 0, (int)(10 * s), 0);
            return b;
        }

        /* wordmark: first half in accent, second half in text, TM superscript. Vector, scales w DPI */
        public static void Wordmark(Graphics g, float x, float midY, float s, float size)
        {
            // The hint is set on the caller's Graphics and stays set after the method returns.
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            // GenericTypographic drops the extra padding MeasureString normally adds, so the
            // measured widths place the pieces end to end.
            StringFormat f = StringFormat.GenericTypographic;
            using (Font bold = new Font("Segoe UI", size, FontStyle.Bold))
            using (Font sup = new Font("Segoe UI", size * 0.55f))
            {
                SizeF wK = g.MeasureString("KING", bold, PointF.Empty, f);
                SizeF wG = g.MeasureString("GARRELOR", bold, PointF.Empty, f);
                // The line is centred vertically on midY using the first word's height.
                float y = midY - wK.Height / 2f;
                using (SolidBrush a = new SolidBrush(Th.Accent)) g.DrawString("KING", bold, a, x, y, f);
                using (SolidBrush t = new SolidBrush(Th.Text)) g.DrawString("GARRELOR", bold, t, x + wK.Width, y, f);
                // The superscript starts after both words plus a gap of s units. It shares the
                // same top y, so the smaller font sits high.
                using (SolidBrush a = new SolidBrush(Th.Accent)) g.DrawString("\u2122", sup, a, x + wK.Width + wG.Width + 1f * s, y, f);
            }
        }

        /* total drawn width of the wordmark (for sizing a panel's right border) */
        public static float WordmarkWidth(Graphics g, float size)
        {
            // Uses the same format and fonts as Wordmark but measures both words as one string. It
            // adds a fixed 2 units for the gap, which is not scaled by s as it is in Wordmark.
            StringFormat f = StringFormat.GenericTypographic;
            using (Font bold = new Font("Segoe UI", size, FontStyle.Bold))
            using (Font sup = new Font("Segoe UI", size * 0.55f))
                return g.MeasureString("KINGGARRELOR", bold, PointF.Empty, f).Width +
                       g.MeasureString("\u2122", sup, PointF.Empty, f).Width + 2f;
        }
    }

    /* ---- menu renderer ---- */
    internal class DarkColors : ProfessionalColorTable
    {
        /// <summary>
        /// The begin, end and middle overrides all return Field, so the status strip, drop-downs
        /// and image margin paint flat with no gradient.
        /// </summary>
        public override Color StatusStripGradientBegin { get { return Th.Field; } }
        public override Color StatusStripGradientEnd { get { return Th.Field; } }
        public override Color ToolStripDropDownBackground { get { return Th.Field; } }
        public override Color ImageMarginGradientBegin { get { return Th.Field; } }
        public override Color ImageMarginGradientMiddle { get { return Th.Field; } }
        public override Color ImageMarginGradientEnd { get { return Th.Field; } }
        public override Color MenuBorder { get { return Th.Border; } }
        /// <summary>
        /// A hovered menu item gets an Accent border over a Raised fill.
        /// </summary>
        public override Color MenuItemBorder { get { return Th.Accent; } }
        public override Color MenuItemSelected { get { return Th.Raised; } }
        public override Color MenuItemSelectedGradientBegin { get { return Th.Raised; } }
        public override Color MenuItemSelectedGradientEnd { get { return Th.Raised; } }
        public override Color SeparatorDark { get { return Th.Border; } }
        public override Color SeparatorLight { get { return Th.Field; } }
    }

    internal class DarkRenderer : ToolStripProfessionalRenderer
    {
        /// <summary>
        /// Turning off RoundedEdges gives square strip corners.
        /// </summary>
        public DarkRenderer() : base(new DarkColors()) { RoundedEdges = false; }
        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // Colors are checked in order: disabled items get Dim, items whose Tag is the string
            // "muted" get Muted, selected items get Text, and the rest get Text2. A non-string Tag
            // acts like no tag.
            e.TextColor = !e.Item.Enabled ? Th.Dim : (e.Item.Tag as string) == "muted" ? Th.Muted : (e.Item.Selected ? Th.Text : Th.Text2);
            base.OnRenderItemText(e);
        }
    }

    /* ---- tree node payload ---- */
    internal class NodeInfo
    {
        public string Dn, Rdn, Cls;
    }

    /* ---- attribute row ---- */
    internal class AttrRow
    {
        public string Name, Value, Type;
    }

    /* ---- connection: same-domain default or a different-domain user/server ---- */
    internal class Conn
    {
        /// <summary>
        /// Strings start empty, so Host, Entry and Describe can Trim and compare them without null
        /// checks. A Port of 0 means no explicit port.
        /// </summary>
        public string Server = "", User = "", Pass = ""; public int Port; public bool Ssl;
        /* effective ldap server:port WITHOUT the LDAP:// path. Server may carry host:port;
           explicit Port wins; plain LDAP defaults to 389 = same-domain behavior unchanged */
        public string Host()
        {
            string h = Server.Trim();
            // noport is true when no port is set, or when plain LDAP names the standard 389.
            bool noport = Port == 0 || (!Ssl && Port == 389);
            // USERDNSDOMAIN stands in for a missing server only when SSL or a non-default port
            // needs a host to attach the port to. Otherwise the host stays empty and the path is
            // serverless.
            if (h == "") { if (Ssl || !noport) h = Environment.GetEnvironmentVariable("USERDNSDOMAIN") ?? ""; }
            // An empty host makes Path build a serverless path.
            if (h == "") return "";
            // An explicit Port wins, SSL with no port gets 636, and plain LDAP with no port gets
            // no suffix; a port typed in Server is kept unless Port replaces it. For example,
            // "dc1" with SSL gives "dc1:636", "dc1:3269" with SSL gives "dc1:3269", and "dc1"
            // with plain port 389 gives "dc1:389".
            int port = Port > 0 ? Port : (Ssl ? 636 : 0);
            // Only a single colon after the first character counts as host:port, so a string with
            // several colons is left whole.
            int c = h.IndexOf(':');
            // When Port is set, the typed port is removed and replaced. Otherwise the typed port
            // stays and no second suffix is added.
            if (c > 0 && c == h.LastIndexOf(':')) { if (Port > 0) h = h.Substring(0, c); else port = 0; }
            return port > 0 ? h + ":" + port : h;
        }
        /* LDAP provider path for an object DN; escape '/' literally as '\/' */
        public string Path(string dn)
        {
            string h = Host();
            return "LDAP://" + (h == "" ? "" : h + "/") + dn.Replace("/", "\\/");
        }
        public DirectoryEntry Entry(string dn)
        {
            /* encryption is requested when SSL is set */
            AuthenticationTypes at = AuthenticationTypes.Secure;
            if (Ssl) at |= AuthenticationTypes.Encryption;
            // With no user name, no credentials are passed, so the bind uses the current Windows
            // security context. User is trimmed, but Pass is used as typed.
            if (User.Trim() == "") return new DirectoryEntry(Path(dn)) { AuthenticationType = at };
            return new DirectoryEntry(Path(dn), User.Trim(), Pass, at);
        }
        public string Describe()
        {
            string h = Host();
            return (h == "" ? "this domain" : h) + (Ssl ? " (SSL)" : "") + " as " +
                   (User.Trim() == "" ? Environment.UserDomainName + "\\" + Environment.UserName : User.Trim());
        }
    }

    /* ---- value formatting ---- */
    internal static class Fmt
    {
        /// <summary>
        /// The name sets are case-insensitive, and each one selects a formatting rule in Value.
        /// </summary>
        static readonly HashSet<string> FileTimes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "pwdLastSet", "lastLogon", "lastLogonTimestamp", "accountExpires", "badPasswordTime", "lockoutTime",
              "lastLogoff", "msDS-UserPasswordExpiryTimeComputed", "msDS-LastSuccessfulInteractiveLogonTime",
              "msDS-LastFailedInteractiveLogonTime", "creationTime", "msLAPS-PasswordExpirationTime",
              "ms-Mcs-AdmPwdExpirationTime" };
        static readonly HashSet<string> Intervals = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "maxPwdAge", "minPwdAge", "lockoutDuration", "lockOutObservationWindow", "forceLogoff",
              "msDS-MaximumPasswordAge", "msDS-MinimumPasswordAge", "msDS-LockoutDuration",
              "msDS-LockoutObservationWindow" };
        static readonly HashSet<string> Sids = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "objectSid", "sIDHistory", "securityIdentifier", "tokenGroups", "msDS-AllowedToActOnBehalfOfOtherIdentity" };
        /// <summary>
        /// UacBits and UacNames are parallel arrays: entry i of UacNames labels bit i of UacBits,
        /// so both must change together.
        /// </summary>
        static readonly int[] UacBits = { 0x0001, 0x0002, 0x0008, 0x0010, 0x0020, 0x0040, 0x0080, 0x0100, 0x0200,
            0x0800, 0x1000, 0x2000, 0x10000, 0x20000, 0x40000, 0x80000, 0x100000, 0x200000, 0x400000, 0x800000,
            0x1000000, 0x4000000 };
        static readonly string[] UacNames = { "SCRIPT", "ACCOUNTDISABLE", "HOMEDIR_REQUIRED", "LOCKOUT",
            "PASSWD_NOTREQD", "PASSWD_CANT_CHANGE", "ENCRYPTED_TEXT_PWD_ALLOWED", "TEMP_DUPLICATE_ACCOUNT",
            "NORMAL_ACCOUNT", "INTERDOMAIN_TRUST_ACCOUNT", "WORKSTATION_TRUST_ACCOUNT", "SERVER_TRUST_ACCOUNT",
            "DONT_EXPIRE_PASSWORD", "MNS_LOGON_ACCOUNT", "SMARTCARD_REQUIRED", "TRUSTED_FOR_DELEGATION",
            "NOT_DELEGATED", "USE_DES_KEY_ONLY", "DONT_REQ_PREAUTH", "PASSWORD_EXPIRED",
            "TRUSTED_TO_AUTH_FOR_DELEGATION", "PARTIAL_SECRETS_ACCOUNT" };

        public static string Value(string attr, object v)
        {
            if (v == null) return "";
            byte[] b = v as byte[];
            if (b != null)
            {
                // A 16-byte value is shown as a GUID when the attribute name contains "guid"
                // anywhere.
                if (b.Length == 16 && attr.IndexOf("guid", StringComparison.OrdinalIgnoreCase) >= 0) return new Guid(b).ToString();
                // A value that fails to parse as a SID falls through to hex instead of throwing.
                if (Sids.Contains(attr)) { try { return new SecurityIdentifier(b, 0).Value; } catch { } }
                return Hex(b);
            }
            if (v is long)
            {
                long l = (long)v;
                if (FileTimes.Contains(attr))
                {
                    // 0 and long.MaxValue mean not set. Any other value is read as 100-ns ticks
                    // since 1601 UTC.
                    if (l == 0) return "0  (never)";
                    if (l == long.MaxValue) return l + "  (never / not set)";
                    // The local time is followed by the raw number, and an out-of-range value
                    // returns just the number.
                    try { return DateTime.FromFileTimeUtc(l).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") + "  (" + l + ")"; }
                    catch { return l.ToString(); }
                }
                // Intervals are stored as negative tick counts, and negating gives the span:
                // -36288000000000 becomes "42 days". long.MinValue is excluded because negating it
                // overflows.
                if (Intervals.Contains(attr) && l < 0 && l != long.MinValue)
                    return Span(TimeSpan.FromTicks(-l)) + "  (" + l + ")";
                return l.ToString();
            }
            if (v is int)
            {
                int n = (int)v;
                if (attr.Equals("userAccountControl", StringComparison.OrdinalIgnoreCase) ||
                    attr.Equals("msDS-User-Account-Control-Computed", StringComparison.OrdinalIgnoreCase)) return n + "  (" + Uac(n) + ")";
                if (attr.Equals("groupType", StringComparison.OrdinalIgnoreCase)) return n + "  (" + GroupType(n) + ")";
                return n.ToString();
            }
            if (v is DateTime) return ((DateTime)v).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
            return v.ToString();
        }

        static string Uac(int v)
        {
            List<string> f = new List<string>();
            for (int i = 0; i < UacBits.Length; i++) if ((v & UacBits[i]) != 0) f.Add(UacNames[i]);
            return f.Count > 0 ? string.Join(" | ", f.ToArray()) : "none";
        }
        static string GroupType(int v)
        {
            // Scope is tested as Global, then Domain Local, then Universal, and the first match
            // wins. The sign bit marks a security group, so -2147483646 gives "Global Security".
            string scope = (v & 0x00000002) != 0 ? "Global" : (v & 0x00000004) != 0 ? "Domain Local" :
                           (v & 0x00000008) != 0 ? "Universal" : "?";
            string sec = (v & unchecked((int)0x80000000)) != 0 ? "Security" : "Distribution";
            return scope + " " + sec + ((v & 0x00000001) != 0 ? ", System" : "");
        }
        static string Span(TimeSpan t)
        {
            // A span of one day or more shows whole days, adding hours and minutes only when
            // either is nonzero; 1.5 days gives "1 days 12h 0m". A shorter span shows hours,
            // minutes and seconds.
            if (t.TotalDays >= 1) return (int)t.TotalDays + " days" + (t.Hours + t.Minutes > 0 ? " " + t.Hours + "h " + t.Minutes + "m" : "");
            return t.Hours + "h " + t.Minutes + "m " + t.Seconds + "s";
        }
        static string Hex(byte[] b)
        {
            // At most 64 bytes are printed, " ..." marks the cut, and the full length is always
            // appended.
            int n = Math.Min(b.Length, 64);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < n; i++) { if (i > 0) sb.Append(' '); sb.Append(b[i].ToString("X2")); }
            if (b.Length > n) sb.Append(" ...");
            return sb.ToString() + "  (" + b.Length + " bytes)";
        }
    }

    /* ---- universal column sorter: numeric when both parse, else text ---- */
    internal class ColumnSorter : IComparer
    {
        /// <summary>
        /// Col is the column index, and Desc reverses the result.
        /// </summary>
        public int Col; public bool Desc;
        public int Compare(object x, object y)
        {
            ListViewItem a = (ListViewItem)x, b = (ListViewItem)y;
            // A row without that subitem compares as empty text.
            string sa = Col < a.SubItems.Count ? a.SubItems[Col].Text : "";
            string sb = Col < b.SubItems.Count ? b.SubItems[Col].Text : "";
            long la, lb;
            // Rows compare as numbers only when both texts parse as long, so "10" sorts after "9".
            // A number against a non-number compares as text.
            int r = (long.TryParse(sa, out la) && long.TryParse(sb, out lb)) ?
                la.CompareTo(lb) : string.Compare(sa, sb, StringComparison.OrdinalIgnoreCase);
            return Desc ? -r : r;
        }
    }
}
