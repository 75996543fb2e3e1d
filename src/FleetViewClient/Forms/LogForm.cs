/*
 * A window that shows the end of the log file and then polls the file for appended text. OnShown
 * reads the whole file, keeps the last 500 lines and starts a background thread. Follow sleeps,
 * calls ReadNew and passes any new text to the UI thread with BeginInvoke, until OnFormClosing
 * clears the volatile listening flag. ReadNew keeps the byte offset it has read up to in position,
 * and opens the file with ReadWrite sharing so the logger can keep writing.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace FleetViewClient.Forms
{
    /// <summary>Shows the program's log (Log/FleetViewClient.log) and follows its new lines while open.</summary>
    public class LogForm : Form
    {
        public const string LOG_FILE = "Log/FleetViewClient.log";
        private const int SHOWN_LINES = 500;
        /// <summary>
        /// Polling period in milliseconds.
        /// </summary>
        private const int FOLLOW_INTERVAL = 500;

        public Thread listenerThread;
        private readonly TextBox logText;
        /// <summary>
        /// Volatile, so the worker thread sees the UI thread's write when the form closes.
        /// </summary>
        private volatile bool listening;
        /// <summary>
        /// Byte offset in the file up to which text has been read; the UI thread uses it before the
        /// worker starts, and only the worker after that.
        /// </summary>
        private long position;

        public LogForm()
        {
            Text = "FleetViewClient log";
            Width = 900;
            Height = 500;
            logText = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill };
            Controls.Add(logText);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Reset so that each showing rereads the file from its start.
            position = 0;
            // Splitting on '\n' and trimming '\r' handles both kinds of line ending. A file that
            // ends in a newline gives an empty last element, which counts as one of the 500 lines.
            logText.Text = string.Join(System.Environment.NewLine, ReadNew().Split('\n').Select(l => l.TrimEnd('\r')).Reverse().Take(SHOWN_LINES).Reverse());
            logText.SelectionStart = logText.TextLength;
            logText.ScrollToCaret();
            // Set before the thread starts; otherwise Follow's loop would end at once.
            listening = true;
            listenerThread = new Thread(Follow) { IsBackground = true };
            listenerThread.Start();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            listening = false;
            base.OnFormClosing(e);
        }

        private void Follow()
        {
            while (listening)
            {
                Thread.Sleep(FOLLOW_INTERVAL);
                var text = ReadNew();
                // Checks listening again so that text read while the form is closing is dropped.
                if (text.Length > 0 && listening)
                {
                    // A multiline TextBox breaks lines only on \r\n, so every line ending is
                    // converted to that form first.
                    BeginInvoke(new Action(() => logText.AppendText(text.Replace("\r\n", "\n").Replace("\n", System.Environment.NewLine))));
                }
            }
        }

        /// <summary>The log's text written since the last read.</summary>
        private string ReadNew()
        {
            try
            {
                using (var stream = new FileStream(LOG_FILE, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // A file shorter than the offset has been cut back, so reading starts again
                    // from the top.
                    if (stream.Length < position) position = 0;
                    stream.Seek(position, SeekOrigin.Begin);
                    using (var reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        var text = reader.ReadToEnd();
                        // The next call starts from here.
                        position = stream.Length;
                        return text;
                    }
                }
            }
            catch (IOException)
            {
                // A missing file or a file that cannot be opened gives empty text, so the form
                // shows nothing new and keeps polling.
                return "";
            }
        }
    }
}
