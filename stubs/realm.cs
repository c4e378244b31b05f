// Stand-in for the realm server: reads a realm file, holds the realm in memory while it runs and serves it on loopback.
// The wire is one line a message: the client sends its subject (user@host); the realm answers "denied", or the lines
// of its realm file followed by "end"; after that each "acl PATH USER@HOST PERMISSION..." line sent is stored and answered "ok".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using com.lanritro.nirvana.client;

namespace stubs
{
	public class Realm
	{
		public String name;
		public readonly List<String> subjects = new List<String>();
		public readonly List<String[]> nodes = new List<String[]>();
		private readonly Dictionary<String, nACL> acls = new Dictionary<String, nACL>();

		public Realm(IEnumerable<String> lines)
		{
			foreach (String line in lines) read(line);
		}

		// One line of the realm file: realm NAME SUBJECT..., queue PATH, channel PATH or acl PATH USER@HOST PERMISSION...
		public void read(String line)
		{
			String[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
			if (w.Length < 2) return;
			if (w[0] == "realm") { name = w[1]; subjects.AddRange(w.Skip(2)); }
			else if (w[0] == "queue" || w[0] == "channel") nodes.Add(w);
			else if (w[0] == "acl" && w.Length > 2) getACL(w[1]).entries[w[2]] = new nChannelACLEntry(w[2], w.Skip(3));
		}

		public nACL getACL(String path)
		{
			if (!acls.ContainsKey(path)) acls[path] = new nACL();
			return acls[path];
		}

		public IEnumerable<String> lines()
		{
			yield return "realm " + name;
			foreach (String[] n in nodes) yield return n[0] + " " + n[1];
			foreach (var acl in acls)
				foreach (nChannelACLEntry entry in acl.Value.entries.Values) yield return entry.line(acl.Key);
		}

		// Serves the realm on the loopback port (0 for a free one) and gives the port.
		public int listen(int port)
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			new Thread(() =>
			{
				while (true)
				{
					TcpClient client = listener.AcceptTcpClient();
					new Thread(() => serve(client)) { IsBackground = true }.Start();
				}
			}) { IsBackground = true }.Start();
			return ((IPEndPoint)listener.LocalEndpoint).Port;
		}

		private void serve(TcpClient client)
		{
			using (client)
			try
			{
				StreamReader reader = new StreamReader(client.GetStream());
				StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
				String subject = reader.ReadLine();
				if (!subjects.Contains(subject) && !subjects.Contains("*@*"))
				{
					writer.WriteLine("denied");
					return;
				}
				lock (this) foreach (String line in lines()) writer.WriteLine(line);
				writer.WriteLine("end");
				for (String line; (line = reader.ReadLine()) != null; writer.WriteLine("ok"))
					lock (this) read(line);
			}
			catch (IOException)
			{
				// the client went away
			}
		}

		// dotnet run --project stubs -- PORT REALMFILE
		public static void Main(String[] args)
		{
			Realm realm = new Realm(File.ReadAllLines(args[1]));
			Console.WriteLine("Realm " + realm.name + " listening on localhost:" + realm.listen(int.Parse(args[0])));
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
