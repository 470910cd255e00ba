/*
 * Appends a run's messages to a log file, writing a header stamped with the construction time
 * before the first message.
 */
using System;
using System.IO;

namespace MdbConverter
{
    class Logging
    {
        private TextWriter writer;
        private DateTime dt;
        private bool insertHeader = true;
        private string fileName = string.Empty;
        public Logging(string _fileName)
        {
            fileName = _fileName;
            if (File.Exists(fileName))
            {
                FileInfo fi = new FileInfo(fileName);
                // A file whose creation time is more than a day old is deleted, so a new one is
                // started instead of appending to it.
                if ((DateTime.Now - fi.CreationTime).TotalDays > 1)
                    File.Delete(fileName);
            }
            dt = DateTime.Now;
        }
        public void LogMessage(string logMessage)
        {
            // The writer is opened lazily, so a session that logs nothing never touches the file.
            if (insertHeader)
            {
                initializeWriter();
                writer.WriteLine("---------------------------------------------------------");
                writer.WriteLine(String.Format("-----Sesion started at {0}-----", dt));
                writer.WriteLine("---------------------------------------------------------");
                insertHeader = false;
            }
            writer.WriteLine(logMessage);
        }
        void initializeWriter()
        {
            writer = File.AppendText(fileName);
            ((StreamWriter)writer).AutoFlush = true;
            // AutoFlush pushes each line to the file as it is written, and the synchronized
            // wrapper serializes calls made from several threads.
            writer = TextWriter.Synchronized(writer);
        }
    }
}
