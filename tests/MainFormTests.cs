/*
 * UI tests that drive MainForm the way a user would: each test gets a fresh copy of the stub
 * scripts and archive, opens the form, finds controls by private field name or button caption, and
 * checks the list rows, the log text and the files written. Modal dialogs are answered by a timer
 * in Answer. The command-line modes run either through the assembly entry point or as a separate
 * process. Row strings join file, line number, status and text with a bar.
 */
using System;
using System.IO;
using System.Text;
using System.Reflection;
using System.Diagnostics;
using System.Collections.Generic;
using System.Windows.Forms;
using HanaEditor;
using Xunit;

// 每个测试都在测试程序目录里重新铺一份 stubs 数据（work/scr、template/scr.paz），
// 像程序自己那样创建 MainForm，再操作它的控件。
public class MainFormTests {
    private static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;
    private static readonly string Stubs = Path.Combine(Here, "stubs");
    private static readonly string Game = Path.Combine(Here, "game");
    private static readonly Encoding Gbk = Encoding.GetEncoding(936);

    /// <summary>
    /// xUnit builds a new instance for every test, so this constructor resets the folders and
    /// removes both config files before each one; a leftover config.json would otherwise set the
    /// game folder, as FindsTheGameFolder shows.
    /// </summary>
    public MainFormTests() {
        foreach (string d in new[] { "work", "template", "game" })
            if (Directory.Exists(Path.Combine(Here, d))) Directory.Delete(Path.Combine(Here, d), true);
        File.Delete(Path.Combine(Here, "config.json"));
        File.Delete(Path.Combine(Here, "config.ini"));
        Directory.CreateDirectory(Path.Combine(Here, "work/scr"));
        foreach (string f in Directory.GetFiles(Path.Combine(Stubs, "work/scr")))
            File.Copy(f, Path.Combine(Here, "work/scr/" + Path.GetFileName(f)));
        Directory.CreateDirectory(Path.Combine(Here, "template"));
        File.Copy(Path.Combine(Stubs, "scr.paz"), Path.Combine(Here, "template/scr.paz"));
    }

    /// <summary>
    /// DoEvents processes the messages queued by Show before the test touches any control.
    /// </summary>
    private static MainForm Open() {
        var f = new MainForm();
        f.Show();
        Application.DoEvents();
        return f;
    }

    /// <summary>
    /// Reads a private instance field of MainForm by name; an unknown name makes GetField return
    /// null, and the call then fails.
    /// </summary>
    private static T Get<T>(MainForm f, string field) {
        return (T)typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
    }

    /// <summary>
    /// Depth-first search over nested controls that returns the first button whose caption matches
    /// exactly, or null.
    /// </summary>
    private static Button Btn(Control root, string text) {
        foreach (Control c in root.Controls) {
            if (c is Button && c.Text == text) return (Button)c;
            Button b = Btn(c, text);
            if (b != null) return b;
        }
        return null;
    }

    private static List<string> Rows(MainForm f) {
        var rows = new List<string>();
        foreach (ListViewItem it in Get<ListView>(f, "_list").Items)
            rows.Add(string.Join("|", new[] { it.SubItems[0].Text, it.SubItems[1].Text, it.SubItems[2].Text, it.SubItems[3].Text }));
        return rows;
    }

    /// <summary>
    /// The order matters: picking a row loads its text into the edit box, which would overwrite any
    /// text set before the selection.
    /// </summary>
    private static void Edit(MainForm f, int row, string text) {
        Get<ListView>(f, "_list").Items[row].Selected = true;
        Get<TextBox>(f, "_txtEdit").Text = text;
    }

