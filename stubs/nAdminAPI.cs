// Stand-in for the admin library: a realm's namespace and ACLs, fetched from the stand-in realm server (realm.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using com.lanritro.nirvana.client;
using stubs;

namespace com.lanritro.nirvana.nAdminAPI
{
	// A folder of the namespace.
	public class nContainer
	{
		public String Name { get; internal set; }
		internal readonly List<Object> nodes = new List<Object>();

		public IEnumerator getNodes()
		{
			return nodes.GetEnumerator();
		}

		internal nContainer folder(String p_name)
		{
			nContainer folder = nodes.OfType<nContainer>().FirstOrDefault(n => n.Name == p_name);
			if (folder == null) nodes.Add(folder = new nContainer { Name = p_name });
			return folder;
		}
	}

	public class nRealmNode : nContainer
	{
		private readonly TcpClient client;
		private readonly StreamReader reader;
		private readonly StreamWriter writer;
		private readonly Realm realm;

		public nRealmNode(nSessionAttributes attr)
		{
			client = new TcpClient(attr.rname.Host, attr.rname.Port);
			reader = new StreamReader(client.GetStream());
			writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
			writer.WriteLine(Environment.UserName + "@" + Dns.GetHostName());
			realm = new Realm(new[] { reader.ReadLine() });
			Name = realm.name;
		}

		public bool isAuthorised()
		{
			return Name != null;
		}

		public void waitForEntireNameSpace()
		{
			for (String line; (line = reader.ReadLine()) != "end"; ) realm.read(line);
			foreach (String[] node in realm.nodes)
			{
				String[] parts = node[1].Split('/', StringSplitOptions.RemoveEmptyEntries);
				nContainer folder = this;
				foreach (String part in parts.SkipLast(1)) folder = folder.folder(part);
				folder.nodes.Add(new nLeafNode(this, node[1], parts.Last(), node[0] == "queue"));
			}
		}

		internal nACL getACL(String path)
		{
			return realm.getACL(path);
		}

		internal void store(String line)
		{
			writer.WriteLine(line);
			reader.ReadLine();
		}

		public void close()
		{
			client.Close();
		}
	}

	public class nLeafNode
	{
		private readonly nRealmNode realm;
		private readonly String path;
		private readonly bool queue;

		internal nLeafNode(nRealmNode p_realm, String p_path, String p_name, bool p_queue)
		{
			realm = p_realm;
			path = p_path;
			Name = p_name;
			queue = p_queue;
		}

		public String Name { get; }
		public String getAbsolutePath() { return path; }
		public bool isQueue() { return queue; }
		public nACL getACLs() { return realm.getACL(path); }
		public void modACLEntry(nChannelACLEntry entry) { realm.store(entry.line(path)); }
	}
}
