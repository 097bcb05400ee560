// Stand-in for the Windows Runtime toast API (Windows.UI.Notifications) and the XML document it
// hands out (Windows.Data.Xml.Dom): templates are built as plain XML and a shown toast is kept in
// ToastNotificationManager.Shown. There is no Windows notification centre here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Windows.Data.Xml.Dom
{
    public class XmlDocument
    {
        internal readonly System.Xml.XmlDocument Document = new System.Xml.XmlDocument();

        public XmlNodeList GetElementsByTagName(string name) => new XmlNodeList(Document.GetElementsByTagName(name));
        public XmlNode CreateTextNode(string text) => new XmlNode(Document.CreateTextNode(text));
        public string GetXml() => Document.OuterXml;
    }

    public class XmlNode
    {
        internal readonly System.Xml.XmlNode Node;
        internal XmlNode(System.Xml.XmlNode node) { Node = node; }

        public XmlNode AppendChild(XmlNode child) => new XmlNode(Node.AppendChild(child.Node));
        public XmlNamedNodeMap Attributes => new XmlNamedNodeMap(Node.Attributes);
        public object NodeValue { get => Node.Value; set => Node.Value = value?.ToString(); }
    }

    public class XmlNodeList
    {
        private readonly System.Xml.XmlNodeList nodes;
        internal XmlNodeList(System.Xml.XmlNodeList nodes) { this.nodes = nodes; }

        public uint Length => (uint)nodes.Count;
        public int Count => nodes.Count;
        public XmlNode this[int index] => new XmlNode(nodes[index]);
        public XmlNode this[uint index] => new XmlNode(nodes[(int)index]);
    }

    public class XmlNamedNodeMap
    {
        private readonly XmlAttributeCollection attributes;
        internal XmlNamedNodeMap(XmlAttributeCollection attributes) { this.attributes = attributes; }

        /// <summary>
        /// When the attribute is missing, this stub hands back a node wrapping null rather than
        /// null itself, so a null check cannot tell; Windows returns null for an absent name.
        /// </summary>
        public XmlNode GetNamedItem(string name) => new XmlNode(attributes.GetNamedItem(name));
    }
}

namespace Windows.UI.Notifications
{
    using Windows.Data.Xml.Dom;

    public enum ToastTemplateType
    {
        ToastImageAndText01,
        ToastImageAndText02,
        ToastImageAndText03,
        ToastImageAndText04,
    }

    public class ToastNotification
    {
        public ToastNotification(XmlDocument content) { Content = content; }

        public XmlDocument Content { get; }
        public event Action<ToastNotification, object> Activated;

        /// <summary>What a click on the toast does.</summary>
        public void Activate() => Activated?.Invoke(this, null);
    }

    public class ToastNotifier
    {
        public void Show(ToastNotification notification) => ToastNotificationManager.Shown.Add(notification);
    }

    public static class ToastNotificationManager
    {
        public static readonly List<ToastNotification> Shown = new List<ToastNotification>();

        /// <summary>
        /// The application id is ignored, and every notifier puts its toasts in the one Shown list;
        /// on Windows a notifier is tied to that application's id.
        /// </summary>
        public static ToastNotifier CreateToastNotifier(string applicationId) => new ToastNotifier();

        /// <summary>A toast with an image and its template's text slots: 01 has 1, 02 and 03 have 2, 04 has 3.</summary>
        public static XmlDocument GetTemplateContent(ToastTemplateType type)
        {
            int lines = type == ToastTemplateType.ToastImageAndText01 ? 1 : type == ToastTemplateType.ToastImageAndText04 ? 3 : 2;
            var content = new XmlDocument();
            var texts = string.Concat(System.Linq.Enumerable.Range(1, lines).Select(i => $"<text id=\"{i}\"/>"));
            content.Document.LoadXml($"<toast><visual><binding template=\"{type}\"><image id=\"1\" src=\"\"/>{texts}</binding></visual></toast>");
            return content;
        }
    }
}
