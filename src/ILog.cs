/*
 * Contract for a logger that echoes lines and opens log files.
 */
using System.IO;

namespace LogLib
{ 
  public interface ILog
    {
        void WriteLine(string msg);

        StreamWriter CreateLogFile(string fileName);
    }
}
