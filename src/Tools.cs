using Soneta.Deklaracje;
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace enova365.Pridarex.GeneratorWydrukPIT._dodatek
{
    public class Tools
    {
        public const string MailerDLLname = "PRIDAREX.enova365.Mailer";
        private static Assembly _DLL_Mailer;
        public static Assembly DLL_Mailer
        {
            get
            {
                // Only a non-null result is cached, so while no assembly with this name is loaded,
                // each read searches the AppDomain again.
                if (_DLL_Mailer == null) _DLL_Mailer = GetAssemblyByName(MailerDLLname);
                return _DLL_Mailer;
            }
        }

        public static bool ByteArrayToFile(string fileName, byte[] byteArray)
        {
            try
            {
                // FileMode.Create replaces an existing file, so its old contents are gone even
                // when the new array is shorter.
                using (var fs = new FileStream(fileName, FileMode.Create, FileAccess.Write))
                {
                    fs.Write(byteArray, 0, byteArray.Length);
                    return true;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        public static byte[] ReadFully(Stream input)
        {
            // Copies in 16 KB chunks and stops only when Read returns 0, so the result holds
            // everything from the stream's current position to its end.
            byte[] buffer = new byte[16 * 1024];
            using (MemoryStream ms = new MemoryStream())
            {
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, read);
                }
                return ms.ToArray();
            }
        }
        public static string FormatujNazwePlik(string value)
        {
            // The order of the replacements matters: "a - b" becomes "a_-_b", then "a___b", then
            // "a_b".
            value = value.Replace(" ", "_");
            value = value.Replace("-", "_");
            value = value.Replace("___", "_");
            value = value.Replace("__", "_");
            return value;
        }

        public static string KonwersjaDataTimeString(DateTime dt)
        {
            // Zero-padded fields in the pattern yyyy-MM-dd HH:mm:ss, which gives 19 characters for
            // any four-digit year.
            return dt.Year.ToString("0000") + '-' + dt.Month.ToString("00") + '-' + dt.Day.ToString("00") + ' ' + dt.Hour.ToString("00") + ':' + dt.Minute.ToString("00") + ':' + dt.Second.ToString("00");
        }
        public static string KonwersjaDataNazwa(DateTime dt)
        {
            // Uses the same fields plus milliseconds with no separators, giving 17 digits, so two
            // names built a millisecond apart differ.
            return dt.Year.ToString("0000") + dt.Month.ToString("00") + dt.Day.ToString("00") + dt.Hour.ToString("00") + dt.Minute.ToString("00") + dt.Second.ToString("00") + dt.Millisecond.ToString("000");
        }

        public static Assembly GetAssemblyByName(string name)
        {
            Assembly result = null;
            try
            {
                // SingleOrDefault throws when two loaded assemblies share the name, and the catch
                // turns that into null, the same result as no match.
                result = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(assembly => assembly.GetName().Name == name);
            }
            catch
            {
                result = null;
            }
            return result;
        }
    }

    public class OperationStatus
    {
        public bool Status { get; set; }
        public string Msg { get; set; }
    }
    public class ToolsVersion
    {
        /// <summary>
        /// Version feeds PobierzWersje, and BuildDate is a fixed value in code rather than one read
        /// from the assembly.
        /// </summary>
        public const string Version = "2.21";
        private static DateTime BuildDate => new DateTime(2023, 1, 26);
        public static string PobierzCopyrigth() => "created by PRIDAREX Copyright Ⓒ 2023";
        public static string PobierzWersje() => "Wersja: " + Version;
        /// <summary>
        /// With OnlyNumber set, the date comes back as yyyyMMdd digits. Otherwise it is prefixed
        /// with "Aktualizacja: " and shown down to minutes, which for this BuildDate are always
        /// 00:00.
        /// </summary>
        public static string PobierzDateKompilacji(bool OnlyNumber = false) => OnlyNumber ? BuildDate.ToString("yyyyMMdd") : string.Format("Aktualizacja: {0:yyyy-MM-dd HH:mm}", BuildDate);
    }
}
