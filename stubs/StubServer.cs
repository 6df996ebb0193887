// Stand-in for the pay-per-use account server (sign-in and billing), which can't be reached
// here. It is not the real server: a small HTTP server on 127.0.0.1 that keeps each account's
// balance in memory. Every account starts unpaid, at 0 pence; only AddPence, called in-process
// by a test, adds money.
//
// Usage: StubServer.exe port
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
		TcpListener		listener;
		Hashtable		balances = new Hashtable();

		public Server(int port)
		{
			listener = new TcpListener(IPAddress.Loopback, port);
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
			}
			return null;
		}

		public static void Main(string[] args)
		{
			Server server = new Server(Int32.Parse(args[0]));
			server.Start();
			Console.WriteLine("Stand-in server listening on 127.0.0.1:" + server.Port);
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