    // act 弹出模态框时，由计时器替用户作答：prepare 之后点 button（没有就点第一个按钮）；返回各框的文字
    private static List<string> Answer(string button, Action act, Action<Form> prepare = null) {
        var said = new List<string>();
        var seen = new List<Form>();
        // A Windows Forms timer ticks on the UI thread, so it keeps firing inside the modal loop
        // that act enters and can click the dialog. act returns only after the box closes, and the
        // using block then stops the timer.
        using (var t = new Timer { Interval = 50 }) {
            t.Tick += delegate {
                foreach (Form box in Application.OpenForms) {
                    // seen keeps a box that is still closing from being answered twice; each tick
                    // handles at most one new box, so a chain of dialogs is answered one per tick.
                    if (box is MainForm || seen.Contains(box)) continue;
                    seen.Add(box);
                    // Forms that have a private msgbox_text field report its value; all other
                    // forms report their title.
                    FieldInfo text = box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    said.Add(text == null ? box.Text : (string)text.GetValue(box));
                    if (prepare != null) prepare(box);
                    (Btn(box, button) ?? (Button)box.Controls[0]).PerformClick();
                    return;
                }
            };
            t.Start();
            act();
        }
        return said;
    }

    /// <summary>
    /// Calls the program's entry point in this process with one argument and captures what it
    /// prints; the finally block restores the console and fills output even when Main throws.
    /// </summary>
    private static int Run(string arg, out string output) {
        var old = Console.Out;
        var sw = new StringWriter();
        Console.SetOut(sw);
        try {
            return (int)typeof(MainForm).Assembly.EntryPoint.Invoke(null, new object[] { new[] { arg } });
        } finally {
            Console.SetOut(old);
            output = sw.ToString();
        }
    }

    /// <summary>
    /// Stub reads the pristine copy, and Work reads the copy that the form edits and saves.
    /// </summary>
    private static byte[] Stub(string name) { return File.ReadAllBytes(Path.Combine(Stubs, "work/scr/" + name)); }
    private static byte[] Work(string name) { return File.ReadAllBytes(Path.Combine(Here, "work/scr/" + name)); }

    // sys.inc 以 CRLF 结尾，追加的是它的第 4 行
    private static void AppendToSysInc(Encoding enc, string line) {
        // FileMode.Append writes after the last byte, so the new line follows the file's final
        // CRLF and carries none of its own.
        using (var s = new FileStream(Path.Combine(Here, "work/scr/sys.inc"), FileMode.Append)) {
            byte[] b = enc.GetBytes(line);
            s.Write(b, 0, b.Length);
        }
    }

    [Fact]
    public void OpenListsEveryMessageLine() {
        // Expects the log to report the tool, game and script folders, and six rows from three
        // scripts listed in file order.
        using (var f = Open()) {
            string log = Get<TextBox>(f, "_log").Text;
            Assert.Contains("工具目录：", log);
            Assert.Contains("游戏目录：未找到", log);
            Assert.Contains("脚本目录：", log);
            Assert.Contains("载入 3 个脚本、6 条台词", log);
            // .message 13 end 只有两个空格，不列出；只含ー的一行算已译
            Assert.Equal(new[] {
                "a01.sc|3|未译|【ユイ】「おはよう、マスター。」", "a01.sc|4||【由依】「今天天气也很好呢。」",
                "a01.sc|5||【由依】「嗯ー……」", "a02.sc|2|未译|【ユイ】「ケーキを食べに行きましょう！」",
                "a02.sc|3||【由依】「OK，Start！」", "sys.inc|3|未译|セーブしました。" }, Rows(f));
        }
    }

    [Fact]
    public void FillControlsLeaveTheBarsVisible() {
        using (var f = Open()) {
            // The list sits two levels inside the split container. The checks make the split touch
            // the file bar above and the log below, and make the edit box touch the info label and
            // the button row.
            Control split = Get<ListView>(f, "_list").Parent.Parent;
            Assert.Equal(Get<ComboBox>(f, "_cbFile").Parent.Bottom, split.Top);
            Assert.Equal(Get<TextBox>(f, "_log").Top, split.Bottom);
            var edit = Get<TextBox>(f, "_txtEdit");
            Assert.Equal(Get<Label>(f, "_lbInfo").Bottom, edit.Top);
            Assert.Equal(Btn(f, "更新此行").Parent.Top, edit.Bottom);
        }
    }

