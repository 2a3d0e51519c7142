/*
 * Writes leveled log entries to a text file under the common application data folder through a
 * lazily created singleton. The constructor reads a numeric grade from an INI file. Each public
 * level method compares that grade with its own threshold, expands placeholders with FormatMessage
 * when arguments are given, and hands the line to WriteLogFile. WriteLogFile takes a static lock,
 * opens the file on first use (deleting it first if it is over 2 MB), then writes a timestamped
 * entry and flushes it. Exceptions from reading settings, opening, formatting and writing are
 * caught and ignored inside the class.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace VoiceAssistantModel
{
    public class Logger
    {
        /// <summary>
        /// Opened by OpenLogFile and then kept open for the rest of the process. While it stays
        /// null, every write tries to open the file again.
        /// </summary>
        StreamWriter _writer;
        /// <summary>
        /// A single static lock guards both the creation of the singleton and every file write, so
        /// concurrent log calls are serialized.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Debug and Info write only at grade 0 or less, Warn at 1 or less, and Error at 2 or less.
        /// The default of 2 therefore logs only errors, and a grade of 3 or more logs nothing.
        /// </summary>
        int _logGrade = 2;
        private static Logger _instance;
        public static Logger Instance
        {
            get
            {
                // Double-checked locking: the unlocked test skips the lock once the instance
                // exists, and the second test inside the lock stops two racing threads from each
                // creating a Logger.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new Logger();
                        }
                    }
                }
                return _instance;
            }
        }
        private Logger()
        {
            GetLoggerSetting();
        }
        
        /// <summary>
        /// The size check happens only when the writer is first opened. After that the writer is
        /// reused, so the file can grow past 2 MB within one run.
        /// </summary>
        private void OpenLogFile()
        {
            try
            {
                if (_writer == null)
                {
                    string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Evritra\devicecenter\logs\voiceUI.txt";
                    if (File.Exists(folderPath))
                    {
                        FileInfo fileInfo = new FileInfo(folderPath);
                        // 2 * 1024 * 1024 is 2,097,152 bytes. A larger file is deleted, and
                        // AppendText below then starts a new, empty one.
                        if (fileInfo.Length > 2 * 1024 * 1024)
                        {
                            File.Delete(folderPath);
                        }
                    }
                    _writer = File.AppendText(folderPath);
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// If the settings file does not exist, the method returns early and _logGrade keeps its
        /// default of 2.
        /// </summary>
        private void GetLoggerSetting()
        {
            try
            {
                StringBuilder returnValue = new StringBuilder(20);
                string k5Settings = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Evritra\LVA\KTsetting.ini";
                if (!File.Exists(k5Settings))
                    return;

                // Looks up the grade key in the Setting section and copies at most 20 characters
                // into returnValue. When the key is absent, the default "2" is returned.
                GetPrivateProfileString("Setting", "grade", "2", returnValue, 20, k5Settings);
                // int.TryParse sets its out argument to 0 when parsing fails. A non-numeric grade
                // therefore lowers _logGrade to 0, which turns on every level.
                int.TryParse(returnValue.ToString(), out _logGrade);
            }
            catch (Exception)
            {
            }
        }
        private void WriteLogFile(string input)
        {
            lock (_lock)
            {
                try
                {
                    // Opening is attempted inside the lock, so only one thread can create the
                    // writer.
                    OpenLogFile();
                    if (_writer != null)
                    {
                        // Each entry consists of a header, the long time string and the message,
                        // with "\n\r" after each part. Flush pushes the entry to disk immediately.
                        _writer.Write("\n\rLog Entry : ");
                        _writer.Write("{0} \n\r", DateTime.Now.ToLongTimeString());
                        _writer.Write(input + "\n\r");
                        _writer.Flush();

                    }
                }
                catch (Exception)
                {

                }
            }
        }

        /// <summary>
        /// Debug and Info use the same threshold, so they are always on or off together.
        /// </summary>
        public void Debug(string className, string methodName, string message, params object[] args)
        {
            if (_logGrade <= 0)
            {
                string realMessage = "";
                // With no arguments the message is written exactly as given, so any braces in it
                // stay literal.
                if (args != null && args.Count() > 0)
                {
                    realMessage = FormatMessage(message, args);
                }
                else
                {
                    realMessage = message;
                }

                string logString = string.Format("Debug :  {0}:{1}: {2}", className, methodName, realMessage);
                WriteLogFile(logString);
            }
        }

        public void Warn(string className, string methodName, string message, params object[] args)
        {
            if (_logGrade <= 1)
            {
                string realMessage = "";
                if (args != null && args.Count() > 0)
                {
                    realMessage = FormatMessage(message, args);
                }
                else
                {
                    realMessage = message;
                }

                string logString = string.Format("Warning :  {0}:{1}: {2}", className, methodName, realMessage);
                WriteLogFile(logString);
            }
        }

        public void Info(string className, string methodName, string message, params object[] args)
        {
            if (_logGrade <= 0)
            {
                string realMessage = "";
                if (args != null && args.Count() > 0)
                {
                    realMessage = FormatMessage(message, args);
                }
                else
                {
                    realMessage = message;
                }

                string logString = string.Format("Info :  {0}:{1}: {2}", className, methodName, realMessage);
                WriteLogFile(logString);
            }
        }

        public void Error(string className, string methodName, string message, params object[] args)
        {
            if (_logGrade <= 2)
            {
                string realMessage = "";
                if (args != null && args.Count() > 0)
                {
                    realMessage = FormatMessage(message, args);
                }
                else
                {
                    realMessage = message;
                }

                string logString = string.Format("Error :  {0}:{1}: {2}", className, methodName, realMessage);
                WriteLogFile(logString);
            }
        }

        /// <summary>
        /// Replaces only placeholders of the form {n} where n parses as an integer below
        /// args.Length; any other text in braces is copied through literally. For example, with
        /// args ["x"], "a {0} b {5}" becomes "a x b {5}", and "{0:X}" stays literal because "0:X"
        /// does not parse. Empty args give an empty string.
        /// </summary>
        string FormatMessage(string format, params object[] args)
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                if (args == null || args.Length == 0)
                {
                    return sb.ToString();
                }

                for (int i = 0, count = format.Length; i < count; i++)
                {
                    if (format[i] == '{') //look for placeholder opening
                    {
                        int j = i + 1;
                        // Advances j to the first '}' after the opening brace. If there is none, j
                        // stops at format.Length.
                        for (; SafeArrayIndex(ref format, j) && format[j] != '}'; j++) ; //find closing tag
                        if (j != count)
                        {
                            // FetchBetween(format, i + 1, j) returns the text strictly between the
                            // braces, for example "12" for "{12}". For "{}" it returns null, which
                            // fails TryParse.
                            string between = FetchBetween(ref format, i + 1, j); //get between two braces e.g. 2 for {2}
                            int arrIndex = -1;
                            if (int.TryParse(between, out arrIndex) && arrIndex < args.Length)
                            { //potential out of bounds/invalid
                                // Formatting through "{0}" turns a null argument into an empty
                                // string and uses ToString for everything else.
                                sb.Append(String.Format("{0}", args[arrIndex])); //placeholder
                            }
                            else
                            { //this section caters for a placeholder that isn't within the range of args 
                                // Copies the whole brace group, braces included, from i through j.
                                sb.Append(FetchBetween(ref format, i, j + 1));
                            }
                            // Setting i to the closing brace means the loop's i++ resumes on the
                            // character after it.
                            i = j;
                        }
                        else
                        {
                            sb.Append(FetchBetween(ref format, i, j + 1));
                        }
                    }
                    else
                    {
                        sb.Append(format[i]);
                    }
                }
            }
            catch (Exception)
            {

            }

            return sb.ToString();
        }

        bool SafeArrayIndex(ref string format, int index)
        {
            if (index >= 0 && index < format.Length)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the characters from begin up to but not including end. It returns null when
        /// begin or end - 1 falls outside the string, and also when begin equals end.
        /// </summary>
        string FetchBetween(ref string format, int begin, int end)
        {
            string str = null;
            if (SafeArrayIndex(ref format, begin) && SafeArrayIndex(ref format, end - 1))
            {
                while (begin != end)
                {
                    str += format[begin++].ToString();
                }
            }
            return str;
        }

        /// <summary>
        /// Reads one value from an INI file into retVal, writing at most size characters and
        /// falling back to def when the key is missing.
        /// </summary>
        [DllImport("kernel32")]
        internal static extern long GetPrivateProfileString(string section, string key, string def, System.Text.StringBuilder retVal, int size, string filePath);
    }
}
