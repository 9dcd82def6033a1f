/*
 * Builds one Windows Forms window that loads rows of full name, short name and device ID from a
 * CSV beside the executable, filters them as the user types, and starts the installed remote
 * client with `--connect` for the chosen row. Main builds the controls and wires each button and
 * list event to static helpers. These helpers share the static text box, list view and tip label,
 * plus two lists: s_all holds every parsed row and s_view the current filtered subset. LoadCsv
 * must run before RefreshView, because the view only filters s_all. Both Connect and the copy
 * button go through Selected, which reads the row stored in each list item's Tag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using System.Text;

/// <summary>快捷连接器：按“酒店名称/简称”查找并远程到对应设备。数据源是同目录下的 `酒店名单.csv`
/// （UTF-8 with BOM，列：酒店全称,简称,设备ID，改 CSV 即可增删）。
/// 远程走已安装的 RustDesk 客户端（`rustdesk.exe --connect`），本工具负责搜索/选择/启动。
class QuickConnect {
    static TextBox s_search; static ListView s_list; static Label s_tip;
    static string s_csvPath;

    /// <summary>
    /// When LoadCsv adds a row, all three fields are trimmed, and Id has had its spaces removed and
    /// is at least 6 characters long.
    /// </summary>
    class Hotel { public string Name; public string Short; public string Id; }
    static List<Hotel> s_all = new List<Hotel>();   // 全量（含简称）
    /// <summary>
    /// Rebuilt on every RefreshView, in the same order as the list items.
    /// </summary>
    static List<Hotel> s_view = new List<Hotel>();  // 当前筛选结果

    /// <summary>
    /// Windows Forms and Clipboard.SetText need a single-threaded apartment.
    /// </summary>
    [STAThread]
    static void Main(string[] args) {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // CSV 与可执行文件同目录。
        s_csvPath = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "酒店名单.csv");

        Form f = new Form();
        f.Text = "快捷连接器 — 按酒店名称远程";
        f.StartPosition = FormStartPosition.CenterScreen;
        f.ClientSize = new Size(760, 520);
        f.MinimumSize = new Size(680, 420);
        f.Font = new Font("微软雅黑", 9f);

        Label lab = new Label(); lab.Text = "输入酒店名称或简称（支持拼音首字母/片段）："; lab.AutoSize = false; lab.Left = 12; lab.Top = 12; lab.Width = 500; lab.Height = 22;
        s_search = new TextBox(); s_search.Left = 12; s_search.Top = 36; s_search.Width = 560; s_search.Height = 26;
        s_search.Font = new Font("微软雅黑", 11f);
        // Every keystroke re-filters the whole of s_all.
        s_search.TextChanged += delegate { RefreshView(); };
        Button btnRefresh = new Button(); btnRefresh.Text = "刷新"; btnRefresh.Left = 666; btnRefresh.Top = 35; btnRefresh.Width = 76; btnRefresh.Height = 28;
        // Reload before refresh so rows saved in the editor appear; the current search text is
        // kept and reapplied.
        btnRefresh.Click += delegate { LoadCsv(); RefreshView(); };
        Button btnEdit = new Button(); btnEdit.Text = "编辑名单"; btnEdit.Left = 584; btnEdit.Top = 35; btnEdit.Width = 76; btnEdit.Height = 28;
        btnEdit.Click += delegate { OpenCsv(); };

        s_list = new ListView(); s_list.Left = 12; s_list.Top = 72; s_list.Width = 730; s_list.Height = 360;
        s_list.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        s_list.View = View.Details; s_list.FullRowSelect = true; s_list.MultiSelect = false; s_list.HideSelection = false;
        s_list.Columns.Add("酒店/设备", 260);
        s_list.Columns.Add("简称", 180);
        s_list.Columns.Add("设备 ID", 180);
        s_list.Columns.Add("状态", 90);
        s_list.DoubleClick += delegate { Connect(); };
        // Enter on the list connects. In the search box, the form's AcceptButton does the same.
        s_list.KeyDown += delegate(object sender, KeyEventArgs e) { if (e.KeyCode == Keys.Return) { Connect(); e.Handled = true; } };

        Button btnConnect = new Button(); btnConnect.Text = "连接"; btnConnect.Left = 520; btnConnect.Top = 444; btnConnect.Width = 100; btnConnect.Height = 34;
        btnConnect.Anchor = AnchorStyles.Bottom | AnchorStyles.Right; btnConnect.Font = new Font("微软雅黑", 10f, FontStyle.Bold);
        btnConnect.Click += delegate { Connect(); };
        Button btnCopy = new Button(); btnCopy.Text = "复制 ID"; btnCopy.Left = 628; btnCopy.Top = 444; btnCopy.Width = 114; btnCopy.Height = 34;
        btnCopy.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        // When nothing is selected, Selected shows a message and returns null, so nothing is
        // copied.
        btnCopy.Click += delegate { Hotel h = Selected(); if (h != null) Clipboard.SetText(h.Id); };

        s_tip = new Label(); s_tip.Left = 12; s_tip.Top = 448; s_tip.Width = 480; s_tip.Height = 44;
        s_tip.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        s_tip.ForeColor = Color.Gray;
        s_tip.Text = "首次连接需输入本机安装完成页显示的连接密码（12 位随机生成），勾选“记住密码”后下次直接进入。";

        f.Controls.Add(lab); f.Controls.Add(s_search); f.Controls.Add(btnEdit); f.Controls.Add(btnRefresh);
        f.Controls.Add(s_list); f.Controls.Add(s_tip);
        f.Controls.Add(btnConnect); f.Controls.Add(btnCopy);

        // CSV 缺失时落一份示例
        if (!File.Exists(s_csvPath)) { CreateSampleCsv(); }

        // If the sample could not be written, LoadCsv finds no file and the list stays empty.
        LoadCsv();
        RefreshView();
        f.AcceptButton = btnConnect;
        Application.Run(f);
    }

    /// <summary>
    /// Writes a header plus two sample rows with a UTF-8 BOM. Any write failure is ignored
    /// silently.
    /// </summary>
    static void CreateSampleCsv() {
        try {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("酒店全称,简称,设备ID");
            sb.AppendLine("示例酒店一(示例店),示一,ID1000000001");
            sb.AppendLine("示例酒店二,示二,ID1000000002");
            File.WriteAllText(s_csvPath, sb.ToString(), new UTF8Encoding(true)); // 带 BOM，Excel 友好
        } catch {}
    }

    /// <summary>读取 CSV，跳过空行、注释行、表头和无效 ID。</summary>
    static void LoadCsv() {
        // Cleared before reading so that a failed or missing file leaves an empty list, not stale
        // rows.
        s_all.Clear();
        try {
            if (!File.Exists(s_csvPath)) return;
            byte[] buf = File.ReadAllBytes(s_csvPath);
            string text = ReadTextAuto(buf);
            // Turns CRLF and lone CR into LF, so line endings from any editor split the same way.
            string[] lines = text.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
            foreach (string raw in lines) {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                if (line.StartsWith("#")) continue; // 注释
                string[] cols = line.Split(',');
                // Fields are split on every comma, with no quoting. Rows with fewer than three
                // fields are skipped, and any fields after the third are ignored.
                if (cols.Length < 3) continue;
                string name = cols[0].Trim(), shortName = cols[1].Trim();
                // Spaces inside the ID are removed, so "123 456 789" becomes "123456789".
                string id = cols[2].Trim().Replace(" ", "");
                // Drops the header row by its first field, and drops IDs shorter than 6
                // characters, such as "12345".
                if (name == "酒店全称" || id.Length < 6) continue; // 跳过表头 / 无效 ID
                Hotel h = new Hotel(); h.Name = name; h.Short = shortName; h.Id = id;
                s_all.Add(h);
            }
        } catch (Exception ex) {
            MessageBox.Show("读取酒店名单失败：" + ex.Message + "\r\n文件：" + s_csvPath, "快捷连接器", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>按 BOM 或 UTF8 读；都失败退回本地编码。</summary>
    static string ReadTextAuto(byte[] data) {
        // If a BOM is present, it is skipped. Otherwise a strict UTF-8 decoder throws on invalid
        // bytes, and the catch decodes with Encoding.Default, so a file saved in the local code
        // page still loads.
        try {
            if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
                return Encoding.UTF8.GetString(data, 3, data.Length - 3);
            return new UTF8Encoding(false, true).GetString(data);
        } catch { return Encoding.Default.GetString(data); }
    }

    static void RefreshView() {
        // An empty or whitespace-only query shows every row.
        string q = s_search.Text.Trim();
        s_view.Clear();
        foreach (Hotel h in s_all) { if (q.Length == 0 || Match(h, q)) s_view.Add(h); }
        s_list.BeginUpdate(); s_list.Items.Clear();
        foreach (Hotel h in s_view) {
            ListViewItem it = new ListViewItem(h.Name);
            it.SubItems.Add(h.Short); it.SubItems.Add(h.Id); it.SubItems.Add("在线?"); it.Tag = h;
            s_list.Items.Add(it);
        }
        s_list.EndUpdate();
        // Items.Clear also clears the selection, so the first match is selected whenever the list
        // is non-empty. Enter then connects to the top result.
        if (s_list.Items.Count > 0 && s_list.SelectedItems.Count == 0) s_list.Items[0].Selected = true;
        // Replaces the startup tip with the total and matched counts.
        s_tip.Text = "共 " + s_all.Count + " 条，匹配 " + s_view.Count + " 条。首次连接需输入本机安装完成页显示的连接密码（12 位随机生成），勾选“记住密码”后下次直接进入。";
    }

    /// <summary>
    /// Case-insensitive substring test over name, short name and ID. For example, "id1000" matches
    /// "ID1000000001".
    /// </summary>
    static bool Match(Hotel h, string q) {
        string lower = q.ToLower();
        if (h.Name.ToLower().Contains(lower)) return true;
        if (h.Short.ToLower().Contains(lower)) return true;
        if (h.Id.ToLower().Contains(lower)) return true;
        return false;
    }

    static Hotel Selected() {
        if (s_list.SelectedItems.Count == 0) { MessageBox.Show("请先在列表中选择一个目标。", "快捷连接器", MessageBoxButtons.OK, MessageBoxIcon.Information); return null; }
        // MultiSelect is off, so index 0 is the only selection. Its Tag was set to the row in
        // RefreshView.
        return (Hotel)s_list.SelectedItems[0].Tag;
    }

    /// <summary>在默认安装目录查找 RustDesk 客户端；找不到返回 null。</summary>
    static string FindRustDesk() {
        // Checks the special-folder paths first, then the fixed paths, and the first file that
        // exists wins. In a 32-bit process ProgramFiles resolves to the x86 folder, so the literal
        // paths also cover the 64-bit folder.
        string[] cands = new string[] {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "RustDesk\\rustdesk.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "RustDesk\\rustdesk.exe"),
            @"C:\Program Files\RustDesk\rustdesk.exe",
            @"C:\Program Files (x86)\RustDesk\rustdesk.exe",
        };
        foreach (string p in cands) { if (File.Exists(p)) return p; }
        return null;
    }

    static void Connect() {
        Hotel h = Selected(); if (h == null) return;
        string exe = FindRustDesk();
        if (exe == null) {
            MessageBox.Show("没有找到 RustDesk 客户端（rustdesk.exe）。\r\n请先安装“快捷远程助手”，或把客户端装在默认目录。", "快捷连接器", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        try {
            ProcessStartInfo si = new ProcessStartInfo();
            // Quote characters are removed before the ID is wrapped in quotes, so it stays a
            // single argument. UseShellExecute false starts the executable directly.
            si.FileName = exe; si.Arguments = "--connect \"" + h.Id.Replace("\"", "") + "\""; si.UseShellExecute = false;
            Process.Start(si);
        } catch (Exception ex) {
            MessageBox.Show("启动客户端失败：" + ex.Message, "快捷连接器", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    static void OpenCsv() {
        // The sample is created first so Notepad opens an existing file. The path is quoted so
        // spaces in it survive. Edits do not reload automatically; the refresh button does that.
        try { if (!File.Exists(s_csvPath)) CreateSampleCsv(); Process.Start("notepad.exe", "\"" + s_csvPath + "\""); }
        catch (Exception ex) { MessageBox.Show("打开名单失败：" + ex.Message + "\r\n路径：" + s_csvPath, "快捷连接器", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }
}
