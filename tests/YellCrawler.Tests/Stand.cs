using System;
using System.IO;
using System.Collections;
using System.Collections.Specialized;
using System.Configuration;
using System.Configuration.Internal;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace YellCrawler.Tests
{
	// The stand-in server, started in the test process; the program reaches it as stubs/run
	// points it: the account server by the AccountServer setting, the directory by the proxy.
	public class Stand : IDisposable
	{
		public StubServer.Server Server;

		public Stand()
		{
			// The sample listing file, and 60 more firms in one town, for more than a page of 50.
			string listing = Path.GetTempFileName();
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "directory.txt"), listing, true);
			using(StreamWriter writer = File.AppendText(listing))
			{
				for(int i = 0; i < 60; i++)
				{
					writer.WriteLine("Widgets\tWidget Works " + i.ToString("00") + "\t" + i + " Mill Lane\tTestville\t0100 000 " + i.ToString("000") + "\t\t");
				}
			}
			Server = new StubServer.Server(0, listing);
			Server.Start();
			string address = "http://127.0.0.1:" + Server.Port;
			// Mono's System.Web swaps the configuration system once, on its first use; then the
			// AccountServer setting is put in front of the one it installed.
			System.Web.HttpUtility.UrlEncode(address);
			Settings settings = new Settings();
			settings.appSettings["AccountServer"] = address;
			settings.inner = (IInternalConfigSystem)typeof(ConfigurationManager).GetMethod("ChangeConfigurationSystem", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { settings });
			WebRequest.DefaultWebProxy = new WebProxy(address);
		}

		// Runs a search to its end, as the Search button starts it.
		public static SearchManager Crawl(SearchManager manager, string keyword, string firm, SearchManager.Location location, string where)
		{
			manager.Start(keyword, firm, location, where, 1);
			Wait(manager, SearchManager.State.STOPPED);
			return manager;
		}

		public static void Wait(SearchManager manager, SearchManager.State state)
		{
			for(int i = 0; i < 600 && state != manager.CurrentState; i++)
			{
				Thread.Sleep(100);
			}
			Assert.Equal(state, manager.CurrentState);
		}

		public static YellCrawler.YellEntry[] Entries(SearchManager manager)
		{
			YellCrawler.YellEntry[] entries = new YellCrawler.YellEntry[manager.ResultCount];
			manager.GetResults(entries, 0, entries.Length);
			return entries;
		}

		public static ArrayList Names(SearchManager manager)
		{
			ArrayList names = new ArrayList();
			foreach(YellCrawler.YellEntry entry in Entries(manager))
			{
				names.Add(entry.Name);
			}
			return names;
		}

		// Answers the next message boxes as a user would, with their first button (OK or Yes),
		// and keeps their texts; Mono's message box form holds them in private fields.
		public static ArrayList Answer(int boxes)
		{
			ArrayList texts = ArrayList.Synchronized(new ArrayList());
			Thread answerer = new Thread(delegate()
			{
				ArrayList answered = new ArrayList();
				for(int i = 0; i < 300 && answered.Count < boxes; i++)
				{
					Thread.Sleep(100);
					foreach(Form box in new ArrayList(Application.OpenForms))
					{
						if("MessageBoxForm" == box.GetType().Name && !answered.Contains(box))
						{
							answered.Add(box);
							texts.Add(Get<string>(box, "msgbox_text"));
							box.Invoke(new MethodInvoker(Get<Button[]>(box, "buttons")[0].PerformClick));
						}
					}
				}
			});
			answerer.IsBackground = true;
			answerer.Start();
			return texts;
		}

		public void Dispose()
		{
			Server.Stop();
		}

		public static T Get<T>(object target, string name)
		{
			return (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
		}

		public static void Set(object target, string name, object value)
		{
			target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);
		}

		public static object Call(object target, Type type, string name, params object[] args)
		{
			return type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance).Invoke(target, args);
		}
	}

	class Settings : IInternalConfigSystem
	{
		public IInternalConfigSystem inner;
		public NameValueCollection appSettings = new NameValueCollection();

		public object GetSection(string key)
		{
			return "appSettings" == key ? appSettings : inner.GetSection(key);
		}

		public void RefreshConfig(string name)
		{
			inner.RefreshConfig(name);
		}

		public bool SupportsUserConfig
		{
			get{ return inner.SupportsUserConfig; }
		}
	}

	[CollectionDefinition("stand")]
	public class StandCollection : ICollectionFixture<Stand> {}
}
