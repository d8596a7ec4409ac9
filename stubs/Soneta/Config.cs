// Stand-in for the host platform (Soneta.Config, Soneta.Tools): the config tree of the login's
// database, and a named stream.
using Soneta.Business;
using System;
using System.Collections.Generic;
using System.IO;

namespace Soneta.Config
{
    [AttributeUsage(AttributeTargets.Class)]
    public class CustomConfigAttribute : Attribute
    {
    }

    public enum CfgNodeType
    {
        Node,
        Leaf
    }

    public enum AttributeType
    {
        _int,
        _string,
        _boolean
    }

    public class CfgManager
    {
        public CfgManager(Session session)
        {
            Root = session.Login.Konfiguracja;
        }

        public CfgNode Root { get; }
    }

    public class CfgNode
    {
        readonly string nazwa;
        readonly List<CfgNode> wezly = new List<CfgNode>();
        internal readonly List<CfgAttribute> Atrybuty = new List<CfgAttribute>();

        internal CfgNode(string name)
        {
            nazwa = name;
        }

        public CfgNode FindSubNode(string name, bool required)
        {
            var wezel = wezly.Find(w => w.nazwa == name);
            if (wezel == null && required) throw new KeyNotFoundException("Brak węzła: " + name);
            return wezel;
        }

        public CfgNode AddNode(string name, CfgNodeType type)
        {
            var wezel = new CfgNode(name);
            wezly.Add(wezel);
            return wezel;
        }

        public CfgAttribute FindAttribute(string name, bool required)
        {
            var atrybut = Atrybuty.Find(a => a.Name == name);
            if (atrybut == null && required) throw new KeyNotFoundException("Brak atrybutu: " + name);
            return atrybut;
        }

        public CfgAttribute AddAttribute(string name, AttributeType type, object value)
        {
            var atrybut = new CfgAttribute(this, name, type) { Value = value };
            Atrybuty.Add(atrybut);
            return atrybut;
        }
    }

    public class CfgAttribute
    {
        readonly CfgNode wezel;

        internal CfgAttribute(CfgNode node, string name, AttributeType type)
        {
            wezel = node;
            Name = name;
            Type = type;
        }

        internal string Name { get; }
        public AttributeType Type { get; }
        public object Value { get; set; }

        public void Delete()
        {
            wezel.Atrybuty.Remove(this);
        }
    }
}

namespace Soneta.Tools
{
    public class NamedStream
    {
        readonly byte[] dane;

        public NamedStream(string name, byte[] data)
        {
            Name = name;
            dane = data;
        }

        public string Name { get; }

        public Stream GetStream() => new MemoryStream(dane, false);
    }
}
