/*
 * Changes one user@host entry in the access-control list of every queue on a realm whose path
 * matches a name given on the command line. The constructor drives everything: getOptions parses
 * the arguments, a session opens, and searchNode walks the namespace tree. For each matching
 * queue, setQueue loads the entry and copies its eight flags into fields with setCurrent. It then
 * applies the +/- arguments with setChanges and writes all eight flags back through
 * setPermissions. Failures set Environment.ExitCode, which Main passes to Environment.Exit.
 */
using System;
using com.lanritro.nirvana.nAdminAPI;
using com.lanritro.nirvana.client;

namespace com.lanritro.nirvana.nAdminAPI.apps
{

       public class modqueueacl
	{


	    public const String everyone = "everyone";
	    public const String everywhere = "everywhere";
	    
	    private String realm;
	    private String name;
	    private String host;
	    private bool pattern;
	    private bool prefix;

	    /// <summary>
	    /// Working copy of one entry's flags, shared between calls: setCurrent fills it, setChanges
	    /// edits it and setPermissions copies it out, in that order for each queue.
	    /// </summary>
	    private bool   canListAcl    =false;            
	    private bool   canModifyAcl  =false;
	    private bool                fullPrivileges = false;
	    private bool                canGetLastEid = false;
	    private bool                canPeek = false;
	    private bool                canPush = false; 
	    private bool                canPurge = false;
	    private bool                canPop = false;

	    private nSessionAttributes attr;
		private String queueName;


	    private nRealmNode node;
		private nACL acl;
		/// <summary>
		/// Whole argument array, kept so setChanges can rescan it for +/- options once per matching
		/// queue.
		/// </summary>
		private string[] changeArgs;



		public modqueueacl(String[] args)
		{
			try
			{
				changeArgs = args;

				// getOptions must run first, because it fills realm, name, host and queueName,
				// which the session and the search below read.
				getOptions(changeArgs);	
			
				Console.WriteLine("Connecting to " + realm);
		
				attr = new nSessionAttributes(realm);
				node = new nRealmNode(attr);

				if(node.isAuthorised() == false)
				{
					Console.WriteLine("User not authorised on this node " + realm);
					node.close();
					Environment.ExitCode = 1;
					return;
				}

				Console.Write("waiting for namepsace construction..... ");
                // The tree must be fully loaded before the search, or searchNodes would see only
                // part of the namespace.
                node.waitForEntireNameSpace();
				Console.WriteLine("finished");

				searchNode(node);
				node.close();
			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message);
				// node is still null if the failure came before the session was made, hence the
				// check.
				if (node != null) node.close();
				Environment.ExitCode = 1;
				return ;
			}
		}


