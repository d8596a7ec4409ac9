// Stand-in for the host platform (Soneta.Types, Soneta.Business, Soneta.Business.App,
// Soneta.Business.Licence, Soneta.Business.Db): only the members that the add-in and the example
// host call. Each Login holds one in-memory database: the config tree, the storage files and the rows.
using Soneta.Business;
using Soneta.Business.App;
using Soneta.Business.UI;
using Soneta.ClientOperation.Signing;
using Soneta.Config;
using Soneta.Types;
using System;
using System.Collections.Generic;
using System.IO;

namespace Soneta.Types
{
    public struct Date
    {
        readonly DateTime dzien;

        public Date(int year, int month, int day)
        {
            dzien = new DateTime(year, month, day);
        }
    }
}

namespace Soneta.Business
{
    public class Context
    {
        readonly Dictionary<Type, object> dane = new Dictionary<Type, object>();

        public static Context Empty => new Context();
        public Session Session { get; private set; }
        public Login Login => Session.Login;

        public Context Clone(Session session)
        {
            var kopia = new Context { Session = session };
            foreach (var para in dane) kopia.dane[para.Key] = para.Value;
            return kopia;
        }

        /// <summary>
        /// Kept under the value's run-time type.
        /// </summary>
        public void Set(object value)
        {
            dane[value.GetType()] = value;
        }

        public object this[Type type] => this[type, true];

        public object this[Type type, bool required]
        {
            get
            {
                if (dane.TryGetValue(type, out var wartosc)) return wartosc;
                if (required) throw new ArgumentException("Brak w kontekście: " + type.Name);
                return null;
            }
        }
    }

    public class ContextBase
    {
        public ContextBase(Context context)
        {
            Context = context;
        }

        public Context Context { get; }
        public Session Session => Context.Session;
    }

    /// <summary>
    /// A session works straight on its login's database, so Save and a transaction's Commit have
    /// nothing left to write.
    /// </summary>
    public class Session : IServiceProvider, IDisposable
    {
        internal Session(Login login)
        {
            Login = login;
        }

        public Login Login { get; }

        public ITransaction Logout(bool editMode) => new Transakcja();

        public void Save()
        {
        }

        public void Dispose()
        {
        }

        public object GetService(Type serviceType)
        {
            if (serviceType == typeof(IReportService)) return new UslugaRaportow(this);
            if (serviceType == typeof(ICertificateService)) return new UslugaCertyfikatow();
            return null;
        }

        class Transakcja : ITransaction
        {
            public void Commit()
            {
            }

            public void CommitUI()
            {
            }

            public void Dispose()
            {
            }
        }
    }

    public interface ITransaction : IDisposable
    {
        void Commit();
        void CommitUI();
    }

    public class Log
    {
        readonly string nazwa;

        public Log(string name)
        {
            nazwa = name;
        }

