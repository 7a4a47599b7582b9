/*
 * Edits the dialogue lines of game scripts kept as .sc and .inc files under work\scr, then packs
 * them back into a scr.paz archive. LoadScripts reads each file as raw bytes, splits it on CRLF
 * and cuts every ".message" line into a fixed prefix and an editable body. RefreshList decodes the
 * bodies for the list, OnSelect loads a row into _curFile and _curMsg, and UpdateLine re-encodes
 * the edited text as GBK and writes it back into that file's line array. SaveScripts writes the
 * lines back to disk, and ApplyToGame rebuilds the archive from a template with those files and
 * backs up the target first. A command-line self test and smoke run use the same paths without
 * editing anything.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

namespace HanaEditor {
    internal sealed class MainForm : Form {

        private readonly string _here;
        /// <summary>
        /// Null when neither the config nor the folder guesses find a game folder; PickGame sets
        /// it, and TemplatePath and ApplyToGame both allow for null.
        /// </summary>
        private string _gameDir;
        private readonly string _workDir;
        /// <summary>
        /// Set by UpdateLine and cleared only by a SaveScripts that wrote every file; ApplyToGame
        /// saves first while it is set, so work\scr matches what goes into the archive.
        /// </summary>
        private bool _dirty;
        /// <summary>
        /// _curFile and _curMsg always name the same selected message: OnSelect sets both and
        /// LoadScripts clears both, and UpdateLine does nothing while _curMsg is null.
        /// </summary>
        private ScriptFile _curFile;
        private MsgLine _curMsg;

        // 控件
        private readonly ComboBox _cbFile;
        private readonly TextBox _txtSearch;
        private readonly CheckBox _chkJp;
        private readonly ListView _list;
        private readonly TextBox _txtEdit;
        private readonly Label _lbInfo;
        private readonly TextBox _log;

        /// <summary>
        /// Filled by LoadScripts in sorted name order; _rows below holds one (file, message) pair
        /// per visible list item, at the same index as that item.
        /// </summary>
        private readonly List<ScriptFile> _files = new List<ScriptFile>();
        // listview 行 -> (文件, 行)
        private readonly List<object[]> _rows = new List<object[]>();

        public MainForm() {
            // BaseDirectory ends in a separator (a backslash on Windows, a slash under Mono).
            // Without the trim, Path.GetDirectoryName would return the same folder instead of its
            // parent, and the parent guesses in LoadConfig would not step up.
            _here = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
            // Both loading and saving use this folder under the tool's own directory.
            _workDir = Path.Combine(Path.Combine(_here, "work"), "scr");
            // Runs before any control exists, so LoadConfig must not call Say, which writes into
            // _log.
            _gameDir = LoadConfig();

            Text = "トリノライン：ジェネシス 汉化编辑器";
            Width = 1180; Height = 780;
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Microsoft YaHei", 9f);

            // ----- 顶部工具条 -----
            var top = new Panel { Dock = DockStyle.Top, Height = 40, Padding = new Padding(6) };
            Controls.Add(top);

            var btnGame = new Button { Text = "选择游戏目录", Left = 6, Top = 7, Width = 100 };
            btnGame.Click += delegate { PickGame(); };
            top.Controls.Add(btnGame);

            var btnReload = new Button { Text = "刷新", Left = 112, Top = 7, Width = 60 };
            btnReload.Click += delegate { LoadScripts(); };
            top.Controls.Add(btnReload);

            top.Controls.Add(new Label { Text = "文件", Left = 186, Top = 11, Width = 30, AutoSize = true });
            _cbFile = new ComboBox { Left = 218, Top = 7, Width = 120, DropDownStyle = ComboBoxStyle.DropDownList };
            _cbFile.SelectedIndexChanged += delegate { RefreshList(); };
            top.Controls.Add(_cbFile);

            top.Controls.Add(new Label { Text = "搜索", Left = 352, Top = 11, Width = 30, AutoSize = true });
            _txtSearch = new TextBox { Left = 384, Top = 7, Width = 180 };
            _txtSearch.TextChanged += delegate { RefreshList(); };
            top.Controls.Add(_txtSearch);

            _chkJp = new CheckBox { Text = "只看未译", Left = 578, Top = 9, Width = 90 };
            _chkJp.CheckedChanged += delegate { RefreshList(); };
            top.Controls.Add(_chkJp);

            var btnSave = new Button { Text = "保存脚本", Left = 1040, Top = 7, Width = 90,
                                       Anchor = AnchorStyles.Top | AnchorStyles.Right };
            btnSave.Click += delegate { SaveScripts(); };
            top.Controls.Add(btnSave);

            var btnBuild = new Button { Text = "应用并写入游戏", Left = 900, Top = 7, Width = 130,
                                        Anchor = AnchorStyles.Top | AnchorStyles.Right };
            btnBuild.Click += delegate { ApplyToGame(); };
            top.Controls.Add(btnBuild);

            // 日志放最底部（Dock Bottom）。WinForms 从最后加入的控件开始停靠，
            // 所以 Fill 控件加入后要 BringToFront，才只占其余控件剩下的空间
            _log = new TextBox {
                Dock = DockStyle.Bottom, Height = 140, Multiline = true,
                ScrollBars = ScrollBars.Vertical, ReadOnly = true,
                Font = new Font("Consolas", 9f)
            };
            Controls.Add(_log);

            // ----- 中部：左列表右编辑 -----
            var split = new SplitContainer {
                Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 520
            };
            Controls.Add(split);
            split.BringToFront();

            _list = new ListView {
                Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true,
                MultiSelect = false, HideSelection = false
            };
            _list.Columns.Add("文件", 110);
            _list.Columns.Add("行", 60);
            _list.Columns.Add("状态", 60);
            _list.Columns.Add("文本", 850);
            _list.SelectedIndexChanged += delegate { OnSelect(); };
            split.Panel1.Controls.Add(_list);

            var editPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(6) };
            split.Panel2.Controls.Add(editPanel);

            _lbInfo = new Label { Dock = DockStyle.Top, Height = 22, Text = "选中一行开始编辑（Ctrl+Enter 更新）" };
            editPanel.Controls.Add(_lbInfo);

            _txtEdit = new TextBox {
                Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical,
                Font = new Font("Microsoft YaHei", 11f)
            };
            // Ctrl+Enter commits the line; SuppressKeyPress keeps the Enter from also adding a
            // newline to the multiline box.
            _txtEdit.KeyDown += delegate(object s, KeyEventArgs e) {
                if (e.Control && e.KeyCode == Keys.Return) { UpdateLine(); e.SuppressKeyPress = true; }
            };
            editPanel.Controls.Add(_txtEdit);
            // Brought to front so its Fill docking takes only the space left by the top label and
            // the bottom button bar.
            _txtEdit.BringToFront();

            var editBar = new Panel { Dock = DockStyle.Bottom, Height = 34 };
            var btnUpdate = new Button { Text = "更新此行", Left = 0, Top = 4, Width = 90 };
            btnUpdate.Click += delegate { UpdateLine(); };
            editBar.Controls.Add(btnUpdate);
            editBar.Controls.Add(new Label {
                Text = "（人名前缀和「」请保留；只支持 GBK 能表示的字符）",
                Left = 100, Top = 9, Width = 420, AutoSize = true
            });
            editPanel.Controls.Add(editBar);

            // ----- 启动扫描 -----
            Say("工具目录：" + _here);
            Say("游戏目录：" + (_gameDir ?? "未找到（点「选择游戏目录」）"));
            Say("脚本目录：" + _workDir);
            // Called last because it fills _cbFile and _list and logs through Say, and all of them
            // must exist by then.
            LoadScripts();
        }

        // ================= 日志 =================
        private void Say(string s) { _log.AppendText(s + Environment.NewLine); }

        // ================= 配置 =================
        private string ConfigPath { get { return Path.Combine(_here, "config.json"); } }

        // config.json： {"game_dir": "D:\...游戏目录"}
        // 也兼容旧的 config.ini（game_dir=..）。
        private string LoadConfig() {
            try {
                // 1) config.json
                string cfg = ConfigPath;
                // config.ini is read only when config.json is absent; both files go through the
                // same two patterns below.
                if (!File.Exists(cfg)) {
                    string legacy = Path.Combine(_here, "config.ini");
                    if (File.Exists(legacy)) cfg = legacy;
                }
                if (File.Exists(cfg)) {
                    string txt = File.ReadAllText(cfg, Encoding.UTF8);
                    // The JSON is not parsed: a regex takes the first "game_dir" string value, and
                    // only the escapes \\ and \/ are undone, so the file text "D:\\Games" gives
                    // D:\Games.
                    var jsonMatch = System.Text.RegularExpressions.Regex.Match(
                        txt, "\"game_dir\"\\s*:\\s*\"([^\"]*)\"");
                    if (jsonMatch.Success && jsonMatch.Groups[1].Value.Length > 0) {
                        string v = jsonMatch.Groups[1].Value.Replace("\\\\", "\\").Replace("\\/", "/");
                        // A JSON path that exists is returned; otherwise the same text is tried
                        // with the ini pattern, and after that the folder guesses.
                        if (Directory.Exists(v) || File.Exists(Path.Combine(v, "scr.paz"))) return v;
                    }
                    var iniMatch = System.Text.RegularExpressions.Regex.Match(txt, "game_dir=([^\\r\\n]+)");
                    // The ini value runs to the end of the line and is trimmed, then returned
                    // without checking that the folder exists.
                    if (iniMatch.Success) return iniMatch.Groups[1].Value.Trim();
                }
            } catch { }
            // 常见位置
            string[] guesses = { _here, Path.GetDirectoryName(_here), Path.GetDirectoryName(Path.GetDirectoryName(_here)) };
            foreach (string g in guesses) {
                if (string.IsNullOrEmpty(g)) continue;
                if (File.Exists(Path.Combine(g, "scr.paz"))) return g;
            }
            return null;
        }

        private void SaveConfig(string dir) {
            try {
                // Only backslashes are escaped, by doubling them, which is the step LoadConfig
                // undoes when it reads the file back.
                string json = "{\r\n  \"game_dir\": \"" + dir.Replace("\\", "\\\\") + "\"\r\n}\r\n";
                // Written as UTF-8 without a BOM. Any failure is ignored, so the chosen folder
                // then lasts only for this session.
                File.WriteAllText(ConfigPath, json, new UTF8Encoding(false));
            } catch { }
        }

        private void PickGame() {
            using (var d = new FolderBrowserDialog()) {
                d.Description = "选择游戏目录（里面应有 scr.paz）";
                // Cancelling leaves _gameDir and the config as they were.
                if (d.ShowDialog() != DialogResult.OK) return;
                _gameDir = d.SelectedPath;
                SaveConfig(_gameDir);
                Say("游戏目录设为 " + _gameDir);
            }
        }

        // 模板 scr.paz：优先用游戏里现有的；没有就退回 template 目录
        private string TemplatePath() {
            // Returns the game's own scr.paz if there is one, else the copy in the tool's template
            // folder, else null.
            if (_gameDir != null) {
                string p = Path.Combine(_gameDir, "scr.paz");
                if (File.Exists(p)) return p;
            }
            string t = Path.Combine(Path.Combine(_here, "template"), "scr.paz");
            return File.Exists(t) ? t : null;
        }

        // ================= 扫描脚本 =================
        private static readonly Encoding Gbk;
        private static readonly Encoding Sjis;
        /// <summary>
        /// On .NET Framework, code pages 936 (GBK) and 932 (Shift-JIS) are available without
        /// registering an encoding provider. GBK throws on what it cannot hold instead of writing
        /// or reading '?', so UpdateLine can refuse such text and Decode can fall back.
        /// </summary>
        static MainForm() {
            Gbk = Encoding.GetEncoding(936, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
            // Shift-JIS keeps its default fallback, so decoding with it does not throw; it is used
            // only for display and for kana detection.
            Sjis = Encoding.GetEncoding(932);
        }

        private void LoadScripts() {
            _files.Clear();
            // 重新载入后旧的文件对象已不在列表里，选中行作废，免得「更新此行」改到它们
            _curFile = null; _curMsg = null;
            if (!Directory.Exists(_workDir)) {
                Say("脚本目录不存在：" + _workDir);
                RefreshList();
                return;
            }

            // Ordinal, case-insensitive sorting gives a stable order for the combo box, the list
            // and the save loop.
            string[] all = Directory.GetFiles(_workDir);
            Array.Sort(all, StringComparer.OrdinalIgnoreCase);
            foreach (string f in all) {
                string ext = Path.GetExtension(f).ToLowerInvariant();
                // Only .sc and .inc files are loaded; other files in the folder are never shown or
                // rewritten.
                if (ext != ".sc" && ext != ".inc") continue;
                // The raw bytes are kept, so every line that is not edited is written back byte
                // for byte.
                byte[] raw = File.ReadAllBytes(f);
                var sf = new ScriptFile { Name = Path.GetFileName(f) };
                sf.Lines = SplitLines(raw);

                // 切分 .message 行：前缀 = 行首到第三个空格（含）
                for (int i = 0; i < sf.Lines.Length; i++) {
                    byte[] line = sf.Lines[i];
                    // A cheap length and first-byte check comes before the full prefix compare.
                    if (line.Length < 8 || line[0] != (byte)'.') continue;
                    if (!StartsWith(line, ".message ")) continue;
                    // 找后两个空格
                    int p1 = 8;            // ".message " 长 9，首空格位置 8
                    // Example: for ".message 12 34 hello" the spaces are at 8, 11 and 14, so the
                    // prefix is the first 15 bytes, up to and including the third space, and the
                    // body is "hello", 20 - 14 - 1 = 5 bytes.
                    int p2 = IndexOf(line, (byte)' ', p1 + 1);
                    int p3 = (p2 < 0) ? -1 : IndexOf(line, (byte)' ', p2 + 1);
                    // Lines with fewer than three spaces are not treated as messages and stay
                    // untouched.
                    if (p2 < 0 || p3 < 0) continue;
                    byte[] pre = new byte[p3 + 1];
                    Array.Copy(line, pre, p3 + 1);
                    byte[] body = new byte[line.Length - p3 - 1];
                    Array.Copy(line, p3 + 1, body, 0, body.Length);
                    // LineIndex points into sf.Lines so that UpdateLine can replace that exact
                    // line in place.
                    sf.Msgs.Add(new MsgLine { LineIndex = i, Prefix = pre, Body = body });
                }
                _files.Add(sf);
            }

            // Stops the combo box's SelectedIndexChanged from rebuilding the list on each change
            // here; a single RefreshList runs at the end instead.
            _suppressFilter = true;
            _cbFile.Items.Clear();
            _cbFile.Items.Add("(全部)");
            foreach (var s in _files) _cbFile.Items.Add(s.Name);
            // The count is always at least 1 because the all-files entry was just added.
            if (_cbFile.Items.Count > 0) _cbFile.SelectedIndex = 0;
            _suppressFilter = false;

            int n = 0;
            foreach (var s in _files) n += s.Msgs.Count;
            Say(string.Format("载入 {0} 个脚本、{1} 条台词", _files.Count, n));
            RefreshList();
        }

        // 按 CRLF 行尾切分原始字节（不带行尾）
        private static byte[][] SplitLines(byte[] raw) {
            var parts = new List<byte[]>();
            int start = 0;
            // The loop stops one byte early so raw[i + 1] stays in range; a lone CR or LF stays
            // inside its line. Example: "a\r\nb" gives ["a", "b"].
            for (int i = 0; i < raw.Length - 1; i++) {
                if (raw[i] == 0x0D && raw[i + 1] == 0x0A) {
                    var line = new byte[i - start];
                    Array.Copy(raw, start, line, 0, line.Length);
                    parts.Add(line);
                    i++;                       // 跳过 \n
                    start = i + 1;
                }
            }
            // A file ending in CRLF leaves start == raw.Length and gets an empty last line, so
            // joining with CRLF between lines gives the final CRLF back. An empty file stays empty.
            if (raw.Length > 0) {
                var tail = new byte[raw.Length - start];
                Array.Copy(raw, start, tail, 0, tail.Length);
                parts.Add(tail);
            }
            return parts.ToArray();
        }

        /// <summary>
        /// Compares each byte to the char cast to a byte, so it only works for ASCII text.
        /// </summary>
        private static bool StartsWith(byte[] b, string ascii) {
            if (b.Length < ascii.Length) return false;
            for (int i = 0; i < ascii.Length; i++) if (b[i] != (byte)ascii[i]) return false;
            return true;
        }
        /// <summary>
        /// Returns -1 when nothing is found, including when from is at or past the end.
        /// </summary>
        private static int IndexOf(byte[] b, byte v, int from) {
            for (int i = from; i < b.Length; i++) if (b[i] == v) return i;
            return -1;
        }

        // ================= 显示 =================
        private static string Decode(byte[] b) {
            // Shift-JIS 的日文字节多半也是合法的 GBK，GBK 解码不会出错；按 Shift-JIS 读出假名的就当日文
            string jp = Sjis.GetString(b);
            if (HasKana(jp)) return jp;
            // The GBK decoder is strict, so bytes that are not valid GBK throw and the Shift-JIS
            // reading is used instead.
            try { return Gbk.GetString(b); }
            catch { return jp; }
        }

        // 含假名说明还没翻译过
        private static bool HasKana(string s) {
            // Any hiragana (U+3040 to U+309F) or katakana (U+30A0 to U+30FF) counts, except the
            // long vowel mark U+30FC, so a line whose only kana is that mark counts as translated.
            foreach (char c in s) {
                if (c >= '\u3040' && c <= '\u309F') return true;
                if (c >= '\u30A0' && c <= '\u30FF') {
                    if (c == '\u30FC') continue;      // 长音符，日文用多
                    return true;
                }
            }
            return false;
        }

        private bool _suppressFilter;

        private void RefreshList() {
            // Set only while LoadScripts refills the combo box.
            if (_suppressFilter) return;
            _list.BeginUpdate();
            _list.Items.Clear();
            _rows.Clear();

            // An empty selection or the all-files entry shows every file; otherwise only the file
            // with that exact name is shown.
            string fileName = _cbFile.Text;
            string kw = _txtSearch.Text.Trim();
            bool onlyJp = _chkJp.Checked;
            int untrans = 0;

            foreach (var s in _files) {
                if (fileName != "(全部)" && fileName != "" && fileName != s.Name) continue;
                foreach (var m in s.Msgs) {
                    // Every message is decoded again on each refresh, and its status is taken from
                    // the decoded text.
                    string txt = Decode(m.Body);
                    bool jp = HasKana(txt);
                    if (onlyJp && !jp) continue;
                    // The trimmed keyword is matched ordinally and case-insensitively against the
                    // decoded text.
                    if (kw.Length > 0 && txt.IndexOf(kw, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    // Only rows that pass every filter are counted.
                    if (jp) untrans++;
                    _list.Items.Add(new ListViewItem(new[] {
                        s.Name, (m.LineIndex + 1).ToString(), jp ? "未译" : "", txt }));
                    // Added in the same order as the list item, which keeps _rows[i] matched to
                    // list item i for OnSelect.
                    _rows.Add(new object[] { s, m });
                }
            }
            _list.EndUpdate();
            Say(string.Format("显示 {0} 行（其中未译 {1} 行）", _rows.Count, untrans));
        }

        private void OnSelect() {
            if (_list.SelectedIndices.Count == 0) return;
            int i = _list.SelectedIndices[0];
            // Guards against a selection that no longer has a matching entry in _rows.
            if (i >= _rows.Count) return;
            var sf = (ScriptFile)_rows[i][0];
            var ml = (MsgLine)_rows[i][1];
            _curFile = sf; _curMsg = ml;
            _lbInfo.Text = string.Format("{0} 第 {1} 行", sf.Name, ml.LineIndex + 1);
            _txtEdit.Text = Decode(ml.Body);
        }

        private void UpdateLine() {
            if (_curMsg == null) return;
            // Newlines become spaces because a message must stay on one script line; a CRLF in the
            // body would split it into two lines when SplitLines reads the file again.
            string txt = _txtEdit.Text.Replace("\r\n", " ").Replace("\n", " ");
            byte[] body;
            // The strict GBK encoder throws on characters it cannot hold; the message box shows
            // the error and nothing is changed.
            try { body = Gbk.GetBytes(txt); }
            catch (Exception ex) {
                MessageBox.Show("无法编码：" + ex.Message);
                return;
            }
            // The new line is the stored prefix followed by the new body, so the three prefix
            // fields are kept exactly as loaded.
            byte[] line = new byte[_curMsg.Prefix.Length + body.Length];
            Array.Copy(_curMsg.Prefix, line, _curMsg.Prefix.Length);
            Array.Copy(body, 0, line, _curMsg.Prefix.Length, body.Length);
            // Both the file line and the message body are updated, so the saved file and the next
            // list refresh show the same text.
            _curFile.Lines[_curMsg.LineIndex] = line;
            _curMsg.Body = body;
            _dirty = true;

            // 刷新列表里这行
            if (_list.SelectedIndices.Count > 0) {
                var it = _list.Items[_list.SelectedIndices[0]];
                it.SubItems[3].Text = txt;
                it.SubItems[2].Text = HasKana(txt) ? "未译" : "";
            }
            Say(string.Format("已更新 {0} 第 {1} 行", _curFile.Name, _curMsg.LineIndex + 1));
        }

        /// <summary>
        /// Writes every loaded file, edited or not, joining lines with CRLF. This is the reverse of
        /// SplitLines, so a file with no edits is written back with the same bytes, and an empty
        /// file stays empty.
        /// </summary>
        private void SaveScripts() {
            try {
                foreach (var sf in _files) {
                    using (var ms = new MemoryStream()) {
                        for (int i = 0; i < sf.Lines.Length; i++) {
                            if (i > 0) { ms.WriteByte(0x0D); ms.WriteByte(0x0A); }
                            ms.Write(sf.Lines[i], 0, sf.Lines[i].Length);
                        }
                        File.WriteAllBytes(Path.Combine(_workDir, sf.Name), ms.ToArray());
                    }
                }
                // Reached only if every file was written; one failed write stops the loop and
                // leaves the flag set.
                _dirty = false;
                Say("已保存 " + _files.Count + " 个脚本文件");
            } catch (Exception ex) {
                // The files written before the failure keep their new contents.
                Say("保存失败：" + ex.Message);
            }
        }

        // ================= 应用到游戏 =================
        private void ApplyToGame() {
            // With no scripts loaded there is nothing to put into the archive.
            if (_files.Count == 0) return;
            if (_dirty) SaveScripts();
            string tmpl = TemplatePath();
            if (tmpl == null) {
                MessageBox.Show("找不到 scr.paz，请点「选择游戏目录」。");
                return;
            }
            // The target is scr.paz in the game folder, or in the template's folder. If that file
            // does not exist, the template itself is overwritten: for example, a game folder
            // without scr.paz makes TemplatePath return the template, and dst becomes that
            // template path.
            string dst = Path.Combine(_gameDir ?? Path.GetDirectoryName(tmpl), "scr.paz");
            if (!File.Exists(dst)) dst = tmpl;
            if (MessageBox.Show("重建 scr.paz 并覆盖：\r\n" + dst +
                    "\r\n（会自动备份原文件）\r\n\r\n继续？", "确认",
                    MessageBoxButtons.YesNo) != DialogResult.Yes) return;

            try {
                PazArchive paz = PazArchive.Load(tmpl);
                var repl = new Dictionary<string, byte[]>();
                // Names match case-insensitively; archive entries with no loaded file of the same
                // name get no replacement.
                var lookup = new Dictionary<string, ScriptFile>(StringComparer.OrdinalIgnoreCase);
                foreach (var s in _files) lookup[s.Name] = s;

                foreach (PazEntry e in paz.Entries) {
                    ScriptFile sf;
                    if (lookup.TryGetValue(e.NameStr, out sf)) {
                        using (var ms = new MemoryStream()) {
                            // The lines are joined the same way as in SaveScripts, so each archive
                            // entry gets the same bytes as the saved file.
                            for (int i = 0; i < sf.Lines.Length; i++) {
                                if (i > 0) { ms.WriteByte(0x0D); ms.WriteByte(0x0A); }
                                ms.Write(sf.Lines[i], 0, sf.Lines[i].Length);
                            }
                            repl[e.NameStr] = ms.ToArray();
                        }
                    }
                }
                Say(string.Format("替换 {0} / {1} 个条目", repl.Count, paz.Entries.Count));

                // Rebuild returns the whole new archive as bytes, and nothing is written to disk
                // before this point.
                byte[] paz2 = paz.Rebuild(repl);
                // The timestamp gives each run its own backup. The copy comes before the write, so
                // if the copy throws, the target is not touched.
                string bak = dst + ".bak_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
                File.Copy(dst, bak, true);
                File.WriteAllBytes(dst, paz2);
                Say(string.Format("已写入：{0}（{1} 字节，备份 {2}）",
                    dst, paz2.Length, Path.GetFileName(bak)));
                MessageBox.Show("完成，启动游戏即可看到新文本。\r\n\r\n" + dst);
            } catch (Exception ex) {
                // The log gets the full exception, while the message box shows only its message.
                Say("失败：" + ex);
                MessageBox.Show("失败：" + ex.Message);
            }
        }

        // ================= 自检 =================
        public int RowCount { get { return _rows.Count; } }
        /// <summary>
        /// These properties are read by the --smoke run after the window is shown.
        /// </summary>
        public int ScriptCount { get { return _files.Count; } }
        public string GameDir { get { return _gameDir; } }

        // 返回 0 = 自检通过
        public static int SelfTest() {
            // Works without a form and without the game folder; it uses only work\scr and the
            // template.
            string here = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
            string workDir = Path.Combine(Path.Combine(here, "work"), "scr");
            string tmpl = Path.Combine(Path.Combine(here, "template"), "scr.paz");
            if (!Directory.Exists(workDir) || !File.Exists(tmpl)) {
                Console.WriteLine("缺少 work\\scr 或 template\\scr.paz");
                // Exit codes: 2 when an input is missing, 1 when any entry differs, 0 when all
                // match.
                return 2;
            }
            PazArchive paz = PazArchive.Load(tmpl);
            var repl = new Dictionary<string, byte[]>();
            // Files are read straight from disk, so this tests packing of whatever is saved there,
            // not of lines edited in memory.
            foreach (string f in Directory.GetFiles(workDir)) {
                string ext = Path.GetExtension(f).ToLowerInvariant();
                if (ext == ".sc" || ext == ".inc") repl[Path.GetFileName(f)] = File.ReadAllBytes(f);
            }
            byte[] paz2 = paz.Rebuild(repl);
            string tmp = Path.Combine(here, "_selftest.paz");
            // The rebuilt archive is written to a temporary file and loaded again, so the check
            // covers a full write and read round trip.
            File.WriteAllBytes(tmp, paz2);
            Console.WriteLine("entries=" + paz.Entries.Count + " bytes=" + paz2.Length);

            PazArchive re = PazArchive.Load(tmp);
            int ok = 0;
            // Every entry in the rebuilt archive must equal a file from work\scr; an entry with no
            // matching file is reported with want "-" and makes the test fail.
            foreach (PazEntry e in re.Entries) {
                byte[] c = re.ReadEntry(e);
                byte[] w;
                if (repl.TryGetValue(e.NameStr, out w) && Same(c, w)) ok++;
                else Console.WriteLine("MISMATCH " + e.NameStr + " got=" + c.Length +
                                       " want=" + (repl.ContainsKey(e.NameStr) ? repl[e.NameStr].Length.ToString() : "-"));
            }
            Console.WriteLine("verified " + ok + " / " + re.Entries.Count);

            // Prints a hash of the rebuilt bytes so that results from different runs can be
            // compared.
            using (var md5 = System.Security.Cryptography.MD5.Create())
                Console.WriteLine("md5=" + BitConverter.ToString(md5.ComputeHash(paz2)).Replace("-", "").ToLowerInvariant());
            File.Delete(tmp);
            return (ok == re.Entries.Count) ? 0 : 1;
        }

        /// <summary>
        /// Compares lengths first, then every byte.
        /// </summary>
        private static bool Same(byte[] a, byte[] b) {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }
    }

    internal static class Program {
        [STAThread]
        private static int Main(string[] args) {
            // The first recognized flag decides the mode; other arguments are ignored.
            foreach (string a in args) {
                if (a == "--selftest") {
                    return MainForm.SelfTest();
                }
                if (a == "--smoke") {
                    // 窗口显示后立刻关闭，用于验证控件能全部创建
                    Application.EnableVisualStyles();
                    var f = new MainForm();
                    // Prints what the constructor loaded and then closes the form, which ends
                    // Application.Run so that Main can return 0.
                    f.Shown += delegate {
                        Console.WriteLine("scripts=" + f.ScriptCount + " rows=" + f.RowCount);
                        Console.WriteLine("game=" + (f.GameDir ?? "none"));
                        f.Close();
                    };
                    Application.Run(f);
                    return 0;
                }
            }
            // With no recognized flag, the editor runs normally.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
            return 0;
        }
    }
}
