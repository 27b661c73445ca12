using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using OPCAutomation;

namespace OPC
{
    /// <summary>
    /// Latest value of one subscribed item, as the server last sent it. Quality is the OPC DA
    /// quality code (192 good, 0 bad or no value yet).
    /// </summary>
    public class OPCValue
    {
        public double Value { get; }
        public int Quality { get; }

        public OPCValue(double value, int quality)
        {
            Value = value;
            Quality = quality;
        }
    }

    /// <summary>
    /// The OPC DA client: one connection to the server named by OPCServer and one subscribed
    /// group holding the tags being read. It has no WPF types: a data error is raised on the
    /// context Run was called on (the UI's, in the program), and the other events on the caller's
    /// thread.
    /// </summary>
    public class OPCRead : INotifyPropertyChanged
    {
        /// <summary>
        /// Created once at type initialization. The constructor is private, so the OPC tab, the
        /// browser, the automap and the sampler share this connection.
        /// </summary>
        private static readonly OPCRead instance = new OPCRead();
        public static OPCRead opcRead { get { return instance; } }

        public delegate void OPCErrorHandler(string Tag, string Fault, string Details);
        /// <summary>
        /// A connection or data error. Tag is null when no item is concerned.
        /// </summary>
        public event OPCErrorHandler OPCErrorEvent;
        /// <summary>
        /// The server refused an item; Tag is the tag as given to AddItems.
        /// </summary>
        public event OPCErrorHandler AddItemError;
        /// <summary>
        /// The connection ended while the group ran.
        /// </summary>
        public event EventHandler Disconnected;
        public event PropertyChangedEventHandler PropertyChanged;

        private readonly OPCServer server = new OPCServer();
        private OPCGroup group;
        private int nextHandle;
        /// <summary>
        /// The context Run was called on; data errors are raised there.
        /// </summary>
        private SynchronizationContext context;
        /// <summary>
        /// Subscribed tags and their group items, and the reverse by client handle. Both change
        /// under this lock, because data changes arrive on the server's thread.
        /// </summary>
        private readonly Dictionary<string, OPCItem> subscribed = new Dictionary<string, OPCItem>();
        private readonly Dictionary<int, string> handles = new Dictionary<int, string>();
        private readonly ConcurrentDictionary<string, OPCValue> values = new ConcurrentDictionary<string, OPCValue>();

        private OPCRead() { }

        /// <summary>
        /// Every subscribed tag with its latest value. Its keys are the subscription.
        /// </summary>
        public IReadOnlyDictionary<string, OPCValue> Items { get { return values; } }

        private List<string> _Servers = new List<string>();
        /// <summary>
        /// The server programs BrowseServers found, for the OPC tab's combo.
        /// </summary>
        public List<string> Servers
        {
            get { return _Servers; }
            private set { _Servers = value; OnPropertyChanged("Servers"); }
        }

        private string _OPCServer = "";
        /// <summary>
        /// Prog id of the server Connect opens.
        /// </summary>
        public string OPCServer
        {
            get { return _OPCServer; }
            set { _OPCServer = value; OnPropertyChanged("OPCServer"); }
        }

        private bool _Connected;
        public bool Connected
        {
            get { return _Connected; }
            private set { _Connected = value; OnPropertyChanged("Connected"); OnPropertyChanged("Status"); }
        }

        /// <summary>
        /// Connection state as text, for the OPC tab's status box.
        /// </summary>
        public string Status { get { return Connected ? "Connected" : "Disconnected"; } }

        public void BrowseServers()
        {
            Servers = server.GetOPCServers().ToList();
        }

        /// <summary>
        /// Opens OPCServer. A refusal raises OPCErrorEvent and gives false.
        /// </summary>
        public bool Connect()
        {
            if (Connected) return true;
            try
            {
                server.Connect(OPCServer);
                Connected = true;
            }
            catch (OPCException ex)
            {
                OPCErrorEvent?.Invoke(null, "Connect Error", ex.Message);
            }
            return Connected;
        }

