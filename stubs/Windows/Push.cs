// Stand-in for the Windows Runtime (Windows.Networking.PushNotifications, Windows.UI.Notifications,
// Windows.Data.Xml.Dom): the push channel is an HTTP listener on a loopback port of its own, and a POST to
// its Uri with X-WNS-Type wns/raw or wns/toast raises PushNotificationReceived.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Data.Xml.Dom
{
    public interface IXmlNode
    {
        IXmlNode FirstChild { get; }
        object NodeValue { get; set; }
    }

    public class XmlNodeBase : IXmlNode
    {
        internal readonly global::System.Xml.XmlNode node;

        internal XmlNodeBase(global::System.Xml.XmlNode node)
        {
            this.node = node;
        }

        internal static IXmlNode wrap(global::System.Xml.XmlNode node)
        {
            if (node == null) return null;
            if (node is global::System.Xml.XmlElement) return new XmlElement(node);
            if (node is global::System.Xml.XmlText) return new XmlText(node);
            return new XmlNodeBase(node);
        }

        public IXmlNode FirstChild { get { return wrap(node.FirstChild); } }

        public object NodeValue
        {
            get { return node.Value; }
            set { node.Value = (string)value; }
        }
    }

    public sealed class XmlElement : XmlNodeBase
    {
        internal XmlElement(global::System.Xml.XmlNode node) : base(node)
        {
        }

        /// <summary>A missing attribute gives an empty string.</summary>
        public string GetAttribute(string attributeName)
        {
            return ((global::System.Xml.XmlElement)node).GetAttribute(attributeName);
        }
    }

    public sealed class XmlText : XmlNodeBase
    {
        internal XmlText(global::System.Xml.XmlNode node) : base(node)
        {
        }
    }

    public sealed class XmlNodeList : IReadOnlyList<IXmlNode>
    {
        private readonly List<IXmlNode> nodes = new List<IXmlNode>();

        internal XmlNodeList(global::System.Xml.XmlNodeList list)
        {
            foreach (global::System.Xml.XmlNode node in list) nodes.Add(XmlNodeBase.wrap(node));
        }

        public uint Length { get { return (uint)nodes.Count; } }
        public int Count { get { return nodes.Count; } }
        public IXmlNode this[int index] { get { return nodes[index]; } }
        public IEnumerator<IXmlNode> GetEnumerator() { return nodes.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public sealed class XmlDocument
    {
        private readonly global::System.Xml.XmlDocument document = new global::System.Xml.XmlDocument();

        public void LoadXml(string xml)
        {
            document.LoadXml(xml);
        }

        public IXmlNode SelectSingleNode(string xpath)
        {
            return XmlNodeBase.wrap(document.SelectSingleNode(xpath));
        }

        public XmlNodeList GetElementsByTagName(string tagName)
        {
            return new XmlNodeList(document.GetElementsByTagName(tagName));
        }
    }
}

namespace Windows.UI.Notifications
{
    using Windows.Data.Xml.Dom;

    public sealed class ToastNotification
    {
        public ToastNotification(XmlDocument content)
        {
            Content = content;
        }

        public XmlDocument Content { get; }
    }
}

namespace Windows.Networking.PushNotifications
{
    using Windows.Data.Xml.Dom;
    using Windows.UI.Notifications;

    /// <summary>
    /// Only Toast and Raw exist here. The Windows Runtime enum also has Tile (1), Badge (2) and
    /// TileFlyout (4), and gives these two the same values.
    /// </summary>
    public enum PushNotificationType
    {
        Toast = 0,
        Raw = 3
    }

    public sealed class RawNotification
    {
        internal RawNotification(string content)
        {
            Content = content;
        }

        public string Content { get; }
    }

    public sealed class PushNotificationReceivedEventArgs
    {
        public PushNotificationType NotificationType { get; internal set; }
        public ToastNotification ToastNotification { get; internal set; }
        public RawNotification RawNotification { get; internal set; }
        /// <summary>
        /// Cancel is never read in this stub, whereas in the Windows Runtime a handler that sets it
        /// keeps the system from doing its default handling, such as showing the toast.
        /// </summary>
        public bool Cancel { get; set; }
    }

    public sealed class PushNotificationChannel
    {
        private readonly HttpListener listener = new HttpListener();

        internal PushNotificationChannel()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Uri = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(Uri);
            listener.Start();
            Task.Run(serve);
        }

        public string Uri { get; }

        public event TypedEventHandler<PushNotificationChannel, PushNotificationReceivedEventArgs> PushNotificationReceived;

        private async Task serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context = await listener.GetContextAsync();
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                string type = context.Request.Headers["X-WNS-Type"];
                var args = new PushNotificationReceivedEventArgs();
                try
                {
                    // This stub checks no Authorization header, unlike WNS, which refuses a push
                    // without a valid access token. Here wns/tile and wns/badge also get 400,
                    // whereas WNS accepts them.
                    if (context.Request.HttpMethod != "POST" || (type != "wns/raw" && type != "wns/toast"))
                    {
                        context.Response.StatusCode = 400;
                    }
                    else if (type == "wns/raw")
                    {
                        args.NotificationType = PushNotificationType.Raw;
                        args.RawNotification = new RawNotification(body);
                    }
                    else
                    {
                        var document = new XmlDocument();
                        document.LoadXml(body);
                        args.NotificationType = PushNotificationType.Toast;
                        args.ToastNotification = new ToastNotification(document);
                    }
                }
                catch (Exception)
                {
                    context.Response.StatusCode = 400;
                }
                context.Response.Close();
                if (context.Response.StatusCode == 200)
                {
                    PushNotificationReceived?.Invoke(this, args);
                }
            }
        }
    }

    public static class PushNotificationChannelManager
    {
        private static readonly Lazy<PushNotificationChannel> channel = new Lazy<PushNotificationChannel>(() => new PushNotificationChannel());

        /// <summary>One channel per process.</summary>
        public static IAsyncOperation<PushNotificationChannel> CreatePushNotificationChannelForApplicationAsync()
        {
            return new AsyncOperation<PushNotificationChannel>(Task.Run(() => channel.Value));
        }
    }
}
