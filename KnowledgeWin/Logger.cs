/*
 * Appends timestamped messages to a per-day text file, reading folder and base name from app
 * settings on every call and otherwise using the static defaults.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net.Mail;
using System.Net.Mime;

public class Logger
{
    private static string DefaultLogPath = @"c:\log";
    private static string DefaultLogName = @"Exception";

    public static void Log(string msg)
    {
        // An empty or missing setting keeps whatever value the field already holds.
        string str = System.Configuration.ConfigurationSettings.AppSettings["LogPath"];
        if (str != null && !str.Equals(""))
            DefaultLogPath = str;

        str = System.Configuration.ConfigurationSettings.AppSettings["LogName"];
        if (str != null && !str.Equals(""))
            DefaultLogName = str;

        // The folder is created first because AppendAllText creates the file but not its
        // directory.
        DirectoryInfo di = new DirectoryInfo(DefaultLogPath);
        if (!di.Exists)
        {
            di.Create();
        }

        // The file name is Name.yyyy.MM.dd.txt, so each day gets a new file, and each entry is a
        // bracketed 12-hour timestamp with an AM/PM marker followed by the message.
        File.AppendAllText(Path.Combine(DefaultLogPath, string.Format(@"{0}.{1}.txt", DefaultLogName, DateTime.Today.ToString("yyyy.MM.dd"))), string.Format("\r\n[ {0} ]\r\n{1}\r\n", DateTime.Now.ToString("yyyy-MM-dd tt hh:mm:ss.fff"), msg));
    }
}