        /// <summary>
        /// Drops the subscription and the connection, and raises Disconnected when the group ran.
        /// Harmless when not connected.
        /// </summary>
        public void Disconnect()
        {
            lock (subscribed)
            {
                subscribed.Clear();
                handles.Clear();
                values.Clear();
            }
            bool running = group != null;
            group = null;
            server.Disconnect();
            if (Connected) Connected = false;
            if (running) Disconnected?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Connects if needed, starts the subscribed group and makes its items equal to tags.
        /// False when the server cannot be opened.
        /// </summary>
        public bool Run(List<string> tags)
        {
            if (!Connect()) return false;
            context = SynchronizationContext.Current;
            if (group == null)
            {
                group = server.AddGroup();
                group.DataChange += Group_DataChange;
                group.IsSubscribed = true;
            }
            CheckItems(tags);
            return true;
        }

        /// <summary>
        /// Subscribes the tags not yet subscribed; the others are left as they are. Does nothing
        /// until Run has started the group. Each item the server refuses raises AddItemError.
        /// </summary>
        public void AddItems(List<string> tags)
        {
            if (group == null) return;
            foreach (string tag in tags.Distinct())
            {
                OPCItem item;
                lock (subscribed)
                {
                    if (subscribed.ContainsKey(tag)) continue;
                    try
                    {
                        item = group.AddItem(tag, ++nextHandle);
                        subscribed[tag] = item;
                        handles[item.ClientHandle] = tag;
                        // Quality 0 until the item's first value is stored.
                        values[tag] = new OPCValue(0, 0);
                    }
                    catch (OPCException ex)
                    {
                        AddItemError?.Invoke(tag, "Add Item Error", ex.Message);
                        continue;
                    }
                }
                Store(tag, item.Value, item.Quality);
            }
        }

        /// <summary>
        /// Unsubscribes the tags that are subscribed; unknown tags and an empty list are harmless.
        /// </summary>
        public void RemoveItems(List<string> tags)
        {
            lock (subscribed)
            {
                foreach (string tag in tags)
                {
                    if (!subscribed.TryGetValue(tag, out OPCItem item)) continue;
                    group.RemoveItem(item);
                    subscribed.Remove(tag);
                    handles.Remove(item.ClientHandle);
                    values.TryRemove(tag, out _);
                }
            }
        }

        /// <summary>
        /// Makes the subscription equal to tags: drops the tags not in it and adds the new ones.
        /// </summary>
        public void CheckItems(List<string> tags)
        {
            List<string> drop;
            lock (subscribed) drop = subscribed.Keys.Except(tags).ToList();
            RemoveItems(drop);
            AddItems(tags);
        }

        /// <summary>
        /// The connected server's branch names (leaves false) or item ids (leaves true) right
        /// under path; "" is the root, and a branch's path is its parent's path + "." + its name.
        /// </summary>
        public List<string> Browse(string path, bool leaves)
        {
            OPCBrowser browser = server.CreateBrowser();
            return leaves ? browser.ShowLeafs(path) : browser.ShowBranches(path);
        }

        private void Group_DataChange(int ClientHandle, object Value, int Quality)
        {
            string tag;
            lock (subscribed)
            {
                // An item removed while its change was on the way is skipped.
                if (!handles.TryGetValue(ClientHandle, out tag)) return;
            }
            Store(tag, Value, Quality);
        }

        /// <summary>
        /// Stores the value the server sent for a subscribed tag. A value that is not a number
        /// raises OPCErrorEvent instead, outside the lock, on the context Run was called on.
        /// </summary>
        private void Store(string tag, object value, int quality)
        {
            double v;
            try
            {
                v = Convert.ToDouble(value);
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException)
            {
                if (context == null) OPCErrorEvent?.Invoke(tag, "Data Error", ex.Message);
                else context.Post(_ => OPCErrorEvent?.Invoke(tag, "Data Error", ex.Message), null);
                return;
            }
            lock (subscribed)
            {
                if (!subscribed.ContainsKey(tag)) return;
                values[tag] = new OPCValue(v, quality);
            }
        }

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
