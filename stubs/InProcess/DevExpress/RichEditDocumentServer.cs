// Stand-in for DevExpress.XtraRichEdit.RichEditDocumentServer (DevExpress Office File API, which no
// registry serves). Only the members RazorViewRenderer calls: an RTF file is kept as it is and a plain
// text file becomes a one-paragraph-per-line RTF; other formats need the word-processing engine.
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace DevExpress.XtraRichEdit
{
    public class RichEditDocumentServer : IDisposable
    {
        public string RtfText { get; private set; }

        public async Task<bool> LoadDocumentAsync(string fileName)
        {
            var text = await File.ReadAllTextAsync(fileName);
            switch (Path.GetExtension(fileName).ToLowerInvariant())
            {
                case ".rtf":
                    RtfText = text;
                    return true;
                case ".txt":
                    RtfText = ToRtf(text);
                    return true;
                default:
                    throw new NotSupportedException("Формат документа не поддерживается без текстового процессора DevExpress: " + Path.GetFileName(fileName));
            }
        }

        private static string ToRtf(string text)
        {
            var rtf = new StringBuilder(@"{\rtf1\ansi\deff0{\fonttbl{\f0 Times New Roman;}}");
            foreach (var ch in text.Replace("\r\n", "\n"))
            {
                if (ch == '\\' || ch == '{' || ch == '}')
                {
                    rtf.Append('\\').Append(ch);
                }
                else if (ch == '\n')
                {
                    rtf.Append(@"\par ");
                }
                else if (ch > 127)
                {
                    rtf.Append(@"\u").Append((int)(short)ch).Append('?');
                }
                else
                {
                    rtf.Append(ch);
                }
            }
            return rtf.Append('}').ToString();
        }

        public void Dispose()
        {
            RtfText = null;
        }
    }
}