		public virtual void setQueue(nLeafNode p_leaf)
		{
			try
			{
				// The entry is looked up by the key "name@host", built from the second and third
				// arguments.
				acl = p_leaf.getACLs();
				Console.WriteLine("Creating new entry for " + name + "@" + host);
				nChannelACLEntry entry = (nChannelACLEntry)acl.find(name+"@"+host);
			
				// Loading the current flags first means any permission not named on the command
				// line keeps its existing value when all eight are written back.
				setCurrent(entry);

				Console.WriteLine("~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~");
				Console.WriteLine("Current ACL Settings for " + p_leaf.Name + " on realm " + node.Name);
				Console.WriteLine("~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~");
				dump(entry);
				setChanges();

				// changeACLEntry writes the edited fields into the same entry object, so the dump
				// of entry below shows the new values.
				p_leaf.modACLEntry(changeACLEntry(entry));
				Console.WriteLine("~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~");
				Console.WriteLine("New ACL Settings for " + p_leaf.Name + " on realm " + node.Name);
				Console.WriteLine("~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~");

				dump(entry);
			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message);
			}
		}


		/// <summary>
		/// Recursive walk. Leaves are matched against queueName, realm nodes go through searchNode,
		/// and containers are descended into through their own enumerator.
		/// </summary>
		private void searchNodes(System.Collections.IEnumerator nodes)
		{
			while (nodes.MoveNext()) 
			{
				Object child = nodes.Current;
	
				if (child is nLeafNode)
				{
					nLeafNode leaf = (nLeafNode) child;
					String p_fullname = leaf.getAbsolutePath();
					// Printed for every leaf, whether or not it is a queue or matches.
					Console.WriteLine("Found queue " + p_fullname );
					// Matching mode from getOptions: with queueName "orders", pattern matches any
					// path containing it, prefix matches paths starting with it, and otherwise
					// only an exact path matches.
					if(pattern)
					{
						if(leaf.isQueue() == true && p_fullname.IndexOf(queueName) != -1)
						{
							setQueue(leaf);
						}
					}
					else if(prefix)
					{
						if(leaf.isQueue() == true && p_fullname.StartsWith(queueName))
						{
							setQueue(leaf);
						}
					}
					else
					{
						if(leaf.isQueue() == true && p_fullname.Equals(queueName))
						{
							setQueue(leaf);
						}
					}
				}
				else if (child is nRealmNode)
				{
					searchNode((nRealmNode) child);
				}
				else if (child is nContainer)
				{
					nContainer conts = (nContainer) child;
					searchNodes(conts.getNodes());
				}
			}
		}


		private void searchNode(nRealmNode p_node)
		{
		
			// An exception here is printed and stops only this realm's walk; the caller carries on
			// with its remaining nodes.
			try
			{ 
				Console.WriteLine("Found node " + p_node.Name );
				searchNodes(p_node.getNodes());
			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message);
			}
		}

		public virtual nChannelACLEntry changeACLEntry(nChannelACLEntry aclEntry)
	        {
			return setPermissions(aclEntry);
		}


		public virtual void setSubject(String p_name, String p_host)
		{
			name = p_name;
			host = p_host;
		}


		public virtual void setCurrent(nChannelACLEntry entry)
		{
			canListAcl = entry.canList();
			canModifyAcl = entry.canModify();
			fullPrivileges = entry.hasFullPrivileges() ;
			canGetLastEid = entry.canGetLastEID();
			canPeek = entry.canRead();
			canPush = entry.canWrite();
			canPurge = entry.canPurge();
			canPop = entry.canPop();
		}

	    	/// <summary>
	    	/// Writes all eight fields, not just the ones changed, so it must follow setCurrent or
	    	/// the entry would be overwritten with the defaults of false.
	    	/// </summary>
	    	public virtual nChannelACLEntry setPermissions(nChannelACLEntry aclEntry)
		{
                        aclEntry.setList(canListAcl);
                        aclEntry.setModify(canModifyAcl);
			aclEntry.setFullPrivileges(fullPrivileges); 
			aclEntry.setGetLastEID(canGetLastEid); 
                        aclEntry.setRead(canPeek); 
                        aclEntry.setWrite(canPush); 
                        aclEntry.setPurge(canPurge);
                        aclEntry.setPop(canPop);
                        
		    return aclEntry; 
    	    	}
	    
    		public virtual void dump(nChannelACLEntry entry)
		{
            		Console.WriteLine("~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~");
            		Console.WriteLine("List ACL              : " + entry.canList() );
            		Console.WriteLine("Set ACL               : " + entry.canModify() );
            		Console.WriteLine("Full Privileges       : " + entry.hasFullPrivileges() );
			Console.WriteLine("Get Last EID          : " + entry.canGetLastEID() );
            		Console.WriteLine("Peek queue            : " + entry.canRead() );
            		Console.WriteLine("Push to queue         : " + entry.canWrite() );
            		Console.WriteLine("Purge queue           : " + entry.canPurge() );
            		Console.WriteLine("Pop queue             : " + entry.canPop() );
            		Console.WriteLine("~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~");
    		}


    		/// <summary>
    		/// Prints the pending field values rather than an entry's.
    		/// </summary>
    		public virtual void dump()
		{
            		Console.WriteLine("~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~");
            		Console.WriteLine("ACL will be set to.... " );
            		Console.WriteLine("~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~");
            		Console.WriteLine("List ACL              : " + canListAcl );
            		Console.WriteLine("Set ACL               : " + canModifyAcl );
            		Console.WriteLine("Full Privileges       : " + fullPrivileges );
			Console.WriteLine("Get Last EID          : " + canGetLastEid );
            		Console.WriteLine("Peek queue            : " + canPeek);
            		Console.WriteLine("Push to queue         : " + canPush);
            		Console.WriteLine("Purge queue           : " + canPurge);
            		Console.WriteLine("Pop queue             : " + canPop);
            		Console.WriteLine("~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~");


    		}

		public virtual void getOptions(String[] args)
	    	{


			// Fewer than four arguments prints usage and ends the process with code 1 before any
			// connection.
			if ((args == null) || (args.Length < 4)) 
			{
				Usage();
				Environment.Exit(1);
			}	
		    	realm = args[0];
		    	if (realm == null) 
			{
				Usage();
				Environment.Exit(1);
		    	}

            		name = args[1];
            		if (name == null) 
			{
				Usage();
				Environment.Exit(1);
            		}

			host = args[2];
            		if (host == null) 
			{
				Usage();
				Environment.Exit(1);
            		}


			queueName = args[3];
			if (queueName == null) 
			{
				Usage();
				Environment.Exit(1);
			}

			// A % at both ends turns on substring matching. For example, "%orders%" loses its
			// first character to give "orders%", then its last to give "orders". A % only at the
			// end turns on prefix matching, so "orders%" becomes "orders". A % anywhere else is
			// kept as a literal part of the name.
			if(queueName.IndexOf("%") != -1)
			{

				if(queueName.StartsWith("%") && queueName.EndsWith("%"))
				{
					queueName = queueName.Substring(1);
					queueName = queueName.Substring(0,queueName.Length-1);	
					pattern = true;
				}

				// This check runs after the block above, on the name that block may already have
				// trimmed.
				if(queueName.EndsWith("%"))
				{
					queueName = queueName.Substring(0,queueName.Length-1);
					prefix = true;
				}
			}
		}

	public virtual void setChanges()
	{
		// The four required arguments are scanned too, but only arguments starting with + or -
		// act. They apply left to right, so "+all_perms -pop" leaves everything in the group on
		// except pop.
		for(int x=0;x<changeArgs.Length;x++)
		{	
			bool add ;
			if(changeArgs[x].StartsWith("+") == true)
			{
				add = true;
			}
			else if(changeArgs[x].StartsWith("-") == true)
			{
				add = false;
			}
			else
			{
				continue;
			}
			String op = changeArgs[x].Substring(1);

			// An unknown name after the sign is printed here and then matches no branch, so it
			// changes nothing.
			Console.WriteLine("operation " + add + " for permission " + op);
			
			if(op.Equals("list_acl") == true)
			{
				canListAcl = add;
			}
			else if(op.Equals("modify_acl") == true)
			{
				canModifyAcl = add;
			}
			else if(op.Equals("full") == true)
			{
				fullPrivileges = add;
			} 	
			else if(op.Equals("peek") == true)
			{
				canPeek = add;
			}
			else if(op.Equals("push") == true)
			{
				canPush = add;
			}
			else if(op.Equals("purge") == true)
			{
				canPurge = add;
			}
			else if(op.Equals("pop") == true)
			{
				canPop = add;
			}
			else if(op.Equals("all_perms") == true)
			{
				canListAcl = add;
				canModifyAcl = add;
				canPeek = add;
				canPush = add;
				canPurge = add;
				canPop = add;
			}
		}
	}
		

		private static void Main(String[] args)
		{
			new modqueueacl(args);
			// ExitCode is 1 if the constructor hit an authorisation failure or an exception,
			// otherwise the default of 0.
			Environment.Exit(Environment.ExitCode);
		}


	    private static void Usage()
	    {
		Console.WriteLine("Usage ...\n");
		Console.WriteLine("nchangequeueacl <rname> <user> <host> <queue name> [+/-list_acl] [+/-modify_acl] [+/-full] [+/-peek] [+/-push] [+/-purge] [+/-pop] [+/-all_perms\n");
		Console.WriteLine("<Required Arguments> \n");
		Console.WriteLine("<rname> - the rname of the server to connect to");
		Console.WriteLine("<user> - User name parameter for the queue to change the ACL entry for");
		Console.WriteLine("<host> - Host name parameter for the queue to change the ACL entry for");
		Console.WriteLine("<queue name> - Queue name parameter for the queue to change the ACL entry for");
		Console.WriteLine("\n[Optional Arguments] \n");
		Console.WriteLine("[+/-] - Prepending + or - specifies whether to add or remove a permission");
		Console.WriteLine("[list_acl] - Specifies that the list acl permission should be added/removed");
		Console.WriteLine("[modify_acl] - Specifies that the modify acl permission should be added");
		Console.WriteLine("[full] - Specifies that the full permission should be added/removed");
		Console.WriteLine("[peak] - Specifies that the peak permission should be added/removed");
		Console.WriteLine("[push] - Specifies that the push permission should be added/removed");
		Console.WriteLine("[purge] - Specifies that the purge permission should be added/removed");
		Console.WriteLine("[pop] - Specifies that the pop permission should be added/removed");
		Console.WriteLine("[all_perms] - Specifies that the pop permission should be added/removed");
	    }
	}
}
