// Stand-in for the OPC DA automation interface, the connection to an OPC DA server program. It is
// not that package: a plain in-memory model of a server list and item space, holding only what
// OPC.OPCRead calls. Nothing is defined at start; a test defines servers and items and changes
// values through ServerProgram.
using System;
using System.Collections.Generic;
using System.Linq;

namespace OPCAutomation
{
    /// <summary>
    /// Raised for one item of a subscribed group when its server program changes the value.
    /// </summary>
    public delegate void DataChangeHandler(int ClientHandle, object Value, int Quality);

    /// <summary>
    /// A call the server refuses: unknown server, unknown item or no connection.
    /// </summary>
    public class OPCException : Exception
    {
        public OPCException(string message) : base(message) { }
    }

    /// <summary>
    /// One server program known on this machine, by its prog id. Its item ids name their branches
    /// with "." ("Channel1.Device1.Tag1"); the last part is the leaf.
    /// </summary>
    public class ServerProgram
    {
        private static readonly Dictionary<string, ServerProgram> programs = new Dictionary<string, ServerProgram>();
        internal readonly Dictionary<string, OPCItem> Space = new Dictionary<string, OPCItem>();
        internal readonly List<OPCGroup> Groups = new List<OPCGroup>();

        /// <summary>
        /// Adds a server program to the list GetOPCServers returns.
        /// </summary>
        public static ServerProgram Register(string progId)
        {
            var p = new ServerProgram();
            programs[progId] = p;
            return p;
        }

        /// <summary>
        /// Removes every server program; open connections keep the one they have.
        /// </summary>
        public static void Clear() { programs.Clear(); }

        internal static ServerProgram Find(string progId)
        {
            ServerProgram p = null;
            if (progId != null) programs.TryGetValue(progId, out p);
            return p;
        }

        internal static IEnumerable<string> Names { get { return programs.Keys; } }

        /// <summary>
        /// Defines an item with its first value and good quality (192).
        /// </summary>
        public void DefineItem(string itemId, object value)
        {
            Space[itemId] = new OPCItem(itemId, 0) { Value = value, Quality = 192 };
        }

        /// <summary>
        /// Changes an item's value and quality and raises DataChange in every subscribed group that
        /// holds the item.
        /// </summary>
        public void SetValue(string itemId, object value, int quality = 192)
        {
            if (!Space.TryGetValue(itemId, out OPCItem state)) throw new OPCException($"Unknown item '{itemId}'");
            state.Value = value;
            state.Quality = quality;
            foreach (OPCGroup g in Groups.Where(t => t.IsSubscribed).ToList())
                g.Update(state);
        }
    }

    /// <summary>
    /// The client's connection object: lists the server programs and connects to one of them.
    /// </summary>
    public class OPCServer
    {
        private ServerProgram program;

        /// <summary>
        /// Prog ids of the server programs on this machine.
        /// </summary>
        public string[] GetOPCServers() { return ServerProgram.Names.ToArray(); }

        public void Connect(string progId)
        {
            program = ServerProgram.Find(progId) ?? throw new OPCException($"No OPC server named '{progId}'");
        }

        /// <summary>
        /// Drops the connection's groups from the server. Harmless when not connected.
        /// </summary>
        public void Disconnect()
        {
            program?.Groups.RemoveAll(g => g.Server == this);
            program = null;
        }

        public OPCBrowser CreateBrowser() { return new OPCBrowser(Connected()); }

        public OPCGroup AddGroup()
        {
            var g = new OPCGroup(this, Connected());
            g.Program.Groups.Add(g);
            return g;
        }

        private ServerProgram Connected()
        {
            return program ?? throw new OPCException("Not connected");
        }
    }

    /// <summary>
    /// Walks the connected server's item space. A path is a branch's item id prefix; "" is the root.
    /// </summary>
    public class OPCBrowser
    {
        private readonly ServerProgram program;
        internal OPCBrowser(ServerProgram p) { program = p; }

        /// <summary>
        /// The parts after path of the item ids under it, split at "."
        /// </summary>
        private IEnumerable<string[]> Under(string path)
        {
            string prefix = path == "" ? "" : path + ".";
            return program.Space.Keys.Where(k => k.StartsWith(prefix)).Select(k => k.Substring(prefix.Length).Split('.'));
        }

        /// <summary>
        /// Names of the branches right under path.
        /// </summary>
        public List<string> ShowBranches(string path)
        {
            return Under(path).Where(p => p.Length > 1).Select(p => p[0]).Distinct().ToList();
        }

        /// <summary>
        /// Item ids of the leaves right under path.
        /// </summary>
        public List<string> ShowLeafs(string path)
        {
            return Under(path).Where(p => p.Length == 1).Select(p => path == "" ? p[0] : path + "." + p[0]).ToList();
        }
    }

    /// <summary>
    /// A set of items read together. While IsSubscribed, value changes raise DataChange.
    /// </summary>
    public class OPCGroup
    {
        internal readonly OPCServer Server;
        internal readonly ServerProgram Program;
        private readonly List<OPCItem> items = new List<OPCItem>();
        public bool IsSubscribed { get; set; }
        public event DataChangeHandler DataChange;

        internal OPCGroup(OPCServer server, ServerProgram program)
        {
            Server = server;
            Program = program;
        }

        /// <summary>
        /// Adds an item of the server's item space; it holds the item's current value.
        /// </summary>
        public OPCItem AddItem(string itemId, int clientHandle)
        {
            if (!Program.Space.TryGetValue(itemId, out OPCItem state)) throw new OPCException($"Unknown item '{itemId}'");
            var item = new OPCItem(itemId, clientHandle) { Value = state.Value, Quality = state.Quality };
            items.Add(item);
            return item;
        }

        public void RemoveItem(OPCItem item) { items.Remove(item); }

        internal void Update(OPCItem state)
        {
            foreach (OPCItem item in items.Where(t => t.ItemID == state.ItemID).ToList())
            {
                item.Value = state.Value;
                item.Quality = state.Quality;
                DataChange?.Invoke(item.ClientHandle, item.Value, item.Quality);
            }
        }
    }

    /// <summary>
    /// One item of a group (or of the server's item space) with its latest value.
    /// </summary>
    public class OPCItem
    {
        public string ItemID { get; }
        public int ClientHandle { get; }
        public object Value { get; internal set; }
        public int Quality { get; internal set; }

        internal OPCItem(string itemId, int clientHandle)
        {
            ItemID = itemId;
            ClientHandle = clientHandle;
        }
    }
}
