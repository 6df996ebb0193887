// Stand-in for the pay-per-use account server (sign-in and billing) and for the online business
// directory, neither of which can be reached here. It is not the real thing: a small HTTP server
// on 127.0.0.1. The account part keeps each account's balance in memory; every account starts
// unpaid, at 0 pence, and only AddPence, called in-process by a test, adds money. The directory
// part answers /ucs/UcsSearchAction.do (through a proxy, whatever the host) from a listing file,
// one listing a line, tab-separated: category, name, address, town, phone, website, featured.
//
// Usage: StubServer.exe port [listing file, by default stubs/directory.txt]
using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;

namespace StubServer
{
	public class Server
	{
		const int		PageSize = 10;

		TcpListener		listener;
		Hashtable		balances = new Hashtable();
		ArrayList		listings = new ArrayList();

		public Server(int port, string listingFile)
		{
			listener = new TcpListener(IPAddress.Loopback, port);
			foreach(string line in File.ReadAllLines(listingFile))
			{
				if(string.Empty != line.Trim())
				{
					listings.Add(line.Split('\t'));
				}
			}
		}

		public int Port
		{
			get{ return ((IPEndPoint)listener.LocalEndpoint).Port; }
		}

		public void Start()
		{
			listener.Start();
			Thread accept = new Thread(new ThreadStart(AcceptLoop));
			accept.IsBackground = true;
			accept.Start();
		}

		public void Stop()
		{
			listener.Stop();
		}

		// The one way money reaches an account: a test's own call.
		public void AddPence(string user, int pence)
		{
			lock(balances)
			{
				balances[user] = Balance(user) + pence;
			}
		}

		int Balance(string user)
		{
			object pence = balances[user];
			return null == pence ? 0 : (int)pence;
		}

		void AcceptLoop()
		{
			try
			{
				while(true)
				{
					TcpClient client = listener.AcceptTcpClient();
					ThreadPool.QueueUserWorkItem(new WaitCallback(Serve), client);
				}
			}
			catch(SocketException) {}
			catch(ObjectDisposedException) {}
		}

		void Serve(object state)
		{
			TcpClient client = (TcpClient)state;
			try
			{
				NetworkStream stream = client.GetStream();
				string[] request = ReadLine(stream).Split(' ');
				int length = 0;
				string header;
				while(string.Empty != (header = ReadLine(stream)))
				{
					if(header.ToLower().StartsWith("content-length:"))
					{
						length = Int32.Parse(header.Substring(15).Trim());
					}
				}
				byte[] body = new byte[length];
				for(int read = 0; read < length; )
				{
					read += stream.Read(body, read, length - read);
				}

				// Through a proxy the target is an absolute address: only its path and query count.
				string target = request[1];
				if(target.StartsWith("http://") || target.StartsWith("https://"))
				{
					int slash = target.IndexOf('/', target.IndexOf("//") + 2);
					target = slash < 0 ? "/" : target.Substring(slash);
				}
				int q = target.IndexOf('?');
				string path = q < 0 ? target : target.Substring(0, q);
				NameValueCollection args = HttpUtility.ParseQueryString(q < 0 ? string.Empty : target.Substring(q + 1));
				args.Add(HttpUtility.ParseQueryString(Encoding.ASCII.GetString(body)));

				string status = "200 OK";
				string reply = Answer(path, args);
				if(null == reply)
				{
					status = "404 Not Found";
					reply = "Not found";
				}
				byte[] content = Encoding.UTF8.GetBytes(reply);
				byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: " + content.Length + "\r\nConnection: close\r\n\r\n");
				stream.Write(head, 0, head.Length);
				stream.Write(content, 0, content.Length);
				stream.Flush();
			}
			catch(Exception) {}
			finally
			{
				client.Close();
			}
		}

		static string ReadLine(Stream stream)
		{
			StringBuilder line = new StringBuilder();
			int c;
			while(-1 != (c = stream.ReadByte()) && '\n' != c)
			{
				if('\r' != c)
				{
					line.Append((char)c);
				}
			}
			return line.ToString();
		}

		string Answer(string path, NameValueCollection args)
		{
			string user = args["usr"];
			bool signedIn = !string.IsNullOrEmpty(user) && !string.IsNullOrEmpty(args["pwd"]);
			switch(path)
			{
				case "/site/balance.php":
					if(!signedIn)
					{
						return "Refused";
					}
					lock(balances)
					{
						return Balance(user).ToString();
					}
				case "/site/save.php":
					int amount;
					if(!signedIn || !Int32.TryParse(args["amount"], out amount) || amount < 0)
					{
						return "Refused";
					}
					lock(balances)
					{
						if(Balance(user) < amount)
						{
							return "Insufficient funds";
						}
						balances[user] = Balance(user) - amount;
						return "Success";
					}
				case "/ucs/UcsSearchAction.do":
					return Search(args);
			}
			return null;
		}

		static bool Has(string text, string part)
		{
			return -1 != text.IndexOf(part, StringComparison.OrdinalIgnoreCase);
		}

		static string Html(string text)
		{
			return HttpUtility.HtmlEncode(text);
		}

