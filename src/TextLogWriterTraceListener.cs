/*
 * Trace listener that writes optionally timestamped messages to a file and rolls it into numbered
 * pieces once it grows past a size limit. Every Write or WriteLine goes to the base writer and
 * then to OnWrite, which keeps a running byte estimate in FileSize. When that estimate passes
 * PieceFileSize, ValidateFileSize closes the writer, and RenameLogFile shifts agent.log to
 * agent-1.log, agent-1.log to agent-2.log and so on, dropping the oldest piece. The next WriteLine
 * opens a fresh file. FileSize and the cached FileInfo are guarded by lockObject, and
 * DeleteLogFiles and GetTextLog require the listener to be detached from Trace.Listeners.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;

namespace HardwareAgentAdmin
{
    /// <summary>
    /// TextWriterTraceListener which create another file when a file has exceeded its <see cref="MaxFileSize"/>.
    /// </summary>
    public class TextLogWriterTraceListener : TextWriterTraceListener
    {
        #region methods

        /// <summary>
        /// FileName is kept here because piece names and size checks need it, while the base class
        /// gets the same name for its own writer.
        /// </summary>
        public TextLogWriterTraceListener(string fileName) : base(fileName) {
            FileName = fileName;
        }

        public TextLogWriterTraceListener(string fileName, string name) : base(fileName, name) {
            FileName = fileName;
        }

        public override void Write(string message)
        {
            // Every exception is swallowed, so a logging failure never reaches the code that
            // traced.
            try
            {
                // When disabled, nothing is written or counted.
                if (!Enabled) {
                    return;
                }

                // With TraceOptions.DateTime set, the message becomes "[time]: message", using
                // local time formatted with DateTimeFormat.
                if ((TraceOutputOptions & TraceOptions.DateTime) == System.Diagnostics.TraceOptions.DateTime)
                {
                    message = string.Format("[{0}]: {1}", System.DateTime.Now.ToString(DateTimeFormat), message);
                }

                base.Write(message);

                // OnWrite counts the bytes and may roll the file, so it runs after the base write.
                this.OnWrite(message);
            }
            catch (Exception) { }
        }

        public override void WriteLine(string message)
        {
            try
            {
                if (!Enabled) {
                    return;
                }

                // After a roll, ValidateFileSize leaves Writer null. This reopens FileName in
                // append mode, which creates a new file because the old one was renamed.
                if (Writer == null)
                {
                    Writer = new StreamWriter(FileName, true);
                }

                if ((TraceOutputOptions & TraceOptions.DateTime) == System.Diagnostics.TraceOptions.DateTime)
                {
                    message = string.Format("[{0}]: {1}", System.DateTime.Now.ToString(DateTimeFormat), message);
                }

                base.WriteLine(message);

                this.OnWrite(message);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Writes an exception with line terminator to the listener you create when you implement the TextWriterTraceListener class.
        /// </summary>
        /// <param name="ex"></param>
        public void WriteLine(Exception ex)
        {
            // A null exception writes nothing.
            if (ex != null) {
                this.WriteLine(ex.ToStringRecursive());
            }
        }

        /// <summary>
        /// Writes an exception to the listener you create when you implement the TextWriterTraceListener class.
        /// </summary>
        /// <param name="ex"></param>
        public void Write(Exception ex)
        {
            // A null exception writes nothing.
            if (ex != null) {
                this.Write(ex.ToStringRecursive());
            }
        }

        /// <summary>
        /// Closes the Writer so it no longer writes to the log.
        /// </summary>
        public override void Close()
        {
            base.Close();

            // Resetting the size cache makes the next write measure the file from disk again.
            lock (this.lockObject)
            {
                this.fileinfo = null;
                this.FileSize = -1;
            }
        }

        /// <summary>
        /// Occur after writes a message to the current file.
        /// </summary>
        protected virtual void OnWrite(string message)
        {
            // Nothing is counted without a message, a file name or an open writer.
            if (string.IsNullOrEmpty(message) || string.IsNullOrEmpty(FileName) || Writer == null || Writer.Encoding == null) {
                return;
            }

            // Bytes are estimated with Encoding.Default, which may differ from the writer's
            // encoding, and WriteLine's line terminator isn't counted. FileSize is therefore
            // approximate.
            int increase = Encoding.Default.GetByteCount(message);
            if (increase <= 0) {
                return;
            }

            lock (this.lockObject)
            {
                // A value of -1 marks the size as unknown, so it is read from disk once. For
                // example, a 1000-byte file plus a 3-byte message gives 1003.
                if (FileSize < 0)
                {
                    if (this.fileinfo == null) {
                        this.fileinfo = new System.IO.FileInfo(FileName);
                    }

                    if (!fileinfo.Exists)
                    {
                        FileSize = 0;
                    }
                    else
                    {
                        // Refresh makes Length reflect the file now, rather than when the FileInfo
                        // was created.
                        fileinfo.Refresh();
                        FileSize = fileinfo.Length;
                    }
                }

                FileSize = FileSize + increase;

                // May close the writer and rename the file, so it runs inside the lock together
                // with the size update.
                this.ValidateFileSize();
            }

            this.Flush();
        }

        protected virtual bool AddToTraceListeners()
        {
            // Add and remove report whether anything changed and never register the listener
            // twice.
            if (!Trace.Listeners.Contains(this))
            {
                Trace.Listeners.Add(this);
                return true;
            }
            return false;
        }

        protected virtual bool RemoveFromTraceListeners()
        {
            if (Trace.Listeners.Contains(this))
            {
                Trace.Listeners.Remove(this);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Attach (add) or detach (remove) the log writer from the collection of listeners that monitor trace and debug output.
        /// </summary>
        public virtual bool IsAttachedToTraceListeners
        {
            get {
                return Trace.Listeners.Contains(this);
            }
            set
            {
                if (value)
                {
                    this.AddToTraceListeners();
                }
                else
                {
                    this.RemoveFromTraceListeners();
                }
            }
        }

        /// <summary>
        /// Deletes all the log files created by the current writer.
        /// </summary>
        public virtual void DeleteLogFiles()
        {
            // Throws while attached to Trace.Listeners, so detach through
            // IsAttachedToTraceListeners first.
            if (this.IsAttachedToTraceListeners) {
                throw new Exception("Detach the log from Trace listeners first.");
            }

            lock (this.lockObject)
            {
                bool previous = this.Enabled;

                try
                {
                    // Disabling makes Write and WriteLine return early while files are closed and
                    // deleted. The previous value is restored in finally, even if a delete throws.
                    this.Enabled = false;

                    base.Close();

                    if (Writer != null)
                    {
                        this.Writer.Close();
                        this.Writer = null;
                    }

                    this.fileinfo = null;
                    this.FileSize = -1;

                    System.IO.FileInfo info;

                    // Goes from the highest piece down to FileName itself and skips pieces that
                    // don't exist.
                    for (int i = (int)PiecesCount - 1; i >= 0; i--)
                    {
                        info = new System.IO.FileInfo(this.GetPieceFilename(i));

                        if (info.Exists) {
                            info.Delete();
                        }

                        info = null;
                    }
                }
                finally
                {
                    this.Enabled = previous;
                }
            }
        }

        /// <summary>
        /// Validations for log file size
        /// </summary>
        protected virtual void ValidateFileSize()
        {
            // A MaxFileSize of 0 or less turns rolling off. Otherwise the file rolls once the
            // estimate passes PieceFileSize.
            if (this.MaxFileSize <= 0 || FileSize <= this.PieceFileSize) {
                return;
            }

            if (fileinfo.Exists)
            {
                // FileSize -1 forces the new file to be measured again. The writer is closed so
                // the file can be moved.
                FileSize = -1;
                Writer.Close();
                Writer = null;

                RenameLogFile(0);
            }
        }

        /// <summary>
        /// Gets the log file as text, combining all pieces generated.
        /// </summary>
        /// <returns></returns>
        public virtual StringBuilder GetTextLog()
        {
            bool previous = this.Enabled;

            // Same rule as DeleteLogFiles: the listener must be detached first. Enabled is
            // switched off while reading and restored in finally.
            if (this.IsAttachedToTraceListeners) {
                throw new Exception("Detach the log from Trace listeners first.");
            }

            try
            {
                this.Enabled = false;

                lock (this.lockObject)
                {
                    this.fileinfo = null;
                    this.FileSize = -1;

                    System.IO.TextReader reader = null;
                    StringBuilder result = new StringBuilder();
                    char[] buffer = new char[4096];

                    int read;
                    int bufferSize = buffer.Length;
                    string filename;

                    // Reads from the oldest piece down to piece 0, so the text comes out in the
                    // order it was written.
                    for (int i = (int)PiecesCount - 1; i >= 0; i--)
                    {
                        filename = GetPieceFilename(i);

                        try
                        {
                            fileinfo = new System.IO.FileInfo(filename);

                            if (fileinfo.Exists)
                            {
                                // Piece 0 is the live file, so its writer is closed before
                                // reading, and a later WriteLine reopens it.
                                if (i == 0)
                                {
                                    base.Close();
                                    if (Writer != null)
                                    {
                                        Writer.Close();
                                        Writer = null;
                                    }
                                }

                                reader = new StreamReader(filename, Encoding.Default);
                                do
                                {
                                    read = reader.ReadBlock(buffer, 0, bufferSize);
                                    if (read > 0) {
                                        result.Append(buffer, 0, read);
                                    }
                                }
                                while (read > 0);
                            }
                        }
                        finally
                        {
                            // Clearing the cache after each piece means the next write measures
                            // the file again.
                            fileinfo = null;
                            FileSize = -1;
                            if (reader != null) {
                                reader.Close();
                            }
                        }
                    }

                    return result;
                }
            }
            finally
            {
                this.Enabled = previous;
            }
        }

        /// <summary>
        /// Gets a complete path (filename) of a piece.
        /// </summary>
        protected virtual string GetPieceFilename(int pieceNum)
        {
            // Piece 0 or less is FileName itself. Other pieces get -n inserted before the last
            // dot: agent.log with 2 gives agent-2.log, and a name with no dot, agent, gives
            // agent-2.
            if (pieceNum <= 0) {
                return FileName;
            }
            else
            {
                int extIndex = FileName.LastIndexOf('.');
                if (extIndex >= 0) {
                    return FileName.Insert(extIndex, string.Format("-{0}", pieceNum));
                }
                else {
                    return $"{FileName}-{pieceNum}";
                }
            }
        }

        /// <summary>
        /// Rename a file and creates another piece.
        /// </summary>
        /// <param name="pieceNum"></param>
        protected virtual void RenameLogFile(int pieceNum)
        {
            // Stops past the last allowed piece or at the first missing one, so only a contiguous
            // run of existing pieces shifts.
            if (pieceNum >= this.PiecesCount) {
                return;
            }

            FileInfo info = new System.IO.FileInfo(this.GetPieceFilename(pieceNum));
            if (!info.Exists) {
                return;
            }

            // Recursing first frees each target name. With PiecesCount 3, piece 2 is deleted, then
            // 1 moves to 2, then 0 moves to 1. With PiecesCount 1, piece 0 itself is deleted.
            this.RenameLogFile(pieceNum + 1);

            if (pieceNum == PiecesCount - 1) {
                info.Delete();
            }
            else {
                info.MoveTo(this.GetPieceFilename(pieceNum + 1));
            }

            info = null;
        }

        #endregion

        #region properties

        /// <summary>
        /// Hides the base Writer so that only this class and subclasses can replace it.
        /// </summary>
        public new System.IO.TextWriter Writer {
            get { return base.Writer; }
            protected set { base.Writer = value; }
        }

        public long PiecesCount
        {
            get { return this.piecesCount; }
            set
            {
                // Changing the piece count recomputes PieceFileSize, so PiecesCount and
                // MaxFileSize can be set in either order.
                if (this.piecesCount != value) {
                    this.piecesCount = value;

                    this.OnChangingPieceFileSize();
                }
            }
        }

        public long PieceFileSize
        {
            get { return pieceFileSize; }
            protected set { pieceFileSize = value; }
        }

        protected void OnChangingPieceFileSize()
        {
            // One piece uses the whole MaxFileSize, while more pieces split it by integer
            // division. For example, 10,000,000 over 4 gives 2,500,000, and 10 over 3 gives 3.
            if (this.piecesCount < 2) {
                this.PieceFileSize = this.MaxFileSize;
            }
            else {
                this.pieceFileSize = this.maxFileSize / this.piecesCount;
            }
        }

        /// <summary>
        /// When false, Write and WriteLine return without writing or counting.
        /// </summary>
        public bool Enabled
        {
            get { return enabled; }
            set { enabled = value; }
        }

        public string DateTimeFormat
        {
            get { return dateTimeFormat; }
            set { dateTimeFormat = value; }
        }

        public string FileName
        {
            get { return fileName; }
            protected set { fileName = value; }
        }

        /// <summary>
        /// Gets the approximate file size 
        /// </summary>
        public long FileSize
        {
            get { return fileSize; }
            protected set { fileSize = value; }
        }

        /// <summary>
        /// Gets or sets the maximum file size. When the size of a file reaches this size, a new file is created. 
        /// </summary>
        public long MaxFileSize
        {
            get { return maxFileSize; }
            set
            {
                if (maxFileSize != value) {
                    maxFileSize = value;

                    this.OnChangingPieceFileSize();
                }
            }
        }

        #endregion

        #region fields

        /// <summary>
        /// piecesCount starts at 1 and maxFileSize at 0, so rolling stays off until MaxFileSize is
        /// set. fileSize -1 means the file has not been measured yet.
        /// </summary>
        private long maxFileSize, pieceFileSize, piecesCount = 1, fileSize = -1;
        private string fileName;
        /// <summary>
        /// Guards fileinfo and fileSize for threads sharing this listener.
        /// </summary>
        private System.Object lockObject = new System.Object();
        private string dateTimeFormat = "yyyy-MM-dd HH:mm:ss.fff";
        private bool enabled = true;
        private FileInfo fileinfo;

        #endregion
    }
}
