using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Configuration.Internal;
using System.Net;
using System.Reflection;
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
			Server = new StubServer.Server(0);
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