    [Fact]
    public void FindsTheGameFolder() {
        Directory.CreateDirectory(Game);
        // config.json is checked first; deleting it before config.ini is written shows that the
        // ini file is read on its own.
        File.WriteAllText(Path.Combine(Here, "config.json"), "{\"game_dir\": \"" + Game + "\"}");
        using (var f = Open()) Assert.Equal(Game, f.GameDir);

        File.Delete(Path.Combine(Here, "config.json"));
        File.WriteAllText(Path.Combine(Here, "config.ini"), "[path]\r\ngame_dir=/somewhere/game\r\n");
        using (var f = Open()) Assert.Equal("/somewhere/game", f.GameDir);

        // 工具放在游戏目录下两层；另起进程，像用户那样启动（Mono 下 BaseDirectory 以 / 结尾）
        File.Delete(Path.Combine(Here, "config.ini"));
        string up2 = Path.GetFullPath(Path.Combine(Here, "../..")).TrimEnd('/');
        File.Copy(Path.Combine(Stubs, "scr.paz"), Path.Combine(up2, "scr.paz"), true);
        try {
            // Runs the current process's executable with the program path and --smoke, so that
            // BaseDirectory is the real output folder and the archive copied two levels up is what
            // supplies the game folder.
            var start = new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName,
                "\"" + Path.Combine(Here, "HanaEditor.exe") + "\" --smoke") {
                UseShellExecute = false, RedirectStandardOutput = true
            };
            using (Process p = Process.Start(start)) {
                // The trailing newline pins the whole path rather than a prefix of it.
                Assert.Contains("game=" + up2 + "\n", p.StandardOutput.ReadToEnd());
                p.WaitForExit();
            }
        } finally {
            File.Delete(Path.Combine(up2, "scr.paz"));
        }
        using (var f = Open()) Assert.Null(f.GameDir);
    }

    [Fact]
    public void ChosenGameFolderIsUsedAndKept() {
        Directory.CreateDirectory(Game);
        using (var f = Open()) {
            // The folder dialog appears as a form whose private owner field holds the
            // FolderBrowserDialog; setting SelectedPath before OK is clicked plays the user's
            // choice.
            Answer("OK", Btn(f, "选择游戏目录").PerformClick, delegate(Form box) {
                var owner = box.GetType().GetField("owner", BindingFlags.NonPublic | BindingFlags.Instance);
                ((FolderBrowserDialog)owner.GetValue(box)).SelectedPath = Game;
            });
            Assert.Equal(Game, f.GameDir);
            Assert.Contains("游戏目录设为 " + Game, Get<TextBox>(f, "_log").Text);
        }
        // The choice must reach config.json so that a new form picks it up.
        Assert.Contains(Game, File.ReadAllText(Path.Combine(Here, "config.json")));
        using (var f = Open()) Assert.Equal(Game, f.GameDir);
    }

    [Fact]
    public void ReloadRescansTheScripts() {
        using (var f = Open()) {
            // The edit is never applied; it leaves a row selected before the reload, which the
            // update check below relies on.
            Edit(f, 1, "【由依】「今天也是晴天。」");
            // The line is appended after the form has opened, so only the reload can list it.
            AppendToSysInc(Gbk, ".message 91 0 ロードしました。");
            Btn(f, "刷新").PerformClick();
            Assert.Equal(7, f.RowCount);
            Assert.Equal("sys.inc|4|未译|ロードしました。", Rows(f)[6]);
            // 刷新前选中的行已作废：更新此行不能改到旧对象还报「已更新」
            Btn(f, "更新此行").PerformClick();
            Assert.DoesNotContain("已更新", Get<TextBox>(f, "_log").Text);
        }
    }

    [Fact]
    public void FileComboFiltersByFile() {
        using (var f = Open()) {
            var cb = Get<ComboBox>(f, "_cbFile");
            // Picking a file shows only that file's rows; index 0 is the entry that shows all six.
            cb.SelectedItem = "a02.sc";
            Assert.Equal(2, f.RowCount);
            Assert.All(Rows(f), r => Assert.StartsWith("a02.sc|", r));
            cb.SelectedIndex = 0;
            Assert.Equal(6, f.RowCount);
        }
    }

    [Fact]
    public void SearchIgnoresCase() {
        using (var f = Open()) {
            // Lower-case input matches Start, and translated rows are searched too.
            Get<TextBox>(f, "_txtSearch").Text = "start";
            Assert.Equal(new[] { "a02.sc|3||【由依】「OK，Start！」" }, Rows(f));
        }
    }

    [Fact]
    public void OnlyUntranslatedShowsKanaLines() {
        // 还没动过的行可能仍是游戏原来的 Shift-JIS 字节
        AppendToSysInc(Encoding.GetEncoding(932), ".message 91 0 ロードしました。");
        using (var f = Open()) {
            // The check keeps only untranslated rows, including the Shift-JIS line appended before
            // the form opened.
            Get<CheckBox>(f, "_chkJp").Checked = true;
            Assert.Equal(4, f.RowCount);
            Assert.All(Rows(f), r => Assert.Contains("|未译|", r));
            Assert.Equal("sys.inc|4|未译|ロードしました。", Rows(f)[3]);
        }
    }

    [Fact]
    public void PickingARowShowsIt() {
        using (var f = Open()) {
            // Selecting row 1 fills both the info label and the edit box from that message.
            Get<ListView>(f, "_list").Items[1].Selected = true;
            Assert.Equal("a01.sc 第 4 行", Get<Label>(f, "_lbInfo").Text);
            Assert.Equal("【由依】「今天天气也很好呢。」", Get<TextBox>(f, "_txtEdit").Text);
        }
    }

    [Fact]
    public void UpdateKeepsThePrefixAndStoresGbk() {
        using (var f = Open()) {
            // The CRLF typed into the body becomes a single space, both in the row and in the
            // saved line, while the prefix up to the third space is kept.
            Edit(f, 0, "【由依】「早上好，\r\n主人。」");
            Btn(f, "更新此行").PerformClick();
            Assert.Equal("a01.sc|3||【由依】「早上好， 主人。」", Rows(f)[0]);

            Edit(f, 3, "【由依】「去吃蛋糕吧！」");
            // Ctrl+Enter is sent through the protected OnKeyDown by reflection, as the keyboard
            // path to updating the row.
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(Get<TextBox>(f, "_txtEdit"), new object[] { new KeyEventArgs(Keys.Control | Keys.Return) });
            Assert.Equal("a02.sc|2||【由依】「去吃蛋糕吧！」", Rows(f)[3]);

            Btn(f, "保存脚本").PerformClick();
            // The file is decoded as GBK, so the check also proves the new text was stored in that
            // encoding.
            string a01 = Gbk.GetString(Work("a01.sc"));
            Assert.Contains("\r\n.message 10 0 【由依】「早上好， 主人。」\r\n", a01);
        }
    }

    [Fact]
    public void UpdateRefusesTextGbkCannotHold() {
        using (var f = Open()) {
            Edit(f, 0, "【由依】「한국」");
            // Expects a refusal box and no change to the row or, after saving, to the file's
            // bytes.
            List<string> said = Answer("OK", Btn(f, "更新此行").PerformClick);
            Assert.StartsWith("无法编码", said[0]);
            Assert.Equal("a01.sc|3|未译|【ユイ】「おはよう、マスター。」", Rows(f)[0]);
            Btn(f, "保存脚本").PerformClick();
            Assert.Equal(Stub("a01.sc"), Work("a01.sc"));
        }
    }

    [Fact]
    public void SaveWritesEditsAndKeepsOtherBytes() {
        using (var f = Open()) {
            // Saving happens before the form is disposed; the checks compare whole files, so any
            // change beyond the edited body fails.
            Edit(f, 4, "【由依】「好，出发！」");
            Btn(f, "更新此行").PerformClick();
            Btn(f, "保存脚本").PerformClick();
        }
        string want = Gbk.GetString(Stub("a02.sc")).Replace("【由依】「OK，Start！」", "【由依】「好，出发！」");
        Assert.Equal(Gbk.GetBytes(want), Work("a02.sc"));
        // a01.sc 和 sys.inc 以 CRLF 结尾，没改过就一字节不变
        Assert.Equal(Stub("a01.sc"), Work("a01.sc"));
        Assert.Equal(Stub("sys.inc"), Work("sys.inc"));
    }

    [Fact]
    public void ApplyRebuildsTheGameArchive() {
        Directory.CreateDirectory(Game);
        // The stub archive copied into the game folder is the file that gets rebuilt and backed
        // up.
        File.Copy(Path.Combine(Stubs, "scr.paz"), Path.Combine(Game, "scr.paz"));
        File.WriteAllText(Path.Combine(Here, "config.json"), "{\"game_dir\": \"" + Game + "\"}");
        using (var f = Open()) {
            Edit(f, 0, "【由依】「早上好。」");
            Btn(f, "更新此行").PerformClick();
            // Yes answers the confirmation; the second box reports the result.
            List<string> said = Answer("Yes", Btn(f, "应用并写入游戏").PerformClick);
            Assert.Contains("重建 scr.paz", said[0]);
            Assert.StartsWith("完成", said[1]);
        }
        PazArchive paz = PazArchive.Load(Path.Combine(Game, "scr.paz"));
        Assert.Equal(3, paz.Entries.Count);
        // Every entry of the rebuilt archive must equal the saved working file of the same name.
        foreach (PazEntry e in paz.Entries) Assert.Equal(Work(e.NameStr), paz.ReadEntry(e));
        Assert.Contains("【由依】「早上好。」", Gbk.GetString(paz.ReadEntry(paz.Entries[0])));
        // The backup must hold the archive's bytes from before the rebuild.
        string[] bak = Directory.GetFiles(Game, "scr.paz.bak_*");
        Assert.Equal(File.ReadAllBytes(Path.Combine(Stubs, "scr.paz")), File.ReadAllBytes(bak[0]));
    }

    [Fact]
    public void ApplyWithNoArchiveSaysSo() {
        // With neither the template archive nor a game folder, applying must only report the
        // missing file and create nothing.
        Directory.Delete(Path.Combine(Here, "template"), true);
        using (var f = Open()) {
            List<string> said = Answer("OK", Btn(f, "应用并写入游戏").PerformClick);
            Assert.StartsWith("找不到 scr.paz", said[0]);
        }
        Assert.False(Directory.Exists(Path.Combine(Here, "template")));
        Assert.False(File.Exists(Path.Combine(Here, "scr.paz")));
    }

    [Fact]
    public void RebuildKeepsEntriesNotReplaced() {
        PazArchive paz = PazArchive.Load(Path.Combine(Stubs, "scr.paz"));
        byte[] mine = Encoding.ASCII.GetBytes(".end");
        string tmp = Path.Combine(Here, "rebuilt.paz");
        // Only a02.sc is replaced; the loop below assumes it is the second entry in the stub
        // archive.
        File.WriteAllBytes(tmp, paz.Rebuild(new Dictionary<string, byte[]> { { "a02.sc", mine } }));
        PazArchive re = PazArchive.Load(tmp);
        Assert.Equal(3, re.Entries.Count);
        for (int i = 0; i < 3; i++) {
            Assert.Equal(paz.Entries[i].NameStr, re.Entries[i].NameStr);
            Assert.Equal(i == 1 ? mine : paz.ReadEntry(paz.Entries[i]), re.ReadEntry(re.Entries[i]));
        }
    }

    [Fact]
    public void SelfTestVerifiesTheRebuild() {
        string output;
        // Exit code 0 means every entry verified; code 1 follows a missing working file, and code
        // 2 a missing template archive.
        Assert.Equal(0, Run("--selftest", out output));
        Assert.Contains("entries=3", output);
        Assert.Contains("verified 3 / 3", output);
        Assert.Matches("md5=[0-9a-f]{32}", output);

        File.Delete(Path.Combine(Here, "work/scr/sys.inc"));
        Assert.Equal(1, Run("--selftest", out output));
        Assert.Contains("MISMATCH sys.inc", output);

        File.Delete(Path.Combine(Here, "template/scr.paz"));
        Assert.Equal(2, Run("--selftest", out output));
    }

    [Fact]
    public void SmokeOpensAndCloses() {
        string output;
        // Expects game=none because the constructor removed both config files and no archive sits
        // two levels up.
        Assert.Equal(0, Run("--smoke", out output));
        Assert.Contains("scripts=3 rows=6", output);
        Assert.Contains("game=none", output);
    }
}
