// Stand-in for the client library: the session attributes and the ACL of a queue, as the tool calls them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace com.lanritro.nirvana.client
{
	public class nSessionAttributes
	{
		internal readonly Uri rname;

		public nSessionAttributes(String p_rname)
		{
			rname = new Uri(p_rname);
		}
	}

	public class nACL
	{
		internal readonly Dictionary<String, nChannelACLEntry> entries = new Dictionary<String, nChannelACLEntry>();

		public nChannelACLEntry find(String subject)
		{
			return entries.GetValueOrDefault(subject);
		}
	}

	public class nChannelACLEntry
	{
		internal readonly String subject;
		private readonly HashSet<String> perms;

		internal nChannelACLEntry(String p_subject, IEnumerable<String> p_perms)
		{
			subject = p_subject;
			perms = new HashSet<String>(p_perms);
		}

		// The line of the realm file and of the wire that holds this entry on the queue at path.
		internal String line(String path)
		{
			return String.Join(" ", new[] { "acl", path, subject }.Concat(perms));
		}

		public bool canList() { return perms.Contains("list_acl"); }
		public bool canModify() { return perms.Contains("modify_acl"); }
		public bool hasFullPrivileges() { return perms.Contains("full"); }
		public bool canGetLastEID() { return perms.Contains("get_last_eid"); }
		public bool canRead() { return perms.Contains("peek"); }
		public bool canWrite() { return perms.Contains("push"); }
		public bool canPurge() { return perms.Contains("purge"); }
		public bool canPop() { return perms.Contains("pop"); }

		public void setList(bool on) { set("list_acl", on); }
		public void setModify(bool on) { set("modify_acl", on); }
		public void setFullPrivileges(bool on) { set("full", on); }
		public void setGetLastEID(bool on) { set("get_last_eid", on); }
		public void setRead(bool on) { set("peek", on); }
		public void setWrite(bool on) { set("push", on); }
		public void setPurge(bool on) { set("purge", on); }
		public void setPop(bool on) { set("pop", on); }

		private void set(String perm, bool on)
		{
			if (on) perms.Add(perm); else perms.Remove(perm);
		}
	}
}
