/*
 * Loads QuickConnect.exe's entry point on a background STA thread, waits for its first visible
 * form, then runs a fixed sequence of test bodies that drive that form through BeginInvoke and
 * check its list, status label, message boxes and the log files that WaitLine polls. The tests
 * share the CSV, the logs and the form, so their order matters: Connect types a search for the
 * sample that EditList rewrote, and ConnectErrors skips the rustdesk.log lines written before it.
 * The exit code is 0 only when no test failed and the UI thread ended within five seconds.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

/// <summary>Runs QuickConnect's real Main on an STA thread and drives its form as a person would.
/// Run from stubs/ with stubs/ on PATH (the README's test command).</summary>
static class Tests {
    static string s_dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
    static string s_csv = Path.Combine(s_dir, "酒店名单.csv");
    static Form s_form;
    static int s_passed, s_failed;

    static int Main() {
        File.Delete(s_csv); File.Delete("rustdesk.log"); File.Delete("notepad.log");
        // Invoke blocks until the app's Main returns, which is what ui.Join waits for after the
        // form is closed.
        Thread ui = new Thread(() => Assembly.LoadFrom(Path.Combine(s_dir, "QuickConnect.exe")).EntryPoint.Invoke(null, new object[] { new string[0] }));
        ui.SetApartmentState(ApartmentState.STA); ui.IsBackground = true; ui.Start();
        s_form = Wait(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible));
        Test("Start", Start); Test("Search", Search); Test("Refresh", RefreshList); Test("Edit the list", EditList);
        Test("Connect", Connect); Test("Copy ID", CopyId); Test("LoadCsv rules", LoadCsvRules);
        Test("ReadTextAuto encodings", Encodings); Test("Connect errors", ConnectErrors);
        s_form.BeginInvoke((Action)s_form.Close);
        bool closed = ui.Join(5000);
        Console.WriteLine(s_passed + " passed, " + s_failed + " failed");
        if (!closed) Environment.Exit(1);
        return s_failed == 0 ? 0 : 1;
    }

    static void Start() {
        byte[] b = File.ReadAllBytes(s_csv);
        Check(b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF, "sample has a BOM");
        Check(Encoding.UTF8.GetString(b, 3, b.Length - 3).StartsWith("酒店全称,简称,设备ID"), "sample has the header");
        Equal("示例酒店一(示例店)|示一|ID1000000001;示例酒店二|示二|ID1000000002", Rows());
        Check(Tip().StartsWith("共 2 条，匹配 2 条"), Tip());
    }

    static void Search() {
        foreach (string q in new[] { "酒店二", "示二", "id1000000002" }) {
            Type(q);
            // The one remaining row must also be selected, at index 0; the lower-case "id…" query
            // shows that matching ignores case.
            Equal("示例酒店二|示二|ID1000000002", Rows()); Equal("0", On(() => string.Join(",", List().SelectedIndices.Cast<int>())));
            Check(Tip().StartsWith("共 2 条，匹配 1 条"), Tip());
        }
    }

    static void RefreshList() {
        Reload("甲,a,ID000001\n乙,b,ID000002\n丙,c,ID000003\n");
        Equal("甲|a|ID000001;乙|b|ID000002;丙|c|ID000003", Rows());
        Check(Tip().StartsWith("共 3 条，匹配 3 条"), Tip());
    }

    static void EditList() {
        File.Delete(s_csv);
        Click("编辑名单");
        // The first notepad.log line must be the CSV path, so the editor opens after the sample
        // has been rewritten to the same file.
        Equal(s_csv, WaitLine("notepad.log", 0));
        Check(File.ReadAllText(s_csv).Contains("示例酒店二,示二,ID1000000002"), "sample written again");
    }

    static void Connect() {
        Click("刷新"); Type("0002"); // the sample that Edit the list wrote
        // 0x100 is WM_KEYDOWN; passing Return through PreProcessMessage acts like pressing Enter
        // in the search box.
        On(() => { TextBox box = s_form.Controls.OfType<TextBox>().Single(); Message m = Message.Create(box.Handle, 0x100, (IntPtr)Keys.Return, IntPtr.Zero); return box.PreProcessMessage(ref m); }); // Enter
        Equal("--connect ID1000000002", WaitLine("rustdesk.log", 0));
    }

    static void CopyId() {
        Reload("甲,a,ID000001\n");
        Click("复制 ID");
        Equal("ID000001", On(() => Clipboard.GetText()));
    }

    static void LoadCsvRules() {
        // Only four rows survive: the blank line, the "#" line, the header, the two-column row and
        // "短,x,ID123" are dropped. Spaces inside the ID are removed (" ID 12 34 " gives ID1234),
        // extra columns are ignored, and \r\n, \n and a bare \r all end a row.
        Reload("\r\n# 注释,x,ID999999\r\n酒店全称,简称,设备ID\r\n缺列,x\r\n短,x,ID123\r\n甲,a, ID 12 34 \r\n乙,b,ID000002,多,余\n丙,c,ID000003\r丁,d,ID000004");
        Equal("甲|a|ID1234;乙|b|ID000002;丙|c|ID000003;丁|d|ID000004", Rows());
    }

    static void Encodings() {
        byte[] row = Encoding.UTF8.GetBytes("甲,a,ID000001\n");
        Reload(new byte[] { 0xEF, 0xBB, 0xBF }.Concat(row).ToArray());
        Equal("甲|a|ID000001", Rows());
        Reload(row);
        Equal("甲|a|ID000001", Rows());
        // The name bytes are not valid UTF-8, so only the short name and ID columns are checked,
        // whatever the name decodes to.
        Reload(new byte[] { 0xBC, 0xD7, (byte)',', (byte)'a', (byte)',' }.Concat(Encoding.ASCII.GetBytes("ID000001\n")).ToArray());
        Check(Rows().EndsWith("|a|ID000001"), Rows());
    }

    static void ConnectErrors() {
        // Counting the lines first lets WaitLine skip the connect that the Connect test logged.
        int lines = File.ReadAllLines("rustdesk.log").Length;
        Reload("甲,a,ID000001\n");
        Type("zzz");
        Equal("请先在列表中选择一个目标。", Dialog("连接"));
        Type("");
        string cwd = Directory.GetCurrentDirectory();
        // Run from the build folder, the app is expected to report that no client was found; the
        // finally restores the directory because the log paths are relative to it.
        Directory.SetCurrentDirectory(s_dir);
        try { Check(Dialog("连接").StartsWith("没有找到 RustDesk 客户端"), "no client found"); }
        finally { Directory.SetCurrentDirectory(cwd); }
        // An ID containing a quote must connect without a dialog, and the quote must not appear in
        // the logged argument.
        Reload("甲,a,ID\"000001\n");
        Equal(null, Dialog("连接"));
        Equal("--connect ID000001", WaitLine("rustdesk.log", lines));
    }

    // ---- driving the form ----
    static T On<T>(Func<T> f) {
        // An unexpected MessageBox would block Invoke for ever: give up after a while instead.
        IAsyncResult r = s_form.BeginInvoke(f);
        // Without this limit, a modal box left open would hang the whole run.
        if (!r.AsyncWaitHandle.WaitOne(10000)) throw new TimeoutException("the form did not answer (a MessageBox open?)");
        return (T)s_form.EndInvoke(r);
    }
    static ListView List() { return s_form.Controls.OfType<ListView>().Single(); }
    static Button Btn(string text) { return s_form.Controls.OfType<Button>().Single(b => b.Text == text); }
    static void Click(string text) { On(() => { Btn(text).PerformClick(); return 0; }); }
    static void Type(string q) { On(() => s_form.Controls.OfType<TextBox>().Single().Text = q); }
    static string Tip() { return On(() => s_form.Controls.OfType<Label>().Last().Text); }
    static string Rows() {
        // Each row becomes "name|short|ID", and rows are joined with ";".
        return On(() => string.Join(";", List().Items.Cast<ListViewItem>().Select(it => string.Join("|", it.Text, it.SubItems[1].Text, it.SubItems[2].Text))));
    }
    static void Reload(string text) { Reload(Encoding.UTF8.GetBytes(text)); }
    /// <summary>
    /// Clearing the search first makes Rows show every row loaded after the refresh.
    /// </summary>
    static void Reload(byte[] data) { Type(""); File.WriteAllBytes(s_csv, data); Click("刷新"); }

    /// <summary>Clicks a button that may show a MessageBox; returns its text after pressing OK, or null if none shows.</summary>
    static string Dialog(string button) {
        s_form.BeginInvoke((Action)(() => Btn(button).PerformClick()));
        // Any open form other than the main one is taken to be the message box; after 1.5 s with
        // none, the click is treated as showing nothing.
        Form box = Wait(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != s_form), 1500);
        if (box == null) return null;
        // Mono's MessageBox form keeps its message in msgbox_text.
        string text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
        box.Invoke((Action)(() => box.Controls.OfType<Button>().Single(b => b.Text == "OK").PerformClick()));
        // Returning "" rather than null ends the wait once only the main form is left open.
        Wait(() => Application.OpenForms.Count == 1 ? "" : null);
        return text;
    }

    static string WaitLine(string log, int skip) {
        return Wait(() => File.Exists(log) ? File.ReadAllLines(log).Skip(skip).FirstOrDefault() : null);
    }

    static T Wait<T>(Func<T> f, int ms = 10000) where T : class {
        // Polls every 50 ms, about ms/50 times, and returns null on timeout; the class constraint
        // lets null mean "not yet".
        for (int t = 0; t < ms; t += 50) { T v = f(); if (v != null) return v; Thread.Sleep(50); }
        return null;
    }

    // ---- the runner ----
    static void Test(string name, Action body) {
        // Any exception, including one from Check, Equal or a timeout, counts as a failure, and
        // the tests after it still run.
        try { body(); s_passed++; }
        catch (Exception ex) { s_failed++; Console.WriteLine("FAIL " + name + ": " + ex.Message); }
    }
    static void Check(bool ok, string what) { if (!ok) throw new Exception(what); }
    /// <summary>
    /// The static object.Equals copes with null, so Equal(null, got) works for the case where no
    /// dialog is shown.
    /// </summary>
    static void Equal<T>(T want, T got) { if (!Equals(want, got)) throw new Exception("want [" + want + "] got [" + got + "]"); }
}
