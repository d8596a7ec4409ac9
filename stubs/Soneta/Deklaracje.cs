// Stand-in for the host platform (Soneta.Core, Soneta.Deklaracje and its PIT and ZUS forms): the
// declaration rows of the login's database.
using Soneta.Business;
using Soneta.Business.App;
using Soneta.Business.Db;
using Soneta.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Soneta.Core
{
    public class Podmiot
    {
        public string NazwaFormatowana { get; set; }
    }
}

namespace Soneta.Deklaracje
{
    public enum StatusEDeklaracji
    {
        Bufor,
        Zatwierdzona
    }

    public enum FormatEPodpisu
    {
        PKCS7
    }

    /// <summary>
    /// Feature name → value.
    /// </summary>
    public class Cechy : Dictionary<string, object>
    {
        public string GetString(string name) => TryGetValue(name, out var wartosc) ? Convert.ToString(wartosc) : "";
    }

    public class Deklaracja : Row
    {
        public Podmiot Podmiot { get; set; } = new Podmiot();
        public Guid Guid { get; } = Guid.NewGuid();
        public Cechy Features { get; } = new Cechy();

        /// <summary>
        /// A copy, so that attachments can be deleted while it is enumerated.
        /// </summary>
        public Attachment[] Attachments => Login.Wiersze.OfType<Attachment>().Where(a => a.Parent == this).ToArray();
        public bool IsAttachment => Attachments.Length > 0;
    }

    public class DeklaracjeModule
    {
        DeklaracjeModule(Session session)
        {
            Deklaracje = new DeklaracjeTable(session.Login);
        }

        public static DeklaracjeModule GetInstance(Session session) => new DeklaracjeModule(session);

        public DeklaracjeTable Deklaracje { get; }
    }

    public class DeklaracjeTable : Table
    {
        internal DeklaracjeTable(Login login) : base(login)
        {
        }

        public Deklaracja this[Guid guid] => Login.Wiersze.OfType<Deklaracja>().First(d => d.Guid == guid);
    }
}

namespace Soneta.Deklaracje.PIT
{
    public class PIT11 : Deklaracja
    {
        public StatusEDeklaracji StatusEDeklaracji { get; set; }
    }

    public class PIT11_25 : PIT11
    {
    }

    public class PIT11_26 : PIT11
    {
    }

    public class PIT11_27 : PIT11
    {
    }

    public class PIT11_28 : PIT11
    {
    }

    public class PIT11_29 : PIT11
    {
    }

    public class IFT1R : Deklaracja
    {
        public bool Zatwierdzona { get; set; }
    }

    public class IFT1R_15 : IFT1R
    {
    }

    public class IFT1R_16 : IFT1R
    {
    }
}

namespace Soneta.Deklaracje.ZUS
{
    public class RMUA : Deklaracja
    {
        public bool Zatwierdzona { get; set; }
    }
}