		static string Link(string text)
		{
			return HttpUtility.UrlEncode(text);
		}

		string Search(NameValueCollection args)
		{
			string keywords = "" + args["keywords"];
			string firm = "" + args["companyName"];
			string location = ("" + args["location"]).Replace("\"", "").Trim();

			// The topics of a keyword: the categories that hold it, in order.
			ArrayList topics = new ArrayList();
			Hashtable towns = new Hashtable();
			foreach(string[] listing in listings)
			{
				if(Has(listing[0], keywords) && !topics.Contains(listing[0]))
				{
					topics.Add(listing[0]);
				}
				towns[listing[3]] = listing[3];
			}
			topics.Sort();
			string topic = null;
			string clarify = string.Empty;
			if(null != args["clarifyIndex"])
			{
				topic = (string)topics[Int32.Parse(args["clarifyIndex"])];
				clarify = "&clarifyIndex=" + args["clarifyIndex"] + "&clarifyOptions=" + Link(topic);
			}
			else if(string.Empty != keywords && topics.Count > 1)
			{
				StringBuilder page = new StringBuilder("<p>" + Html(keywords) + " has several matches for your search. Please choose one:</p>\n");
				for(int i = 0; i < topics.Count; i++)
				{
					page.Append("<a href=\"/ucs/UcsSearchAction.do?keywords=" + Link(keywords) + "&clarifyIndex=" + i + "&clarifyOptions=" + Link((string)topics[i]) + "&companyName=" + Link(firm) + "&location=" + Link(location) + "\">" + Html((string)topics[i]) + "</a><br>\n");
				}
				return page.ToString();
			}

			// The towns of the location: all of them, the one of that name, or those holding it.
			ArrayList places = new ArrayList();
			foreach(string town in towns.Keys)
			{
				if(string.Empty == location || "uk" == location.ToLower() || 0 == string.Compare(town, location, true))
				{
					places.Add(town);
				}
			}
			if(0 == places.Count)
			{
				foreach(string town in towns.Keys)
				{
					if(Has(town, location))
					{
						places.Add(town);
					}
				}
				places.Sort();
				if(places.Count > 1)
				{
					StringBuilder page = new StringBuilder("<p>There are several locations containing the term " + Html(location) + ". Please choose one:</p>\n");
					foreach(string town in places)
					{
						page.Append("<a href=\"/ucs/UcsSearchAction.do?keywords=" + Link(keywords) + clarify + "&companyName=" + Link(firm) + "&location=" + Link(town) + "\">" + Html(town) + "</a><br>\n");
					}
					return page.ToString();
				}
			}

			SortedList found = new SortedList();
			foreach(string[] listing in listings)
			{
				if(Has(listing[0], keywords) && (null == topic || topic == listing[0]) && Has(listing[1], firm) && places.Contains(listing[3]))
				{
					found.Add(listing[1] + "\t" + found.Count, listing);
				}
			}

			int start = null == args["startAt"] ? 0 : Int32.Parse(args["startAt"]);
			StringBuilder results = new StringBuilder();
			for(int i = start; i < found.Count && i < start + PageSize; i++)
			{
				string[] listing = (string[])found.GetByIndex(i);
				if("yes" == listing[6])
				{
					results.Append("<div class=\"fle-companyname\"><h2>" + Html(listing[1]) + "</h2></div>\n<div class=\"address\"> ");
				}
				else if(string.Empty != listing[5])
				{
					results.Append("<div class=\"companyname\"><h2><a href=\"/ucs/Click?xUrl=" + Uri.EscapeDataString(listing[5]) + "&amp;id=" + i + "\">" + Html(listing[1]) + "</a></h2></div>\n<div class=\"address\">");
				}
				else
				{
					results.Append("<div class=\"companyname\"><h2>" + Html(listing[1]) + "</h2></div>\n<div class=\"address\">");
				}
				results.Append(Html(listing[2] + ", " + listing[3]) + "</div>\n<div class=\"contact\"><div class=\"phone\"><strong>Tel: " + listing[4] + "\n</strong></div></div>\n");
			}

			// Paging: the first page bolds 1 and links every later page, then Next.
			if(found.Count > PageSize)
			{
				string query = "&amp;keywords=" + Link(keywords) + clarify.Replace("&", "&amp;") + "&amp;companyName=" + Link(firm) + "&amp;location=" + Link(args["location"]);
				results.Append("<p>Page <strong>" + (start / PageSize + 1) + "</strong>");
				if(0 == start)
				{
					for(int page = 1; page * PageSize < found.Count; page++)
					{
						results.Append(" <a href='/ucs/UcsSearchAction.do?startAt=" + page * PageSize + query + "'>" + (page + 1) + "</a>");
					}
					results.Append(" <a href='/ucs/UcsSearchAction.do?startAt=" + PageSize + query + "'>Next</a>");
				}
				results.Append("</p>\n");
			}
			return results.ToString();
		}

		public static void Main(string[] args)
		{
			Server server = new Server(Int32.Parse(args[0]), args.Length > 1 ? args[1] : "stubs/directory.txt");
			server.Start();
			Console.WriteLine("Stand-in server listening on 127.0.0.1:" + server.Port);
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