        public void WriteLine(string line)
        {
            Console.WriteLine(nazwa + ": " + line);
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ContextAttribute : Attribute
    {
        public bool Required { get; set; }
    }

    [Flags]
    public enum ActionMode
    {
        SingleSession = 1,
        Progress = 2,
        Text = 4
    }

    public enum ActionTarget
    {
        Menu
    }

    public enum ActionIcon
    {
        Print
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ActionAttribute : Attribute
    {
        public ActionAttribute(string caption)
        {
            Caption = caption;
        }

        public string Caption { get; }
        public ActionMode Mode { get; set; }
        public ActionTarget Target { get; set; }
        public int Priority { get; set; }
        public ActionIcon Icon { get; set; }
    }

    /// <summary>
    /// The host shows the worker's actions on the lists of dataType.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class WorkerAttribute : Attribute
    {
        public WorkerAttribute(Type worker, Type dataType)
        {
            WorkerType = worker;
            DataType = dataType;
        }

        public Type WorkerType { get; }
        public Type DataType { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class ServiceAttribute : Attribute
    {
        public ServiceAttribute(Type service, Type implementation)
        {
            ServiceType = service;
            ImplementationType = implementation;
        }

        public Type ServiceType { get; }
        public Type ImplementationType { get; }
    }

    public class Row
    {
        internal Login Login;

        public void Delete()
        {
            Login.Wiersze.Remove(this);
        }
    }

    public class Table
    {
        protected readonly Login Login;

        internal Table(Login login)
        {
            Login = login;
        }

        public void AddRow(Row row)
        {
            row.Login = Login;
            Login.Wiersze.Add(row);
        }
    }

    public class MemoBin
    {
        readonly byte[] dane;

        MemoBin(byte[] data)
        {
            dane = data;
        }

        public static explicit operator MemoBin(byte[] data) => new MemoBin(data);
        public static explicit operator byte[](MemoBin memo) => memo.dane;
    }

    public interface IStorageContext
    {
        string Name { get; }
    }
}

namespace Soneta.Business.App
{
    public class Login
    {
        internal readonly List<Row> Wiersze = new List<Row>();
        internal readonly CfgNode Konfiguracja = new CfgNode("Root");

        public StorageProvider StorageProvider { get; } = new StorageProvider();

        /// <summary>
        /// Both flags are ignored here, so every session can change rows and config, whereas a
        /// read-only session on the platform cannot save changes.
        /// </summary>
        public Session CreateSession(bool readOnly, bool config) => new Session(this);
    }

    public class StorageProvider
    {
        readonly Dictionary<string, byte[]> pliki = new Dictionary<string, byte[]>();

        public IEnumerable<IStorageContext> GetContexts(bool all)
        {
            return new IStorageContext[] { new KontekstSkladu("Operator"), new KontekstSkladu("Wszyscy operatorzy") };
        }

        /// <summary>
        /// The file is stored under path when the stream is closed.
        /// </summary>
        public Stream GetStreamWriter(string path, IStorageContext context) => new Zapis(this, path);

        public Stream GetStreamReader(string path)
        {
            if (!pliki.TryGetValue(path, out var dane))
                throw new FileNotFoundException("Brak pliku: " + path, path);
            return new MemoryStream(dane, false);
        }

        class KontekstSkladu : IStorageContext
        {
            public KontekstSkladu(string name)
            {
                Name = name;
            }

            public string Name { get; }
        }

        class Zapis : MemoryStream
        {
            readonly StorageProvider sklad;
            readonly string sciezka;

            public Zapis(StorageProvider provider, string path)
            {
                sklad = provider;
                sciezka = path;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing) sklad.pliki[sciezka] = ToArray();
                base.Dispose(disposing);
            }
        }
    }

    public interface ILoginListener
    {
        void AfterLogin(Login login);
        void BeforeLogin(Session session);
        void BeforeUnlogin(Login login);
    }

    public class UILocation
    {
        public string FolderNormalizedPath { get; set; }
    }
}

namespace Soneta.Business.Licence
{
    /// <summary>
    /// Stands in for the host's licence check: it always refuses.
    /// </summary>
    public static class LicenceExtensions
    {
        public static void CheckAddinLicence(this Login login, string company, string name, byte[] publicKey, Date date, bool addin)
        {
            throw new UnauthorizedAccessException("Dodatek " + name + " (" + company + ") nie ma licencji.");
        }
    }
}

namespace Soneta.Business.Db
{
    public enum AttachmentType
    {
        File
    }

    public class Attachment : Row
    {
        internal readonly Row Parent;
        byte[] dane = Array.Empty<byte>();

        public Attachment(Row parent, AttachmentType type)
        {
            Parent = parent;
        }

        public string Name { get; set; }

        public void LoadFromStream(Stream stream)
        {
            var bufor = new MemoryStream();
            stream.CopyTo(bufor);
            dane = bufor.ToArray();
        }

        public void SaveToStream(Stream stream)
        {
            stream.Write(dane, 0, dane.Length);
        }
    }

    public class BusinessModule
    {
        BusinessModule(Session session)
        {
            Attachments = new Table(session.Login);
        }

        public static BusinessModule GetInstance(Session session) => new BusinessModule(session);

        public Table Attachments { get; }
    }
}
