using System;
using System.Windows.Forms;
using System.Diagnostics;
using Mimerex.Monitoring.Protocol;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ComponentModel.Design;
using System.DirectoryServices.ActiveDirectory;
using System.DirectoryServices;
using System.Net.Sockets;
namespace Mimerex.Monitoring.Agent {
	internal class NotifyTime {
		public int TimeInMinutes;
		public string UserText;
		public NotifyTime(int time, string text) {
			TimeInMinutes = time;
			UserText = text;
		}
		public override string ToString() {
			return UserText;
		}
	}
	public class User {
		public Process Agent;
		public string Name;
		public ActiveWindowWithTZone ForegroundWindow;
		public DateTime SessionStart;
		public ISessionInterface SessionInterface;
		public Process Explorer;
		public int ExplorerCount;
		public User(string userName, DateTime start) {
			Name = userName;
			ForegroundWindow = new ActiveWindowWithTZone();
			SessionStart = start;
			ExplorerCount = 0;
		}
		public static string FriendlyNameToFQDN(string friendlyName) {
			// Names without a backslash come back unchanged.
			if (friendlyName.IndexOf('\\') == -1)
				return friendlyName;
			string firstpart = friendlyName.Substring(0, friendlyName.IndexOf('\\'));
			string secondpart = null;
			try {
				DirectoryContext context = new DirectoryContext(DirectoryContextType.Domain, firstpart);
				using (Domain domain = Domain.GetDomain(context))
					secondpart = domain.Name;
			}
			catch (Exception) {
				
				// A failed domain lookup falls back to the original name through the empty check
				// below.
				secondpart = "";
			}
			if (string.IsNullOrEmpty(secondpart))
				return friendlyName;
			// Example: "CORP\alice", with CORP resolving to corp.example.com, gives
			// "corp.example.com\alice"; only the first backslash splits the name.
			return  secondpart + '\\' + friendlyName.Substring(friendlyName.IndexOf('\\') + 1);
		}

	}
}
