/*
 * Checks that TextLogWriterTraceListener rolls its log into numbered pieces, reads them back in
 * writing order and deletes them all.
 */
using System;
using System.IO;
using Xunit;

namespace HardwareAgentAdmin.Tests
{
    public class TextLogWriterTraceListenerTests
    {
        [Fact]
        public void LogRollsIntoPiecesReadsBackInOrderAndDeletes()
        {
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ha-log-" + Guid.NewGuid().ToString("N"))).FullName;
            string fileName = Path.Combine(folder, "connector.log");
            var listener = new TextLogWriterTraceListener(fileName, "test");
            // A small size limit makes the log roll during these writes, moving older text into
            // connector-1.log.
            listener.MaxFileSize = 200;
            listener.PiecesCount = 2;

            listener.WriteLine("first line of the log, long enough to fill half the size");
            listener.WriteLine("second line of the log, which passes the size of a piece");
            listener.WriteLine("third line, written to a new connector.log");

            Assert.True(File.Exists(Path.Combine(folder, "connector-1.log")));
            // GetTextLog is expected to join the pieces oldest first, so the lines come back in
            // the order they were written.
            string text = listener.GetTextLog().ToString();
            Assert.True(text.IndexOf("first line") < text.IndexOf("second line"));
            Assert.True(text.IndexOf("second line") < text.IndexOf("third line"));

            // Every piece must be removed, because the non-recursive Directory.Delete below fails
            // on a folder that is not empty.
            listener.DeleteLogFiles();

            Assert.Empty(Directory.GetFiles(folder));
            Directory.Delete(folder);
        }
    }
}
