/*
 * Runs the modqueueacl tool in-process against stub realms served on loopback, then checks both
 * what it printed and the ACL state the realm holds afterwards. Each test builds a Realm from the
 * shared lines, serves it on a free port through listen(0) and calls run with the queue name or
 * pattern and the permission changes. Results are read back from that same Realm object, because
 * the server thread feeds every line sent over the connection into it. One test starts the built
 * tool as its own process instead, so that its exit code can be checked.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using com.lanritro.nirvana.nAdminAPI.apps;
using stubs;
using Xunit;

// The tests run the tool against stand-in realms of their own and swap Console.Out, so they stay in one class and run one at a time.
public class modqueueacltests
{
	private static readonly String[] lines =
	{
		"queue /orders/eu", "queue /orders/us", "queue /billing/eu", "queue /billing/us", "channel /orders/eu-audit",
		"acl /orders/eu alice@h list_acl peek pop", "acl /orders/eu bob@h peek", "acl /orders/us alice@h peek",
		"acl /billing/eu alice@h peek", "acl /billing/us bob@h peek", "acl /orders/eu-audit alice@h peek",
	};

	/// <summary>
	/// Prepends the realm URL, user and host to the test's arguments; the finally block puts
	/// Console.Out back even when the tool throws, so later tests print normally.
	/// </summary>
	private static String run(int port, params String[] args)
	{
		StringWriter output = new StringWriter();
		TextWriter console = Console.Out;
		Console.SetOut(output);
		try
		{
			new modqueueacl(new[] { "nsp://localhost:" + port, "alice", "h" }.Concat(args).ToArray());
		}
		finally
		{
			Console.SetOut(console);
		}
		return output.ToString();
	}

	/// <summary>
	/// The default "*@*" subject lets any connecting subject in; any other list makes the server
	/// answer "denied" to subjects not in it.
	/// </summary>
	private static Realm realm(String subjects = "*@*")
	{
		return new Realm(new[] { "realm test " + subjects }.Concat(lines));
	}

	/// <summary>
	/// find gives null where alice@h has no entry, so this is only called on paths that have one.
	/// </summary>
	private static bool pushes(Realm realm, String path)
	{
		return realm.getACL(path).find("alice@h").canWrite();
	}

	[Fact]
	public void exactNameChangesThatQueueAndStoresIt()
	{
		Realm r = realm();
		String[] before = r.lines().ToArray();
		String output = run(r.listen(0), "/orders/eu", "+push", "-list_acl", "+purge");
		var entry = r.getACL("/orders/eu").find("alice@h");
		Assert.True(entry.canWrite() && entry.canPurge() && entry.canRead());
		Assert.False(entry.canList());
		// Every line except alice's entry on /orders/eu must come out as before, so no other queue
		// or user was touched.
		Assert.Equal(before.Where(l => !l.StartsWith("acl /orders/eu alice@h")), r.lines().Where(l => !l.StartsWith("acl /orders/eu alice@h")));
		Assert.Contains("New ACL Settings for eu on realm test", output);
	}

	[Fact]
	public void containsPatternChangesEveryQueueHoldingTheText()
	{
		Realm r = realm();
		run(r.listen(0), "%eu%", "+push");
		Assert.True(pushes(r, "/orders/eu") && pushes(r, "/billing/eu"));
		// /orders/eu-audit holds "eu" but is a channel, so it must stay unchanged.
		Assert.False(pushes(r, "/orders/us") || pushes(r, "/orders/eu-audit"));
	}

	[Fact]
	public void prefixPatternChangesEveryQueueStartingWithTheText()
	{
		Realm r = realm();
		run(r.listen(0), "/orders%", "+push");
		Assert.True(pushes(r, "/orders/eu") && pushes(r, "/orders/us"));
		// /orders/eu-audit starts with /orders but is a channel, so it is expected to be left out.
		Assert.False(pushes(r, "/billing/eu") || pushes(r, "/orders/eu-audit"));
	}

	[Fact]
	public void tooFewArgumentsPrintTheUsageAndExitOne()
	{
		// Only the URL, user and host are given, with no queue or permission arguments.
		Process tool = Process.Start(new ProcessStartInfo("dotnet", "nchangequeueacl.dll nsp://localhost:1 alice h")
		{
			WorkingDirectory = AppContext.BaseDirectory,
			RedirectStandardOutput = true,
		});
		String output = tool.StandardOutput.ReadToEnd();
		tool.WaitForExit();
		Assert.StartsWith("Usage", output);
		Assert.Equal(1, tool.ExitCode);
	}

	[Fact]
	public void userTheRealmDoesNotLetInIsToldSoAndNothingChanges()
	{
		// The server answers "denied", which becomes the realm's name line; having fewer than two
		// words, it is skipped, so Name stays null and isAuthorised is false.
		Realm r = realm("nobody@nowhere");
		String[] before = r.lines().ToArray();
		Assert.Contains("User not authorised on this node", run(r.listen(0), "/orders/eu", "+push"));
		Assert.Equal(before, r.lines());
	}

	[Fact]
	public void permissionsNotNamedStayAsTheyWere()
	{
		Realm r = realm();
		run(r.listen(0), "/orders/eu", "+push");
		// alice@h held pop on /orders/eu before the run.
		Assert.True(r.getACL("/orders/eu").find("alice@h").canPop());
	}

	[Fact]
	public void queueWithNoEntryForTheUserPrintsTheErrorAndChangesNothing()
	{
		Realm r = realm();
		String[] before = r.lines().ToArray();
		// /billing/us has an entry for bob@h only, so the lookup for alice@h gives null.
		String output = run(r.listen(0), "/billing/us", "+push");
		// Compared against the runtime's own message rather than fixed text.
		Assert.Contains(new NullReferenceException().Message, output);
		Assert.Equal(before, r.lines());
	}

	[Fact]
	public void realmNotListeningIsReported()
	{
		// Takes a free port and closes it again, so the connection attempt is refused.
		TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
		closed.Start();
		int port = ((IPEndPoint)closed.LocalEndpoint).Port;
		closed.Stop();
		Assert.Contains(new SocketException((int)SocketError.ConnectionRefused).Message, run(port, "/orders/eu", "+push"));
	}
}
