/*
 * Plain data holders for one script: its raw byte lines, and the editable message entries that
 * point back into those lines by index.
 */
using System.Collections.Generic;

namespace HanaEditor {
    // 一个脚本文件：按 CRLF 切开的原始字节行，以及其中可编辑的 .message 台词
    internal sealed class ScriptFile {
        public string Name;
        public byte[][] Lines;
        public readonly List<MsgLine> Msgs = new List<MsgLine>();
    }

    // 一条 .message 台词：所在行号、保留的前缀（到第三个空格为止）和正文，都是原始字节
    internal sealed class MsgLine {
        public int LineIndex;
        public byte[] Prefix;
        public byte[] Body;
    }
}
